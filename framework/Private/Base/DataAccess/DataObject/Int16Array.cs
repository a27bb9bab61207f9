using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	public class Int16Array : ArrayValue<short>, IInt16
	{
		public Int16Array(short[] theValues) : base(theValues)
		{
		}

		/// <summary>the first value, 0 when there is none</summary>
		public short Value
		{
			get { return Values.Length > 0 ? Values[0] : (short)0; }
		}
	}
}
