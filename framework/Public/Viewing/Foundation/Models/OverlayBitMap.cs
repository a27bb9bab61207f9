namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Models
{
	/// <summary>
	/// A one-bit bitmap: each row starts on a byte, eight pixels a byte, the leftmost pixel in the highest bit.
	/// </summary>
	public class OverlayBitMap
	{
		public OverlayBitMap(byte[] data, int width, int height)
		{
			Data = data;
			Width = width;
			Height = height;
		}

		public byte[] Data { get; private set; }

		public int Width { get; private set; }

		public int Height { get; private set; }

		/// <summary>true when the pixel in the column of the row is set</summary>
		public bool IsSet(int row, int column)
		{
			return (Data[row * ((Width + 7) / 8) + column / 8] & (0x80 >> (column % 8))) != 0;
		}
	}
}
