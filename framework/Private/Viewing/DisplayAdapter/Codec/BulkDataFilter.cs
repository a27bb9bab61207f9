using System;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// Turns stored pixel words, whose bitsStored bits end at highBit, into bulk data of aligned pixels.
	/// </summary>
	public class BulkDataFilter
	{
		private readonly Array pixels;
		private readonly int bitsAllocated;
		private readonly int bitsStored;
		private readonly int highBit;

		public BulkDataFilter(Array thePixels, int theBitsAllocated, int theBitsStored, int theHighBit)
		{
			pixels = thePixels;
			bitsAllocated = theBitsAllocated;
			bitsStored = theBitsStored;
			highBit = theHighBit;
		}

		/// <summary>the bits allocated of the bulk last made</summary>
		public int BitsAllocated { get; private set; }

		/// <summary>the bits stored of the bulk last made</summary>
		public int BitsStored { get; private set; }

		/// <summary>the high bit of the bulk last made</summary>
		public int HighBit { get; private set; }

		/// <summary>
		/// The pixels as bulk data. With align each value is shifted down so that its stored bits start at bit 0,
		/// in words of the fewest whole bytes that hold them; with clearHighBits the bits above the stored bits (e.g.
		/// overlay bits) are cleared; littleEndian puts the low byte of a word first.
		/// </summary>
		public byte[] GetBulk(bool align, bool littleEndian, bool clearHighBits)
		{
			int shift = align ? highBit - bitsStored + 1 : 0;
			int mask = clearHighBits ? ((1 << bitsStored) - 1) << (highBit - bitsStored + 1 - shift) : -1;
			BitsAllocated = align ? (bitsStored + 7) / 8 * 8 : bitsAllocated;
			BitsStored = bitsStored;
			HighBit = align ? bitsStored - 1 : highBit;

			int bytesPerWord = BitsAllocated / 8;
			byte[] bulk = new byte[pixels.Length * bytesPerWord];
			for (int index = 0; index < pixels.Length; index++)
			{
				int value = (Convert.ToInt32(pixels.GetValue(index)) >> shift) & mask;
				for (int byteIndex = 0; byteIndex < bytesPerWord; byteIndex++)
				{
					int position = littleEndian ? byteIndex : bytesPerWord - 1 - byteIndex;
					bulk[index * bytesPerWord + position] = (byte)(value >> (8 * byteIndex));
				}
			}
			return bulk;
		}
	}
}
