using System;
using System.Collections;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic
{
	/// <summary>
	/// A lookup table: the output values for the inputs from FirstIndex on.
	/// </summary>
	public class Lut
	{
		/// <summary>the bits of each output value, 0 when not known</summary>
		public int Depth { get; set; }

		/// <summary>the output values, a byte[] or a ushort[]</summary>
		public Array LutData { get; set; }

		/// <summary>the first input value mapped</summary>
		public int FirstIndex { get; set; }

		/// <summary>true for a table of the same depth and first index with the same output values</summary>
		public override bool Equals(object obj)
		{
			Lut other = obj as Lut;
			return other != null && Depth == other.Depth && FirstIndex == other.FirstIndex
				&& StructuralComparisons.StructuralEqualityComparer.Equals(LutData, other.LutData);
		}

		public override int GetHashCode()
		{
			return FirstIndex;
		}
	}
}
