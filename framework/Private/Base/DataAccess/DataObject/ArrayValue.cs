using System;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// A value held as an array of elements of one type.
	/// </summary>
	public class ArrayValue<T> : AttributeValue
	{
		private T[] values;

		public ArrayValue(T[] theValues)
		{
			values = theValues ?? new T[0];
		}

		public T[] Values
		{
			get { return values; }
		}

		/// <summary>the number of elements</summary>
		public int Capacity
		{
			get { return values.Length; }
		}

		public T this[int index]
		{
			get { return values[index]; }
		}

		/// <summary>the first element, the default of T when there is none</summary>
		public T Value
		{
			get { return values.Length == 0 ? default(T) : values[0]; }
			set { values[0] = value; }
		}

		public T get_Element(int index)
		{
			return values[index];
		}

		public void set_Element(int index, T value)
		{
			values[index] = value;
		}

		/// <summary>
		/// Makes the value hold size elements, each the default of T.
		/// </summary>
		public void Init(int size)
		{
			values = new T[size];
		}

		/// <summary>
		/// The elements from first to last, both included, as a new array.
		/// </summary>
		public T[] GetElementsRange(int first, int last)
		{
			T[] range = new T[last - first + 1];
			Array.Copy(values, first, range, 0, range.Length);
			return range;
		}

		public override Array Elements
		{
			get { return values; }
		}
	}
}
