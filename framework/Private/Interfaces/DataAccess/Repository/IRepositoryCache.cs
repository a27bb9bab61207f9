using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// The client's cache of repository objects.
	/// </summary>
	public interface IRepositoryCache
	{
		/// <summary>a private, changeable copy of the repository object, kept in the cache</summary>
		IStorableObject AddStorableObject(IDataObject dataObject);
	}
}
