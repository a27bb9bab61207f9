/*
 * Checks that image-specific presentation states are merged back into one, either a new state or
 * an existing original. A state array and an image array are passed side by side, and the state at
 * each position stands for the image at that position, so one state can serve several images. The
 * reference builders and tag constants come from the splitter tests through the static using, and
 * Item picks an aspect item by a tag value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using static Zentevik.EvvaVex.Private.Viewing.Process.Tests.PresentationStateSplitterTests;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Joining image-specific presentation states into one.
	/// </summary>
	public class PresentationStateJoinTests
	{
		/// <summary>
		/// Sequence tag of the mixing items in the import test.
		/// </summary>
		private const uint Mixing = 0x2001106Fu;
		/// <summary>
		/// Tag under which the join puts an image's ROID into that image's reference item.
		/// </summary>
		private const uint RoidTag = 0x10011002u;

		/// <summary>
		/// A null parent leaves the series outside any study tree.
		/// </summary>
		private static DataObject Series(DataObject parent, string uid, params DataObject[] images)
		{
			DataObject series = ConverterTests.Make("Series", SeriesUid, uid);
			parent?.AddChild(series);
			foreach (DataObject image in images)
				series.AddChild(image);
			return series;
		}

		private static DataObject Image(string uid)
		{
			return ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, uid);
		}

		/// <summary>
		/// Single throws when no item or several items carry the value, so each lookup also asserts
		/// that the value is unique in its sequence.
		/// </summary>
		private static IDataObject Item(IDataObject presentationState, uint sequence, uint tag, string value)
		{
			return DAIUtil.GetDataObjectArrayValue(presentationState, sequence).Single(item => DAIUtil.GetStringValue(item, tag) == value);
		}

		[Fact]
		public void JoiningTheSplitPresentationStatesGivesAspectsWithTheirImages()
		{
			DataObject a = Image("A"), b = Image("B"), c = Image("C");
			a.ROID = "roid-A";
			Series(null, "1.1", a, b);
			Series(null, "1.2", c);
			// The split yields the C-only state at index 0 and the A-and-B state at index 1.
			IList<IDataObject> split = new PresentationStateUtilities().SplitPresentationState(TwoSeriesPresentationState(), null);

			// The A-and-B state is passed once for A and once for B, and the C state is passed for
			// C.
			IDataObject joined = new PresentationStateJoin(new[] { split[1], split[1], split[0] }, new IDataObject[] { a, b, c })
				.JoinImageSpecificPresentationStates(new DataObjectFactory());

			IDataObject[] series = DAIUtil.GetDataObjectArrayValue(joined, ReferencedSeries);
			Assert.Equal(new[] { "1.1", "1.2" }, series.Select(item => DAIUtil.GetStringValue(item, SeriesUid)));
			Assert.Equal(new[] { "A", "B" }, ReferencedUids(series[0]));
			Assert.Equal(new[] { "C" }, ReferencedUids(series[1]));
			IDataObject[] imagesOfFirst = DAIUtil.GetDataObjectArrayValue(series[0], ReferencedImages);
			// Only A has a ROID, so only A's reference carries one.
			Assert.Equal("roid-A", DAIUtil.GetStringValue(imagesOfFirst[0], RoidTag));
			Assert.False(imagesOfFirst[1].HasAttribute(RoidTag));

			// The rotation and the window covered every image of the A-and-B part, and they list A
			// and B again now that the joined state also covers C.
			Assert.Equal(new[] { "A", "B" }, ReferencedUids(Item(joined, Spatial, 0x00700042u, "90")));
			Assert.Equal(new[] { "A", "B" }, ReferencedUids(Item(joined, Voi, 0x00281050u, "40")));
			// Overlay and text applied to all images of both parts, so they come back without an
			// image list.
			Assert.Empty(ReferencedUids(Item(joined, Overlay, 0x60003000u, "bits")));
			Assert.Empty(ReferencedUids(Item(joined, Annotation, 0x00700006u, "text")));
			Assert.Equal(new[] { "C" }, ReferencedUids(Item(joined, Annotation, 0x00700006u, "arrow")));
			// The join replaces the original label with its own value.
			Assert.Equal("NEW AT JOIN", DAIUtil.GetStringValue(joined, 0x00700080u));
			Assert.Equal("IDENTITY", DAIUtil.GetStringValue(joined, 0x20500020u));
			Assert.Equal("L_PRESENTATION", DAIUtil.GetStringValue(joined, 0x20011077u));

			// Two states for one image make the constructor throw.
			Assert.Throws<ArgumentException>(() => new PresentationStateJoin(split.ToArray(), new IDataObject[] { a }));
		}

		[Fact]
		public void JoiningPresentationStatesOfAnImportAddsTheMaskImage()
		{
			IDataObject mixing = ConverterTests.Make("Mixing", 0x20011026u, "YES", 0x20011073u, new IDataObject[] { ImageReference("M") });
			IDataObject forA = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A")) },
				Voi, new IDataObject[] { Aspect("SoftcopyVOILUT", 0x00281050u, "40") }, Mixing, new[] { mixing });
			// B's state gets a copy of the mixing item, equal in content but a distinct object.
			IDataObject forB = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("B")) },
				Voi, new IDataObject[] { Aspect("SoftcopyVOILUT", 0x00281050u, "60") }, Mixing, new[] { DataItemsFactoryUtil.CopyDataObject(mixing, null, null) });

			IDataObject joined = PresentationStateUtilities.JoinPresentationStates(new List<IDataObject> { forA, forB });

			// The mask image M, named only in the mixing item, is appended to series 1.1.
			Assert.Equal(new[] { "A", "B", "M" }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(joined, ReferencedSeries).Single()));
			// The windows differ in value, so each stays an item of its own that lists its own
			// image.
			Assert.Equal(new[] { "A" }, ReferencedUids(Item(joined, Voi, 0x00281050u, "40")));
			Assert.Equal(new[] { "B" }, ReferencedUids(Item(joined, Voi, 0x00281050u, "60")));
			// The two equal mixing items become one that lists no images.
			Assert.Empty(ReferencedUids(DAIUtil.GetDataObjectArrayValue(joined, Mixing).Single()));
		}

		[Fact]
		public void JoiningIntoTheOriginalAddsOnlyWhatItLacks()
		{
			DataObject a = Image("A"), b = Image("B");
			// the product's tree: the series are children of an examination of the study
			DataObject examination = ConverterTests.Make("Examination");
			ConverterTests.Make("Study").AddChild(examination);
			Series(examination, "1.1", a, b);
			// the original applies to all of image A, one of its windows to frame 2 of A only
			DataObject frameWindow = Aspect("SoftcopyVOILUT", 0x00281050u, "60");
			frameWindow.SetDataObject(ReferencedImages, 20, 17, new IDataObject[] { ImageReference("A", 2) });
			DataObject original = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A")) },
				Voi, new IDataObject[] { Aspect("SoftcopyVOILUT", 0x00281050u, "40"), frameWindow });
			// The original sits in its own series 9.9 of the same examination.
			Series(examination, "9.9", original);
			IDataObject forB = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("B")) },
				Spatial, new IDataObject[] { Aspect("SpatialTransformation", 0x00700042u, "90") });

			// This overload joins into the given original instead of building a new state.
			new PresentationStateJoin(new[] { forB }, new IDataObject[] { b }).JoinImageSpecificPresentationStates(new DataObjectFactory(), original);

			Assert.Equal(new[] { "B" }, ReferencedUids(Item(original, Spatial, 0x00700042u, "90")));
			// The window for all of A is still listed with no images, the frame window keeps A,
			// and the series references still list only A.
			Assert.Empty(ReferencedUids(Item(original, Voi, 0x00281050u, "40")));
			Assert.Equal(new[] { "A" }, ReferencedUids(Item(original, Voi, 0x00281050u, "60")));
			Assert.Equal(new[] { "A" }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(original, ReferencedSeries).Single()));
			Assert.Equal("IDENTITY", DAIUtil.GetStringValue(original, 0x20500020u));
		}
	}
}
