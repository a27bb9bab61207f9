using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// A plug-in that works on a repository through a connection.
	/// </summary>
	public interface IConnectionPlugin
	{
		/// <summary>gives the plug-in the repository, by its id, and the connection to it</summary>
		void Initialize(string repositoryId, IDataRepository repository, IDataRepositoryConnection connection, string connectionContext);
	}
}
