using System.Drawing;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Models
{
	/// <summary>
	/// An overlay plane of an image: a bitmap placed on the image.
	/// </summary>
	public class Overlay
	{
		public OverlayBitMap Bitmap { get; set; }

		/// <summary>true for graphics, false for a region of interest</summary>
		public bool Graphics { get; set; }

		/// <summary>the image pixel (column, row; the upper left one is 0,0) on which the bitmap's upper left pixel lies</summary>
		public Point Location { get; set; }
	}
}
