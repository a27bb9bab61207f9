using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// MultiFormatConverter renders, through the viewer stand-in, an MR image of 300 rows and 200 columns (stored
	/// 1000 in its left half, 100 in its right half) of a patient's series, with a presentation state of the series
	/// whose window (500, 1000) takes 1000 to white and 100 to grey level 26.
	/// </summary>
	public class MultiFormatConverterTests
	{
		private const uint Rows = 0x00280010u;
		private const uint Columns = 0x00280011u;
		private const uint PixelData = 0x7FE00010u;
		private const uint ImageInformationFlag = 0x300114E4u;

		private DataObject image;
		private DataObject secondImage;
		private DataObject presentationState;

		/// <summary>an MR image of 300 rows and 200 columns, 12 of 16 bits, its left and right halves stored as given</summary>
		private static DataObject Image(string sopInstanceUid, int left, int right)
		{
			// 16 bits allocated, 12 stored, high bit 11, pixel spacing 0.5 by 0.5.
			DataObject mrImage = ConverterTests.Make("MRImage", 0x00080016u, "1.2.840.10008.5.1.4.1.1.4", 0x00080018u, sopInstanceUid, Rows, (ushort)300,
				Columns, (ushort)200, 0x00280100u, (ushort)16, 0x00280101u, (ushort)12, 0x00280102u, (ushort)11, 0x00280030u, new[] { 0.5, 0.5 });
			byte[] pixels = new byte[2 * 300 * 200];
			for (int i = 0; i < 300 * 200; i++)
			{
				// Columns 0 to 99 of each row form the left half.
				int stored = i % 200 < 100 ? left : right;
				// Pixel data is written little endian, low byte first.
				pixels[2 * i] = (byte)stored;
				pixels[2 * i + 1] = (byte)(stored >> 8);
			}
			DataItemsFactoryUtil.SetIBulkData(mrImage, PixelData, pixels, null);
			return mrImage;
		}

		/// <summary>the image, a second image with the halves the other way round, and the PS, in a series of a patient</summary>
		private void BuildSeries()
		{
			image = Image("1.2.3.4", 1000, 100);
			secondImage = Image("1.2.3.5", 100, 1000);
			DataObject reference = ConverterTests.Make("SeriesReference", 0x0020000Eu, "1.2.3");
			presentationState = ConverterTests.Make("PresentationState", 0x00080018u, "1.2.3.9", 0x00081115u, new IDataObject[] { reference },
				0x00283110u, new IDataObject[] { ConverterTests.Make("VOILUT", 0x00281050u, new[] { 500.0 }, 0x00281051u, new[] { 1000.0 }) });
			DataObject series = ConverterTests.Make("Series", 0x0020000Eu, "1.2.3");
			series.AddChild(image);
			series.AddChild(secondImage);
			series.AddChild(presentationState);
			ConverterTests.Make("Patient", 0x00100010u, "DOE^JOHN").AddChild(series);
		}

		/// <summary>the red, green and blue samples of the pixel (colour by pixel)</summary>
		private static int[] Pixel(IDataObject scImage, int row, int column)
		{
			byte[] rgb = ((DataObject)scImage).GetValues<byte>(PixelData);
			// Samples are interleaved by pixel in row order. For row 400 and column 100 of 512
			// columns, the first sample is at 3 * (400 * 512 + 100) = 614700.
			int first = 3 * (row * DAIUtil.GetUInt16Value(scImage, Columns) + column);
			return new int[] { rgb[first], rgb[first + 1], rgb[first + 2] };
		}

		/// <summary>true when some pixel of the top left corner (40 rows, 200 columns) is not a grey</summary>
		internal static bool HasColouredText(IDataObject scImage)
		{
			for (int row = 0; row < 40; row++)
			{
				for (int column = 0; column < 200; column++)
				{
					int[] pixel = Pixel(scImage, row, column);
					// Grey has equal samples. Yellow text keeps red and green equal but not blue,
					// so red is compared with blue.
					if (pixel[0] != pixel[2])
						return true;
				}
			}
			return false;
		}

		private IDataObject Render(params object[] flags)
		{
			BuildSeries();
			// Each render uses its own converter, which is disposed once the image is back.
			using (MultiFormatConverter converter = new MultiFormatConverter(ConverterTests.Make("Settings", flags)))
				return converter.ToProcessedImage(image, presentationState);
		}

		[Fact]
		public void ToProcessedImageRendersTheImageThroughThePresentationStateIntoASecondaryCapture()
		{
			IDataObject scImage = Render();

			Assert.NotSame(image, scImage);
			Assert.Equal("SCImage", scImage.Type);
			Assert.Equal("1.2.840.10008.5.1.4.1.1.7", DAIUtil.GetStringValue(scImage, 0x00080016u));
			Assert.NotEqual("1.2.3.4", DAIUtil.GetStringValue(scImage, 0x00080018u));
			Assert.Equal(new[] { "DERIVED", "SECONDARY" }, DAIUtil.GetStringArrayValue(scImage, 0x00080008u));
			Assert.Equal("YES", DAIUtil.GetStringValue(scImage, 0x00280301u));
			Assert.Equal("RGB", DAIUtil.GetStringValue(scImage, 0x00280004u));
			Assert.Equal(3, DAIUtil.GetUInt16Value(scImage, 0x00280002u));
			Assert.Equal(8, DAIUtil.GetUInt16Value(scImage, 0x00280100u));
			Assert.Equal(8, DAIUtil.GetUInt16Value(scImage, 0x00280101u));
			// Pixel spacing is not carried into the rendered image.
			Assert.False(scImage.HasAttribute(0x00280030u));

			// 200 columns is the shorter side: it becomes 512 wide and 300 rows 768 high; the image fills it
			Assert.Equal(768, DAIUtil.GetUInt16Value(scImage, Rows));
			Assert.Equal(512, DAIUtil.GetUInt16Value(scImage, Columns));
			Assert.Equal(768 * 512 * 3, ((DataObject)scImage).GetValues<byte>(PixelData).Length);
			Assert.Equal(new[] { 255, 255, 255 }, Pixel(scImage, 400, 100));
			Assert.Equal(new[] { 26, 26, 26 }, Pixel(scImage, 400, 400));
			Assert.Equal(new[] { 255, 255, 255 }, Pixel(scImage, 767, 255));
			Assert.Equal(new[] { 26, 26, 26 }, Pixel(scImage, 767, 256));

			// the image information is drawn by default, in yellow over the image
			Assert.True(HasColouredText(scImage));
		}

		[Fact]
		public void ImageInformationOffDrawsNoTextAndANonImageComesBackUnchanged()
		{
			IDataObject scImage = Render(ImageInformationFlag, "FALSE");

			Assert.False(HasColouredText(scImage));
			// Pixel 10,10 lies in the white left half, and no text is drawn over it.
			Assert.Equal(new[] { 255, 255, 255 }, Pixel(scImage, 10, 10));

			using (MultiFormatConverter converter = new MultiFormatConverter(null))
			{
				// A non-image comes back as the same object, and a null image gives null.
				Assert.Same(presentationState, converter.ToProcessedImage(presentationState, null));
				Assert.Null(converter.ToProcessedImage(null, presentationState));
			}
		}

		[Fact]
		public void AFrameRendersWithThePresentationStateOnlyWhenItNamesTheFrame()
		{
			// a multi-frame image of two frames as the image's halves, its presentation state for frame 1 only
			BuildSeries();
			DataObject multiFrame = Image("1.2.3.6", 1000, 100);
			DataObject[] frames = new DataObject[2];
			for (int i = 0; i < 2; i++)
			{
				frames[i] = ConverterTests.Make("Frame");
				frames[i].SetUInt32(0x2001107Cu, 8, 22, new[] { (uint)i + 1 });
				DataItemsFactoryUtil.SetIBulkData(frames[i], PixelData, multiFrame.GetValues<byte>(PixelData), null);
				multiFrame.AddChild(frames[i]);
			}
			((DataObject)((IHierarchicalDataObject)image).Parent).AddChild(multiFrame);
			DataObject reference = ConverterTests.Make("ImageReference", 0x00081155u, "1.2.3.6");
			// The reference names frame 1 only.
			reference.SetInt32(0x00081160u, 6, 9, new[] { 1 });
			((DataObject)DAIUtil.GetDataObjectArrayValue(presentationState, 0x00081115u)[0]).SetDataObject(0x00081140u, 20, 17, new IDataObject[] { reference });

			using (MultiFormatConverter converter = new MultiFormatConverter(ConverterTests.Make("Settings", ImageInformationFlag, "FALSE")))
			{
				IDataObject first = converter.ToProcessedImage(frames[0], presentationState);
				Assert.Equal(768, DAIUtil.GetUInt16Value(first, Rows));
				Assert.Equal(new[] { 255, 255, 255 }, Pixel(first, 400, 100));
				// frame 2 without it: the stored values spread over the 12 bits, 1000 to grey level 62
				Assert.Equal(new[] { 62, 62, 62 }, Pixel(converter.ToProcessedImage(frames[1], presentationState), 400, 100));
			}
		}

		[Fact]
		public void TheSamePresentationStateShowsEachImageAskedFor()
		{
			BuildSeries();
			using (MultiFormatConverter converter = new MultiFormatConverter(ConverterTests.Make("Settings", ImageInformationFlag, "FALSE")))
			{
				Assert.Equal(new[] { 255, 255, 255 }, Pixel(converter.ToProcessedImage(image, presentationState), 400, 100));
				IDataObject second = converter.ToProcessedImage(secondImage, presentationState);
				// The second image has its halves swapped, so column 100 shows 100 and column 400
				// shows 1000.
				Assert.Equal(new[] { 26, 26, 26 }, Pixel(second, 400, 100));
				Assert.Equal(new[] { 255, 255, 255 }, Pixel(second, 400, 400));
			}
		}
	}
}
