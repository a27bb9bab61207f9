using System.Drawing;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Pixel;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic
{
	/// <summary>
	/// A pixel map held in a bitmap, which it owns.
	/// </summary>
	public class PixMap : IPixMap
	{
		public PixMap(Bitmap theBitmap)
		{
			Bitmap = theBitmap;
		}

		public Bitmap Bitmap { get; private set; }

		/// <summary>
		/// Frees the bitmap.
		/// </summary>
		public void Dispose()
		{
			Bitmap.Dispose();
		}
	}
}
