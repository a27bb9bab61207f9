using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Pixel;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Tool
{
	/// <summary>
	/// Grabs what a control draws: the control paints itself into a bitmap, off the screen.
	/// </summary>
	public class RegionGrabber : IDisposable
	{
		private Control control;

		public RegionGrabber(Control theControl)
		{
			control = theControl;
		}

		/// <summary>
		/// The region of the control as a pixel map of the resolution given; what the control leaves unpainted
		/// takes the background colour. Only true colour of 24 bits a pixel is grabbed.
		/// </summary>
		public IPixMap Grab(ImageType imageType, int bitsPerPixel, Rectangle region, float dpiX, float dpiY, Color background)
		{
			if (imageType != ImageType.TrueColor || bitsPerPixel != 24)
				throw new NotSupportedException("only true colour of 24 bits a pixel is grabbed");
			// This bitmap is returned inside the pixel map, so it is not in a using block; it is
			// disposed here only when grabbing fails.
			Bitmap grabbed = new Bitmap(region.Width, region.Height, PixelFormat.Format24bppRgb);
			try
			{
				grabbed.SetResolution(dpiX, dpiY);
				using (Bitmap whole = new Bitmap(control.Width, control.Height, PixelFormat.Format32bppArgb))
				using (Graphics graphics = Graphics.FromImage(grabbed))
				{
					// The whole control is painted first; the region is cut out of it afterwards.
					control.DrawToBitmap(whole, new Rectangle(Point.Empty, control.Size));
					// The background is cleared in first, so parts left transparent or outside the
					// control show it.
					graphics.Clear(background);
					// Source and target are the same size, so pixels are copied without scaling.
					graphics.DrawImage(whole, new Rectangle(Point.Empty, region.Size), region, GraphicsUnit.Pixel);
				}
			}
			catch
			{
				grabbed.Dispose();
				throw;
			}
			return new PixMap(grabbed);
		}

		/// <summary>
		/// Lets go of the control.
		/// </summary>
		public void Dispose()
		{
			// Only the reference is dropped; the control stays its owner's to dispose.
			control = null;
		}
	}
}
