/*
 * Runs the import processor over a stub source stream and records every PullObject result with the
 * parent, control and original values it returns by reference. Patient builds the tree, and
 * Processor connects it to the processor with fixed transfer settings. Pull collects up to a given
 * number of results and stops after the first null. The tests check the order and parentage of
 * what comes out. They also check how the multi-frame image is split into its single-frame images,
 * each with its share of the pixel bytes, and which presentation states are produced.
 */
using System.Collections.Generic;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Stubs.Repository;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// The import of a DICOM 2000 stream: patient, study, an MR series of an image and a multi-frame image made of two
	/// single-frame images (a frame of two bytes each), and a PR series with a PS of the image.
	/// </summary>
	public class DICOM2ZENNETOImageProcessorTests
	{
		private const string MR = "1.2.840.10008.5.1.4.1.1.4";
		private const uint SopInstanceUid = 0x00080018u;
		private const uint SeriesUid = 0x0020000Eu;
		private const uint Modality = 0x00080060u;
		private const uint ReferencedSeries = 0x00081115u;
		private const uint ReferencedImages = 0x00081140u;
		private const uint SFImages = 0x10011011u;
		private const uint DirtyFlag = 0x10011004u;
		private const uint PrivatePS = 0x20019000u;
		private const uint Mixing = 0x2001106Fu;
		private const uint GraphicLayers = 0x00700060u;

		/// <summary>
		/// Holds one PullObject result. Parent, Control and Original are plain fields so they can
		/// be passed by ref straight from the instance.
		/// </summary>
		private class Pulled
		{
			public IDataObject Object;
			public int Parent;
			public int Control;
			public bool Original;
		}

		private static DataObject Image(string sopInstanceUid, params object[] more)
		{
			// Every image starts with a fixed class UID, SOP instance UID, a string and two
			// doubles. The caller's pairs are appended after them with Concat and are applied in
			// that order.
			return ConverterTests.Make("MRImage", new object[] { 0x00080016u, MR, SopInstanceUid, sopInstanceUid, 0x00280004u, "MONOCHROME2",
				0x00281050u, new[] { 600.0 }, 0x00281051u, new[] { 1200.0 } }.Concat(more).ToArray());
		}

		private static DataObject SFHeader(string sopInstanceUid, uint frameNumber)
		{
			DataObject header = ConverterTests.Make("MRImage", 0x00080016u, MR, SopInstanceUid, sopInstanceUid);
			// Each header carries its own frame number under 0x2001107C, 1 or 2 in the multi-frame
			// image below.
			header.SetUInt32(0x2001107Cu, 8, 22, new[] { frameNumber });
			return header;
		}

		private static IDataObject[] SeriesReference(string seriesUid, params string[] sopInstanceUids)
		{
			// Every referenced image gets the MR class and its own UID, and all of them go into a
			// single series item under the given series UID.
			IDataObject[] images = sopInstanceUids.Select(uid => (IDataObject)ConverterTests.Make("ImageReference", 0x00081150u, MR, 0x00081155u, uid)).ToArray();
			return new IDataObject[] { ConverterTests.Make("SeriesReference", SeriesUid, seriesUid, ReferencedImages, images) };
		}

		/// <summary>the stream: patient 1, study 2, series 3, image 4, multi-frame image 5, PR series 6, PS 7</summary>
		private static DataObject Patient(DataObject image)
		{
			DataObject patient = ConverterTests.Make("Patient", 0x00100020u, "P1");
			DataObject study = ConverterTests.Make("Study", 0x0020000Du, "1.2");
			DataObject series = ConverterTests.Make("Series", SeriesUid, "1.2.3", Modality, "MR");
			DataObject prSeries = ConverterTests.Make("Series", SeriesUid, "1.2.9", Modality, "PR");
			patient.AddChild(study);
			study.AddChild(series);
			series.AddChild(image);
			// Number of frames "2" with four pixel bytes gives two bytes per frame. The two
			// SFImages headers provide the UIDs the split images carry.
			DataObject multiFrame = Image("1.2.3.5", 0x00280008u, "2", SFImages, new IDataObject[] { SFHeader("1.2.3.5.1", 1), SFHeader("1.2.3.5.2", 2) });
			DataItemsFactoryUtil.SetIBulkData(multiFrame, 0x7FE00010u, new byte[] { 1, 2, 3, 4 }, null);
			series.AddChild(multiFrame);
			study.AddChild(prSeries);
			prSeries.AddChild(ConverterTests.Make("PresentationState", SopInstanceUid, "1.2.9.1", ReferencedSeries, SeriesReference("1.2.3", "1.2.3.4")));
			return patient;
		}

		private static DICOM2ZENNETOImageProcessor Processor(DataObject patient, params object[] moreSettings)
		{
			// These are the base settings. Callers append further pairs, such as 0x30011016 FALSE
			// in the last test, after the fixed three.
			DataObject settings = ConverterTests.Make("TransferSettings", new object[] { 0x30011015u, "TRUE", 0x30011002u, "8", 0x30011003u, "2" }.Concat(moreSettings).ToArray());
			DICOM2ZENNETOImageProcessor processor = new DICOM2ZENNETOImageProcessor();
			// The import context is set before Init, with null for both of its arguments.
			processor.SetACPImportContext(null, null);
			processor.Init(new DicomSourceStream(patient), new TransferSettings(settings));
			return processor;
		}

		/// <summary>
		/// The null result is added to the list as well, so a list shorter than count ends with the
		/// end marker. If count is reached first, no null is pulled.
		/// </summary>
		private static List<Pulled> Pull(DICOM2ZENNETOImageProcessor processor, int count)
		{
			List<Pulled> pulled = new List<Pulled>();
			for (int i = 0; i < count; i++)
			{
				Pulled next = new Pulled();
				next.Object = processor.PullObject(ref next.Parent, ref next.Control, ref next.Original);
				pulled.Add(next);
				if (next.Object == null)
					break;
			}
			return pulled;
		}

		/// <summary>
		/// Turns every image reference of every referenced series into a "seriesUID/instanceUID"
		/// string, so the references of a PS can be compared as one array.
		/// </summary>
		private static string[] References(IDataObject ps)
		{
			return DAIUtil.GetDataObjectArrayValue(ps, ReferencedSeries)
				.SelectMany(series => DAIUtil.GetDataObjectArrayValue(series, ReferencedImages).Select(image => DAIUtil.GetStringValue(series, SeriesUid) + "/" + DAIUtil.GetStringValue(image, 0x00081155u)))
				.ToArray();
		}

		/// <summary>
		/// The end of the stream is a null object with parent -1 and control 2. The stop test shows
		/// that pulling again afterwards gives the same result.
		/// </summary>
		private static void AssertEnd(Pulled pulled)
		{
			Assert.Null(pulled.Object);
			Assert.Equal(-1, pulled.Parent);
			Assert.Equal(2, pulled.Control);
		}

		[Fact]
		public void ImportGivesTheImagesSplitThenThePRSeriesAndTheJoinedPresentationState()
		{
			// A limit of 20 is more than the 11 results, so the list ends with the end marker.
			List<Pulled> pulled = Pull(Processor(Patient(Image("1.2.3.4", DirtyFlag, "TRUE"))), 20);

			// 11 = the 7 stream objects, with the multi-frame image replaced by its 2 single-frame
			// images (8), plus a new PR series and PS (10), plus the end marker.
			Assert.Equal(11, pulled.Count);
			Assert.Equal(new[] { "Patient", "Study", "Series", "MRImage", "MRImage", "MRImage", "Series", "PresentationState", "Series", "PresentationState" },
				pulled.Take(10).Select(p => p.Object.Type));
			Assert.Equal(new[] { 0, 1, 2, 3, 3, 3, 2, 6, 2, 9 }, pulled.Take(10).Select(p => p.Parent));
			// Only the new PR series and its PS are flagged as not original.
			Assert.Equal(new[] { true, true, true, true, true, true, true, true, false, false }, pulled.Take(10).Select(p => p.Original));
			// the multi-frame image comes as its single-frame images, which carry no sequence to split again
			Assert.Equal(new[] { "1.2.3.4", "1.2.3.5.1", "1.2.3.5.2" }, pulled.Skip(3).Take(3).Select(p => DAIUtil.GetStringValue(p.Object, SopInstanceUid)));
			Assert.All(pulled.Skip(3).Take(3), p => Assert.False(p.Object.HasAttribute(SFImages)));
			// each with the pixels of its frame
			Assert.Equal(new[] { new byte[] { 1, 2 }, new byte[] { 3, 4 } }, pulled.Skip(4).Take(2).Select(p => ((DataObject)p.Object).GetValues<byte>(0x7FE00010u)));
			// The dirty flag set on the plain image is dropped during import.
			Assert.False(pulled[3].Object.HasAttribute(DirtyFlag));
			// the PS of the stream keeps its reference; the PR series made is new, its PS joins those of the three images
			Assert.Equal(new[] { "1.2.3/1.2.3.4" }, References(pulled[7].Object));
			Assert.Equal("PR", DAIUtil.GetStringValue(pulled[8].Object, Modality));
			// The new series gets a UID of its own, different from the MR series UID.
			Assert.NotEqual("1.2.3", DAIUtil.GetStringValue(pulled[8].Object, SeriesUid));
			Assert.Equal(new[] { "1.2.3/1.2.3.4", "1.2.3/1.2.3.5.1", "1.2.3/1.2.3.5.2" }, References(pulled[9].Object).OrderBy(reference => reference));
			// The joined PS comes back with control 1, unlike the end marker's 2.
			Assert.Equal(1, pulled[9].Control);
			AssertEnd(pulled[10]);
		}

		[Fact]
		public void AMultiFrameImageWithoutNumberOfFramesHasAFrameForEachOfItsSingleFrameImages()
		{
			DataObject patient = Patient(Image("1.2.3.4"));
			// Children[0] of the patient is the study, and its Children[0] is the MR series.
			// Children[1] of that series is the multi-frame image.
			DataObject series = (DataObject)((DataObject)patient.Children[0]).Children[0];
			((DataObject)series.Children[1]).RemoveTag(0x00280008u);
			List<Pulled> pulled = Pull(Processor(patient), 20);

			// Without a number of frames, the split still gives two images of two bytes each, one
			// for each SFImages item.
			Assert.Equal(new[] { "1.2.3.5.1", "1.2.3.5.2" }, pulled.Skip(4).Take(2).Select(p => DAIUtil.GetStringValue(p.Object, SopInstanceUid)));
			Assert.Equal(new[] { new byte[] { 1, 2 }, new byte[] { 3, 4 } }, pulled.Skip(4).Take(2).Select(p => ((DataObject)p.Object).GetValues<byte>(0x7FE00010u)));
		}

		[Fact]
		public void StopPullFromSourceGivesTheObjectsMadeSoFarThenEnds()
		{
			DICOM2ZENNETOImageProcessor processor = Processor(Patient(Image("1.2.3.4")));
			// Four pulls stop after the patient, study, series and the first image.
			Pull(processor, 4);
			processor.StopPullFromSource();
			// After the stop, only the new PR series and a PS joining the one image pulled so far
			// come out, followed by the end marker.
			List<Pulled> pulled = Pull(processor, 5);

			Assert.Equal(3, pulled.Count);
			Assert.Equal("PR", DAIUtil.GetStringValue(pulled[0].Object, Modality));
			Assert.Equal(new[] { "1.2.3/1.2.3.4" }, References(pulled[1].Object));
			Assert.Equal(5, pulled[1].Parent);
			AssertEnd(pulled[2]);
			AssertEnd(Pull(processor, 1)[0]);
		}

		/// <summary>
		/// An image with graphic layers and a PS of its own gets that PS apart (DICOM import), with the layers and without the
		/// mixing items of kind SLW; the single-frame images get a joined one. With PASTPresentationState FALSE none is made.
		/// </summary>
		[Fact]
		public void AnImageBringingItsPresentationStateKeepsItApartAndNoneIsMadeWhenTheSettingsSayNo()
		{
			// One SLW and one LOG mixing item; only LOG is expected to reach the imported PS.
			DataObject mixing = ConverterTests.Make("Mixing", 0x20011037u, "SLW");
			DataObject privatePS = ConverterTests.Make("PSComposite", ReferencedImages, DAIUtil.GetDataObjectArrayValue(SeriesReference("1.2.3", "1.2.3.4")[0], ReferencedImages),
				Mixing, new IDataObject[] { mixing, ConverterTests.Make("Mixing", 0x20011037u, "LOG") });
			IDataObject[] layers = { ConverterTests.Make("GraphicsLayer", 0x00700002u, "L1", 0x00700062u, "1") };
			// The image carries its own PS under PrivatePS plus one graphic layer. Both are
			// removed from the pulled image.
			List<Pulled> pulled = Pull(Processor(Patient(Image("1.2.3.4", PrivatePS, new IDataObject[] { privatePS }, GraphicLayers, layers))), 20);

			Assert.False(pulled[3].Object.HasAttribute(PrivatePS));
			Assert.False(pulled[3].Object.HasAttribute(GraphicLayers));
			// After the stream's PS at position 7 come the new series and two PSs: first the
			// joined one for the two single-frame images, then the image's own.
			IDataObject[] made = pulled.Skip(8).TakeWhile(p => p.Object != null).Select(p => p.Object).ToArray();
			Assert.Equal(new[] { "Series", "PresentationState", "PresentationState" }, made.Select(o => o.Type));
			IDataObject imported = made[2];
			Assert.Equal(new[] { "L1" }, DAIUtil.GetDataObjectArrayValue(imported, GraphicLayers).Select(layer => DAIUtil.GetStringValue(layer, 0x00700002u)));
			Assert.Equal(new[] { "LOG" }, DAIUtil.GetDataObjectArrayValue(imported, Mixing).Select(item => DAIUtil.GetStringValue(item, 0x20011037u)));
			Assert.Equal(new[] { "1.2.3/1.2.3.5.1", "1.2.3/1.2.3.5.2" }, References(made[1]).OrderBy(reference => reference));

			// With 0x30011016 set to FALSE no series or PS is made, which leaves the 8 pulled
			// objects and the end marker.
			pulled = Pull(Processor(Patient(Image("1.2.3.4")), 0x30011016u, "FALSE"), 20);
			Assert.Equal(9, pulled.Count);
			AssertEnd(pulled[8]);
		}
	}
}
