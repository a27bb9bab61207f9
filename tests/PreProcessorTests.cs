/*
 * Tests of PreProcessor, which walks a selection of repository images and hands them out one
 * element at a time. It splits multi-frame images into frames and pairs each element with the
 * presentation state that references it. The class is also a fixture for other tests: it builds a
 * patient, a study and series 1.1 in an InMemoryRepository, with helpers to add series, images,
 * presentation states and transfer settings. Pull drives GetNextImageElement to the end and
 * records what the pre-processor reports after each call.
 */
using System.Collections.Generic;

using Xunit;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Stubs.Repository;

using static Zentevik.EvvaVex.Private.Viewing.Process.Tests.PresentationStateSplitterTests;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Pre-processing a selection of a repository: images without an external processor (MIP).
	/// </summary>
	public class PreProcessorTests
	{
		internal readonly InMemoryRepository repository = new InMemoryRepository();
		internal readonly StoredObject study;
		internal readonly StoredObject series;

		public PreProcessorTests()
		{
			study = repository.Store(repository.Store(null, ConverterTests.Make("Patient")), ConverterTests.Make("Study"));
			series = Series("1.1");
		}

		/// <summary>
		/// Each call stores a new Examination under the study, so two series never share one.
		/// </summary>
		internal StoredObject Series(string uid)
		{
			return repository.Store(repository.Store(study, ConverterTests.Make("Examination")), ConverterTests.Make("Series", SeriesUid, uid));
		}

		/// <summary>an MR image of the series (16 x 16 unless given), with its frames when there is more than one</summary>
		internal StoredObject Image(StoredObject parent, string uid, int frames, ushort columns = 16, ushort rows = 16)
		{
			// The number of frames (0x00280008u) is stored as a string, such as "2".
			StoredObject image = repository.Store(parent, ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, uid,
				0x00280010u, rows, 0x00280011u, columns, 0x00280008u, frames.ToString()));
			// Frame children are stored only when there is more than one frame. With frames = 2
			// they get instance numbers 1 and 2; with frames = 1 there are none.
			for (int frame = 1; frame <= frames && frames > 1; frame++)
				repository.Store(image, ConverterTests.Make("Frame", 0x00200013u, frame.ToString()));
			return image;
		}

		internal static DataObject PresentationState(string uid, string seriesUid, params string[] imageUids)
		{
			return ConverterTests.Make("PresentationState", DataSetTags.SOP_INSTANCE_UID, uid,
				ReferencedSeries, new IDataObject[] { SeriesReference(seriesUid, System.Array.ConvertAll(imageUids, imageUid => (IDataObject)ImageReference(imageUid))) });
		}

		internal static TransferSettings Settings(params object[] tagsAndValues)
		{
			return new TransferSettings(ConverterTests.Make("TransferSettings", tagsAndValues));
		}

		/// <summary>each element pulled, with the presentation state the pre-processor gives it and its last-frame flag</summary>
		internal static List<(IDataObject element, IDataObject presentationState, bool lastFrame)> Pull(PreProcessor preProcessor)
		{
			var pulled = new List<(IDataObject, IDataObject, bool)>();
			bool lastFrame = false;
			// GetNextImageElement returns null when the selection is used up and sets lastFrame by
			// reference. PresentationState is read right after each call, because it belongs to
			// the element just returned.
			for (IDataObject element; (element = preProcessor.GetNextImageElement(ref lastFrame)) != null; )
				pulled.Add((element, preProcessor.PresentationState, lastFrame));
			return pulled;
		}

		[Fact]
		public void ImagesComeWithThePresentationStateThatReferencesThemAndMultiFrameImagesFrameByFrame()
		{
			StoredObject a = Image(series, "A", 1), multiFrame = Image(series, "M", 2), b = Image(series, "B", 1);
			IDataObject forA = PresentationState("P", "1.1", "A"), forM = PresentationState("Q", "1.1", "M");
			PreProcessor preProcessor = new PreProcessor(repository, "repository");

			Assert.True(preProcessor.Init(new List<IDataObject> { a, multiFrame, b }, null, new List<IDataObject> { forA, forM }, Settings(), null));
			var pulled = Pull(preProcessor);

			// The multi-frame image is replaced by its two frames, in its place between A and B.
			Assert.Equal(new IDataObject[] { a, (IDataObject)multiFrame.Children[0], (IDataObject)multiFrame.Children[1], b }, pulled.ConvertAll(item => item.element));
			Assert.Equal(new[] { forA, forM, forM, null }, pulled.ConvertAll(item => item.presentationState));
			// lastFrame is true only for the second of M's frames; single-frame images report
			// false.
			Assert.Equal(new[] { false, false, true, false }, pulled.ConvertAll(item => item.lastFrame));
		}

		[Fact]
		public void SelectedFramesComeWithoutAPresentationStateWhenTheSelectionHasNone()
		{
			StoredObject multiFrame = Image(series, "M", 2);
			// The image is loaded so that its frame children exist before they are selected
			// directly.
			multiFrame.Load();
			var frames = new List<IDataObject> { (IDataObject)multiFrame.Children[0], (IDataObject)multiFrame.Children[1] };
			PreProcessor preProcessor = new PreProcessor(repository, "repository");

			Assert.True(preProcessor.Init(new List<IDataObject>(frames), null, new List<IDataObject>(), Settings(), null));
			var pulled = Pull(preProcessor);

			Assert.Equal(frames, pulled.ConvertAll(item => item.element));
			// With frames selected and an empty presentation state list, each frame comes out with
			// no presentation state.
			Assert.Equal(new IDataObject[] { null, null }, pulled.ConvertAll(item => item.presentationState));
		}

		[Fact]
		public void AnExternalProcessorThatCannotBeMadeFailsTheInit()
		{
			PreProcessor preProcessor = new PreProcessor(repository, "repository");
			TransferSettings settings = SWProcessImageTests.ExternalProcessorSettings("No.Such.Processor");

			// The failure comes out of Init. Its message names the processor, and its cause is
			// another FailException.
			FailException failure = Assert.Throws<FailException>(() => preProcessor.Init(new List<IDataObject> { Image(series, "A", 1) }, null, null, settings, null));

			Assert.Equal("Error Creating External Image Processor: No.Such.Processor", failure.Message);
			Assert.IsType<FailException>(failure.InnerException);
		}
	}
}
