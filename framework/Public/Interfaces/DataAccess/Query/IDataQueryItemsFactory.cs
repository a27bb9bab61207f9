namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
	/// <summary>
	/// A repository connection that makes its own queries; others take them from the broker ("IDataQuery").
	/// </summary>
	public interface IDataQueryItemsFactory
	{
		/// <summary>a new, empty query</summary>
		IDataQuery CreateDataQuery();
	}
}
