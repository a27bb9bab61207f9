using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.DataSelection
{
	/// <summary>
	/// A condition of a data view's query: a test of an object.
	/// </summary>
	public class DataViewQueryExpression : IDataQueryExpression
	{
		private readonly Predicate<IDataObject> test;

		public DataViewQueryExpression(Predicate<IDataObject> theTest)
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
