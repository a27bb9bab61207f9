/*
 * Tests of MPPSProcessor, which finds the MPPS that performed an image and copies its attributes
 * onto that image. The MPPS is either stored in the repository or handed in to Init. Each test
 * builds a study through PreProcessorTests and stores MPPS objects under their own PPS series. It
 * then calls Init with the images, calls FindAndApplyMPPSAttributesToComposite for one image and a
 * series UID, and reads back the image and MPPSParentPPSSeriesROIDs.
 */
using System.Collections;
using System.Collections.Generic;

using Xunit;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Stubs.Repository;

using static Zentevik.EvvaVex.Private.Viewing.Process.Tests.PresentationStateSplitterTests;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Copying the attributes of the MPPS (modality performed procedure step) that performed an image onto the
	/// composites exported.
	/// </summary>
	public class MPPSProcessorTests
	{
		private const uint StepID = 0x00400253u, StartDate = 0x00400244u, StartTime = 0x00400245u, Description = 0x00400254u;
		private const uint ProtocolCodes = 0x00400260u, Comments = 0x00400280u, PerformedSeries = 0x00400340u;

		/// <summary>
		/// The study fixture supplies the in-memory repository and a patient, study and series 1.1.
		/// </summary>
		private readonly PreProcessorTests study = new PreProcessorTests();
		private readonly StoredObject a, b;

		/// <summary>
		/// The repository must be configured as a database for any MPPS lookup to happen. Image A
		/// gets its own description, so the tests can show that the MPPS only fills attributes the
		/// image lacks.
		/// </summary>
		public MPPSProcessorTests()
		{
			study.repository.ConfigurationData = ConverterTests.Make("Configuration", AttributeId.Private_RepositoryType, "DB");
			a = study.Image(study.series, "A", 1);
			b = study.Image(study.series, "B", 1);
			DataItemsFactoryUtil.SetIString(a, Description, "own description");
		}

		/// <summary>an MPPS that performed the images of series 1.1, stored in a PPS series of the examination given</summary>
		private StoredObject StoredMPPS(StoredObject examination, string stepID, params string[] imageUids)
		{
			// The inner Store creates a new Series under the examination, and the MPPS is stored
			// as its child. The MPPS's parent is therefore that series, whose ROID the processor
			// reports.
			return study.repository.Store(study.repository.Store(examination, ConverterTests.Make("Series")), MPPS(stepID, imageUids));
		}

		private static DataObject MPPS(string stepID, params string[] imageUids)
		{
			return ConverterTests.Make("MPPS", StepID, stepID, StartDate, "20240312", StartTime, "101500", Description, "head",
				ProtocolCodes, new IDataObject[] { ConverterTests.Make("Code", 0x00080100u, "P7") }, Comments, "calm",
				PerformedSeries, new IDataObject[] { SeriesReference("1.1", System.Array.ConvertAll(imageUids, uid => (IDataObject)ImageReference(uid))) });
		}

		private static string ParentROID(StoredObject mpps)
		{
			return ((IPersistentDataObject)mpps.Parent).ROID;
		}

		private static IList<IList> HandedIn(params IDataObject[][] mppsOfEachImageManager)
		{
			// One array per image manager. Each becomes an element of the list of lists that Init
			// takes as its fourth argument.
			return System.Array.ConvertAll(mppsOfEachImageManager, mppsObjects => (IList)mppsObjects);
		}

		[Fact]
		public void TheMPPSOfTheImagesExaminationFillsWhatTheImageLacks()
		{
			StoredObject mpps = StoredMPPS((StoredObject)study.series.Parent, "PPS7", "A", "B");
			MPPSProcessor processor = new MPPSProcessor(study.repository);

			processor.Init(new List<IDataObject> { a, b }, null, null, null);
			processor.FindAndApplyMPPSAttributesToComposite(a, "1.1");

			Assert.Equal(new[] { "PPS7", "20240312", "101500", "own description", "calm" },
				System.Array.ConvertAll(new[] { StepID, StartDate, StartTime, Description, Comments }, tag => a.GetStringValue(tag)));
			IDataObject code = DAIUtil.GetDataObjectArrayValue(a, ProtocolCodes)[0];
			Assert.Equal("P7", code.GetStringValue(0x00080100u));
			// The protocol code item is copied, not shared with the MPPS.
			Assert.NotSame(DAIUtil.GetDataObjectArrayValue(mpps, ProtocolCodes)[0], code);
			Assert.Equal(new[] { ParentROID(mpps) }, processor.MPPSParentPPSSeriesROIDs);
		}

		[Fact]
		public void AnMPPSHandedInComesBeforeTheRepositorysAndTwoHandedInForOneImageFail()
		{
			StoredObject stored = StoredMPPS((StoredObject)study.series.Parent, "PPS7", "A", "B");
			StoredObject handedIn = StoredMPPS((StoredObject)study.Series("2.2").Parent, "PPS8", "A");
			MPPSProcessor processor = new MPPSProcessor(study.repository);

			processor.Init(new List<IDataObject> { a, b }, null, null, HandedIn(new IDataObject[] { handedIn }));
			processor.FindAndApplyMPPSAttributesToComposite(a, "1.1");
			processor.FindAndApplyMPPSAttributesToComposite(b, "1.1");

			// The handed-in MPPS for A wins over the stored one. B, which it does not name, falls
			// back to the repository's MPPS, and the ROID list holds the handed-in MPPS's series
			// first.
			Assert.Equal(new[] { "PPS8", "PPS7" }, new[] { a.GetStringValue(StepID), b.GetStringValue(StepID) });
			Assert.Equal(new[] { ParentROID(handedIn), ParentROID(stored) }, processor.MPPSParentPPSSeriesROIDs);

			// When two handed-in lists both name image A, Init itself throws FailException.
			Assert.Throws<FailException>(() => new MPPSProcessor(study.repository).Init(new List<IDataObject> { a }, null, null,
				HandedIn(new IDataObject[] { handedIn }, new IDataObject[] { MPPS("PPS9", "B", "A") })));
		}

		[Fact]
		public void ARepositoryNotConfiguredAsADatabaseLeavesTheImagesAlone()
		{
			StoredMPPS((StoredObject)study.series.Parent, "PPS7", "A", "B");
			// Switching the configuration to FILE after the MPPS is stored, and before the
			// processor is built, stops the lookup: no attribute is copied and the ROID list stays
			// null.
			study.repository.ConfigurationData = ConverterTests.Make("Configuration", AttributeId.Private_RepositoryType, "FILE");
			MPPSProcessor processor = new MPPSProcessor(study.repository);

			processor.Init(new List<IDataObject> { a, b }, null, null, null);
			processor.FindAndApplyMPPSAttributesToComposite(b, "1.1");

			Assert.False(b.HasAttribute(StepID));
			Assert.Null(processor.MPPSParentPPSSeriesROIDs);
		}
	}
}
