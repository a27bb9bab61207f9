using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	public class ProcessorPresentationStateObject : DataObject
	{
		/// <summary>
		/// Stripped presentation state. Moved attributes are removed from it and added to this
		/// object, while copied ones remain in both.
		/// </summary>
		private IDataObject remainingPState;

		/// <summary>
		/// Factory method: get a processor pso if required in the transfer case.
		/// Return null in case no pso is required because underlying image needs not to be converted.
		/// </summary>
		public static ProcessorPresentationStateObject GetProcessorPSObject(ITransferSettings transferSettings, IDataObject presentationState, IDataObject imageElement, string imageSeriesUID)
		{
			// Without a presentation state, modes 5, 11, 12 and 13 need no object and get null.
			// Every other mode, including unlisted ones, still gets an object holding only its
			// type.
			if (presentationState == null)
			{
				int processingMode = GetProcessingMode(transferSettings, imageElement);
				switch (processingMode)
				{
					case 0:
					case 1:
					case 2:
					case 3:
					case 4:
						break;
					case 5:
					case 11:
					case 12:
					case 13:
						return null;
				}
			}
			return new ProcessorPresentationStateObject(transferSettings, presentationState, imageElement, imageSeriesUID);
		}

		/// <summary>
		/// Factory encapsulation.
		/// </summary>
		private ProcessorPresentationStateObject(ITransferSettings transferSettings, IDataObject presentationState, IDataObject imageElement, string imageSeriesUID)
		{
			Init("PresentationState");
			if (presentationState == null)
			{
				return;
			}
			remainingPState = PresentationStateUtilities.GetStrippedPresentationState(presentationState, imageElement, imageSeriesUID, null, null);
			// When stripping leaves nothing, there is nothing to move, and this object keeps only
			// its type.
			if (remainingPState == null || remainingPState.NumberOfAttributes == 0)
			{
				return;
			}
			int processingMode;
			// The mode comes from the image when one is given, otherwise from the stripped
			// presentation state itself.
			if (imageElement != null)
			{
				IDataObject image = FrameUtilities.FindImage(imageElement);
				string type = image.Type;
				processingMode = GetProcessingMode(transferSettings, image);
			}
			else
			{
				string type = remainingPState.Type;
				processingMode = GetProcessingMode(transferSettings, remainingPState);
			}
			// Modes 6 to 10 and unlisted modes have no case here, so the stripped state is left
			// whole.
			switch (processingMode)
			{
				case 0:
					ToDICOM99(transferSettings, imageElement);
					break;
				case 1:
					ToDICOM99Extended(transferSettings, imageElement);
					break;
				case 5:
				case 11:
				case 12:
				case 13:
					ToProcessedImage(transferSettings);
					break;
				case 2:
				case 3:
				case 4:
					ToDICOM2000(transferSettings, imageElement);
					break;
			}
		}

		/// <summary>
		/// The remaining PresentationState pso to be used during the transfer.
		/// The data structure must be optimized to be send to the real PACS: there is some redundancy in filling attributes to manipulate PSAccess as usual style without PSO.
		/// </summary>
		public virtual IDataObject RemainingPresentationState
		{
			get
			{
				return remainingPState;
			}
		}

		/// <summary>
		/// DICOM 99 processing.
		/// </summary>
		private void ToDICOM99(ITransferSettings transferSettings, IDataObject imageElement)
		{
			if (MustConvertGfxToOverlay(transferSettings, imageElement))
			{
				MoveAttribute(7340033u);
				MoveAttribute(536940645u);
			}
		}

		/// <summary>
		/// DICOM 99 extended processing.
		/// </summary>
		private void ToDICOM99Extended(ITransferSettings transferSettings, IDataObject imageElement)
		{
			if (MustConvertGfxToOverlay(transferSettings, imageElement))
			{
				// Unlike ToDICOM99, this attribute is copied rather than moved, so it also stays
				// in the remaining state.
				CopyAttribute(7340033u);
				MoveAttribute(536940645u);
			}
		}

		private bool MustConvertGfxToOverlay(ITransferSettings transferSettings, IDataObject imageElement)
		{
			if (transferSettings == null)
			{
				return true;
			}
			string objectType = null;
			string sopClassUID = null;
			if (imageElement != null)
			{
				IDataObject image = FrameUtilities.FindImage(imageElement);
				objectType = image.Type;
				sopClassUID = DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID);
			}
			string convertGfxToOverlay = transferSettings.GetStringValue(objectType, sopClassUID, 805376007u);
			// Only an explicit FALSE disables the conversion. A missing setting, or no settings at
			// all, means convert.
			return convertGfxToOverlay == null || !convertGfxToOverlay.Equals("FALSE");
		}

		private void ToProcessedImage(ITransferSettings transferSettings)
		{
			ToDICOMSC(transferSettings);
			// The processed-image path also takes the VOI LUT, on top of everything ToDICOMSC
			// moves.
			MoveAttribute(ZennetoDictionaries.PresentationLUTVOILUT);
		}

		private void ToDICOMSC(ITransferSettings transferSettings)
		{
			// Each attribute moved here leaves the remaining state, so the SC path sends it in
			// only one of the two objects.
			MoveAttribute(536940650u);
			MoveAttribute(7340122u);
			MoveAttribute(ZennetoDictionaries.PresentationLUTModalityLUT);
			MoveAttribute(GLTrafoAttributes.PresentationLutSequenceTag);
			MoveAttribute(GLTrafoAttributes.PresentationLutShapeTag);
			MoveAttribute(536940649u);
			MoveAttribute(536940645u);
			MoveAttribute(7340033u);
		}

		/// <summary>
		/// DICOM 2000 processing.
		/// </summary>
		private void ToDICOM2000(ITransferSettings transferSettings, IDataObject imageElement)
		{
			// Both attributes are copied, so the remaining state keeps them too.
			if (transferSettings.ApplyPreferredPS && MustConvertGfxToOverlay(transferSettings, imageElement))
			{
				CopyAttribute(7340033u);
				CopyAttribute(536940645u);
			}
		}

		/// <summary>
		/// Really move an attribute from its location to the downloaded area (i.e. encapsulate in this PSO).
		/// </summary>
		private void MoveAttribute(uint tag)
		{
			// A missing attribute is skipped without error. A present one is removed from the
			// remaining state before being added here.
			IDataAttribute dataAttribute = DAIUtil.GetAttribute(remainingPState, tag);
			if (dataAttribute != null)
			{
				DAIUpdateUtil.RemoveDataAttribute(remainingPState, tag);
				AddAttribute(dataAttribute);
			}
		}

		/// <summary>
		/// Really copy an attribute from its location to the downloaded area (i.e. encapsulate in this PSO).
		/// </summary>
		private void CopyAttribute(uint tag)
		{
			IDataAttribute dataAttribute = DAIUtil.GetAttribute(remainingPState, tag);
			if (dataAttribute != null)
			{
				AddAttribute(dataAttribute);
			}
		}

		/// <summary>
		/// Return the processing mode for the input image.
		/// </summary>
		private static int GetProcessingMode(ITransferSettings transferSettings, IDataObject dataObject)
		{
			return (transferSettings != null) ? transferSettings.GetProcessingMode(dataObject) : TransferSettings.NO_CONVERTION_MODE;
		}
	}
}
