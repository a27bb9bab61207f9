namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
	/// <summary>
	/// Makes the conditions of queries.
	/// </summary>
	public interface IDataQueryExpressionFactory
	{
		/// <summary>the condition every object meets</summary>
		IDataQueryExpression AlwaysTrue();
	}
}
