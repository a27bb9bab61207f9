/*
 * Checks PresentationStateRepair, which rewrites a presentation state to fit the images an export
 * pulled. Pulled builds the repair object and sets its UIDManager. Then, for each pulled image, it
 * caches the image's UIDs under a series UID and after that its LUTs, and Repair is called on the
 * original. The tests check that series without pulled images are dropped or filled from a
 * repository client, and that modality and VOI LUT items are built from the pulled images. They
 * also check that a changed state gets a new SOP instance UID while the original stays as it was.
 */
using System.Collections.Generic;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Stubs.Repository;
using static Zentevik.EvvaVex.Private.Viewing.Process.Tests.PresentationStateSplitterTests;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Repairing a presentation state against the images an export pulled.
	/// </summary>
	public class PresentationStateRepairTests
	{
		private const uint ModalityLut = 0x20011068u;
		/// <summary>
		/// Same tag as Voi in the splitter tests, so an image's window and a presentation state's
		/// window items sit in sequences of the same tag.
		/// </summary>
		private const uint VoiLut = 0x00283110u;
		private const uint WindowCenter = 0x00281050u;
		private const uint WindowWidth = 0x00281051u;
		private const uint RescaleSlope = 0x00281053u;
		private const uint RescaleIntercept = 0x00281052u;

		/// <summary>
		/// An MR image as the export pulls it: its modality LUT an item of the private modality sequence, its
		/// window an item of the VOI LUT Sequence.
		/// </summary>
		private static DataObject Image(string uid, double slope, double center)
		{
			// The intercept is always -100 and the width twice the center, so Image("A", 2, 300)
			// has slope 2, intercept -100, center 300 and width 600.
			return ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, uid,
				ModalityLut, new IDataObject[] { ConverterTests.Make("ModalityGLTrafo", RescaleSlope, new[] { slope }, RescaleIntercept, new[] { -100.0 }) },
				VoiLut, new IDataObject[] { ConverterTests.Make("VOILUT", WindowCenter, new[] { center }, WindowWidth, new[] { 2 * center }) });
		}

		/// <summary>
		/// A null pullTree leaves the repair without a repository client, so a series that lists no
		/// images cannot be filled and is dropped.
		/// </summary>
		private static PresentationStateRepair Pulled(IPullFromLeafClient pullTree, string seriesUid, params DataObject[] images)
		{
			PresentationStateRepair repair = new PresentationStateRepair(pullTree);
			// Repair takes the new SOP instance UIDs it gives from this manager.
			repair.UIDManager = new UIDManager(0);
			foreach (DataObject image in images)
			{
				repair.CacheUIDsforRepair(image, seriesUid);
				repair.CacheImageLUTs(image);
			}
			return repair;
		}

		private static string[] SeriesUids(IDataObject presentationState)
		{
			return Values(presentationState, ReferencedSeries, SeriesUid);
		}

		private static string Uid(IDataObject dataObject)
		{
			return DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_INSTANCE_UID);
		}

		[Fact]
		public void RepairDropsTheImagesNotPulledAndGivesTheirLutsToThePulledOnes()
		{
			// series 1.1 with A and B, series 1.2 with C; a window of 40 for B only
			DataObject original = ConverterTests.Make("PresentationState", DataSetTags.SOP_INSTANCE_UID, "9.9",
				ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A"), ImageReference("B")), SeriesReference("1.2", ImageReference("C")) },
				Voi, new IDataObject[] { Aspect("SoftcopyVOILUT", WindowCenter, "40", "B") });

			// A and B are pulled from 1.1 with slope 2 and centers 300 and 50; C is not pulled, so
			// series 1.2 drops out.
			IDataObject repaired = Pulled(null, "1.1", Image("A", 2, 300), Image("B", 2, 50)).Repair(original, null);

			// The references changed, so the repaired state gets a new SOP instance UID.
			Assert.NotEqual("9.9", Uid(repaired));
			Assert.Equal(new[] { "1.1" }, SeriesUids(repaired));
			Assert.Equal(new[] { "A", "B" }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(repaired, ReferencedSeries)[0]));
			// A and B share one modality LUT; B keeps its own window, A gets its image's
			IDataObject modality = DAIUtil.GetDataObjectArrayValue(repaired, ModalityLut).Single();
			Assert.Equal(new[] { 2.0 }, modality.GetDouble(RescaleSlope));
			Assert.Equal(new[] { "A", "B" }, ReferencedUids(modality));
			// B already had a window in the original, so its image's own center of 50 is not
			// added; A had none and gets its image's center of 300 in a second item.
			IDataObject[] windows = DAIUtil.GetDataObjectArrayValue(repaired, Voi);
			Assert.Equal(2, windows.Length);
			Assert.Equal(new[] { "B" }, ReferencedUids(windows[0]));
			Assert.Equal(new[] { 300.0 }, windows[1].GetDouble(WindowCenter));
			Assert.Equal(new[] { "A" }, ReferencedUids(windows[1]));
			// the original is left as it was
			Assert.Equal("9.9", Uid(original));
			Assert.Equal(new[] { "1.1", "1.2" }, SeriesUids(original));

			// nothing to repair: the presentation state keeps its UID
			DataObject a = ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, "A");
			Assert.Equal("9.9", Uid(Pulled(null, "1.1", a).Repair(original, null)));

			// A is given a new UID by the export (lossy compression): the presentation state follows it
			PresentationStateRepair repair = Pulled(null, "1.1");
			DataItemsFactoryUtil.SetIString(a, DataSetTags.SOP_INSTANCE_UID, "A2");
			// The first call passes the UID that A had before the export, and the second registers
			// the image as pulled into 1.1, the way Pulled does.
			repair.CacheUIDsforRepair(a, "1.1", "A");
			repair.CacheUIDsforRepair(a, "1.1");
			Assert.Equal(new[] { "A2" }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(repair.Repair(original, null), ReferencedSeries)[0]));
		}

		[Fact]
		public void AnMRImageWithoutModalityLutGetsItsRealWorldValueMapping()
		{
			// The original references only image D of series 1.1.
			DataObject original = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("D")) });
			// D has no private modality sequence; its mapping item carries the values that come
			// back below as slope 2 and intercept 5.
			DataObject d = ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, "D",
				0x00409096u, new IDataObject[] { ConverterTests.Make("LinearRealWorldValueMapping", 0x00409225u, new[] { 2.0 }, 0x00409224u, new[] { 5.0 }) },
				VoiLut, new IDataObject[] { ConverterTests.Make("VOILUT", WindowCenter, new[] { 45.0 }, WindowWidth, new[] { 80.0 }) });

			IDataObject repaired = Pulled(null, "1.1", d).Repair(original, null);
			IDataObject modality = DAIUtil.GetDataObjectArrayValue(repaired, ModalityLut).Single();
			Assert.Equal(new[] { 2.0 }, modality.GetDouble(RescaleSlope));
			Assert.Equal(new[] { 5.0 }, modality.GetDouble(RescaleIntercept));
			// the window recalculated through the rescale: (45 - 5) / 2, 80 / 2, and no second window from the image's own
			IDataObject window = DAIUtil.GetDataObjectArrayValue(repaired, Voi).Single();
			Assert.Equal(new[] { 20.0 }, window.GetDouble(WindowCenter));
			Assert.Equal(new[] { 40.0 }, window.GetDouble(WindowWidth));
		}

		[Fact]
		public void AVoiLutOfLookupTablesIsRepairedAsAVoiLut()
		{
			DataObject original = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("E")) });
			DataObject lut = ConverterTests.Make("Lut");
			// The two SetUInt16 calls fill the table item; only the second call's values are
			// checked after the repair.
			lut.SetUInt16(0x00283002u, 3, 24, new ushort[] { 3, 0, 8 });
			lut.SetUInt16(0x00283006u, 3, 24, new ushort[] { 0, 100, 255 });
			// E carries no center or width, only a lookup table inside its VOI LUT item.
			DataObject e = ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, "E",
				VoiLut, new IDataObject[] { ConverterTests.Make("VOILUT", 0x00283010u, new IDataObject[] { lut }) });

			// The repaired state holds exactly one VOI item, built from E's table.
			IDataObject window = DAIUtil.GetDataObjectArrayValue(Pulled(null, "1.1", e).Repair(original, null), Voi).Single();
			// A table is repaired into an item of this type, with the table copied into it.
			Assert.Equal("NonLinearVOIGLTrafo", window.Type);
			Assert.Equal(new ushort[] { 0, 100, 255 }, ((DataObject)DAIUtil.GetDataObjectArrayValue(window, 0x00283010u)[0]).GetValues<ushort>(0x00283006u));
			Assert.Equal(new[] { "E" }, ReferencedUids(window));
		}

		[Fact]
		public void ASeriesWithoutImageListIsFilledFromTheRepositoryOrDropped()
		{
			// series 1.2 was not pulled and its reference lists no images
			DataObject original = ConverterTests.Make("PresentationState", DataSetTags.SOP_INSTANCE_UID, "9.9",
				ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A")), ConverterTests.Make("ImagesPerSeriesReference", SeriesUid, "1.2") });
			DataObject a = ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, "A");

			// With a repository client, the empty reference to series 1.2 is filled with C, the
			// only image the repository holds there. C's slope of 3 gives the modality item; A has
			// no LUT, so the item lists only C.
			IDataObject repaired = Pulled(Repository(), "1.1", a).Repair(original, null);
			Assert.NotEqual("9.9", Uid(repaired));
			Assert.Equal(new[] { "1.1", "1.2" }, SeriesUids(repaired));
			Assert.Equal(new[] { "C" }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(repaired, ReferencedSeries)[1]));
			IDataObject modality = DAIUtil.GetDataObjectArrayValue(repaired, ModalityLut).Single();
			Assert.Equal(new[] { 3.0 }, modality.GetDouble(RescaleSlope));
			Assert.Equal(new[] { "C" }, ReferencedUids(modality));

			// Without a client, series 1.2 has nothing to fill it and is removed; the state still
			// changes, so its UID is new again.
			repaired = Pulled(null, "1.1", a).Repair(original, null);
			Assert.NotEqual("9.9", Uid(repaired));
			Assert.Equal(new[] { "1.1" }, SeriesUids(repaired));

			// nothing pulled from any series it references: the series is looked up in the study
			DataObject examination = ConverterTests.Make("Examination");
			ConverterTests.Make("Study").AddChild(examination);
			// Series 1.2 with image C lies in the same examination as series 1.3, which holds the
			// state itself.
			DataObject series = ConverterTests.Make("Series", SeriesUid, "1.2");
			examination.AddChild(series);
			series.AddChild(ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, "C"));
			DataObject psSeries = ConverterTests.Make("Series", SeriesUid, "1.3");
			examination.AddChild(psSeries);
			original = ConverterTests.Make("PresentationState", DataSetTags.SOP_INSTANCE_UID, "9.9",
				ReferencedSeries, new IDataObject[] { ConverterTests.Make("ImagesPerSeriesReference", SeriesUid, "1.2") });
			psSeries.AddChild(original);
			// A is pulled into 1.1, but the state references only series 1.2.
			repaired = Pulled(null, "1.1", a).Repair(original, null);
			Assert.NotEqual("9.9", Uid(repaired));
			// The repaired state ends with no Referenced Series attribute at all.
			Assert.False(repaired.HasAttribute(ReferencedSeries));
		}

		/// <summary>
		/// A client of a repository that holds image C of series 1.2, whose modality LUT has a slope of 3.
		/// </summary>
		private static PullFromLeafClient Repository()
		{
			// Each Store returns the stored node that serves as parent of the next, which builds
			// Study, Examination, Series 1.2 and image C.
			InMemoryRepository repository = new InMemoryRepository();
			StoredObject examination = repository.Store(repository.Store(null, ConverterTests.Make("Study")), ConverterTests.Make("Examination"));
			StoredObject series = repository.Store(examination, ConverterTests.Make("Series", SeriesUid, "1.2"));
			repository.Store(series, Image("C", 3, 50));
			return new PullFromLeafClient(repository);
		}
	}
}
