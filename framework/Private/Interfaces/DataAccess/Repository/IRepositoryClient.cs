using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// The client side of a repository connection: it caches objects and wraps the connection itself.
	/// </summary>
	public interface IRepositoryClient
	{
		IRepositoryCache RepositoryCache { get; }

		/// <summary>the connection the client works through</summary>
		IDataRepositoryConnection RepositoryConnection { get; }

		/// <summary>the id of the repository the client is connected to</summary>
		string RepositoryID { get; }
	}
}
