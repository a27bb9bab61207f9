using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	public class SingleArray : ArrayValue<float>, ISingleArray
	{
		public SingleArray(float[] theValues) : base(theValues)
		{
		}

		public int Capacity
		{
			get { return Values.Length; }
		}

		public float[] GetElementsRange(int first, int last)
		{
			float[] range = new float[last - first + 1];
			Array.Copy(Values, first, range, 0, range.Length);
			return range;
		}
	}
}
