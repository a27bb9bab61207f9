using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// A private copy of a stored data object.
	/// </summary>
	public interface IStorableObject
	{
		/// <summary>the stored object this copy was made from (the one in the hierarchy)</summary>
		IDataObject OriginalDataObject { get; }
	}
}
