using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
	/// <summary>
	/// Makes the conditions of queries.
	/// </summary>
	public interface IDataQueryExpressionFactory
	{
		/// <summary>the condition every object meets</summary>
		IDataQueryExpression AlwaysTrue();

		/// <summary>the condition that an object's values under the tag are the values given</summary>
		IDataQueryExpression Equals(uint tag, IDataAttributeValue value);

		/// <summary>the condition that an object meets both conditions</summary>
		IDataQueryExpression And(IDataQueryExpression first, IDataQueryExpression second);
	}
}
