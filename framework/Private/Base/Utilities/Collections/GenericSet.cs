using System.Collections;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
	/// <summary>
	/// A set by Equals and GetHashCode that hands out the element it holds for an equal one; enumerates in the
	/// order the elements were added.
	/// </summary>
	public class GenericSet<T> : ICollection<T>
	{
		private readonly Dictionary<T, T> elements;

		public GenericSet()
		{
			elements = new Dictionary<T, T>();
		}

		public GenericSet(int capacity)
		{
			elements = new Dictionary<T, T>(capacity);
		}

		public int Count
		{
			get { return elements.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Adds the element unless an equal one is held; true when it was added.
		/// </summary>
		public bool Add(T item)
		{
			if (elements.ContainsKey(item))
				return false;
			elements.Add(item, item);
			return true;
		}

		void ICollection<T>.Add(T item)
		{
			Add(item);
		}

		public void AddAll(IEnumerable<T> items)
		{
			foreach (T item in items)
				Add(item);
		}

		/// <summary>
		/// The element held that equals the probe.
		/// </summary>
		public bool TryGetContained(T probe, out T contained)
		{
			return elements.TryGetValue(probe, out contained);
		}

		public bool Contains(T item)
		{
			return elements.ContainsKey(item);
		}

		public bool Remove(T item)
		{
			return elements.Remove(item);
		}

		public void Clear()
		{
			elements.Clear();
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			elements.Keys.CopyTo(array, arrayIndex);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return elements.Keys.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
