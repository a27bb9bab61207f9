/*
 * Converts MR data objects in place to secondary-capture images and checks what the conversion
 * sets, clears and leaves alone. Each test builds its image with MakeImage and runs a fresh
 * converter on it.
 */
using System;
using System.Globalization;

using Xunit;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	public class SecondaryCaptureConverterTests
	{
		/// <summary>
		/// A minimal MRImage holding the two UID attributes that the converter replaces.
		/// </summary>
		private static DataObject MakeImage()
		{
			DataObject image = new DataObject();
			image.Init("MRImage");
			DataItemsFactoryUtil.SetIString(image, 0x00080016u, "1.2.840.10008.5.1.4.1.1.4");
			DataItemsFactoryUtil.SetIString(image, 0x00080018u, "1.2.3.4");
			return image;
		}

		[Fact]
		public void StampsAnImageAsSecondaryCapture()
		{
			DataObject image = MakeImage();
			DataItemsFactoryUtil.SetIString(image, 0x00200060u, "L");
			DataItemsFactoryUtil.SetIString(image, 0x00200062u, "R");
			DataItemsFactoryUtil.SetIString(image, 0x00281052u, "-1024");
			// Taken one second early because the stamp keeps only milliseconds and could otherwise
			// read just before the moment taken here.
			DateTime before = DateTime.Now.AddSeconds(-1);

			new SecondaryCaptureConverter(image).ToDICOM99SecCaptureImage();

			Assert.Equal("SCImage", image.Type);
			Assert.Equal("1.2.840.10008.5.1.4.1.1.7", image.GetString(0x00080016u)[0]);
			string uid = image.GetString(0x00080018u)[0];
			Assert.NotEqual("1.2.3.4", uid);
			// The first component is 1 or 2, followed by one or more dot-separated components,
			// none with a leading zero, and the whole is at most 64 characters.
			Assert.Matches(@"^[12](\.(0|[1-9][0-9]*))+$", uid);
			Assert.True(uid.Length <= 64);
			Assert.Equal("WSD", image.GetString(0x00080064u)[0]);
			Assert.Empty(image.GetString(0x00200060u));
			// The date and time attributes, joined, must parse as one timestamp.
			DateTime stamped = DateTime.ParseExact(image.GetString(0x00181012u)[0] + image.GetString(0x00181014u)[0],
				"yyyyMMddHHmmss.fff", CultureInfo.InvariantCulture);
			Assert.InRange(stamped, before, DateTime.Now);
			// US is written because the image has 0x00281052 and no 0x00281054; noRescale in the
			// next test has neither and gets no 0x00281054.
			Assert.Equal("US", image.GetString(0x00281054u)[0]);
			// The attribute is present but empty.
			Assert.True(image.HasAttribute(0x00200020u));
			Assert.Empty(image.GetString(0x00200020u));
		}

		[Fact]
		public void KeepsWhatTheImageAlreadyHas()
		{
			DataObject image = MakeImage();
			DataItemsFactoryUtil.SetIString(image, 0x00200060u, "L");
			DataItemsFactoryUtil.SetIString(image, 0x00281052u, "0");
			DataItemsFactoryUtil.SetIString(image, 0x00281054u, "OD");
			DataItemsFactoryUtil.SetIString(image, 0x00200020u, "A\\F");

			new SecondaryCaptureConverter(image).ToDICOM99SecCaptureImage();
			string firstUid = image.GetString(0x00080018u)[0];
			// A second conversion of the same image gives yet another UID.
			new SecondaryCaptureConverter(image).ToDICOM99SecCaptureImage();

			Assert.NotEqual(firstUid, image.GetString(0x00080018u)[0]);
			// Unlike the first test, where 0x00200062 was also set, the value L survives here.
			Assert.Equal("L", image.GetString(0x00200060u)[0]);
			Assert.Equal("OD", image.GetString(0x00281054u)[0]);
			Assert.Equal("A\\F", image.GetString(0x00200020u)[0]);

			DataObject noRescale = MakeImage();
			new SecondaryCaptureConverter(noRescale).ToDICOM99SecCaptureImage();
			Assert.False(noRescale.HasAttribute(0x00281054u));
		}
	}
}
