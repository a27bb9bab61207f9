/*
 * Checks how one presentation state is split into several through PresentationStateUtilities and
 * PresentationStateSplitter. In the cases shown, the split follows the spatial transformation
 * items: images or frames with different rotations end up in different states. Windows and
 * annotations restricted to some images stay within one state. The file also holds the tag
 * constants and builders that the join and repair tests import through a static using. The last
 * test shows that a reference to an image or frame the series references do not name makes the
 * split throw FailException.
 */
using System.Collections.Generic;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Splitting a presentation state into presentation states of one set of aspects each.
	/// </summary>
	public class PresentationStateSplitterTests
	{
		/// <summary>
		/// Tag constants and the MR SOP class UID, shared with the join and repair tests.
		/// </summary>
		internal const uint ReferencedSeries = 0x00081115u;
		internal const uint ReferencedImages = 0x00081140u;
		internal const uint ReferencedInstance = 0x00081155u;
		internal const uint ReferencedFrames = 0x00081160u;
		internal const uint SeriesUid = 0x0020000Eu;
		internal const uint Spatial = 0x2001106Au;
		internal const uint Voi = 0x00283110u;
		internal const uint Overlay = 0x20011065u;
		internal const uint Annotation = 0x00700001u;
		internal const string MR = "1.2.840.10008.5.1.4.1.1.4";

		/// <summary>
		/// Frames are set only when given; a reference without frames names the whole image.
		/// </summary>
		internal static DataObject ImageReference(string uid, params int[] frames)
		{
			DataObject reference = ConverterTests.Make("ImageReference", 0x00081150u, MR, ReferencedInstance, uid);
			if (frames.Length > 0)
				reference.SetInt32(ReferencedFrames, 6, 9, frames);
			return reference;
		}

		internal static DataObject SeriesReference(string seriesUid, params IDataObject[] images)
		{
			return ConverterTests.Make("ImagesPerSeriesReference", SeriesUid, seriesUid, ReferencedImages, images);
		}

		/// <summary>
		/// With no image UIDs the aspect has no Referenced Image Sequence and so applies to every
		/// image of its state; with UIDs it lists exactly those images.
		/// </summary>
		internal static DataObject Aspect(string type, uint tag, string value, params string[] imageUids)
		{
			DataObject aspect = ConverterTests.Make(type, tag, value);
			if (imageUids.Length > 0)
				aspect.SetDataObject(ReferencedImages, 20, 17, imageUids.Select(uid => (IDataObject)ImageReference(uid)).ToArray());
			return aspect;
		}

		/// <summary>
		/// Series 1.1 with images A and B, series 1.2 with image C; a rotation and a VOI window for A and B, an
		/// overlay for all, a text for all and an arrow on C.
		/// </summary>
		internal static DataObject TwoSeriesPresentationState()
		{
			// The state also carries a patient name and a label, the two attributes that every
			// part of the split must keep.
			return ConverterTests.Make("PresentationState", 0x00100010u, "Doe^Jane", 0x00700080u, "LABEL",
				ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A"), ImageReference("B")), SeriesReference("1.2", ImageReference("C")) },
				Spatial, new IDataObject[] { Aspect("SpatialTransformation", 0x00700042u, "90", "A", "B") },
				Voi, new IDataObject[] { Aspect("SoftcopyVOILUT", 0x00281050u, "40", "A", "B") },
				Overlay, new IDataObject[] { Aspect("Overlay", 0x60003000u, "bits") },
				Annotation, new IDataObject[] { Aspect("GraphicAnnotation", 0x00700006u, "text"), Aspect("GraphicAnnotation", 0x00700006u, "arrow", "C") });
		}

		/// <summary>
		/// An aspect without a Referenced Image Sequence, or with one of no value, yields an empty
		/// array rather than null, so Assert.Empty stands for an aspect that applies to all images.
		/// </summary>
		internal static string[] ReferencedUids(IDataObject item)
		{
			return (DAIUtil.GetDataObjectArrayValue(item, ReferencedImages) ?? new IDataObject[0]).Select(reference => DAIUtil.GetStringValue(reference, ReferencedInstance)).ToArray();
		}

		internal static string[] Values(IDataObject presentationState, uint sequence, uint tag)
		{
			return DAIUtil.GetDataObjectArrayValue(presentationState, sequence).Select(item => DAIUtil.GetStringValue(item, tag)).ToArray();
		}

		[Fact]
		public void SplitGivesOnePresentationStatePerSetOfAspects()
		{
			DataObject original = TwoSeriesPresentationState();
			// The parts come out with the C part first and the A-and-B part second.
			IList<IDataObject> split = new PresentationStateUtilities().SplitPresentationState(original, null);

			Assert.Equal(2, split.Count);
			IDataObject forC = split[0];
			IDataObject forAB = split[1];

			IDataObject[] seriesOfC = DAIUtil.GetDataObjectArrayValue(forC, ReferencedSeries);
			Assert.Equal("1.2", DAIUtil.GetStringValue(seriesOfC.Single(), SeriesUid));
			Assert.Equal(new[] { "C" }, ReferencedUids(seriesOfC[0]));
			// C has no rotation, and the window limited to A and B does not go to its part.
			Assert.False(forC.HasAttribute(Spatial));
			Assert.False(forC.HasAttribute(Voi));
			Assert.Equal(new[] { "bits" }, Values(forC, Overlay, 0x60003000u));
			// Both annotations reach C's part, the arrow first, and only the arrow keeps its image
			// list.
			Assert.Equal(new[] { "arrow", "text" }, Values(forC, Annotation, 0x00700006u));
			Assert.Equal(new[] { "C" }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(forC, Annotation)[0]));

			IDataObject[] seriesOfAB = DAIUtil.GetDataObjectArrayValue(forAB, ReferencedSeries);
			Assert.Equal("1.1", DAIUtil.GetStringValue(seriesOfAB.Single(), SeriesUid));
			Assert.Equal(new[] { "A", "B" }, ReferencedUids(seriesOfAB[0]));
			Assert.Equal(new[] { "90" }, Values(forAB, Spatial, 0x00700042u));
			// In the A-and-B part the rotation covers every image, so its image list is dropped,
			// while the window keeps A and B.
			Assert.Empty(ReferencedUids(DAIUtil.GetDataObjectArrayValue(forAB, Spatial)[0]));
			Assert.Equal(new[] { "A", "B" }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(forAB, Voi)[0]));
			// Only the annotation that applied to all images goes to the A-and-B part.
			Assert.Equal(new[] { "text" }, Values(forAB, Annotation, 0x00700006u));

			foreach (IDataObject presentationState in split)
			{
				Assert.Equal("Doe^Jane", DAIUtil.GetStringValue(presentationState, 0x00100010u));
				Assert.Equal("LABEL", DAIUtil.GetStringValue(presentationState, 0x00700080u));
				// Each part gets a SOP instance UID of its own.
				Assert.NotEqual(DAIUtil.GetStringValue(original, DataSetTags.SOP_INSTANCE_UID), DAIUtil.GetStringValue(presentationState, DataSetTags.SOP_INSTANCE_UID));
			}
			// the split leaves the original's aspects with a Referenced Image Sequence of no value: it reads as null
			Assert.Null(DAIUtil.GetDataObjectArrayValue(DAIUtil.GetDataObjectArrayValue(original, Voi)[0], ReferencedImages));
		}

		[Fact]
		public void AspectsAPresentationStateHoldsPerImageDoNotSplitIt()
		{
			DataObject original = TwoSeriesPresentationState();
			// Without the rotation nothing differs between the images, so the splitter returns the
			// original object itself rather than a copy.
			original.RemoveTag(Spatial);
			IList<IDataObject> split = new PresentationStateSplitter(original, null).SplitPresentationState();
			Assert.Same(original, split.Single());

			// frames of one image in two rotations: one presentation state per rotation, each with its frames
			original = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A", 1, 2, 3)) },
				Spatial, new IDataObject[] { Aspect("SpatialTransformation", 0x00700042u, "90"), Aspect("SpatialTransformation", 0x00700042u, "180") });
			((DataObject)DAIUtil.GetDataObjectArrayValue(original, Spatial)[0]).SetDataObject(ReferencedImages, 20, 17, new IDataObject[] { ImageReference("A", 1, 3) });
			((DataObject)DAIUtil.GetDataObjectArrayValue(original, Spatial)[1]).SetDataObject(ReferencedImages, 20, 17, new IDataObject[] { ImageReference("A", 2) });
			// Frames 1 and 3 go to the part rotated by 90 and frame 2 to the part rotated by 180,
			// in the order of the rotation items.
			split = new PresentationStateSplitter(original, null).SplitPresentationState();
			Assert.Equal(new[] { "90", "180" }, split.Select(ps => Values(ps, Spatial, 0x00700042u).Single()));
			Assert.Equal(new[] { 1, 3 }, DAIUtil.GetInt32ArrayValue(DAIUtil.GetDataObjectArrayValue(DAIUtil.GetDataObjectArrayValue(split[0], ReferencedSeries)[0], ReferencedImages)[0], ReferencedFrames));
			Assert.Equal(new[] { 2 }, DAIUtil.GetInt32ArrayValue(DAIUtil.GetDataObjectArrayValue(DAIUtil.GetDataObjectArrayValue(split[1], ReferencedSeries)[0], ReferencedImages)[0], ReferencedFrames));
		}

		[Fact]
		public void AnInvalidPresentationStateIsRejected()
		{
			// a rotation for more images than the series references name
			DataObject tooMany = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A")) },
				Spatial, new IDataObject[] { Aspect("SpatialTransformation", 0x00700042u, "90", "A", "B") });
			// The rotation names B, which no series reference lists.
			Assert.Throws<FailException>(() => new PresentationStateSplitter(tooMany, null).SplitPresentationState());

			// a series reference without its images
			DataObject noImages = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { ConverterTests.Make("ImagesPerSeriesReference", SeriesUid, "1.1") },
				Spatial, new IDataObject[] { Aspect("SpatialTransformation", 0x00700042u, "90", "A") });
			Assert.Throws<FailException>(() => new PresentationStateSplitter(noImages, null).SplitPresentationState());

			// a rotation for a frame the series reference does not name
			DataObject otherFrame = ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A", 1, 2)) },
				Spatial, new IDataObject[] { Aspect("SpatialTransformation", 0x00700042u, "90") });
			((DataObject)DAIUtil.GetDataObjectArrayValue(otherFrame, Spatial)[0]).SetDataObject(ReferencedImages, 20, 17, new IDataObject[] { ImageReference("A", 3) });
			Assert.Throws<FailException>(() => new PresentationStateSplitter(otherFrame, null).SplitPresentationState());
		}
	}
}
