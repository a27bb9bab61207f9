using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic
{
	/// <summary>
	/// The size and pixel layout of an image.
	/// </summary>
	public class ImageGeometry
	{
		/// <summary>the columns (width) and rows (height)</summary>
		public Size Size { get; set; }

		public int BitsStored { get; set; }

		public int BitsAllocated { get; set; }

		/// <summary>the height of a pixel divided by its width</summary>
		public float PixelAspectRatio { get; set; }
	}
}
