// Stands in for the query objects of a repository server ("IDataQuery" in the broker table).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Stubs.Repository
{
	/// <summary>
	/// A query of the in-memory repository.
	/// </summary>
	public class DataQuery : IDataQuery
	{
		public string ObjectType { get; set; }

		public IDataQueryExpression Expression { get; set; }
	}
}
