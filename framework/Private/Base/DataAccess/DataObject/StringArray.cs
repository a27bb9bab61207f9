using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	public class StringArray : ArrayValue<string>, IStringArray, IString
	{
		public StringArray(string[] theValues) : base(theValues)
		{
		}

		public string Value
		{
			get { return Values.Length == 0 ? null : Values[0]; }
		}
	}
}
