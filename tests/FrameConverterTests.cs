/*
 * Checks that FrameConverter cuts a multi-frame XA image down to chosen frames and rewrites the
 * tags that depend on frames. It also checks that the converter updates presentation states that
 * refer to the image. Selecting makes a converter for instance UID 1.5 with 1-based frame numbers,
 * and FrameSelectionConversion then changes the image in place. For presentation states,
 * RegisterUIDs pairs the old UID with the new one. HasSSFReference and UpdateImageReferences then
 * find and renumber frame references, and ReplaceInstanceUIDs swaps in the new UID.
 */
using System.Collections;

using Xunit;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// A selection of frames of a multi-frame image, and the presentation states of the image.
	/// </summary>
	public class FrameConverterTests
	{
		private const uint NumberOfFrames = 0x00280008u;
		private const uint FrameIncrementPointer = 0x00280009u;
		private const uint FrameTime = 0x00181063u;
		private const uint FrameTimeVector = 0x00181065u;
		private const uint FrameDelay = 0x00181066u;
		private const uint StartTrim = 0x00082142u;
		private const uint StopTrim = 0x00082143u;
		private const uint PrimaryAngle = 0x00181510u;
		private const uint PrimaryAngleIncrement = 0x00181520u;
		private const uint TableLongitudinalIncrement = 0x00181137u;
		private const uint DerivationDescription = 0x00082111u;
		private const uint ReferencedImages = 0x00081140u;
		private const uint ReferencedInstance = 0x00081155u;
		private const uint ReferencedFrames = 0x00081160u;
		private const uint DisplayedAreas = 0x0070005Au;
		private const uint ReferencedSeries = 0x00081115u;
		private const uint GraphicAnnotations = 0x00700001u;

		/// <summary>an XA image of six frames, 33 ms apart</summary>
		private static DataObject XAImage()
		{
			// 0x00180072 and 0x00286010 are set only to be checked as removed after a selection,
			// and 0x00181152 is emptied in the single-frame case.
			DataObject image = ConverterTests.Make("XAImage", 0x00080018u, "1.5", DerivationDescription, "DERIVED",
				0x00180072u, new[] { 198.0 }, 0x00286010u, "1", 0x00181134u, "DYNAMIC", 0x00181152u, "20");
			image.SetInt32(NumberOfFrames, 5, 9, new[] { 6 });
			image.SetUInt32(FrameIncrementPointer, 8, 2, new[] { FrameTime });
			image.SetDouble(FrameTime, 13, 5, new[] { 33.0 });
			image.SetDouble(FrameDelay, 13, 5, new[] { 10.0 });
			// A trim of 1-6 covers all six frames.
			image.SetInt32(StartTrim, 5, 9, new[] { 1 });
			image.SetInt32(StopTrim, 5, 9, new[] { 6 });
			image.SetDouble(PrimaryAngle, 13, 5, new[] { 5.0 });
			// One increment per frame: 0 to 5 for the angle, and steps of 1.5 for the table
			// position.
			image.SetDouble(PrimaryAngleIncrement, 14, 5, new[] { 0.0, 1, 2, 3, 4, 5 });
			image.SetDouble(TableLongitudinalIncrement, 14, 5, new[] { 0.0, 1.5, 3, 4.5, 6, 7.5 });
			return image;
		}

		private static FrameConverter Selecting(params int[] frames)
		{
			FrameConverter converter = new FrameConverter();
			converter.SetFrameNumbers("1.5", new ArrayList(frames));
			return converter;
		}

		[Fact]
		public void SelectedFramesKeepTheirTimesAnglesAndTablePositions()
		{
			DataObject image = XAImage();

			// With the third argument true, the timing becomes a vector and the derivation gets
			// ";FRAME_SELECTION".
			Selecting(2, 4, 5).FrameSelectionConversion(image, false, true);

			Assert.Equal(new[] { 3 }, image.GetValues<int>(NumberOfFrames));
			Assert.False(image.HasAttribute(FrameTime));
			Assert.Equal(new[] { FrameTimeVector }, image.GetValues<uint>(FrameIncrementPointer));
			// Frames 2, 4 and 5 start at 33, 99 and 132 ms. The vector holds the gap to the
			// previous selected frame: 0 for the first, then 66 and 33.
			Assert.Equal(new[] { 0.0, 66, 33 }, image.GetDouble(FrameTimeVector));
			// The delay grows by the start of the first kept frame: 10 + 33 = 43.
			Assert.Equal(new[] { 43.0 }, image.GetDouble(FrameDelay));
			Assert.Equal(new[] { 1 }, image.GetValues<int>(StartTrim));
			// The trim becomes 1 to 3, the number of kept frames.
			Assert.Equal(new[] { 3 }, image.GetValues<int>(StopTrim));
			Assert.False(image.HasAttribute(0x00180072u));
			Assert.Equal(new[] { 5.0 }, image.GetDouble(PrimaryAngle));
			// The angle increments of the kept frames (1, 3, 4) are copied as they are. The table
			// increments (1.5, 4.5, 6) are made relative to the first kept frame, giving 0, 3,
			// 4.5.
			Assert.Equal(new[] { 1.0, 3, 4 }, image.GetDouble(PrimaryAngleIncrement));
			Assert.Equal(new[] { 0.0, 3, 4.5 }, image.GetDouble(TableLongitudinalIncrement));
			Assert.False(image.HasAttribute(0x00286010u));
			Assert.Equal("DERIVED;FRAME_SELECTION", DAIUtil.GetStringValue(image, DerivationDescription));

			image = XAImage();
			// Frames 1, 3 and 5 are 66 ms apart. With the third argument false, a single frame
			// time of 66 is kept instead of a vector, and the derivation is left unchanged.
			Selecting(1, 3, 5).FrameSelectionConversion(image, false, false);
			Assert.Equal(new[] { 66.0 }, image.GetDouble(FrameTime));
			Assert.False(image.HasAttribute(FrameTimeVector));
			Assert.Equal("DERIVED", DAIUtil.GetStringValue(image, DerivationDescription));

			image = XAImage();
			image.RemoveTag(FrameTime);
			image.SetUInt32(FrameIncrementPointer, 8, 2, new[] { FrameTimeVector });
			// Treating this vector as per-frame gaps, frames 2, 4 and 5 start at 10, 60 and 100
			// ms. That gives gaps of 50 and 40, and a delay of 10 + 10 = 20.
			image.SetDouble(FrameTimeVector, 14, 5, new[] { 0.0, 10, 20, 30, 40, 50 });
			Selecting(2, 4, 5).FrameSelectionConversion(image, false, true);
			Assert.Equal(new[] { 0.0, 50, 40 }, image.GetDouble(FrameTimeVector));
			Assert.Equal(new[] { 20.0 }, image.GetDouble(FrameDelay));
		}

		[Fact]
		public void OneSelectedFrameOfAnXAImageIsAStillImage()
		{
			DataObject image = XAImage();

			// One frame with the first argument true drops the multi-frame tags and adds frame 3's
			// angle increment to the primary angle: 5 + 2 = 7. It also empties 0x00181152 and sets
			// the string under 0x00181134 to STATIC.
			Selecting(3).FrameSelectionConversion(image, true, true);

			Assert.False(image.HasAttribute(NumberOfFrames));
			Assert.False(image.HasAttribute(FrameIncrementPointer));
			Assert.False(image.HasAttribute(FrameTime));
			Assert.False(image.HasAttribute(FrameDelay));
			Assert.False(image.HasAttribute(StartTrim));
			Assert.False(image.HasAttribute(TableLongitudinalIncrement));
			Assert.False(image.HasAttribute(PrimaryAngleIncrement));
			Assert.Equal(new[] { 7.0 }, image.GetDouble(PrimaryAngle));
			Assert.Equal(0, image.GetAttributeValue(0x00181152u).NrOfElements);
			Assert.Equal("STATIC", DAIUtil.GetStringValue(image, 0x00181134u));
		}

		private static DataObject Reference(string uid, params int[] frames)
		{
			DataObject reference = ConverterTests.Make("ImageReference", ReferencedInstance, uid);
			reference.SetInt32(ReferencedFrames, 6, 9, frames);
			return reference;
		}

		private static DataObject PS(params DataObject[] seriesReferences)
		{
			// The displayed area refers to frames 4 and 5, and the annotation only to frame 1,
			// which is not selected.
			DataObject area = ConverterTests.Make("DisplayedArea", ReferencedImages, new IDataObject[] { Reference("1.5", 4, 5) });
			DataObject annotation = ConverterTests.Make("GraphicAnnotation", ReferencedImages, new IDataObject[] { Reference("1.5", 1) });
			DataObject series = ConverterTests.Make("SeriesReference", ReferencedImages, seriesReferences);
			return ConverterTests.Make("PresentationState", DisplayedAreas, new IDataObject[] { area },
				ReferencedSeries, new IDataObject[] { series }, GraphicAnnotations, new IDataObject[] { annotation });
		}

		private static IDataObject ImageReference(DataObject ps, uint sequence)
		{
			return ((DataObject)ps.GetDataObject(sequence)[0]).GetDataObject(ReferencedImages)[0];
		}

		[Fact]
		public void PresentationStatesFollowTheSelection()
		{
			FrameConverter converter = Selecting(2, 4, 5);
			converter.RegisterUIDs("1.5", "2.5");
			// The series reference names frames 4 and 5 of image 1.5.
			DataObject ps = PS(Reference("1.5", 4, 5));

			Assert.True(converter.HasSSFReference(ps));
			Assert.True(converter.UpdateImageReferences(ps));
			converter.ReplaceInstanceUIDs(ps);

			DataObject seriesReference = (DataObject)ImageReference(ps, ReferencedSeries);
			// Frames 4 and 5 are the 2nd and 3rd selected frames, so they are renumbered 2 and 3.
			Assert.Equal(new[] { 2, 3 }, seriesReference.GetValues<int>(ReferencedFrames));
			Assert.Equal("2.5", DAIUtil.GetStringValue(seriesReference, ReferencedInstance));
			// The displayed area's frame list is dropped rather than renumbered. The annotation,
			// which refers only to the unselected frame 1, is removed altogether.
			Assert.False(ImageReference(ps, DisplayedAreas).HasAttribute(ReferencedFrames));
			Assert.Equal("2.5", DAIUtil.GetStringValue(ImageReference(ps, DisplayedAreas), ReferencedInstance));
			Assert.False(ps.HasAttribute(GraphicAnnotations));

			DataObject otherSeries = ConverterTests.Make("SeriesReference", ReferencedImages, new IDataObject[] { Reference("7.7", 1) });
			Assert.False(converter.HasSSFReference(ConverterTests.Make("PresentationState", ReferencedSeries, new IDataObject[] { otherSeries })));
			// With frame 2 as the only selected frame, the references to frames 4 and 5 make
			// UpdateImageReferences return false.
			Assert.False(Selecting(2).UpdateImageReferences(PS(Reference("1.5", 4, 5))));
			// A series reference that also names another instance, 1.6, makes
			// UpdateImageReferences throw.
			Assert.Throws<InConstraintException>(() => converter.UpdateImageReferences(PS(Reference("1.5", 4), Reference("1.6", 4))));
		}
	}
}
