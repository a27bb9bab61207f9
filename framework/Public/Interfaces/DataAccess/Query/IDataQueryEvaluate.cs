using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
	/// <summary>
	/// A repository connection that evaluates queries.
	/// </summary>
	public interface IDataQueryEvaluate
	{
		/// <summary>
		/// The objects the query asks for that lie below the given objects of the repository (at any depth).
		/// </summary>
		IList EvaluateRestrictedDomain(IDataQuery query, IList domainObjects);
	}
}
