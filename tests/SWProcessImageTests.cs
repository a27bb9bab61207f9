/*
 * Runs the pre-processor with an external MR image processor plug-in and checks what it pulls out.
 * Images referenced by a presentation state come back as new copies, each with an overlay plane
 * that draws a fixed grid, while unreferenced ones pass through untouched. A multi-frame image
 * comes back as a new parent whose frames are pulled one by one. Grid builds the expected pattern,
 * and OverlayRows turns the overlay's packed bits into the same row strings, so the two compare
 * directly.
 */
using System.Collections.Generic;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Stubs.Repository;

using static Zentevik.EvvaVex.Private.Viewing.Process.Tests.PreProcessorTests;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// The software window-processing plug-in, run by the pre-processor as the external image processor of MR
	/// images.
	/// </summary>
	public class SWProcessImageTests
	{
		/// <summary>
		/// Supplies the repository, the series and the Image helper that build the stored test
		/// images.
		/// </summary>
		private readonly PreProcessorTests study = new PreProcessorTests();
		internal const uint ExternalImageProcessor = 0x30011052u;
		private const uint OverlaySequence = 0x20011065u;

		/// <summary>
		/// Builds object-type settings with one MRImage entry that puts className at
		/// ExternalImageProcessor; the test passes these settings to PreProcessor.Init.
		/// </summary>
		internal static TransferSettings ExternalProcessorSettings(string className)
		{
			return Settings((uint)BaseSettingsFields.ObjectTypeSettings, new IDataObject[] { ConverterTests.Make("MRImage", ExternalImageProcessor, className) });
		}

		/// <summary>a picture of rows by columns pixels, a row a line: '#' a pixel set, '.' one not</summary>
		private static string[] Picture(int columns, int rows, System.Func<int, int, bool> isSet)
		{
			// Rows are built top to bottom, and isSet is called with (row, column), not (x, y).
			return Enumerable.Range(0, rows).Select(row => new string(Enumerable.Range(0, columns)
				.Select(column => isSet(row, column) ? '#' : '.').ToArray())).ToArray();
		}

		/// <summary>the overlay plane of the image as a picture</summary>
		private static string[] OverlayRows(IDataObject image)
		{
			// Only the first item of the overlay sequence is read.
			IDataObject plane = DAIUtil.GetDataObjectArrayValue(image, OverlaySequence)[0];
			int rows = DAIUtil.GetUInt16Value(plane, 0x60000010u), columns = DAIUtil.GetUInt16Value(plane, 0x60000011u);
			Assert.Equal("G", DAIUtil.GetStringValue(plane, 0x60000040u));
			byte[] data = ((DataObject)plane).GetValues<byte>(0x60003000u);
			// Bits are packed row by row, least significant bit first: with 24 columns, row 1
			// column 2 is bit 26, that is bit 2 of byte 3.
			return Picture(columns, rows, (row, column) => (data[(row * columns + column) / 8] >> ((row * columns + column) % 8) & 1) == 1);
		}

		/// <summary>the grid: a line every 64 rows and columns, and the diagonals (i, i) and (i, columns - 1 - i)</summary>
		private static string[] Grid(int columns, int rows)
		{
			// Grid(10, 6), for example, has row 0 all set and row 1 set at column 0, column 1
			// (diagonal) and column 8 (10 - 1 - 1), which gives "##......#.".
			return Picture(columns, rows, (row, column) => row % 64 == 0 || column % 64 == 0 || column == row || column == columns - 1 - row);
		}

		[Fact]
		public void MRImagesComeBackAsCopiesWithTheGridOverlayFramesWithTheirImage()
		{
			// A is 24 columns by 20 rows and M is two frames of 10 by 6; B takes the helper's
			// default size.
			StoredObject a = study.Image(study.series, "A", 1, 24, 20), b = study.Image(study.series, "B", 1), multiFrame = study.Image(study.series, "M", 2, 10, 6);
			IDataObject presentationState = PresentationState("P", "1.1", "A");
			PreProcessor preProcessor = new PreProcessor(study.repository, "repository");
			TransferSettings settings = ExternalProcessorSettings("Zentevik.EvvaVex.Private.Viewing.Process.Window.SWProcessImage");

			preProcessor.Init(new List<IDataObject> { a, b }, null, new List<IDataObject> { presentationState }, settings, null);
			// Pull comes from PreProcessorTests and collects the pulled items, each with its
			// element, presentationState and lastFrame.
			var pulled = Pull(preProcessor);

			// A, referenced by the presentation state, is processed; B goes on unprocessed, without one
			Assert.Equal(2, pulled.Count);
			Assert.NotSame(a, pulled[0].element);
			Assert.Equal("A", DAIUtil.GetStringValue(pulled[0].element, DataSetTags.SOP_INSTANCE_UID));
			Assert.Equal(Grid(24, 20), OverlayRows(pulled[0].element));
			// The input image itself is not changed: the overlay exists only on the copy.
			Assert.False(a.HasAttribute(OverlaySequence));
			Assert.Equal("P", DAIUtil.GetStringValue(pulled[0].presentationState, DataSetTags.SOP_INSTANCE_UID));
			Assert.Equal(new object[] { b, null }, new object[] { pulled[1].element, pulled[1].presentationState });

			// The same pre-processor is initialized again and reused; this time no presentation
			// state is given, yet the multi-frame image is still processed.
			preProcessor.Init(new List<IDataObject> { multiFrame }, null, null, settings, null);
			pulled = Pull(preProcessor);

			Assert.Equal(new[] { "1", "2" }, pulled.ConvertAll(item => DAIUtil.GetStringValue(item.element, 0x00200013u)));
			Assert.Equal(new[] { false, true }, pulled.ConvertAll(item => item.lastFrame));
			// Both frames come back as children of one new processed image, and neither is a child
			// of the stored multi-frame image.
			IDataObject processedImage = ((IHierarchicalDataObject)pulled[0].element).Parent;
			Assert.Same(processedImage, ((IHierarchicalDataObject)pulled[1].element).Parent);
			Assert.Equal("M", DAIUtil.GetStringValue(processedImage, DataSetTags.SOP_INSTANCE_UID));
			// The expected rows are Grid(10, 6) written out.
			Assert.Equal(new[] { "##########", "##......#.", "#.#....#..", "#..#..#...", "#...##....", "#...##...." }, OverlayRows(processedImage));
			Assert.DoesNotContain(pulled[0].element, (IEnumerable<object>)multiFrame.Children);
		}
	}
}
