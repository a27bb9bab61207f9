/*
 * Exports repository selections through ZENNETO2DICOMImageProcessor under several processing modes
 * and checks the pulled stream. The checks cover the order and types of objects, each object's
 * parent sequence number and transfer control, the UIDs and attributes of exported images and
 * presentation states, and which subtrees the client was asked for. Each test builds a
 * PullFromLeafClient over the selected objects, initializes the processor with Export and drains
 * it with Pull.
 */
using System.Collections.Generic;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Stubs.Repository;

using static Zentevik.EvvaVex.Private.Viewing.Process.Tests.PresentationStateSplitterTests;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Exporting a selection of the repository as a DICOM stream, set up as a host does: a patient with one
	/// series of three 4 x 4 MR images A, B, C (pixel i holds 100 i) and a presentation state P in a series of its
	/// own with a window (600, 1201) for all and a text for A.
	/// </summary>
	public class ZENNETO2DICOMImageProcessorTests
	{
		private const uint VoiLut = 0x00283110u;
		private const uint TextObjects = 0x00700008u;
		/// <summary>
		/// xUnit builds a new instance for each test method, so each test starts from a fresh
		/// repository and tree.
		/// </summary>
		private readonly InMemoryRepository repository = new InMemoryRepository();
		private readonly StoredObject examination, series, a, b, c, p;

		public ZENNETO2DICOMImageProcessorTests()
		{
			// Patient, study and examination are stored as a chain, each under the one before.
			examination = repository.Store(repository.Store(repository.Store(null, ConverterTests.Make("Patient", 0x00100010u, "Doe^Jane")),
				ConverterTests.Make("Study")), ConverterTests.Make("Examination"));
			series = repository.Store(examination, ConverterTests.Make("Series", SeriesUid, "1.1"));
			a = Image(series, "A", 1);
			b = Image(series, "B", 1);
			c = Image(series, "C", 1);
			// The text annotation is on layer TEXT and references A only, so after splitting it
			// goes with A's part.
			DataObject text = ConverterTests.Make("GraphicAnnotation", 0x00700002u, "TEXT", TextObjects, new IDataObject[] { ConverterTests.Make("TextObject", 0x00700006u, "finding") },
				ReferencedImages, new IDataObject[] { ImageReference("A") });
			// P sits in a series of its own, 1.9, beside the image series under the examination.
			p = repository.Store(repository.Store(examination, ConverterTests.Make("Series", SeriesUid, "1.9")),
				ConverterTests.Make("PresentationState", DataSetTags.SOP_INSTANCE_UID, "P", DataSetTags.SOP_CLASS_UID, "1.2.840.10008.5.1.4.1.1.11.1",
				ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("A"), ImageReference("B"), ImageReference("C")) },
				VoiLut, new IDataObject[] { ConverterTests.Make("VOILUT", 0x00281050u, new[] { 600.0 }, 0x00281051u, new[] { 1201.0 }) },
				Annotation, new IDataObject[] { text }, 0x00700060u, new IDataObject[] { ConverterTests.Make("GraphicsLayer", 0x00700002u, "TEXT") }));
		}

		/// <summary>an MR image of the parent; with more than one frame its frames, each with its pixels and number</summary>
		private StoredObject Image(StoredObject parent, string uid, int frames)
		{
			StoredObject image = repository.Store(parent, ConverterTests.Make("MRImage", DataSetTags.SOP_CLASS_UID, MR, DataSetTags.SOP_INSTANCE_UID, uid,
				0x00280010u, (ushort)4, 0x00280011u, (ushort)4, 0x00280100u, (ushort)16, 0x00280101u, (ushort)12, 0x00280102u, (ushort)11));
			byte[] pixels = new byte[32];
			for (int i = 0; i < 16; i++)
			{
				pixels[2 * i] = (byte)(100 * i);
				pixels[2 * i + 1] = (byte)(100 * i >> 8);
			}
			// A single-frame image holds the pixels itself; a multi-frame one holds none and gets
			// one Frame child per frame, each with the same pixels and its number at 0x2001107C.
			if (frames == 1)
				DataItemsFactoryUtil.SetIBulkData(image, 0x7FE00010u, pixels, null);
			// The frames > 1 condition keeps the single-frame case out of the loop.
			for (int frame = 1; frame <= frames && frames > 1; frame++)
			{
				DataObject frameObject = ConverterTests.Make("Frame");
				frameObject.SetUInt32(0x2001107Cu, 8, 22, new[] { (uint)frame });
				DataItemsFactoryUtil.SetIBulkData(frameObject, 0x7FE00010u, pixels, null);
				repository.Store(image, frameObject);
			}
			return image;
		}

		/// <summary>M, an MR image of three frames 40 ms apart, with its frames loaded</summary>
		private StoredObject CineImage()
		{
			StoredObject multiFrame = Image(series, "M", 3);
			multiFrame.SetInt32(0x00280008u, 5, 9, new[] { 3 });
			// 0x00280009 points at 0x00181063, which holds the 40 between frames.
			multiFrame.SetUInt32(0x00280009u, 8, 2, new[] { 0x00181063u });
			multiFrame.SetDouble(0x00181063u, 13, 5, new[] { 40.0 });
			// Loads the frames into the stored image before it is selected.
			multiFrame.Load();
			return multiFrame;
		}

		/// <summary>the processor initialized for the selection with the settings: processing mode, PS support</summary>
		private static ZENNETO2DICOMImageProcessor Export(PullFromLeafClient client, string mode, string supportsPresentationStates)
		{
			ZENNETO2DICOMImageProcessor processor = new ZENNETO2DICOMImageProcessor();
			// The 0x30011006 setting is FALSE in every test.
			processor.Init(client, new TransferSettings(ConverterTests.Make("Settings", 0x30011002u, mode, 0x30011015u, supportsPresentationStates, 0x30011006u, "FALSE")));
			return processor;
		}

		/// <summary>the objects pulled to the end, each with its parent's sequence number and its transfer control</summary>
		private static List<(IDataObject pulled, int parent, int control)> Pull(ZENNETO2DICOMImageProcessor processor)
		{
			// The final entry, with null, is kept, so every stream ends with the end-of-stream
			// entry.
			var stream = new List<(IDataObject, int, int)>();
			int parent = 0, control = 0;
			bool original = false;
			IDataObject pulled;
			do
			{
				pulled = processor.PullObject(ref parent, ref control, ref original);
				stream.Add((pulled, parent, control));
			} while (pulled != null);
			return stream;
		}

		private static string Uid(IDataObject dataObject)
		{
			return DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_INSTANCE_UID);
		}

		[Fact]
		public void ModeZeroSendsThePatientTreeAndTheImagesWithTheWindowOfThePresentationState()
		{
			PullFromLeafClient client = new PullFromLeafClient(repository, a, b, c, p);
			ZENNETO2DICOMImageProcessor processor = Export(client, "0", "FALSE");
			// Three leaves although four objects are selected: P adds none in this mode.
			Assert.Equal(new[] { 3, 3 }, new[] { processor.NrOfLeaves, processor.ProgressUnitCount });

			var stream = Pull(processor);
			Assert.Equal(new[] { "Patient", "Study", "Examination", "Series", "MRImage", "MRImage", "MRImage" }, stream.Take(7).Select(item => item.pulled.Type));
			// Sequence numbers start at 1 with the patient, whose parent is -1. The series is 4,
			// so each image has parent 4, and the closing null entry has -1.
			Assert.Equal(new[] { -1, 1, 2, 3, 4, 4, 4, -1 }, stream.Select(item => item.parent));
			Assert.Equal(new[] { SystemConstants.TOPMOST_OBJECT, SystemConstants.PART_OF_STREAM, SystemConstants.END_OF_STREAM },
				new[] { stream[0].control, stream[6].control, stream[7].control });
			Assert.Null(stream[7].pulled);
			// the images go out changed, under new UIDs, with the window; no presentation state goes out
			IDataObject[] images = stream.Skip(4).Take(3).Select(item => item.pulled).ToArray();
			// No exported image keeps A, B or C as its UID.
			Assert.Empty(images.Select(Uid).Intersect(new[] { "A", "B", "C" }));
			Assert.All(images, image => Assert.Equal(new[] { 600.0, 1201.0 }, new[] { image.GetDouble(0x00281050u)[0], image.GetDouble(0x00281051u)[0] }));
			// Each copy is still tied to P through the processor.
			Assert.All(images, image => Assert.Same(p, processor.GetAssociatedPresentationState(image)));
			// Only the image series is pulled from the client; P's series is not.
			Assert.Equal(new[] { series.ROID }, client.PulledSubTrees);
		}

		[Fact]
		public void ModeTwoSendsTheImagesAsTheyAreAndThePresentationStateSplitAndConvertedAfterThem()
		{
			// A shown rotated, B and C not: the presentation state is split in two
			p.SetDataObject(Spatial, 20, 17, new IDataObject[] { Aspect("SpatialTransformation", 0x00700042u, "90", "A"), Aspect("SpatialTransformation", 0x00700042u, "0", "B", "C") });
			PullFromLeafClient client = new PullFromLeafClient(repository, a, b, p);
			ZENNETO2DICOMImageProcessor processor = Export(client, "2", "TRUE");
			// A, B and P give three leaves.
			Assert.Equal(3, processor.NrOfLeaves);
			// C is selected after the export was planned: it joins the task of its series
			client.Select(c);
			// Adds C to the existing task of its series, which raises both leaves and progress
			// units to four.
			processor.AddAdditionalTasks();
			Assert.Equal(new[] { 4, 4 }, new[] { processor.NrOfLeaves, processor.ProgressUnitCount });

			var stream = Pull(processor);
			Assert.Equal(new[] { "Patient", "Study", "Examination", "Series", "MRImage", "MRImage", "MRImage", "Series", "PresentationState", "PresentationState" },
				stream.Take(10).Select(item => item.pulled.Type));
			// P's series is the eighth object, under the examination (3), and both parts have it
			// (8) as parent.
			Assert.Equal(new[] { -1, 1, 2, 3, 4, 4, 4, 3, 8, 8, -1 }, stream.Select(item => item.parent));
			Assert.Equal(new[] { "A", "B", "C" }, stream.Skip(4).Take(3).Select(item => Uid(item.pulled)));
			// In mode 2, images go out unchanged under their own UIDs, with no associated
			// presentation state.
			Assert.Null(processor.GetAssociatedPresentationState(stream[4].pulled));
			// each part references its images under their exported UIDs, the text goes with A
			IDataObject[] parts = { stream[8].pulled, stream[9].pulled };
			Assert.Equal(new[] { "A", "B,C" }, parts.Select(part => string.Join(",", ReferencedUids(DAIUtil.GetDataObjectArrayValue(part, ReferencedSeries)[0]))));
			Assert.Equal("finding", DAIUtil.GetStringValue(DAIUtil.GetDataObjectArrayValue(DAIUtil.GetDataObjectArrayValue(parts[0], Annotation)[0], TextObjects)[0], 0x00700006u));
			Assert.False(parts[1].HasAttribute(Annotation));
			Assert.All(parts, part => Assert.Equal(new[] { 600.0 }, DAIUtil.GetDataObjectArrayValue(part, VoiLut)[0].GetDouble(0x00281050u)));
			// Each part gets its own new UID, and neither is P.
			Assert.Equal(2, parts.Select(Uid).Except(new[] { "P" }).Distinct().Count());
			// P's series is pulled from the client before the image series, though its objects
			// come later in the stream.
			Assert.Equal(new[] { ((StoredObject)p.Parent).ROID, series.ROID }, client.PulledSubTrees);
		}

		[Fact]
		public void ImagesWithoutAPresentationStateAreSentToo()
		{
			// no presentation state selected, then one that references A only: all three go out, only A with its window
			var stream = Pull(Export(new PullFromLeafClient(repository, a, b, c), "0", "FALSE"));
			// Skip(4) leaves the three images and the closing null entry.
			Assert.Equal(new[] { "MRImage", "MRImage", "MRImage", null }, stream.Skip(4).Select(item => item.pulled?.Type));
			p.SetDataObject(ReferencedSeries, 20, 17, new IDataObject[] { SeriesReference("1.1", ImageReference("A")) });
			stream = Pull(Export(new PullFromLeafClient(repository, a, b, c, p), "0", "FALSE"));
			Assert.Equal(new[] { "MRImage", "MRImage", "MRImage", null }, stream.Skip(4).Select(item => item.pulled?.Type));
			// Only A, the one image P still references, carries the window.
			Assert.Equal(new[] { true, false, false }, stream.Skip(4).Take(3).Select(item => item.pulled.HasAttribute(0x00281050u)));
		}

		[Fact]
		public void ModeTwelveSendsEachImageRenderedAsANewSecondaryCaptureImage()
		{
			ZENNETO2DICOMImageProcessor processor = Export(new PullFromLeafClient(repository, a, b, c, p), "12", "FALSE");
			Assert.Equal(new[] { 3, 3 }, new[] { processor.NrOfLeaves, processor.ProgressUnitCount });

			var stream = Pull(processor);
			// Four tree objects, three images and the closing entry; P is not sent.
			Assert.Equal(8, stream.Count);
			IDataObject[] images = stream.Skip(4).Take(3).Select(item => item.pulled).ToArray();
			Assert.All(images, image => Assert.Equal(new[] { "SCImage", "1.2.840.10008.5.1.4.1.1.7", "8" },
				new[] { image.Type, DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID), DAIUtil.GetUInt16Value(image, 0x00280100u).ToString() }));
			// Three different new UIDs, none of them A, B or C.
			Assert.Equal(3, images.Select(Uid).Except(new[] { "A", "B", "C" }).Distinct().Count());
			Assert.All(images, image => Assert.Same(p, processor.GetAssociatedPresentationState(image)));
			// the image information is on by default: each carries the patient's name
			Assert.All(images, image => Assert.True(MultiFormatConverterTests.HasColouredText(image)));
		}

		[Fact]
		public void FrameSelectionSendsANewMultiFrameImageOfTheSelectedFrames()
		{
			StoredObject multiFrame = CineImage();
			// Only frames 1 and 3 of M, and P, are selected.
			ZENNETO2DICOMImageProcessor processor = Export(new PullFromLeafClient(repository, (IDataObject)multiFrame.Children[0], (IDataObject)multiFrame.Children[2], p), "0", "FALSE");
			// One leaf, the image, but one progress unit per selected frame.
			Assert.Equal(new[] { 1, 2 }, new[] { processor.NrOfLeaves, processor.ProgressUnitCount });

			var stream = Pull(processor).Skip(4).ToList();
			Assert.Equal(new[] { "MRImage", "Frame", "Frame" }, stream.Take(3).Select(item => item.pulled.Type));
			// The new image is the fifth object, under the series (4), and both frames are under
			// it (5).
			Assert.Equal(new[] { 4, 5, 5, -1 }, stream.Select(item => item.parent));
			IDataObject image = stream[0].pulled;
			Assert.NotEqual("M", Uid(image));
			// The frame count is two, the number of frames selected.
			Assert.Equal(2, DAIUtil.GetInt32Value(image, 0x00280008u));
			// frames 1 and 3, 80 ms apart
			Assert.Equal(new uint[] { 1, 3 }, stream.Skip(1).Take(2).Select(item => DAIUtil.GetUInt32Value(item.pulled, 0x2001107Cu)));
			// Frames 1 and 3 are two steps of 40 apart, so 80.
			Assert.Equal(80.0, image.GetDouble(0x00181063u)[0]);
		}

		[Fact]
		public void FrameSelectionSendsThePresentationStatesThatShowASelectedFrame()
		{
			StoredObject multiFrame = CineImage();
			// Q shows frame 2 only, which is not selected: R, which shows frame 3, still goes out after it
			StoredObject psSeries = (StoredObject)p.Parent;
			// Q references frame 2 of M and R references frame 3, both in the series reference and
			// in a displayed area.
			IDataObject[] shown = new[] { "Q", "R" }.Select(uid => (IDataObject)repository.Store(psSeries, ConverterTests.Make("PresentationState", DataSetTags.SOP_INSTANCE_UID, uid,
				DataSetTags.SOP_CLASS_UID, "1.2.840.10008.5.1.4.1.1.11.1", ReferencedSeries, new IDataObject[] { SeriesReference("1.1", ImageReference("M", uid == "Q" ? 2 : 3)) },
				0x0070005Au, new IDataObject[] { ConverterTests.Make("DisplayedArea", ReferencedImages, new IDataObject[] { ImageReference("M", uid == "Q" ? 2 : 3) }) }))).ToArray();
			var stream = Pull(Export(new PullFromLeafClient(repository, (IDataObject)multiFrame.Children[0], (IDataObject)multiFrame.Children[2], shown[0], shown[1]), "2", "TRUE"));
			IDataObject[] presentationStates = stream.Select(item => item.pulled).Where(pulled => pulled != null && pulled.IsKindOfType("PresentationState")).ToArray();
			// Only one presentation state goes out, though two are selected: frame 2, the only
			// frame Q shows, is not selected.
			Assert.Single(presentationStates);
			// The state that goes out references the new image by its exported UID, not M.
			Assert.Equal(new[] { Uid(stream[4].pulled) }, ReferencedUids(DAIUtil.GetDataObjectArrayValue(presentationStates[0], ReferencedSeries)[0]));
		}
	}
}
