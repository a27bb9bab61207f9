/*
 * Tests of how PreProcessor.Init picks a preferred presentation state when ApplyPreferredPS is set
 * in the transfer settings. Presentation states are stored in their own series 9.9, each with a
 * content label and a creation date and time. Init writes the preferred labels into the parameters
 * object and fills PresentationStateList. The element pulled then carries the chosen state.
 */
using System.Collections.Generic;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Stubs.Repository;

using static Zentevik.EvvaVex.Private.Viewing.Process.Tests.PreProcessorTests;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// Picking the preferred presentation state of images by content label, the plug-in the system
	/// configuration names, run by the pre-processor when the transfer settings ask for preferred presentation states.
	/// </summary>
	public class PreferredPSPlugInTests
	{
		private readonly PreProcessorTests study = new PreProcessorTests();
		/// <summary>
		/// A series of its own, under a new examination, that holds every presentation state stored
		/// here.
		/// </summary>
		private readonly StoredObject presentationStates;

		public PreferredPSPlugInTests()
		{
			presentationStates = study.Series("9.9");
		}

		private StoredObject Stored(string uid, string seriesUid, string imageUid, string label, string date, string time)
		{
			DataObject presentationState = PresentationState(uid, seriesUid, imageUid);
			DataItemsFactoryUtil.SetIString(presentationState, AttributeId.Private_ContentLabel, label);
			// Presentation creation date and time, which order states that share a label.
			DataItemsFactoryUtil.SetIString(presentationState, 0x00700082u, date);
			DataItemsFactoryUtil.SetIString(presentationState, 0x00700083u, time);
			return study.repository.Store(presentationStates, presentationState);
		}

		[Fact]
		public void OfThePresentationStatesWithAConfiguredLabelTheNewestOfTheFirstLabelIsPreferred()
		{
			StoredObject image = study.Image(study.series, "A", 1), other = study.Image(study.Series("2.2"), "B", 1);
			StoredObject older = Stored("P1", "1.1", "A", "AS APPROVED", "20240101", "100000");
			StoredObject newer = Stored("P2", "1.1", "A", "AS APPROVED", "20240301", "083000");
			StoredObject lastSeen = Stored("P3", "1.1", "A", "AS LAST SEEN", "20241201", "120000");
			Stored("P4", "1.1", "A", "DRAFT", "20250101", "120000");
			Stored("P5", "2.2", "B", "DRAFT", "20250101", "120000");
			TransferSettings settings = Settings((uint)BaseSettingsFields.ApplyPreferredPS, "TRUE");
			DataObject inParams = ConverterTests.Make("Parameters");
			PreProcessor preProcessor = new PreProcessor(study.repository, "repository");

			preProcessor.Init(new List<IDataObject> { image }, null, null, settings, inParams);
			var pulled = Pull(preProcessor);

			// Init writes the labels it uses into inParams. DRAFT is not among them, so P4 and P5
			// are never chosen even though they are newest.
			Assert.Equal(new[] { "AS APPROVED", "AS LAST SEEN" }, DAIUtil.GetStringArrayValue(inParams, AttributeId.Private_Preferred_PS_Text));
			// States are ordered by label in the order above, newest first within a label: P2
			// before P1, then P3.
			Assert.Equal(new IDataObject[] { newer, older, lastSeen }, preProcessor.PresentationStateList.Cast<IDataObject>());
			// The chosen state is marked with the ROID of the series that holds it.
			Assert.Equal(presentationStates.ROID, DAIUtil.GetStringValue(newer, AttributeId.Private_ReferencedAttribute));
			Assert.Equal(new object[] { image, newer }, new object[] { pulled.Single().element, pulled.Single().presentationState });

			// the presentation states of B carry no configured label: B goes on without one
			preProcessor.Init(new List<IDataObject> { other }, null, null, settings, inParams);
			pulled = Pull(preProcessor);

			// inParams and settings are reused. Init replaces the list, which is now empty.
			Assert.Empty(preProcessor.PresentationStateList);
			Assert.Equal(new object[] { other, null }, new object[] { pulled.Single().element, pulled.Single().presentationState });
		}
	}
}
