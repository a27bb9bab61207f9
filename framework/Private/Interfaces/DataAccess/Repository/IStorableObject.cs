using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// A private copy of a stored data object.
	/// </summary>
	public interface IStorableObject : IDataObject
	{
		/// <summary>makes the private copy now rather than on the first change</summary>
		void ForceCopyNow();

		/// <summary>the keys of the stored object's children (the frames of an image), null when not known</summary>
		System.Collections.IList ChildKeys { get; set; }

		/// <summary>the stored object this copy was made from (the one in the hierarchy)</summary>
		IDataObject OriginalDataObject { get; }
	}
}
