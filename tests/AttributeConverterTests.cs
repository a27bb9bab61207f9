/*
 * Exercises AttributeConverter's modes through its Init, Convert and ConvertPresentationState
 * calls. Each test makes a new converter and calls Init with a mode and settings before
 * converting. ZennetoPresentationState builds a fresh presentation state for each use, because the
 * conversions change the objects they are given; it holds a two-shape shutter, one overlay, and an
 * annotation with a polyline ending in an arrow plus a circle. AssertSampledEllipse holds the
 * shutter checks shared by the export modes. The import test starts instead from shutter and
 * overlay values set on the image itself.
 */
using System;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// The attribute converter's modes on shutters, overlays and graphics (the GraphicsConverter).
	/// </summary>
	public class AttributeConverterTests
	{
		/// <summary>
		/// The tags the fixtures set and the assertions read; the builders and tests refer to them
		/// by these names only.
		/// </summary>
		private const uint ShutterShape = 0x00181600u;
		private const uint LeftEdge = 0x00181602u;
		private const uint RightEdge = 0x00181604u;
		private const uint UpperEdge = 0x00181606u;
		private const uint LowerEdge = 0x00181608u;
		private const uint Vertices = 0x00181620u;
		private const uint ShutterValue = 0x00181622u;
		private const uint ShutterOverlayGroup = 0x00181623u;
		private const uint Shutters = 0x20011069u;
		private const uint EllipseCenter = 0x20011043u;
		private const uint EllipseEdge1 = 0x20011044u;
		private const uint EllipseEdge2 = 0x20011045u;
		private const uint EllipseAngle = 0x20011072u;
		private const uint OverlayPlaneID = 0x20011051u;
		private const uint Overlays = 0x20011065u;
		private const uint LayerBackup = 0x60001001u;
		private const uint Annotations = 0x00700001u;
		private const uint GraphicLayer = 0x00700002u;
		private const uint GraphicObjects = 0x00700009u;
		private const uint Dimensions = 0x00700020u;
		private const uint Points = 0x00700021u;
		private const uint GraphicData = 0x00700022u;
		private const uint DicomType = 0x00700023u;
		private const uint Layers = 0x00700060u;
		private const uint LayerOrder = 0x00700062u;
		private const uint ParentGroupId = 0x20011005u;
		private const uint GroupId = 0x20011048u;
		private const uint Interpolation = 0x2001104Bu;
		private const uint FirstUsage = 0x2001104Cu;
		private const uint LastUsage = 0x2001104Du;
		private const uint ZennetoType = 0x20011056u;
		private const uint Arrowhead = 0x200110DAu;

		/// <summary>
		/// Wraps a "Settings" object that carries the processing task as a string under tag
		/// 0x30011003; the tests pass "2" with modes 6, 8 and 10 and with the second Init in the
		/// mode 2 test, and "0" otherwise.
		/// </summary>
		private static TransferSettings Settings(string processingTask)
		{
			return new TransferSettings(ConverterTests.Make("Settings", 0x30011003u, processingTask));
		}

		/// <summary>
		/// Builds a two-dimensional graphic object whose point count is half the coordinate count,
		/// so the four floats {10, 10, 110, 10} give 2 points; the coordinates are written as a
		/// float array through the codec.
		/// </summary>
		private static DataObject GraphicObject(string type, float[] points, params object[] tagsAndValues)
		{
			DataObject graphicObject = ConverterTests.Make("GraphicObject", tagsAndValues);
			DataItemsFactoryUtil.SetIString(graphicObject, ZennetoType, type);
			DataItemsFactoryUtil.SetIUInt16(graphicObject, Dimensions, 2);
			DataItemsFactoryUtil.SetIUInt16(graphicObject, Points, (ushort)(points.Length / 2));
			new ZENNETOCodec(graphicObject).SetSingleArray(GraphicData, points);
			return graphicObject;
		}

		/// <summary>a ZENNETO PS: a rectangular and an elliptical shutter, an overlay, a polyline with an arrow end and a circle</summary>
		private static DataObject ZennetoPresentationState()
		{
			// The rectangle runs from left 10 to right 200 and from upper 20 to lower 180; the
			// second shape makes the converter sample the ellipse set below.
			DataObject shutter = ConverterTests.Make("DisplayShutter", LeftEdge, "10", RightEdge, "200", UpperEdge, "20", LowerEdge, "180");
			shutter.SetString(ShutterShape, 16, 3, new[] { "RECTANGULAR", "ELLIPSE" });
			// Ellipse points, one based: the centre is (101, 101), the two edges lie 50 to the
			// right of it and 20 below it, and the angle point sits on the first edge.
			shutter.SetInt32(EllipseCenter, 6, 16, new[] { 101, 101 });
			shutter.SetInt32(EllipseEdge1, 6, 16, new[] { 151, 101 });
			shutter.SetInt32(EllipseEdge2, 6, 16, new[] { 101, 121 });
			shutter.SetInt32(EllipseAngle, 6, 16, new[] { 151, 101 });
			DataObject overlay = ConverterTests.Make("Overlay", GraphicLayer, "LAYER1");
			// Plane 4 lets the flattening test see the overlay renumbered to 0.
			DataItemsFactoryUtil.SetIInt32(overlay, OverlayPlaneID, 4);
			DataObject polyline = GraphicObject("POLYLINE", new float[] { 10, 10, 110, 10 }, Interpolation, "LINEAR", FirstUsage, "NONE", LastUsage, "ARROW");
			DataObject circle = GraphicObject("CIRCLE", new float[] { 50, 50, 60, 50 });
			DataObject annotation = ConverterTests.Make("GraphicAnnotation", GraphicLayer, "LAYER1", GraphicObjects, new IDataObject[] { polyline, circle });
			DataItemsFactoryUtil.SetIInt16(annotation, GroupId, 1);
			return ConverterTests.Make("PresentationState", Shutters, new IDataObject[] { shutter }, Overlays, new IDataObject[] { overlay },
				Annotations, new IDataObject[] { annotation }, Layers, new IDataObject[] { ConverterTests.Make("GraphicsLayer", GraphicLayer, "LAYER1") });
		}

		private static string[] Strings(IDataObject dataObject, uint tag)
		{
			return DAIUtil.GetStringArrayValue(dataObject, tag);
		}

		/// <summary>the 24 vertices of the ellipse: centre (100, 100), axes 50 and 20, one based; starts at the angle point</summary>
		private static void AssertSampledEllipse(DataObject holder)
		{
			// The ellipse must come out as POLYGONAL with 24 (x, y) pairs, 48 ints in all. Pair 6
			// lies a quarter turn on, at the second edge (101, 121), and pair 12 lies half a turn
			// on, at (51, 101), mirroring the first edge about the centre.
			Assert.Equal(new[] { "RECTANGULAR", "POLYGONAL" }, Strings(holder, ShutterShape));
			int[] vertices = holder.GetValues<int>(Vertices);
			Assert.Equal(48, vertices.Length);
			Assert.Equal(new[] { 151, 101 }, vertices.Take(2));
			Assert.Equal(new[] { 101, 121 }, vertices.Skip(12).Take(2));
			Assert.Equal(new[] { 51, 101 }, vertices.Skip(24).Take(2));
			// Once the ellipse is a polygon, its own ellipse attributes must be gone.
			Assert.False(holder.HasAttribute(EllipseCenter) || holder.HasAttribute(EllipseEdge1) || holder.HasAttribute(EllipseEdge2) || holder.HasAttribute(EllipseAngle));
		}

		[Fact]
		public void Modes0And1FlattenTheShutterIntoTheDicomImage()
		{
			// Both modes run on fresh objects, since Convert changes both the presentation state
			// and the image.
			foreach (int mode in new[] { 0, 1 })
			{
				DataObject ps = ZennetoPresentationState();
				DataObject image = ConverterTests.Make("MRImage", 0x00080016u, "1.2.840.10008.5.1.4.1.1.4", LeftEdge, "1");
				AttributeConverter converter = new AttributeConverter();
				converter.Init(mode, Settings("0"));

				converter.Convert(ps, image);

				// the values the image has are kept
				AssertSampledEllipse(image);
				// Only LeftEdge keeps the image's "1"; the other three edges come from the
				// presentation state's rectangle.
				Assert.Equal(new[] { "1", "200", "20", "180" }, new[] { LeftEdge, RightEdge, UpperEdge, LowerEdge }.Select(tag => DAIUtil.GetStringValue(image, tag)));
				DataObject overlay = (DataObject)Assert.Single(image.GetDataObject(Overlays));
				// The overlay moved into the image is renumbered from plane 4 to 0 and loses its
				// layer name.
				Assert.Equal(new[] { 0 }, overlay.GetValues<int>(OverlayPlaneID));
				Assert.False(overlay.HasAttribute(GraphicLayer) || overlay.HasAttribute(LayerBackup));
				Assert.False(ps.HasAttribute(Annotations) || ps.HasAttribute(Layers) || ps.HasAttribute(Overlays));
				// The only difference between the two modes that this test checks: mode 1 leaves
				// tag 0x20019000 on the image, and mode 0 does not.
				Assert.Equal(mode == 1, image.HasAttribute(0x20019000u));
			}
		}

		[Fact]
		public void Mode2GivesDicomGraphicsAndMode8GivesThemBack()
		{
			DataObject ps = ZennetoPresentationState();
			AttributeConverter converter = new AttributeConverter();
			converter.Init(2, Settings("0"));

			converter.ConvertPresentationState(ps);

			// Mode 2 converts the presentation state in place: the shutter is sampled as in the
			// image modes, and the overlay's layer name is kept under LayerBackup.
			AssertSampledEllipse((DataObject)ps.GetDataObject(Shutters)[0]);
			IDataObject overlay = ps.GetDataObject(Overlays)[0];
			Assert.Equal("LAYER1", DAIUtil.GetStringValue(overlay, LayerBackup));
			Assert.False(overlay.HasAttribute(GraphicLayer));
			IDataObject[] annotations = ps.GetDataObject(Annotations);
			// The arrow end becomes a second annotation, so the original polyline's LastUsage is
			// expected to read NONE.
			Assert.Equal(2, annotations.Length);
			IDataObject[] objects = ((DataObject)annotations[0]).GetDataObject(GraphicObjects);
			Assert.Equal(new[] { "POLYLINE", "CIRCLE" }, objects.Select(item => DAIUtil.GetStringValue(item, DicomType)));
			Assert.Equal("NONE", DAIUtil.GetStringValue(objects[0], LastUsage));
			// the arrowhead at (110, 10): 5 long (5 % of the line), 30 degrees to each side
			DataObject arrowAnnotation = (DataObject)annotations[1];
			// The arrow's annotation gets group 2 and is tied to the first annotation's group 1
			// through ParentGroupId.
			Assert.Equal(new short[] { 2 }, arrowAnnotation.GetValues<short>(GroupId));
			Assert.Equal(new short[] { 1 }, arrowAnnotation.GetValues<short>(ParentGroupId));
			Assert.Equal("LAYER1", DAIUtil.GetStringValue(arrowAnnotation, GraphicLayer));
			DataObject arrow = (DataObject)Assert.Single(arrowAnnotation.GetDataObject(GraphicObjects));
			Assert.Equal("POLYLINE", DAIUtil.GetStringValue(arrow, DicomType));
			Assert.Equal("YES", DAIUtil.GetStringValue(arrow, Arrowhead));
			float[] head = arrow.GetValues<float>(GraphicData);
			// Worked check: the line from (10, 10) to (110, 10) is 100 long, so the head is 5
			// long. Its ends lie 5·cos 30° ≈ 4.33 back from the tip, at x 105.67, and 5·sin 30° =
			// 2.5 to either side, at y 12.5 and 7.5.
			Assert.Equal(new[] { 105.67f, 12.5f, 110f, 10f, 105.67f, 7.5f }, head.Select(value => (float)Math.Round(value, 2)));

			// Mode 8 with task "2", run on the same object, gives back the Zenneto form: one
			// annotation, the layer name back on the overlay, the arrow end back on the polyline,
			// and no DICOM types.
			converter.Init(8, Settings("2"));
			converter.ConvertPresentationState(ps);

			Assert.Equal("LAYER1", DAIUtil.GetStringValue(ps.GetDataObject(Overlays)[0], GraphicLayer));
			IDataObject annotation = Assert.Single(ps.GetDataObject(Annotations));
			objects = ((DataObject)annotation).GetDataObject(GraphicObjects);
			Assert.Equal(new[] { "POLYLINE", "CIRCLE" }, objects.Select(item => DAIUtil.GetStringValue(item, ZennetoType)));
			Assert.Equal(new[] { "NONE", "ARROW", "LINEAR" }, new[] { FirstUsage, LastUsage, Interpolation }.Select(tag => DAIUtil.GetStringValue(objects[0], tag)));
			Assert.DoesNotContain(objects, item => item.HasAttribute(DicomType));
		}

		[Fact]
		public void ImportModesBuildTheZennetoShutterAndADefaultLayer()
		{
			foreach (int mode in new[] { 6, 8, 10 })
			{
				// The shutter and overlay come from the image; ShutterOverlayGroup 0x6002 is
				// expected to become OverlayPlaneID 2 in the built shutter.
				DataObject image = ConverterTests.Make("MRImage", ShutterShape, "RECTANGULAR", LeftEdge, "1", RightEdge, "100", UpperEdge, "1", LowerEdge, "80",
					ShutterOverlayGroup, (ushort)0x6002, Overlays, new IDataObject[] { ConverterTests.Make("Overlay") });
				DataObject zenneto = ConverterTests.Make("PresentationState");
				AttributeConverter converter = new AttributeConverter();
				converter.Init(mode, Settings("2"));

				converter.Convert(zenneto, image);

				DataObject shutter = (DataObject)Assert.Single(zenneto.GetDataObject(Shutters));
				Assert.Equal("DisplayShutter", shutter.Type);
				Assert.Equal(new[] { "RECTANGULAR" }, Strings(shutter, ShutterShape));
				Assert.Equal(new[] { "1", "100", "1", "80" }, new[] { LeftEdge, RightEdge, UpperEdge, LowerEdge }.Select(tag => DAIUtil.GetStringValue(shutter, tag)));
				Assert.Equal(new ushort[] { 0 }, shutter.GetValues<ushort>(ShutterValue));
				Assert.Equal(new[] { 2 }, shutter.GetValues<int>(OverlayPlaneID));
				DataObject layer = (DataObject)Assert.Single(zenneto.GetDataObject(Layers));
				// With no layer in the input, a layer named CREATED_LAYER at order 1 is created
				// and the overlay is placed on it.
				Assert.Equal("CREATED_LAYER", DAIUtil.GetStringValue(layer, GraphicLayer));
				Assert.Equal(new[] { 1 }, layer.GetValues<int>(LayerOrder));
				Assert.Equal("CREATED_LAYER", DAIUtil.GetStringValue(zenneto.GetDataObject(Overlays)[0], GraphicLayer));
				// mode 6 moves the overlays out of the DICOM image, modes 8 and 10 copy them
				Assert.Equal(mode != 6, image.HasAttribute(Overlays));
				// The image keeps its own shutter in every import mode.
				Assert.True(image.HasAttribute(ShutterShape));
			}
		}

		[Fact]
		public void AnUnknownModeThrowsNamingTheMode()
		{
			AttributeConverter converter = new AttributeConverter();
			// Init accepts mode 14; the exception comes from Convert, and its message carries the
			// mode number.
			converter.Init(14, Settings("0"));
			SystemException exception = Assert.Throws<SystemException>(() => converter.Convert(ZennetoPresentationState(), ConverterTests.Make("MRImage")));
			Assert.Contains("14", exception.Message);

			// Mode 0 works with Convert, but ConvertPresentationState throws for it.
			converter.Init(0, Settings("0"));
			exception = Assert.Throws<SystemException>(() => converter.ConvertPresentationState(ZennetoPresentationState()));
			Assert.Contains("0", exception.Message);
		}
	}
}
