/*
 * Checks the IReferenceConversion that the broker creates for "DEFAULT", which converts image
 * references between single-frame MR images and the multi-frame image 9.9 whose frames they are.
 * MappedConverter calls ClearHashMapping, sets patient P1 and registers three single-frame images
 * as frames 1, 2 and 3 of 9.9. ConvertMFReference2SFReference then turns frame references into
 * image references and leaves its input as it was. The reverse direction first needs a UID mapping
 * and a frame registration for each image. It then rewrites presentation states and reports in
 * place, folding image references into frame lists of 9.9. Mappings belong to the active patient
 * ID.
 */
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Image references between single-frame images and the multi-frame image made of them.
	/// </summary>
	public class ReferenceConverterTests
	{
		private const uint ReferencedSeries = 0x00081115u;
		private const uint ReferencedImages = 0x00081140u;
		private const uint ReferencedClass = 0x00081150u;
		private const uint ReferencedInstance = 0x00081155u;
		private const uint ReferencedFrames = 0x00081160u;
		private const uint ReferencedSOPs = 0x00081199u;
		private const uint Content = 0x0040A730u;
		/// <summary>
		/// SOP class UIDs of the multi-frame and single-frame MR images and of a CT image.
		/// </summary>
		private const string MFClass = "1.2.840.10008.5.1.4.1.1.4.1";
		private const string SFClass = "1.2.840.10008.5.1.4.1.1.4";
		private const string CTClass = "1.2.840.10008.5.1.4.1.1.2";

		/// <summary>
		/// The frame number, kept in a private tag, is the frame this image becomes in 9.9, so 1.1,
		/// 1.2 and 1.3 are registered below as frames 1, 2 and 3.
		/// </summary>
		private static DataObject SFImage(string uid, uint frameNumber)
		{
			DataObject image = ConverterTests.Make("MRImage", 0x00080018u, uid);
			image.SetUInt32(0x2001107Cu, 7, 22, new[] { frameNumber });
			return image;
		}

		private static DataObject Reference(string sopClass, string uid, params int[] frames)
		{
			DataObject reference = ConverterTests.Make("ImageReference", ReferencedClass, sopClass, ReferencedInstance, uid);
			if (frames.Length > 0)
				reference.SetInt32(ReferencedFrames, 6, 9, frames);
			return reference;
		}

		/// <summary>
		/// One series reference holding all the given image references, wrapped in a data object of
		/// the given type.
		/// </summary>
		private static DataObject PS(string type, params IDataObject[] references)
		{
			DataObject series = ConverterTests.Make("SeriesReference", ReferencedImages, references);
			return ConverterTests.Make(type, ReferencedSeries, new IDataObject[] { series });
		}

		/// <summary>
		/// The UIDs are sorted, so the asserts do not depend on the order in which the conversion
		/// writes references.
		/// </summary>
		private static string[] Instances(IDataObject ps)
		{
			return References(ps).Select(reference => DAIUtil.GetStringValue(reference, ReferencedInstance)).OrderBy(uid => uid).ToArray();
		}

		private static IDataObject[] References(IDataObject ps)
		{
			return DAIUtil.GetDataObjectArrayValue(DAIUtil.GetDataObjectArrayValue(ps, ReferencedSeries)[0], ReferencedImages);
		}

		private static IReferenceConversion MappedConverter()
		{
			// ClearHashMapping runs before anything is registered.
			IReferenceConversion converter = (IReferenceConversion)Broker.CreateInstance("IReferenceConversion", "DEFAULT");
			converter.ClearHashMapping();
			converter.ActivePatientID = "P1";
			converter.SetMappingForMFReference(new[] { SFImage("1.1", 1), SFImage("1.2", 2), SFImage("1.3", 3) }, "9.9");
			return converter;
		}

		[Fact]
		public void MultiFrameReferencesBecomeReferencesOfTheFramesImagesAndBack()
		{
			IReferenceConversion converter = MappedConverter();
			// Frames 1 and 3 of 9.9, which map to 1.1 and 1.3.
			DataObject mfPS = PS("PresentationState", Reference(MFClass, "9.9", 1, 3));

			IDataObject sfPS = converter.ConvertMFReference2SFReference(mfPS, true);

			Assert.Equal(new[] { "1.1", "1.3" }, Instances(sfPS));
			Assert.All(References(sfPS), reference => Assert.Equal(SFClass, DAIUtil.GetStringValue(reference, ReferencedClass)));
			// The input keeps its multi-frame reference.
			Assert.Equal(new[] { "9.9" }, Instances(mfPS));

			// The reverse direction is set up through the concrete ReferenceConverter.
			ReferenceConverter back = (ReferenceConverter)converter;
			// Each single-frame image is first mapped to 9.9 by its UID, then registered with its
			// frame number.
			foreach (DataObject sfImage in new[] { SFImage("1.1", 1), SFImage("1.3", 3) })
			{
				back.SetSOPInstanceUIDMappingForSFReference(DAIUtil.GetStringValue(sfImage, 0x00080018u), "9.9");
				back.SetMappingForSFReference(sfImage);
			}
			// A Settings object whose MRImage item carries TRUE, the setting under which MR
			// references are converted here.
			DataObject mrMayBeConverted = ConverterTests.Make("MRImage", 0x3001108Au, "TRUE");
			DataObject settings = ConverterTests.Make("Settings", 0x30011001u, new IDataObject[] { mrMayBeConverted });
			// The single-frame references come in the order 1.3, then 1.1, with an unmapped CT
			// reference between them.
			DataObject composite = PS("PSComposite", Reference(SFClass, "1.3"), Reference(CTClass, "5.5"), Reference(SFClass, "1.1"));
			bool converted;

			// Converts the composite in place and reports through converted whether anything
			// changed.
			back.ConvertSFReference2MFReference(composite, settings, Dictionary.ZENNETODictionary, null, out converted);

			Assert.True(converted);
			// 1.3 and 1.1 merge into one reference to 9.9 that lists frames 1 and 3 in ascending
			// order, while the CT reference stays as it was.
			Assert.Equal(new[] { "5.5", "9.9" }, Instances(composite));
			IDataObject mfReference = References(composite).Single(reference => DAIUtil.GetStringValue(reference, ReferencedInstance) == "9.9");
			Assert.Equal(MFClass, DAIUtil.GetStringValue(mfReference, ReferencedClass));
			Assert.Equal(new[] { 1, 3 }, DAIUtil.GetInt32ArrayValue(mfReference, ReferencedFrames));
		}

		[Fact]
		public void AReferenceWithoutSopClassIsKeptWhenFramesBecomeImages()
		{
			IReferenceConversion converter = MappedConverter();
			// The reference to 5.5 has no SOP class but still comes through, and frame 2 becomes
			// image 1.2.
			DataObject mfPS = PS("PresentationState", Reference(MFClass, "9.9", 2), ConverterTests.Make("ImageReference", ReferencedInstance, "5.5"));

			Assert.Equal(new[] { "1.2", "5.5" }, Instances(converter.ConvertMFReference2SFReference(mfPS, true)));
		}

		private static DataObject ContentItem(params object[] tagsAndValues)
		{
			return ConverterTests.Make("ContentItem", tagsAndValues);
		}

		/// <summary>
		/// Uses the same settings as the first test and returns the flag that the conversion sets.
		/// </summary>
		private static bool ConvertReport(ReferenceConverter converter, DataObject report)
		{
			DataObject mrMayBeConverted = ConverterTests.Make("MRImage", 0x3001108Au, "TRUE");
			DataObject settings = ConverterTests.Make("Settings", 0x30011001u, new IDataObject[] { mrMayBeConverted });
			bool converted;
			converter.ConvertSFReference2MFReference(report, settings, Dictionary.ZENNETODictionary, null, out converted);
			return converted;
		}

		[Fact]
		public void AReportWithReferencesOnlyInNestedContentIsConverted()
		{
			ReferenceConverter converter = (ReferenceConverter)MappedConverter();
			DataObject sfImage = SFImage("1.3", 3);
			converter.SetSOPInstanceUIDMappingForSFReference("1.3", "9.9");
			converter.SetMappingForSFReference(sfImage);
			// The reference sits two levels down in the content sequences, with nothing at the
			// report's top level.
			DataObject image = ContentItem(ReferencedSOPs, new IDataObject[] { Reference(SFClass, "1.3") });
			DataObject report = ConverterTests.Make("BSRComposite", Content, new IDataObject[] { ContentItem(Content, new IDataObject[] { image }) });

			Assert.True(ConvertReport(converter, report));
			IDataObject reference = DAIUtil.GetDataObjectArrayValue(image, ReferencedSOPs).Single();
			// Image 1.3 was registered as frame 3, so its reference becomes frame 3 of 9.9.
			Assert.Equal("9.9", DAIUtil.GetStringValue(reference, ReferencedInstance));
			Assert.Equal(new[] { 3 }, DAIUtil.GetInt32ArrayValue(reference, ReferencedFrames));
		}

		[Fact]
		public void AReportReferenceToAnImageMappedFrameByFrameIsConverted()
		{
			ReferenceConverter converter = (ReferenceConverter)MappedConverter();
			// image 2.0 holds frames 4 and 5 of the multi-frame image
			DataObject sfImage = ConverterTests.Make("MRImage", 0x00080018u, "2.0", 0x1001100Eu, new IDataObject[] { SFImage("2.0", 4), SFImage("2.0", 5) });
			converter.SetSOPInstanceUIDMappingForSFReference("2.0", "9.9");
			// In frame-by-frame registration, the frame items of 2.0 carry the frame numbers 4 and
			// 5.
			converter.SetMappingForSFFrameReference(sfImage);
			// Frame 2 of image 2.0 is its second frame item, with frame number 5, so the reference
			// becomes frame 5 of 9.9.
			DataObject image = ContentItem(ReferencedSOPs, new IDataObject[] { Reference(SFClass, "2.0", 2) });
			DataObject report = ConverterTests.Make("BSRComposite", Content, new IDataObject[] { image });

			Assert.True(ConvertReport(converter, report));
			IDataObject reference = DAIUtil.GetDataObjectArrayValue(image, ReferencedSOPs).Single();
			Assert.Equal("9.9", DAIUtil.GetStringValue(reference, ReferencedInstance));
			Assert.Equal(MFClass, DAIUtil.GetStringValue(reference, ReferencedClass));
			Assert.Equal(new[] { 5 }, DAIUtil.GetInt32ArrayValue(reference, ReferencedFrames));
		}

		[Fact]
		public void AnotherPatientHasItsOwnMappings()
		{
			// MappedConverter registers the frames under P1, and the old-to-new UID mapping below
			// is recorded under P1 too.
			IReferenceConversion converter = MappedConverter();
			((ReferenceConverter)converter).SetOld2NewSopInstanceMapping("1.1", "2.1");
			DataObject mfPS = PS("PresentationState", Reference(MFClass, "9.9", 2));

			// P2 has no mappings, so frame 2 of 9.9 stays as it is and 1.1 has no new UID.
			converter.ActivePatientID = "P2";
			Assert.Equal(new[] { "9.9" }, Instances(converter.ConvertMFReference2SFReference(mfPS, true)));
			Assert.Null(((ReferenceConverter)converter).GetNewSopInstanceUIDForOldSopInstance("1.1"));

			// Back under P1, both the frame mapping and the UID mapping are found again.
			converter.ActivePatientID = "P1";
			Assert.Equal(new[] { "1.2" }, Instances(converter.ConvertMFReference2SFReference(mfPS, true)));
			Assert.Equal(new[] { "2.1" }, ((ReferenceConverter)converter).GetNewSopInstanceUIDForOldSopInstance("1.1").Cast<string>());
		}

		[Fact]
		public void AFrameWithoutItsImageFails()
		{
			IReferenceConversion converter = MappedConverter();
			// Frame 4 was never registered, since only frames 1 to 3 are.
			DataObject mfPS = PS("PresentationState", Reference(MFClass, "9.9", 2, 4));

			Assert.Throws<FailException>(() => converter.ConvertMFReference2SFReference(mfPS, false));
		}
	}
}
