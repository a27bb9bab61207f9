using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	public class StringArray : AttributeValue, IStringArray
	{
		private readonly string[] values;

		public StringArray(string[] theValues)
		{
			values = theValues ?? new string[0];
		}

		public string[] Values
		{
			get { return values; }
		}

		public override Array Elements
		{
			get { return values; }
		}
	}
}
