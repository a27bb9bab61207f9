using System;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// A value held as an array of elements of one type.
	/// </summary>
	public class ArrayValue<T> : AttributeValue
	{
		private readonly T[] values;

		public ArrayValue(T[] theValues)
		{
			values = theValues ?? new T[0];
		}

		public T[] Values
		{
			get { return values; }
		}

		public override Array Elements
		{
			get { return values; }
		}
	}
}
