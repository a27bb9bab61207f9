/*
 * Burns a presentation state's window into every frame of a two-frame image and strips its
 * overlays. It then checks the 12-bit pixel values of both frames together and which attributes
 * remain.
 */
using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Burning a presentation state's window into the pixels, and removing overlays, as ProcessingTask asks of the
	/// TransformationConverter for the secondary-capture modes without data load.
	/// </summary>
	public class TransformationConverterTests
	{
		[Fact]
		public void TheWindowGoesIntoThePixelsOfAllFramesAndTheOverlaysGo()
		{
			// two frames of 2 x 2, 12 of 16 bits: 0, 600, 900, 1500 and 300, 1200, 0, 0
			DataObject image = ConverterTests.Make("MRImage", 0x00280010u, (ushort)2, 0x00280011u, (ushort)2, 0x00280100u, (ushort)16, 0x00280101u, (ushort)12,
				0x00283010u, new IDataObject[] { ConverterTests.Make("VOILUT", 0x00281050u, new[] { 40.0 }, 0x00281051u, new[] { 80.0 }) },
				0x20011065u, new IDataObject[] { ConverterTests.Make("Overlay") }, 0x60000010u, (ushort)2);
			// Each value is written little-endian into two bytes, frame 1 first, then frame 2.
			ushort[] values = { 0, 600, 900, 1500, 300, 1200, 0, 0 };
			byte[] pixels = new byte[16];
			for (int i = 0; i < values.Length; i++)
			{
				pixels[2 * i] = (byte)values[i];
				pixels[2 * i + 1] = (byte)(values[i] >> 8);
			}
			DataItemsFactoryUtil.SetIBulkData(image, 0x7FE00010u, pixels, null);
			DataObject presentationState = ConverterTests.Make("PresentationState",
				0x00283110u, new IDataObject[] { ConverterTests.Make("VOILUT", 0x00281050u, new[] { 600.0 }, 0x00281051u, new[] { 1201.0 }) });

			// The presentation state's window 600/1201 is applied, not the image's own 40/80,
			// under which 600 and above would all become 4095.
			TransformationConverter.ApplyVOILUTSequenceAllFrames(image, presentationState, true);
			TransformationConverter.RemoveOverlays(image);

			// (x - 599.5) / 1200 + 0.5 of 4095, 0 below 0, 4095 above 1199.5
			Assert.Equal(new ushort[] { 2, 2049, 3073, 4095, 1025, 4095, 2, 2 }, (ushort[])new DICOMCodec(image).GetUnalignedPixels(-1));
			// The image's own window sequence and the overlay attributes are gone, while
			// 0x00280010 stays.
			Assert.False(image.HasAttribute(0x00283010u) || image.HasAttribute(0x20011065u) || image.HasAttribute(0x60000010u));
			Assert.True(image.HasAttribute(0x00280010u));
		}
	}
}
