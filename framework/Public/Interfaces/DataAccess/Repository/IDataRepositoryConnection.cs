namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// A connection to a repository of data objects.
	/// </summary>
	public interface IDataRepositoryConnection
	{
	}
}
