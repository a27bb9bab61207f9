namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
	/// <summary>
	/// A query for objects of a repository: the objects of a type for which the expression holds.
	/// </summary>
	public interface IDataQuery
	{
		/// <summary>the type of the objects asked for; objects of a kind of it match too</summary>
		string ObjectType { get; set; }

		/// <summary>the condition an object must meet</summary>
		IDataQueryExpression Expression { get; set; }
	}
}
