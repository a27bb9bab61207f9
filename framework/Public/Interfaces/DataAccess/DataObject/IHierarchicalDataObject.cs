using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// A data object in a tree: patient, study, series, image, frame.
	/// </summary>
	public interface IHierarchicalDataObject : IDataObject
	{
		/// <summary>the object one level up, null at the top</summary>
		IHierarchicalDataObject Parent { get; }

		/// <summary>the objects one level down, in the order they were added</summary>
		IList Children { get; }

		/// <summary>the number of objects one level down</summary>
		int NumberOfChildren { get; }
	}
}
