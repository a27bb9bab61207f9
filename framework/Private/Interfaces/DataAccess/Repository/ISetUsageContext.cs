namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// Takes the context of the repository an import stores into.
	/// </summary>
	public interface ISetUsageContext
	{
	}
}
