// Stands in for the query conditions of a repository server.
using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Stubs.Repository
{
	/// <summary>
	/// A condition of the in-memory repository's queries: a test of an object.
	/// </summary>
	public class DataQueryExpression : IDataQueryExpression
	{
		private readonly Predicate<IDataObject> test;

		public DataQueryExpression(Predicate<IDataObject> theTest)
		{
			test = theTest;
		}

		/// <summary>true when the object meets the condition</summary>
		public bool Matches(IDataObject dataObject)
		{
			return test(dataObject);
		}
	}
}
