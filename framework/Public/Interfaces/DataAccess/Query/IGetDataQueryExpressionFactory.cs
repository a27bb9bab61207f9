namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
	/// <summary>
	/// A repository connection that makes the conditions of its queries.
	/// </summary>
	public interface IGetDataQueryExpressionFactory
	{
		IDataQueryExpressionFactory DataQueryExpressionFactory { get; }
	}
}
