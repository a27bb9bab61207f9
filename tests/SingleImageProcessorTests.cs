/*
 * Runs SingleImageProcessor under each processing mode on small hand-built images with known
 * pixels. It checks the output size, bit depth and pixel values, and the presentation state left
 * in processor.PresentationState after each call. Processor builds the processor from a mode and
 * extra setting pairs. PresentationState builds a presentation state with a window, a displayed
 * area and a rotation, and Pixels reads the output back for exact comparison. The expected
 * windowed values follow the DICOM linear window, worked out in the tests below.
 */
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// SingleImageProcessor on a 4 x 4 MR image (12 of 16 bits, pixel i holds 100 i) per processing mode, with its
	/// control and presentation state objects and the broker's pixel engine.
	/// </summary>
	public class SingleImageProcessorTests
	{
		private const uint ReferencedSeries = 0x00081115u;
		private const uint ReferencedImages = 0x00081140u;
		private const uint VoiLut = 0x00283110u;
		private const uint DisplayedAreas = 0x0070005Au;
		private const uint Graphics = 0x00700001u;
		private const uint ZoomPan = 0x2001106Au;
		private const uint Rows = 0x00280010u;
		private const uint Columns = 0x00280011u;
		private const string MR = "1.2.840.10008.5.1.4.1.1.4";

		/// <summary>
		/// Pixel i holds 100 i stored little-endian, low byte first: pixel 15 holds 1500, stored as
		/// bytes 0xDC and 0x05; the first cast keeps only the low byte.
		/// </summary>
		private static DataObject MRImage()
		{
			DataObject image = ConverterTests.Make("MRImage", 0x00080016u, MR, 0x00080018u, "1.2.3.4", 0x0020000Eu, "1.2.3",
				Rows, (ushort)4, Columns, (ushort)4, 0x00280100u, (ushort)16, 0x00280101u, (ushort)12, 0x00280102u, (ushort)11);
			byte[] pixels = new byte[32];
			for (int i = 0; i < 16; i++)
			{
				pixels[2 * i] = (byte)(100 * i);
				pixels[2 * i + 1] = (byte)(100 * i >> 8);
			}
			DataItemsFactoryUtil.SetIBulkData(image, 0x7FE00010u, pixels, null);
			return image;
		}

		private static IDataObject[] References(string sopInstanceUid)
		{
			return new IDataObject[] { ConverterTests.Make("ImageReference", 0x00081150u, MR, 0x00081155u, sopInstanceUid) };
		}

		/// <summary>
		/// The area runs from (1, 1) to (right, bottom), so Area(4, 2, ...) is 4 wide and 2 high.
		/// </summary>
		private static DataObject Area(int right, int bottom, string sopInstanceUid)
		{
			DataObject area = ConverterTests.Make("DisplayedArea", ReferencedImages, References(sopInstanceUid));
			area.SetInt32(0x00700052u, 6, 16, new[] { 1, 1 });
			area.SetInt32(0x00700053u, 6, 16, new[] { right, bottom });
			return area;
		}

		/// <summary>a PS of the image with a window (600, 1201), a displayed area 4 wide and 2 high, and a rotation</summary>
		private static DataObject PresentationState(ushort rotation, params object[] more)
		{
			DataObject series = ConverterTests.Make("SeriesReference", 0x0020000Eu, "1.2.3", ReferencedImages, References("1.2.3.4"));
			DataObject ps = ConverterTests.Make("PresentationState", 0x00080018u, "1.2.3.5", ReferencedSeries, new IDataObject[] { series },
				VoiLut, new IDataObject[] { ConverterTests.Make("VOILUT", 0x00281050u, new[] { 600.0 }, 0x00281051u, new[] { 1201.0 }) },
				DisplayedAreas, new IDataObject[] { Area(4, 2, "1.2.3.4") },
				ZoomPan, new IDataObject[] { ConverterTests.Make("ZoomPan", 0x00700042u, rotation) });
			// Each pair in more is a tag followed by its data objects. A tag that is already set,
			// such as DisplayedAreas, is replaced, as the first test's check for two areas shows.
			for (int i = 0; i < more.Length; i += 2)
				ps.SetDataObject((uint)more[i], 20, 17, (IDataObject[])more[i + 1]);
			return ps;
		}

		private static SingleImageProcessor Processor(string mode, params object[] settings)
		{
			SingleImageProcessor processor = new SingleImageProcessor();
			// A null mode initializes the processor with no settings at all; otherwise the mode
			// goes under 0x30011002 and the extra settings are appended as further tag and value
			// pairs.
			processor.Init(mode == null ? null
				: new TransferSettings(ConverterTests.Make("Settings", new object[] { 0x30011002u, mode }.Concat(settings).ToArray())));
			return processor;
		}

		private static object Pixels(IDataObject image)
		{
			// The result is a byte[] for 8 bits allocated and a ushort[] for 16, as the casts in
			// the tests expect.
			return new DICOMCodec(image).GetUnalignedPixels(0);
		}

		[Fact]
		public void ModesZeroAndTwoKeepTheImageSizeAndSendThePartOfThePSForTheImage()
		{
			DataObject image = MRImage();
			DataObject ps = PresentationState(0, Graphics, new IDataObject[] { ConverterTests.Make("GraphicAnnotation") },
				DisplayedAreas, new IDataObject[] { Area(4, 2, "1.2.3.4"), Area(2, 2, "1.2.3.9") });

			SingleImageProcessor processor = Processor("0");
			IDataObject output = processor.ProcessImage(ps, image, "1.2.3");

			// mode 0 takes the graphics out of the PS to burn them in: the engine makes a new image of the same form
			Assert.NotSame(image, output);
			// Mode 0 keeps the 4 by 4 size and 12 of 16 bits, and the pixels compare equal.
			Assert.Equal(new uint[] { 4, 4, 16, 12 }, new uint[] { DAIUtil.GetUInt16Value(output, Rows), DAIUtil.GetUInt16Value(output, Columns),
				DAIUtil.GetUInt16Value(output, 0x00280100u), DAIUtil.GetUInt16Value(output, 0x00280101u) });
			Assert.Equal(Pixels(image), Pixels(output));
			IDataObject remaining = processor.PresentationState;
			Assert.False(remaining.HasAttribute(Graphics));
			Assert.True(remaining.HasAttribute(VoiLut));
			IDataObject[] areas = DAIUtil.GetDataObjectArrayValue(remaining, DisplayedAreas);
			Assert.Equal("1.2.3.4", DAIUtil.GetStringValue(DAIUtil.GetDataObjectArrayValue(Assert.Single(areas), ReferencedImages)[0], 0x00081155u));
			// the PS given is left as it was
			Assert.True(ps.HasAttribute(Graphics));
			Assert.Equal(2, ps.GetDataObject(DisplayedAreas).Length);

			processor = Processor("2");
			// Mode 2 returns the very image it was given and keeps the graphics, but still narrows
			// the areas to those of this image.
			Assert.Same(image, processor.ProcessImage(ps, image, "1.2.3"));
			Assert.True(processor.PresentationState.HasAttribute(Graphics));
			Assert.Single(DAIUtil.GetDataObjectArrayValue(processor.PresentationState, DisplayedAreas));

			// a PS of other images only leaves nothing to send
			DataObject other = MRImage();
			DataItemsFactoryUtil.SetIString(other, 0x00080018u, "1.2.3.7");
			Assert.Same(other, processor.ProcessImage(ps, other, "1.2.3"));
			Assert.Null(processor.PresentationState);
		}

		/// <summary>
		/// Sets the given numbers at 0x00081160 on the first image reference of the object.
		/// </summary>
		private static void NameFrames(IDataObject withReferences, params int[] frames)
		{
			((DataObject)DAIUtil.GetDataObjectArrayValue(withReferences, ReferencedImages)[0]).SetInt32(0x00081160u, 6, 9, frames);
		}

		[Fact]
		public void FramesGetOneRemainingPSForAllOrTheirOwnWhenThePSNamesFrames()
		{
			DataObject image = MRImage();
			DataObject[] frames = new DataObject[2];
			for (int i = 0; i < 2; i++)
			{
				frames[i] = ConverterTests.Make("Frame");
				frames[i].SetUInt32(0x2001107Cu, 8, 22, new[] { (uint)i + 1 });
				image.AddChild(frames[i]);
			}
			SingleImageProcessor processor = Processor("2");
			DataObject ps = PresentationState(0);
			Assert.Same(frames[0], processor.ProcessImage(ps, frames[0], "1.2.3"));
			IDataObject remaining = processor.PresentationState;
			processor.ProcessImage(ps, frames[1], "1.2.3");
			// The second frame of the same image gets the same remaining presentation-state
			// object, not a new one.
			Assert.Same(remaining, processor.PresentationState);

			DataObject secondFrameArea = Area(2, 2, "1.2.3.4");
			NameFrames(secondFrameArea, 2);
			ps = PresentationState(0);
			// The second presentation state gets another UID.
			DataItemsFactoryUtil.SetIString(ps, 0x00080018u, "1.2.3.6");
			ps.SetDataObject(DisplayedAreas, 20, 17, new IDataObject[] { ps.GetDataObject(DisplayedAreas)[0], secondFrameArea });
			NameFrames(ps.GetDataObject(DisplayedAreas)[0], 1);
			NameFrames(ps.GetDataObject(ReferencedSeries)[0], 1, 2);
			// Frame 2 keeps only the area that names it, the 2 by 2 one.
			processor.ProcessImage(ps, frames[1], "1.2.3");
			IDataObject area = Assert.Single(DAIUtil.GetDataObjectArrayValue(processor.PresentationState, DisplayedAreas));
			Assert.Equal(new[] { 2, 2 }, DAIUtil.GetInt32ArrayValue(area, 0x00700053u));
		}

		[Fact]
		public void ModeTwelveMakesAnEightBitImageOfTheSCImageSizeThroughTheWindow()
		{
			DataObject scImage = ConverterTests.Make("SCImage", Rows, (ushort)2, Columns, (ushort)2);
			// The SCImage object passed under 0x30011001 sets the output size to 2 by 2.
			SingleImageProcessor processor = Processor("12", 0x30011001u, new IDataObject[] { scImage });

			IDataObject output = processor.ProcessImage(PresentationState(0), MRImage(), "1.2.3");

			// With center 600 and width 1201, each value maps to (x - 599.5) / 1200 + 0.5, scaled
			// to 255 and rounded: 200 gives 0.167, so 43; 600 gives 0.5004, so 128.
			Assert.Equal(new uint[] { 2, 2, 8, 8, 7 }, new uint[] { DAIUtil.GetUInt16Value(output, Rows), DAIUtil.GetUInt16Value(output, Columns),
				DAIUtil.GetUInt16Value(output, 0x00280100u), DAIUtil.GetUInt16Value(output, 0x00280101u), DAIUtil.GetUInt16Value(output, 0x00280102u) });
			// the area's pixels 0, 2 (row 1) and 4, 6 (row 2): 0, 200, 400, 600 through the window 600/1201
			Assert.Equal(new byte[] { 0, 43, 85, 128 }, (byte[])Pixels(output));
			IDataObject remaining = processor.PresentationState;
			// Mode 12 drops the window, the displayed area and the rotation, which are now in the
			// pixels, but the series references stay.
			Assert.False(remaining.HasAttribute(VoiLut) || remaining.HasAttribute(DisplayedAreas) || remaining.HasAttribute(ZoomPan));
			Assert.True(remaining.HasAttribute(ReferencedSeries));
		}

		[Fact]
		public void AFrameIsProcessedWithItsImagesSizeAndBitsAndStaysAFrameOfIt()
		{
			// an XA image of 2 frames, 3 columns by 2 rows, 10 bits stored: frame 2 holds 100, 200, ... 600
			DataObject image = ConverterTests.Make("XAImage", 0x00080016u, "1.2.840.10008.5.1.4.1.1.12.1", Rows, (ushort)2, Columns, (ushort)3,
				0x00280100u, (ushort)16, 0x00280101u, (ushort)10, 0x00280102u, (ushort)9, 0x00280008u, "2");
			DataObject[] frames = new DataObject[2];
			for (int i = 0; i < 2; i++)
			{
				frames[i] = ConverterTests.Make("Frame");
				frames[i].SetUInt32(0x2001107Cu, 8, 22, new[] { (uint)i + 1 });
				// In frame i, pixel j (1 to 6) holds 100 i j: frame 0 is all zeros and frame 1
				// holds 100 to 600.
				DataItemsFactoryUtil.SetIBulkData(frames[i], 0x7FE00010u, Enumerable.Range(1, 6).SelectMany(j => new[] { (byte)(100 * i * j), (byte)(100 * i * j >> 8) }).ToArray(), null);
				image.AddChild(frames[i]);
			}

			// no settings: 8 bits, the 10 stored bits shifted down by 2
			IDataObject output = Processor(null).ProcessImage(null, frames[1], "1.2.3");

			Assert.Equal("Frame", output.Type);
			// The output is a frame under the same image, and the image still has exactly two
			// children.
			Assert.Same(image, ((IHierarchicalDataObject)output).Parent);
			Assert.Equal(2, image.Children.Count);
			Assert.Equal(new uint[] { 2, 3, 8 }, new uint[] { DAIUtil.GetUInt16Value(output, Rows), DAIUtil.GetUInt16Value(output, Columns),
				DAIUtil.GetUInt16Value(output, 0x00280100u) });
			// 100 >> 2 is 25 and 600 >> 2 is 150.
			Assert.Equal(new byte[] { 25, 50, 75, 100, 125, 150 }, (byte[])Pixels(output));
		}

		[Fact]
		public void ModeTwelveBurnsTheWindowInWhenTheBitDepthStays()
		{
			// an MR image of 8 bits stored 10, 20, ... 60, window 35/40: the DICOM linear window to 8 bits
			DataObject image = ConverterTests.Make("MRImage", 0x00080016u, MR, 0x00080018u, "1.2.3.4", 0x0020000Eu, "1.2.3", Rows, (ushort)2, Columns, (ushort)3,
				0x00280100u, (ushort)8, 0x00280101u, (ushort)8, 0x00280102u, (ushort)7);
			DataItemsFactoryUtil.SetIBulkData(image, 0x7FE00010u, new byte[] { 10, 20, 30, 40, 50, 60 }, null);
			DataObject ps = ConverterTests.Make("PresentationState", 0x00080018u, "1.2.3.5", ReferencedSeries,
				new IDataObject[] { ConverterTests.Make("SeriesReference", 0x0020000Eu, "1.2.3", ReferencedImages, References("1.2.3.4")) },
				VoiLut, new IDataObject[] { ConverterTests.Make("VOILUT", 0x00281050u, new[] { 35.0 }, 0x00281051u, new[] { 40.0 }) });
			DataObject scImage = ConverterTests.Make("SCImage", Rows, (ushort)2, Columns, (ushort)3);

			// This presentation state has no displayed area, so the 2 by 3 SC size matches the
			// whole image.
			IDataObject output = Processor("12", 0x30011001u, new IDataObject[] { scImage }).ProcessImage(ps, image, "1.2.3");

			// Each value maps to (x - 34.5) / 39 + 0.5, scaled to 255: 20 gives 0.128, so 33; 50
			// gives 0.897, so 229; 10 falls below 0 and clamps to 0, and 60 rises above 1 and
			// clamps to 255.
			Assert.Equal(new byte[] { 0, 33, 98, 163, 229, 255 }, (byte[])Pixels(output));
		}

		[Fact]
		public void FindPreferredPSAndConvertToProcessedImageLeaveTheMRBitDepthAndTheGraphicsSwitch()
		{
			// mode 0 raises an 8-bit MR image to 16 bits allocated, whatever FindPreferredPS says
			DataObject image = MRImage();
			DataItemsFactoryUtil.SetIUInt16(image, 0x00280100u, 8);
			DataItemsFactoryUtil.SetIUInt16(image, 0x00280101u, 8);
			DataItemsFactoryUtil.SetIUInt16(image, 0x00280102u, 7);
			// Sixteen zero bytes, one per 8-bit pixel.
			DataItemsFactoryUtil.SetIBulkData(image, 0x7FE00010u, new byte[16], null);
			// The one-argument ProcessImage processes the image with no presentation state.
			IDataObject output = Processor("0", (uint)BaseSettingsFields.FindPreferredPS, "TRUE").ProcessImage(image);
			Assert.Equal(16, DAIUtil.GetUInt16Value(output, 0x00280100u));

			// mode 0 burns the graphics of a CT image in, whatever ConvertToProcessedImage says
			DataObject ctImage = MRImage();
			// The object is reinitialized as CTImage and given its own SOP class UID.
			ctImage.Init("CTImage");
			DataItemsFactoryUtil.SetIString(ctImage, 0x00080016u, "1.2.840.10008.5.1.4.1.1.2");
			SingleImageProcessor processor = Processor("0", 0x30011001u,
				new IDataObject[] { ConverterTests.Make("CTImage", (uint)BaseSettingsFields.ConvertToProcessedImage, "FALSE") });
			processor.ProcessImage(PresentationState(0, Graphics, new IDataObject[] { ConverterTests.Make("GraphicAnnotation") }), ctImage, "1.2.3");
			Assert.False(processor.PresentationState.HasAttribute(Graphics));
		}

		[Fact]
		public void ModeFiveTakesTheRotatedDisplayedAreaOrTheMaximumImageSize()
		{
			// Rotated by 90, the area 4 wide and 2 high gives 4 rows and 2 columns, still at 16
			// bits.
			IDataObject output = Processor("5").ProcessImage(PresentationState(90), MRImage(), "1.2.3");
			Assert.Equal(new uint[] { 4, 2, 16 }, new uint[] { DAIUtil.GetUInt16Value(output, Rows), DAIUtil.GetUInt16Value(output, Columns),
				DAIUtil.GetUInt16Value(output, 0x00280100u) });

			// A maximum of 2 halves the 4 by 2 area to 2 by 2, keeping pixels 0, 2, 4 and 6, that
			// is 0, 200, 400 and 600.
			output = Processor("5", 0x30011013u, "2").ProcessImage(PresentationState(0), MRImage(), "1.2.3");
			// The same window scaled to 4095 instead of 255: 0 gives 0.0004 of 4095, so 2; 200
			// gives 684; 600 gives 2049.
			Assert.Equal(new uint[] { 2, 2 }, new uint[] { DAIUtil.GetUInt16Value(output, Rows), DAIUtil.GetUInt16Value(output, Columns) });
			// the bit depth stays: the window is burnt in to 12 bits
			Assert.Equal(new ushort[] { 2, 684, 1367, 2049 }, (ushort[])Pixels(output));

			// a maximum the image is within leaves the displayed area's size
			output = Processor("5", 0x30011013u, "8").ProcessImage(PresentationState(0), MRImage(), "1.2.3");
			// A maximum of 8 is larger than the area, so its 2 rows and 4 columns stay.
			Assert.Equal(new uint[] { 2, 4 }, new uint[] { DAIUtil.GetUInt16Value(output, Rows), DAIUtil.GetUInt16Value(output, Columns) });
		}

		[Fact]
		public void WithoutAPresentationStateTheImageIsProcessedAlone()
		{
			DataObject image = MRImage();
			SingleImageProcessor processor = Processor(null);

			// no settings: a processed image of 8 bits, the 12 stored bits shifted down by 4
			IDataObject output = processor.ProcessImage(null, image, "1.2.3");
			// Each value is 100 i >> 4: 100 gives 6, 400 gives 25 and 1500 gives 93.
			Assert.Equal(new byte[] { 0, 6, 12, 18, 25, 31, 37, 43, 50, 56, 62, 68, 75, 81, 87, 93 }, (byte[])Pixels(output));
			Assert.Null(processor.PresentationState);

			output = Processor("5", 0x30011013u, "2").ProcessImage(image);
			// Without a presentation state, the whole 4 by 4 image is halved to 2 by 2, keeping
			// pixels 0, 2, 8 and 10 with their values unchanged.
			Assert.Equal(new ushort[] { 0, 200, 800, 1000 }, (ushort[])Pixels(output));

			// Mode 0 with no presentation state returns the image itself.
			Assert.Same(image, Processor("0").ProcessImage(image));
		}
	}
}
