using System;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory
{
	public static class ArrayFactory
	{
		/// <summary>
		/// A new array of the element type, all elements zero.
		/// </summary>
		public static Array Create(Type elementType, int length)
		{
			return Array.CreateInstance(elementType, length);
		}
	}
}
