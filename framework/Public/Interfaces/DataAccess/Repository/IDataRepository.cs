namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// A repository of data objects, as a plug-in may be given it beside a connection to it.
	/// </summary>
	public interface IDataRepository
	{
	}
}
