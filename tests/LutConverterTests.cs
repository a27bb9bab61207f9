/*
 * Tests of LutConverter, which moves greyscale transforms between an object's ZENNETO form and its
 * DICOM attributes, in both directions, for the DICOM 99 and DICOM 2000 paths. The ZENNETO form
 * holds a modality trafo with slope and intercept, VOI LUT items with window centre and width, and
 * a presentation shape. Each test builds both objects with ConverterTests.Make, runs one converter
 * method and reads the written attributes back. Transfer settings, given as a Settings object of
 * private tags, choose the mode and switches. The last test runs the same conversion through
 * AttributeConverter.
 */
using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	public class LutConverterTests
	{
		private const string MRImageStorage = "1.2.840.10008.5.1.4.1.1.4";
		/// <summary>
		/// Tags are DICOM (group, element) pairs, with the group in the high 16 bits and the
		/// element in the low 16 bits, so 0x00280004u is (0028,0004).
		/// </summary>
		private const uint SOPClass = 0x00080016u;
		private const uint Photometric = 0x00280004u;
		private const uint BitsStored = 0x00280101u;
		private const uint WindowCenter = 0x00281050u;
		private const uint WindowWidth = 0x00281051u;
		private const uint Intercept = 0x00281052u;
		private const uint Slope = 0x00281053u;
		private const uint VoiLuts = 0x00283110u;
		private const uint RealWorldValueMapping = 0x00409096u;
		private const uint RealWorldIntercept = 0x00409224u;
		private const uint RealWorldSlope = 0x00409225u;
		private const uint ModalityTrafos = 0x20011068u;
		private const uint PresentationLuts = 0x20500010u;
		private const uint PresentationShape = 0x20500020u;

		/// <summary>
		/// The ZENNETO source for the first two tests: slope 2 and intercept -100 in a modality
		/// trafo, a window of centre 300 and width 400, and an inverse presentation shape. Each
		/// call builds a new object, so one conversion never sees another's writes.
		/// </summary>
		private static DataObject ZennetoMRImage()
		{
			return ConverterTests.Make("MRImage",
				ModalityTrafos, new IDataObject[] { ConverterTests.Make("ModalityGLTrafo", Slope, new[] { 2.0 }, Intercept, new[] { -100.0 }) },
				VoiLuts, new IDataObject[] { ConverterTests.Make("VOILUT", WindowCenter, new[] { 300.0 }, WindowWidth, new[] { 400.0 }) },
				PresentationShape, "INVERSE");
		}

		[Fact]
		public void ToDICOM99ImageWritesTheMergedVOI()
		{
			// an MR image with the EKG switch on: the rescale is folded into the window and kept as a real world value mapping
			DataObject settings = ConverterTests.Make("Settings", 0x30011002u, "0", 0x30011001u,
				new IDataObject[] { ConverterTests.Make("MRImage", 0x30011005u, "TRUE") });
			DataObject dicom = ConverterTests.Make("MRImage", SOPClass, MRImageStorage, BitsStored, (ushort)12);
			new LutConverter(ZennetoMRImage(), dicom, new TransferSettings(settings)).ToDICOM99Image();

			// With slope 2 and intercept -100, the window of 300/400 in rescaled units becomes
			// stored values: centre (300 - (-100)) / 2 = 200 and width 400 / 2 = 200. Slope and
			// intercept then leave the image and remain only in the real world value mapping.
			Assert.Equal(new[] { 200.0 }, dicom.GetDouble(WindowCenter));
			Assert.Equal(new[] { 200.0 }, dicom.GetDouble(WindowWidth));
			IDataObject mapping = Assert.Single(dicom.GetDataObject(RealWorldValueMapping));
			Assert.Equal(new[] { 2.0 }, mapping.GetDouble(RealWorldSlope));
			Assert.Equal(new[] { -100.0 }, mapping.GetDouble(RealWorldIntercept));
			Assert.False(dicom.HasAttribute(Slope) || dicom.HasAttribute(Intercept));
			// In this mode the inverse presentation shape is written as MONOCHROME1.
			Assert.Equal("MONOCHROME1", DAIUtil.GetStringValue(dicom, Photometric));

			// without the switch the rescale stays a rescale, the window is kept as it is; mode 2 keeps the photometry
			settings = ConverterTests.Make("Settings", 0x30011002u, "2");
			// A new target is built because the first conversion wrote into the previous one.
			dicom = ConverterTests.Make("MRImage", SOPClass, MRImageStorage, BitsStored, (ushort)12);
			new LutConverter(ZennetoMRImage(), dicom, new TransferSettings(settings)).ToDICOM99Image();

			Assert.Equal(new[] { 300.0 }, dicom.GetDouble(WindowCenter));
			Assert.Equal(new[] { 400.0 }, dicom.GetDouble(WindowWidth));
			Assert.Equal(new[] { 2.0 }, dicom.GetDouble(Slope));
			Assert.Equal(new[] { -100.0 }, dicom.GetDouble(Intercept));
			// Mode 2 writes no photometric interpretation, so the inverse shape does not show on
			// the image.
			Assert.False(dicom.HasAttribute(RealWorldValueMapping) || dicom.HasAttribute(Photometric));
		}

		[Fact]
		public void WithoutTransferSettingsTheImageGoesOutAsNoModeWereSet()
		{
			// an inverse presentation shape without LUTs: no mode, so the photometry is kept
			DataObject dicom = ConverterTests.Make("MRImage", SOPClass, MRImageStorage, BitsStored, (ushort)12);
			// The two-argument constructor passes no transfer settings.
			new LutConverter(ZennetoMRImage(), dicom).ToDICOM99Image();
			Assert.Equal(new[] { 300.0 }, dicom.GetDouble(WindowCenter));
			Assert.Equal(new[] { 2.0 }, dicom.GetDouble(Slope));
			Assert.False(dicom.HasAttribute(Photometric));

			// DICOM 2000: without Apply Preferred PS the ZENNETO image takes the window of the DICOM image
			DataObject zenneto = ConverterTests.Make("MRImage", ModalityTrafos, new IDataObject[] { ConverterTests.Make("ModalityGLTrafo", Slope, new[] { 2.0 }, Intercept, new[] { -100.0 }) });
			dicom = ConverterTests.Make("MRImage", SOPClass, MRImageStorage, BitsStored, (ushort)12, WindowCenter, "40", WindowWidth, "400");
			// Here the ZENNETO object is the one filled in. It has no VOI of its own, so the DICOM
			// window is copied into it. The DICOM object keeps its centre and gains the slope from
			// the modality trafo.
			new LutConverter(zenneto, dicom).ToDICOM2000Image();
			IDataObject voi = Assert.Single(zenneto.GetDataObject(VoiLuts));
			Assert.Equal(new[] { 40.0 }, voi.GetDouble(WindowCenter));
			Assert.Equal(new[] { 40.0 }, dicom.GetDouble(WindowCenter));
			Assert.Equal(new[] { 2.0 }, dicom.GetDouble(Slope));
		}

		[Fact]
		public void ToDICOM2000PSWritesAnInvertedPresentationLut()
		{
			DataObject ps = ConverterTests.Make("PresentationState");
			PresentationGLTrafo inverse = new PresentationGLTrafo();
			inverse.Inverse = true;
			// An 8-bit LUT of three entries 0, 100, 255, marked inverse. Setting it through
			// ZENNETOCodec puts it on ps, which the converter then uses as both source and target.
			inverse.AddLut(GLTrafoUtilsTests.MakeLut(8, new byte[] { 0, 100, 255 }));
			new ZENNETOCodec(ps).PresentationGLTrafo = inverse;

			new LutConverter(ps, ps).ToDICOM2000PS();

			Assert.False(ps.HasAttribute(PresentationShape));
			DataObject lut = (DataObject)Assert.Single(ps.GetDataObject(PresentationLuts));
			// The inverse flag goes into the data itself: each entry becomes 255 minus itself (0,
			// 100, 255 -> 255, 155, 0), and the shape attribute is removed. The descriptor reads 3
			// entries, first mapped value 0, 8 bits per entry.
			Assert.Equal(new ushort[] { 255, 155, 0 }, lut.GetValues<ushort>(0x00283006u));
			Assert.Equal(new ushort[] { 3, 0, 8 }, lut.GetValues<ushort>(0x00283002u));

			// no presentation trafo: DICOM gets the identity shape
			DataObject dicom = ConverterTests.Make("PresentationState");
			new LutConverter(ConverterTests.Make("PresentationState"), dicom).ToDICOM2000PS();
			// With no presentation trafo the converter writes only the shape, and writes it as
			// IDENTITY.
			Assert.Equal(new uint[] { PresentationShape }, dicom.AttributeTags);
			Assert.Equal("IDENTITY", DAIUtil.GetStringValue(dicom, PresentationShape));
		}

		[Fact]
		public void FromDICOM99ImageOfAMonochrome1ImageSetsInverse()
		{
			DataObject dicom = ConverterTests.Make("CTImage", Photometric, "MONOCHROME1", Slope, "1", Intercept, "-1024",
				WindowCenter, "40", WindowWidth, "400");
			DataObject zenneto = ConverterTests.Make("CTImage");

			new LutConverter(zenneto, dicom).FromDICOM99Image();

			IDataObject modality = Assert.Single(zenneto.GetDataObject(ModalityTrafos));
			Assert.Equal(new[] { 1.0 }, modality.GetDouble(Slope));
			Assert.Equal(new[] { -1024.0 }, modality.GetDouble(Intercept));
			IDataObject voi = Assert.Single(zenneto.GetDataObject(VoiLuts));
			Assert.Equal(new[] { 40.0 }, voi.GetDouble(WindowCenter));
			Assert.Equal(new[] { 400.0 }, voi.GetDouble(WindowWidth));
			// MONOCHROME1 on the way in becomes an inverse presentation shape.
			Assert.Equal("INVERSE", DAIUtil.GetStringValue(zenneto, PresentationShape));

			// no window: the image's presentation LUT is still taken
			dicom = ConverterTests.Make("CTImage", Slope, "1", Intercept, "-1024");
			PresentationGLTrafo lut = new PresentationGLTrafo();
			lut.AddLut(GLTrafoUtilsTests.MakeLut(8, new byte[] { 0, 100, 255 }));
			// The LUT is put on the DICOM image through DICOMCodec. Even with no window present,
			// the converter copies it into PresentationLuts.
			new DICOMCodec(dicom).PresentationGLTrafo = lut;
			zenneto = ConverterTests.Make("CTImage");
			new LutConverter(zenneto, dicom).FromDICOM99Image();
			Assert.Single(zenneto.GetDataObject(PresentationLuts));

			// a presentation shape in the private PS is taken as it is
			DataObject privatePS = ConverterTests.Make("PresentationState", PresentationShape, "IDENTITY");
			// The private presentation state is a sequence item under 0x20019000u. Its IDENTITY
			// shape wins over the image's MONOCHROME1, and nothing else is written.
			dicom = ConverterTests.Make("CTImage", Photometric, "MONOCHROME1", 0x20019000u, new IDataObject[] { privatePS });
			zenneto = ConverterTests.Make("CTImage");
			new LutConverter(zenneto, dicom).FromDICOM99Image();
			Assert.Equal(new uint[] { PresentationShape }, zenneto.AttributeTags);
			Assert.Equal("IDENTITY", DAIUtil.GetStringValue(zenneto, PresentationShape));
		}

		[Fact]
		public void RecalculateVoiReplacesARealWorldValueMappingByTheModalityTrafo()
		{
			// window 100/50 through slope 2, intercept 10: (100 - 10) / 2 = 45, 50 / 2 = 25
			DataObject mapping = ConverterTests.Make("LinearRealWorldValueMapping", RealWorldSlope, new[] { 2.0 }, RealWorldIntercept, new[] { 10.0 });
			DataObject image = ConverterTests.Make("MRImage", Slope, "1", Intercept, "0", WindowCenter, "100", WindowWidth, "50",
				RealWorldValueMapping, new IDataObject[] { mapping });

			new LutConverter(image, image).RecalculateVoi();

			// Slope, intercept and the mapping are all removed, leaving only the window. The
			// result comes from the mapping's values alone.
			Assert.Equal(new uint[] { WindowCenter, WindowWidth }, image.AttributeTags);
			Assert.Equal(new[] { 45.0 }, image.GetDouble(WindowCenter));
			Assert.Equal(new[] { 25.0 }, image.GetDouble(WindowWidth));

			DataObject ct = ConverterTests.Make("CTImage", WindowCenter, "100", RealWorldValueMapping, new IDataObject[] { mapping });
			new LutConverter(ct, ct).RecalculateVoi();
			// A CT image holding only a centre and a mapping comes back with both attributes as
			// they were.
			Assert.Equal(new uint[] { WindowCenter, RealWorldValueMapping }, ct.AttributeTags);
		}

		[Fact]
		public void ThePresentationStatesWindowGoesOutWithTheImage()
		{
			// a CT image with a PS of window 50/350, in mode 2 with Apply Preferred PS: the image takes the window
			DataObject ps = ConverterTests.Make("PresentationState",
				VoiLuts, new IDataObject[] { ConverterTests.Make("VOILUT", WindowCenter, new[] { 50.0 }, WindowWidth, new[] { 350.0 }) });
			DataObject ct = ConverterTests.Make("CTImage", SOPClass, "1.2.840.10008.5.1.4.1.1.2", BitsStored, (ushort)12, WindowCenter, "40", WindowWidth, "400");
			AttributeConverter converter = new AttributeConverter();
			// Init's first argument matches the mode in the settings. 0x30011010u is the switch
			// the comment above calls Apply Preferred PS.
			converter.Init(2, new TransferSettings(ConverterTests.Make("Settings", 0x30011002u, "2", 0x30011010u, "TRUE")));

			converter.Convert(ps, ct);

			// The presentation state's window of 50/350 replaces the image's 40/400.
			Assert.Equal(new[] { 50.0 }, ct.GetDouble(WindowCenter));
			Assert.Equal(new[] { 350.0 }, ct.GetDouble(WindowWidth));

			// mode 1 carries the PS's VOI into the private PS
			ct = ConverterTests.Make("CTImage", SOPClass, "1.2.840.10008.5.1.4.1.1.2", BitsStored, (ushort)12);
			converter.Init(1, new TransferSettings(ConverterTests.Make("Settings", 0x30011002u, "1")));
			converter.Convert(ps, ct);
			// The converter is reused after a second Init. The private PS sequence (0x20019000u)
			// gets one item, and its VoiLuts holds the presentation state's window.
			IDataObject voi = Assert.Single(DAIUtil.GetDataObjectArrayValue(DAIUtil.GetDataObjectArrayValue(ct, 0x20019000u)[0], VoiLuts));
			Assert.Equal(new[] { 350.0 }, voi.GetDouble(WindowWidth));
		}
	}
}
