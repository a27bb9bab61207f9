namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// A data object that can be placed in a tree.
	/// </summary>
	public interface IHierarchicalDataObjectModify
	{
		/// <summary>the object one level up</summary>
		IHierarchicalDataObject Parent { set; }
	}
}
