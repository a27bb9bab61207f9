/*
 * Copies the image model's bitmap as 24-bit pixels, swaps each pixel's blue-green-red bytes to
 * red-green-blue, drops the row padding and orders the samples by pixel or by plane. It then
 * writes the image pixel attributes and the pixel data into the target, and sets the pixel spacing
 * from the bitmap resolution through a codec on the same object.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
	/// <summary>
	/// Writes a true-colour image of the display into a DICOM object.
	/// </summary>
	public class ImageModelEncoder
	{
		private const uint SamplesPerPixelTag = 0x00280002u;
		private const uint PhotometricInterpretationTag = 0x00280004u;
		private const uint PlanarConfigurationTag = 0x00280006u;
		private const uint RowsTag = 0x00280010u;
		private const uint ColumnsTag = 0x00280011u;
		private const uint BitsAllocatedTag = 0x00280100u;
		private const uint BitsStoredTag = 0x00280101u;
		private const uint HighBitTag = 0x00280102u;
		private const uint PixelRepresentationTag = 0x00280103u;
		private const uint PixelDataTag = 0x7FE00010u;
		private const double MillimetresPerInch = 25.4;

		private readonly IDataObject target;
		private readonly IImageModel imageModel;

		public ImageModelEncoder(IDataObject theTarget, IImageModel theImageModel)
		{
			target = theTarget;
			imageModel = theImageModel;
		}

		/// <summary>
		/// Writes the pixels as RGB pixel data of 8-bit samples, colour by pixel or, when byPlane, colour by plane,
		/// with the image pixel attributes and, from the pixel map's resolution, the pixel spacing.
		/// </summary>
		public void ToDICOM(bool byPlane)
		{
			Bitmap bitmap = imageModel.PixMap.Bitmap;
			int rows = bitmap.Height;
			int columns = bitmap.Width;
			BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			// Each locked row is padded to Stride bytes, so the copy covers Stride times rows; a
			// 5-pixel row holds 15 bytes but its stride is 16.
			byte[] bgr = new byte[locked.Stride * rows];
			Marshal.Copy(locked.Scan0, bgr, 0, bgr.Length);
			bitmap.UnlockBits(locked);

			byte[] rgb = new byte[3 * rows * columns];
			for (int row = 0; row < rows; row++)
			{
				for (int column = 0; column < columns; column++)
				{
					int pixel = row * columns + column;
					// A 24-bit pixel is stored blue, green, red, so byte 2 - sample gives red,
					// green, blue; by plane, a 2 by 2 image puts red at 0 to 3 and green at 4 to
					// 7.
					for (int sample = 0; sample < 3; sample++)
						rgb[byPlane ? sample * rows * columns + pixel : 3 * pixel + sample] = bgr[row * locked.Stride + 3 * column + 2 - sample];
				}
			}

			// The target must also implement the write interface, else this cast throws.
			IDataObjectWriteAccess writeAccess = (IDataObjectWriteAccess)target;
			DataItemsFactoryUtil.SetIUInt16(writeAccess, SamplesPerPixelTag, 3);
			DataItemsFactoryUtil.SetIString(target, PhotometricInterpretationTag, "RGB");
			DataItemsFactoryUtil.SetIUInt16(writeAccess, PlanarConfigurationTag, (ushort)(byPlane ? 1 : 0));
			DataItemsFactoryUtil.SetIUInt16(writeAccess, RowsTag, (ushort)rows);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, ColumnsTag, (ushort)columns);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, BitsAllocatedTag, 8);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, BitsStoredTag, 8);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, HighBitTag, 7);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, PixelRepresentationTag, 0);
			DataItemsFactoryUtil.SetIBulkData(writeAccess, PixelDataTag, rgb, null);
			// Spacing is given as rows then columns, in millimetres per pixel: at 96 dpi, 25.4 /
			// 96 gives about 0.265.
			new DICOMCodec(target).Spacing = new double[] { MillimetresPerInch / bitmap.VerticalResolution, MillimetresPerInch / bitmap.HorizontalResolution };
		}
	}
}
