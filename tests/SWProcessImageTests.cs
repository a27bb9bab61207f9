using System.Collections.Generic;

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
	/// The software window-processing plug-in (J15), run by the pre-processor as the external image processor of MR
	/// images.
	/// </summary>
	public class SWProcessImageTests
	{
		private readonly PreProcessorTests study = new PreProcessorTests();
		internal const uint ExternalImageProcessor = 0x30011052u;
		private const uint OverlaySequence = 0x20011065u;

		internal static TransferSettings ExternalProcessorSettings(string className)
		{
			return Settings((uint)BaseSettingsFields.ObjectTypeSettings, new IDataObject[] { ConverterTests.Make("MRImage", ExternalImageProcessor, className) });
		}

		/// <summary>the pixels of the overlay plane of the 16 x 16 image that are set, as (row, column)</summary>
		private static bool[] OverlayPixels(IDataObject image, params (int row, int column)[] pixels)
		{
			IDataObject plane = DAIUtil.GetDataObjectArrayValue(image, OverlaySequence)[0];
			Assert.Equal(new object[] { (ushort)16, (ushort)16, "G" },
				new object[] { DAIUtil.GetUInt16Value(plane, 0x60000010u), DAIUtil.GetUInt16Value(plane, 0x60000011u), DAIUtil.GetStringValue(plane, 0x60000040u) });
			byte[] data = ((DataObject)plane).GetValues<byte>(0x60003000u);
			return System.Array.ConvertAll(pixels, pixel => (data[(pixel.row * 16 + pixel.column) / 8] >> ((pixel.row * 16 + pixel.column) % 8) & 1) == 1);
		}

		private static void AssertGridOverlay(IDataObject image)
		{
			Assert.Equal(new[] { true, true, true, true, false }, OverlayPixels(image, (0, 5), (3, 0), (3, 3), (3, 12), (3, 5)));
		}

		[Fact]
		public void MRImagesComeBackAsCopiesWithTheGridOverlayFramesWithTheirImage()
		{
			StoredObject a = study.Image(study.series, "A", 1), b = study.Image(study.series, "B", 1), multiFrame = study.Image(study.series, "M", 2);
			IDataObject presentationState = PresentationState("P", "1.1", "A");
			PreProcessor preProcessor = new PreProcessor(study.repository, "repository");
			TransferSettings settings = ExternalProcessorSettings("Zentevik.EvvaVex.Private.Viewing.Process.Window.SWProcessImage");

			preProcessor.Init(new List<IDataObject> { a, b }, null, new List<IDataObject> { presentationState }, settings, null);
			var pulled = Pull(preProcessor);

			// A, referenced by the presentation state, is processed; B goes on unprocessed, without one
			Assert.Equal(2, pulled.Count);
			Assert.NotSame(a, pulled[0].element);
			Assert.Equal("A", DAIUtil.GetStringValue(pulled[0].element, DataSetTags.SOP_INSTANCE_UID));
			AssertGridOverlay(pulled[0].element);
			Assert.False(a.HasAttribute(OverlaySequence));
			Assert.Equal("P", DAIUtil.GetStringValue(pulled[0].presentationState, DataSetTags.SOP_INSTANCE_UID));
			Assert.Equal(new object[] { b, null }, new object[] { pulled[1].element, pulled[1].presentationState });

			preProcessor.Init(new List<IDataObject> { multiFrame }, null, null, settings, null);
			pulled = Pull(preProcessor);

			Assert.Equal(new[] { "1", "2" }, pulled.ConvertAll(item => DAIUtil.GetStringValue(item.element, 0x00200013u)));
			Assert.Equal(new[] { false, true }, pulled.ConvertAll(item => item.lastFrame));
			IDataObject processedImage = ((IHierarchicalDataObject)pulled[0].element).Parent;
			Assert.Same(processedImage, ((IHierarchicalDataObject)pulled[1].element).Parent);
			Assert.Equal("M", DAIUtil.GetStringValue(processedImage, DataSetTags.SOP_INSTANCE_UID));
			AssertGridOverlay(processedImage);
			Assert.DoesNotContain(pulled[0].element, (IEnumerable<object>)multiFrame.Children);
		}
	}
}
