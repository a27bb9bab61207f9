namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
	/// <summary>
	/// A condition on the objects of a query, made by the repository's expression factory and evaluated by the
	/// repository.
	/// </summary>
	public interface IDataQueryExpression
	{
	}
}
