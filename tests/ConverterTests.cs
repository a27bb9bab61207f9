/*
 * Checks three converters that move attributes between a ZENNETO data object and a DICOM data
 * object. Each test builds fresh objects with the shared Make helper, which other test classes
 * here also call. It then runs one conversion direction and checks where each tag ends up and that
 * moved tags leave the source empty. It also checks how settings or the source's type change the
 * result. A small subclass opens a protected move so a test can call it directly.
 */
using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// The Transformation, Filter and Admin converters in their directions.
	/// </summary>
	public class ConverterTests
	{
		private const uint PrivatePS = 0x20019000u;
		private const uint ZoomPan = 0x2001106Au;
		private const uint DisplayedAreas = 0x0070005Au;
		private const uint Mixing = 0x2001106Fu;
		private const uint SubtractionActive = 0x20011026u;
		private const uint MixingKind = 0x20011037u;

		/// <summary>
		/// Reads tag/value pairs in order and picks the setter by the value's runtime type. Strings
		/// go through SetIString, double arrays and single ushorts have their own setters, and
		/// anything else is cast to an IDataObject array and stored as a sequence, so a value of
		/// another type throws InvalidCastException. Each tag must be boxed as a uint because the
		/// cast unboxes it. An odd number of arguments reads past the end of the array and throws.
		/// </summary>
		internal static DataObject Make(string type, params object[] tagsAndValues)
		{
			DataObject dataObject = new DataObject();
			dataObject.Init(type);
			for (int i = 0; i < tagsAndValues.Length; i += 2)
			{
				uint tag = (uint)tagsAndValues[i];
				object value = tagsAndValues[i + 1];
				if (value is string)
					DataItemsFactoryUtil.SetIString(dataObject, tag, (string)value);
				else if (value is double[])
					dataObject.SetDouble(tag, 14, 5, (double[])value);
				else if (value is ushort)
					dataObject.SetUInt16(tag, 3, 24, new[] { (ushort)value });
				else
					dataObject.SetDataObject(tag, 20, 17, (IDataObject[])value);
			}
			return dataObject;
		}

		private static DataObject ZennetoWithDisplayedArea()
		{
			// The area holds a double pair under 0x00700101 and a private string under 0x2001103F.
			// The tests below follow the pair to the DICOM side and check that the private tag is
			// dropped in the PS direction.
			DataObject area = Make("DisplayedArea", 0x00700101u, new[] { 0.5, 0.25 }, 0x2001103Fu, "private");
			return Make("MRImage", ZoomPan, "1.5", DisplayedAreas, new IDataObject[] { area });
		}

		[Fact]
		public void TransformationFillsPixelSpacingAndRemovesOrMovesTheAreas()
		{
			DataObject zenneto = ZennetoWithDisplayedArea();
			DataObject dicom = Make("MRImage");
			// With an MR image as the target, the area's pair 0.5, 0.25 appears under 0x00280030.
			// The ZENNETO object is emptied, and the area sequence itself is not copied across.
			new TransformationConverter(zenneto, dicom).ToDICOM99Image();
			Assert.Equal(new[] { 0.5, 0.25 }, dicom.GetDouble(0x00280030u));
			Assert.Equal(0, zenneto.NumberOfAttributes);
			Assert.False(dicom.HasAttribute(DisplayedAreas));

			zenneto = ZennetoWithDisplayedArea();
			// Here the target already holds 0.7, 0.7, which the extended-image direction leaves
			// alone. The zoom/pan and the areas go instead into the first item of the private PS
			// sequence.
			dicom = Make("MRImage", 0x00280030u, new[] { 0.7, 0.7 });
			new TransformationConverter(zenneto, dicom).ToDICOM99ExtendedImage();
			Assert.Equal(new[] { 0.7, 0.7 }, dicom.GetDouble(0x00280030u));
			IDataObject privatePS = dicom.GetDataObject(PrivatePS)[0];
			Assert.Equal("1.5", DAIUtil.GetStringValue(privatePS, ZoomPan));
			Assert.True(privatePS.HasAttribute(DisplayedAreas));
			Assert.Equal(0, zenneto.NumberOfAttributes);

			zenneto = ZennetoWithDisplayedArea();
			dicom = Make("PresentationState");
			// The PS direction puts zoom/pan at the top level and keeps the area items. It strips
			// only the private 0x2001103F tag from them, and the 0x00700101 pair stays.
			new TransformationConverter(zenneto, dicom).ToDICOM2000PS();
			Assert.Equal("1.5", DAIUtil.GetStringValue(dicom, ZoomPan));
			IDataObject area = dicom.GetDataObject(DisplayedAreas)[0];
			Assert.False(area.HasAttribute(0x2001103Fu));
			Assert.True(area.HasAttribute(0x00700101u));
			Assert.Equal(0, zenneto.NumberOfAttributes);
		}

		[Fact]
		public void TransformationBuildsTheDisplayedAreaFromADicomImage()
		{
			DataObject zenneto = Make("MRImage", ZoomPan, "2");
			// Rows 300 and columns 200 become the area's bottom-right corner in the order columns,
			// rows (200, 300), with the top-left corner at 1, 1.
			DataObject dicom = Make("MRImage", 0x00280010u, (ushort)300, 0x00280011u, (ushort)200, 0x00280030u, new[] { 0.8, 0.9 });

			new TransformationConverter(zenneto, dicom).FromDICOM99Image();

			// The old zoom/pan is removed rather than kept next to the new area.
			Assert.False(zenneto.HasAttribute(ZoomPan));
			DataObject area = (DataObject)zenneto.GetDataObject(DisplayedAreas)[0];
			Assert.Equal(new[] { 1, 1 }, area.GetValues<int>(0x00700052u));
			Assert.Equal(new[] { 200, 300 }, area.GetValues<int>(0x00700053u));
			Assert.Equal("SCALE TO FIT", DAIUtil.GetStringValue(area, 0x00700100u));
			Assert.Equal(new[] { 0.8, 0.9 }, area.GetDouble(0x00700101u));
		}

		private static DataObject ZennetoWithFilter()
		{
			// Two filter strings plus one Mixing sequence make three attributes, the count the
			// keep case below expects.
			return Make("MRImage", 0x2001106Bu, "A", 0x20011079u, "B", Mixing, new IDataObject[] { Make("Mixing") });
		}

		[Fact]
		public void FilterRemovesOrMovesTheFilterTags()
		{
			DataObject zenneto = ZennetoWithFilter();
			new FilterConverter(zenneto, Make("MRImage")).ToDICOM99Image();
			Assert.Equal(0, zenneto.NumberOfAttributes);

			zenneto = ZennetoWithFilter();
			// Settings with 0x30011010 set to TRUE make ToDICOM2000Image leave all three filter
			// tags in place. The same call with empty settings removes them.
			DataObject keep = Make("Settings", 0x30011010u, "TRUE");
			new FilterConverter(zenneto, Make("MRImage"), new TransferSettings(keep)).ToDICOM2000Image();
			Assert.Equal(3, zenneto.NumberOfAttributes);
			new FilterConverter(zenneto, Make("MRImage"), new TransferSettings(Make("Settings"))).ToDICOM2000Image();
			Assert.Equal(0, zenneto.NumberOfAttributes);

			zenneto = ZennetoWithFilter();
			DataObject dicom = Make("PresentationState");
			new FilterConverter(zenneto, dicom).ToDICOM2000PS();
			Assert.Equal(0, zenneto.NumberOfAttributes);
			// The expected order is ascending by tag (106B, 106F, 1079), not the order Make set
			// them in.
			Assert.Equal(new uint[] { 0x2001106Bu, Mixing, 0x20011079u }, dicom.AttributeTags);
		}

		[Fact]
		public void FilterWritesTheSubtractionValueIntoLogAndLinMixingItems()
		{
			// The Mixing kind is matched regardless of case, since both "log" and "LIN" take part.
			// The LIN item already has its own value "NO" and keeps it, while the NATIVE item gets
			// nothing.
			DataObject log = Make("Mixing", MixingKind, "log");
			DataObject lin = Make("Mixing", MixingKind, "LIN", SubtractionActive, "NO");
			DataObject other = Make("Mixing", MixingKind, "NATIVE");
			DataObject dicom = Make("PresentationState", SubtractionActive, "YES", Mixing, new IDataObject[] { log, lin, other });

			new FilterConverter(Make("MRImage"), dicom).FromDICOM2000PS();

			// The top-level subtraction value is consumed: once it has been pushed into the items,
			// it is removed from the PS.
			Assert.False(dicom.HasAttribute(SubtractionActive));
			Assert.Equal("YES", DAIUtil.GetStringValue(log, SubtractionActive));
			Assert.Equal("NO", DAIUtil.GetStringValue(lin, SubtractionActive));
			Assert.False(other.HasAttribute(SubtractionActive));
		}

		[Fact]
		public void AdminMovesEveryNonPresentationStateTagIntoThePrivatePS()
		{
			// Of the three tags, only 0x00080016 stays with the source. The other two move, in tag
			// order, into the private PS item, which takes the source's type "PresentationState".
			DataObject zenneto = Make("PresentationState", 0x00080016u, "1.2.3", 0x00281050u, "40", 0x20011060u, "x");
			DataObject dicom = Make("MRImage");

			new AdminConverter(zenneto, dicom).ToDICOM99ExtendedImage();

			Assert.Equal(new uint[] { 0x00080016u }, zenneto.AttributeTags);
			IDataObject privatePS = dicom.GetDataObject(PrivatePS)[0];
			Assert.Equal("PresentationState", privatePS.Type);
			Assert.Equal(new uint[] { 0x00281050u, 0x20011060u }, privatePS.AttributeTags);

			// At this point the source holds only a tag that stays. With the same object as source
			// and target it keeps that tag, and a null source neither throws nor adds anything to
			// the target.
			new AdminConverter(zenneto, zenneto).ToDICOM99ExtendedImage();
			new AdminConverter(null, dicom).ToDICOM99ExtendedImage();
			Assert.Equal(new uint[] { 0x00080016u }, zenneto.AttributeTags);
			Assert.Equal(new uint[] { PrivatePS }, dicom.AttributeTags);
		}

		[Fact]
		public void AdminGivesASpecializedPSTheGrayscaleSoftcopyClass()
		{
			DataObject dicom = Make("PresentationState", 0x00080016u, "1.2.840.10008.5.1.4.1.1.11.5");
			// A plain PresentationState source leaves the target's class UID unchanged. An
			// XAPresentationState source replaces it with the other UID checked below.
			new AdminConverter(Make("PresentationState"), dicom).ToDICOM2000PS();
			Assert.Equal("1.2.840.10008.5.1.4.1.1.11.5", DAIUtil.GetStringValue(dicom, 0x00080016u));

			new AdminConverter(Make("XAPresentationState"), dicom).ToDICOM2000PS();
			Assert.Equal("1.2.840.10008.5.1.4.1.1.11.1", DAIUtil.GetStringValue(dicom, 0x00080016u));
		}

		/// <summary>
		/// Exists only to reach the protected MoveToDicomWithoutEnclosingSequence from a test.
		/// </summary>
		private class SequenceMover : AdminConverter
		{
			public SequenceMover(IDataObject zenneto, IDataObject dicom) : base(zenneto, dicom) { }
			public void Move(uint tag) { MoveToDicomWithoutEnclosingSequence(tag); }
		}

		[Fact]
		public void MovingWithoutEnclosingSequenceGivesTheDicomObjectTheZennetoItemsAttributes()
		{
			// The item's attributes land directly on the DICOM object with no DisplayedAreas
			// sequence around them, and the ZENNETO sequence is removed.
			DataObject zenneto = Make("MRImage", DisplayedAreas, new IDataObject[] { Make("DisplayedArea", ZoomPan, "1.5") });
			DataObject dicom = Make("MRImage");
			new SequenceMover(zenneto, dicom).Move(DisplayedAreas);
			Assert.Equal("1.5", DAIUtil.GetStringValue(dicom, ZoomPan));
			Assert.Equal(0, zenneto.NumberOfAttributes);
		}
	}
}
