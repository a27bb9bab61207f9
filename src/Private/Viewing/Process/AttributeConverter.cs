/*
 * Runs one attribute conversion through five specialised converters, choosing the direction from a
 * mode set by Init. Convert handles a ZENNETO/DICOM pair. ConvertPresentationState converts one
 * presentation-state object in place by passing it as both source and target. Converters run in
 * the order Lut, Transformation, Graphics, Filter, Admin; each is constructed fresh and used for a
 * single call. Modes not listed raise SystemException naming the mode.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using System;


namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	public class AttributeConverter : IAttributeConverter
	{
		/// <summary>
		/// Stays 0 until Init is called, so an uninitialised converter performs the DICOM 99 image
		/// conversion with null transfer settings.
		/// </summary>
		private int mode = 0;
		ITransferSettings transferSettings;

		public AttributeConverter()
		{ }

		public virtual void Init(int theMode, ITransferSettings theTransferSettings)
		{
			mode = theMode;
			transferSettings = theTransferSettings;
		}

		public virtual void Convert(IDataObject zennetoContainer, IDataObject dicomContainer)
		{
			// Modes 0 and 1 convert to DICOM 99 image and extended image, 2 to 4 to DICOM 2000
			// image, 6 and 7 from DICOM 99, and 8 to 10 from DICOM 2000; modes 5 and 11 to 13 are
			// accepted and do nothing.
			switch (mode)
			{
				case 0:
					// Conversions to DICOM need a non-empty ZENNETO source; a null or empty source
					// skips every converter without error.
					if ((zennetoContainer != null) && (zennetoContainer.NumberOfAttributes > 0))
					{
						new LutConverter(zennetoContainer, dicomContainer, transferSettings).ToDICOM99Image();
						new TransformationConverter(zennetoContainer, dicomContainer).ToDICOM99Image();
						new GraphicsConverter(zennetoContainer, dicomContainer, transferSettings).ToDICOM99Image();
						new FilterConverter(zennetoContainer, dicomContainer).ToDICOM99Image();
						new AdminConverter(zennetoContainer, dicomContainer).ToDICOM99Image();
					} break;

				case 1:
					if ((zennetoContainer != null) && (zennetoContainer.NumberOfAttributes > 0))
					{
						new LutConverter(zennetoContainer, dicomContainer, transferSettings).ToDICOM99ExtendedImage();
						new TransformationConverter(zennetoContainer, dicomContainer).ToDICOM99ExtendedImage();
						new GraphicsConverter(zennetoContainer, dicomContainer, transferSettings).ToDICOM99ExtendedImage();
						new FilterConverter(zennetoContainer, dicomContainer).ToDICOM99ExtendedImage();
						// AdminConverter runs last, so it moves tags out of the source only after
						// the earlier converters have run.
						new AdminConverter(zennetoContainer, dicomContainer).ToDICOM99ExtendedImage();
					} break;

				case 2:
				case 3:
				case 4:
					if ((zennetoContainer != null) && (zennetoContainer.NumberOfAttributes > 0))
					{
						new LutConverter(zennetoContainer, dicomContainer, transferSettings).ToDICOM2000Image();
						new TransformationConverter(zennetoContainer, dicomContainer).ToDICOM2000Image();
						new GraphicsConverter(zennetoContainer, dicomContainer, transferSettings).ToDICOM2000Image();
						// FilterConverter receives the transfer settings only in this branch;
						// every other branch uses its two-argument constructor.
						new FilterConverter(zennetoContainer, dicomContainer, transferSettings).ToDICOM2000Image();
						new AdminConverter(zennetoContainer, dicomContainer).ToDICOM2000Image();
					} break;

				case 6:
				case 7:
					if ((dicomContainer != null) && (dicomContainer.NumberOfAttributes > 0))
					{
						// Conversions from DICOM test the DICOM container instead and build
						// LutConverter without transfer settings.
						new LutConverter(zennetoContainer, dicomContainer).FromDICOM99Image();
						new TransformationConverter(zennetoContainer, dicomContainer).FromDICOM99Image();
						new GraphicsConverter(zennetoContainer, dicomContainer, transferSettings).FromDICOM99Image();
						new FilterConverter(zennetoContainer, dicomContainer).FromDICOM99Image();
						new AdminConverter(zennetoContainer, dicomContainer).FromDICOM99Image();
					} break;

				case 8:
				case 9:
				case 10:
					if ((dicomContainer != null) && (dicomContainer.NumberOfAttributes > 0))
					{
						new LutConverter(zennetoContainer, dicomContainer).FromDICOM2000Image();
						new TransformationConverter(zennetoContainer, dicomContainer).FromDICOM2000Image();
						new GraphicsConverter(zennetoContainer, dicomContainer, transferSettings).FromDICOM2000Image();
						new FilterConverter(zennetoContainer, dicomContainer).FromDICOM2000Image();
						new AdminConverter(zennetoContainer, dicomContainer).FromDICOM2000Image();
					} break;

				case 5:
				case 11:
				case 12:
				case 13:
					break;

				default:
					throw new SystemException(TransferSettings.GetModeString(mode) + " not supported");
			}
		}

		public virtual void ConvertPresentationState(IDataObject presentationState)
		{
            // Null or empty presentation states return before the mode is examined, so even an
            // unsupported mode does not throw then.
            if((presentationState != null) && (presentationState.NumberOfAttributes > 0))
			{
				switch(mode)
				{
					case 2:
						new LutConverter(presentationState, presentationState, transferSettings).ToDICOM2000PS();
						new TransformationConverter(presentationState, presentationState).ToDICOM2000PS();
						new GraphicsConverter(presentationState, presentationState, transferSettings).ToDICOM2000PS();
						new FilterConverter(presentationState, presentationState).ToDICOM2000PS();
						new AdminConverter(presentationState, presentationState).ToDICOM2000PS();

						break;

					// Modes 3 and 4 leave out TransformationConverter. Mode 4 also skips a
					// specialised presentation state entirely, where break exits the switch.
					case 3:
					case 4:
						if((mode == 4) && PresentationStateUtilities.IsSpecialized(presentationState))
						{
							break;
						}

						new LutConverter(presentationState, presentationState, transferSettings).ToDICOM2000PS();
						new GraphicsConverter(presentationState, presentationState, transferSettings).ToDICOM2000PS();
						new FilterConverter(presentationState, presentationState).ToDICOM2000PS();
						new AdminConverter(presentationState, presentationState).ToDICOM2000PS();

						break;

					// Mode 10 mirrors mode 4 in the reverse direction, leaving specialised states
					// unconverted.
					case 8:
					case 9:
					case 10:
						if((mode == 10) && PresentationStateUtilities.IsSpecialized(presentationState))
						{
							break;
						}

						new LutConverter(presentationState, presentationState, transferSettings).FromDICOM2000PS();
						new TransformationConverter(presentationState, presentationState).FromDICOM2000PS();
						new GraphicsConverter(presentationState, presentationState, transferSettings).FromDICOM2000PS();
						new FilterConverter(presentationState, presentationState).FromDICOM2000PS();
						new AdminConverter(presentationState, presentationState).FromDICOM2000PS();

						break;

					// Unlike Convert, this method treats modes 0, 1, 5 to 7 and 11 to 13 as
					// unsupported and throws.
					default:
						throw new SystemException(TransferSettings.GetModeString(mode) + " not supported");
				}
			}
		}

	}
}
