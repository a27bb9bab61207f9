/*
 * Builds a control data object that tells a processor how to adjust an image during transfer. The
 * constructor finds the image in the given element, asks the transfer settings for its processing
 * mode and dispatches to a matching conversion routine. Each routine reads values from the image,
 * the presentation state and the settings. It writes its results into this object rather than into
 * the image: row, column and bit-depth values, or a graphics-to-overlay flag. The UInt16 helpers
 * compare against the image's current value and record only values that differ.
 */
using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// Create a ProcessorControlObject for Processor, an extension of DataObject behaving as a DataAccessInterface to be passed to the Processor.
	/// </summary>
	public class ProcessorControlObject : DataObject
	{
		private const string controlType = "Control";

		/// <summary>
		/// Constructor: create a new ProcessorControlObject with the specified underlying real image.
		/// </summary>
		/// <param name="transferSettings">transferSettings</param>
		/// <param name="imageElement">imageElement, can be null</param>
		/// <param name="presentationState">presentationState, can be null</param>
		public ProcessorControlObject(ITransferSettings transferSettings, IDataObject imageElement, IDataObject presentationState)
		{
			Init(controlType);
			// Without transfer settings the mode falls back to NO_CONVERTION_MODE, so no settings
			// are ever queried on that path.
			IDataObject image = FrameUtilities.FindImage(imageElement);
			int processingMode = (transferSettings != null) ? transferSettings.GetProcessingMode(image) : TransferSettings.NO_CONVERTION_MODE;
			// A mode not listed in any case leaves this object with nothing beyond what Init set
			// up.
			switch (processingMode)
			{
				case 0:
				case 1:
					ToDICOM99(transferSettings, image);
					break;
				case 2:
				case 3:
				case 4:
					ToDICOM2000(transferSettings, image);
					break;
				case 5:
				case 11:
				case 13:
					ToDICOMSC(transferSettings, image, presentationState);
					break;
				case 12:
					ToProcessedImage(transferSettings, image, presentationState);
					break;
				case 6:
				case 7:
					FromDICOM99(transferSettings, image);
					break;
				case 8:
				case 9:
				case 10:
					FromDICOM2000(transferSettings, image);
					break;
			}
		}

		/// <summary>
		/// Applies the MR bit-depth rule and then always records the graphics-to-overlay flag, with
		/// an absent image giving null type and SOP class.
		/// </summary>
		private void ToDICOM99(ITransferSettings transferSettings, IDataObject image)
		{
			string objectType = null;
			string sopClassUID = null;
			if (image != null)
			{
				objectType = image.Type;
				sopClassUID = DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID);
			}
			SetMRBitsAllocated(transferSettings, objectType, image);
			SetConvertGfxToOverlay(transferSettings, objectType, sopClassUID);
		}

		/// <summary>
		/// DICOM 2000 processing.
		/// </summary>
		/// <param name="transferSettings">transferSettings</param>
		/// <param name="image">image</param>
		private void ToDICOM2000(ITransferSettings transferSettings, IDataObject image)
		{
			string objectType = null;
			string sopClassUID = null;
			if (image != null)
			{
				objectType = image.Type;
				sopClassUID = DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID);
			}
			SetMRBitsAllocated(transferSettings, objectType, image);
			// Unlike ToDICOM99, the overlay flag is recorded only when the preferred presentation
			// state is to be applied.
			if (transferSettings.ApplyPreferredPS)
			{
				SetConvertGfxToOverlay(transferSettings, objectType, sopClassUID);
			}
		}

		private void ToProcessedImage(ITransferSettings transferSettings, IDataObject image, IDataObject presentationState)
		{
			// Settings are looked up under the fixed type "SCImage", not the image's own type.
			string objectType = "SCImage";
			// Rotation runs first, so any size taken from the settings below replaces the rotated
			// display size.
			CheckRotation(image, presentationState);
			// Explicit rows and columns from the settings are used only when no supported
			// transferred size was found; each is written only if the settings hold a value.
			if (!SetSupportedImageSizes(transferSettings, objectType, image) && transferSettings != null)
			{
				string sopClassUID = DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID);
				IDataAttributeValue rows = transferSettings.GetAttributeValue(objectType, sopClassUID, 2621456u);
				if (rows != null)
				{
					SetRows(image, ((IUInt16)rows).Value);
				}
				IDataAttributeValue columns = transferSettings.GetAttributeValue(objectType, sopClassUID, 2621457u);
				if (columns != null)
				{
					SetColumns(image, ((IUInt16)columns).Value);
				}
			}
			// The processed image is always declared as 8 bits allocated and stored with high bit
			// 7, whatever the source depth.
			SetBitsAllocated(image, 8);
			SetBitsStored(image, 8);
			SetHighBit(image, 7);
			SetPixelAspectRatio(image, new int[2]
			{
				1,
				1
			});
		}

		private void ToDICOMSC(ITransferSettings transferSettings, IDataObject image, IDataObject presentationState)
		{
			string objectType = "SCImage";
			CheckRotation(image, presentationState);
			SetSupportedImageSizes(transferSettings, objectType, image);
		}

		private void FromDICOM99(ITransferSettings transferSettings, IDataObject image)
		{
		}

		private void FromDICOM2000(ITransferSettings transferSettings, IDataObject image)
		{
		}

		private void SetMRBitsAllocated(ITransferSettings transferSettings, string objectType, IDataObject image)
		{
			// Only "MRImage" objects are affected; a null type returns at once.
			if (objectType == null || !objectType.Equals("MRImage"))
			{
				return;
			}
			string sopClassUID = DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID);
			// 16 bits are recorded when there are no settings, or when the settings flag is false
			// and no SF2MF conversion is required; either condition being true leaves bits
			// allocated untouched.
			if (transferSettings == null || (!transferSettings.GetBooleanValue(objectType, sopClassUID, 805376017u) && !transferSettings.SF2MFConversionRequired))
			{
				SetBitsAllocated(image, 16);
			}
		}

		private void SetConvertGfxToOverlay(ITransferSettings transferSettings, string objectType, string sopClassUID)
		{
			IDataAttribute dataAttribute = null;
			if (transferSettings != null)
			{
				dataAttribute = transferSettings.GetAttribute(objectType, sopClassUID, 805376007u);
			}
			// A configured attribute is copied as is; otherwise the same tag is filled with
			// "TRUE", so the flag is present in both cases.
			if (dataAttribute != null)
			{
				AddAttribute(dataAttribute);
			}
			else
			{
				string[] valueArray = new string[]
				{
					"TRUE"
				};
				SetString(805376007u, 15, -1, valueArray);
			}
		}

		private void CheckRotation(IDataObject image, IDataObject presentationState)
		{
			// The display size is taken before the rotation check so a 90 or 270 degree turn can
			// swap it.
			ushort[] displaySize = CheckDisplayArea(image, presentationState);
			uint tag = 536940650u;
			if (presentationState != null && presentationState.HasAttribute(tag))
			{
				IDataObject[] spatialTransformations = DAIUtil.GetDataObjectArrayValue(presentationState, tag);
				// Only the first spatial transformation item is examined.
				IDataObject spatialTransformation = spatialTransformations[0];
				tag = 7340098u;
				if (spatialTransformation.HasAttribute(tag))
				{
					uint rotation = DAIUtil.GetUInt16Value(spatialTransformation, tag);
					// A display area of 512 rows by 256 columns rotated by 90 becomes 256 rows by
					// 512 columns; 0 or 180 keep the order.
					if (rotation == 90 || rotation == 270)
					{
						ushort rows = displaySize[0];
						displaySize[0] = displaySize[1];
						displaySize[1] = rows;
					}
				}
				// Rows and columns are written only when the presentation state holds the
				// transformation sequence, even if it has no rotation.
				SetRows(image, displaySize[0]);
				SetColumns(image, displaySize[1]);
			}
		}

		/// <summary>
		/// find width and height of the image area, to be sure SC image has this size
		/// </summary>
		private ushort[] CheckDisplayArea(IDataObject image, IDataObject presentationState)
		{
			// Index 0 holds rows and index 1 columns; with a null presentation state both stay 0.
			ushort[] displaySize = new ushort[2];
			int topLeftColumn = 0;
			int topLeftRow = 0;
			int bottomRightColumn = 0;
			int bottomRightRow = 0;
			uint tag = 7340122u;
			if (presentationState != null)
			{
				if (presentationState.HasAttribute(tag))
				{
					IDataObject[] displayedAreas = ((IDataObjectReadAccess)presentationState).GetDataObject(tag);
					IDataObject displayedArea = displayedAreas[0];
					tag = 7340114u;
					if (displayedArea.HasAttribute(tag))
					{
						// The corner pair is read column first, then row.
						int[] topLeftHandCorner = DAIUtil.GetInt32ArrayValue(displayedArea, tag);
						topLeftColumn = topLeftHandCorner[0];
						topLeftRow = topLeftHandCorner[1];
					}
					tag = 7340115u;
					if (displayedArea.HasAttribute(tag))
					{
						int[] bottomRightHandCorner = DAIUtil.GetInt32ArrayValue(displayedArea, tag);
						bottomRightColumn = bottomRightHandCorner[0];
						bottomRightRow = bottomRightHandCorner[1];
					}
					// Math.Abs makes the size independent of corner order; corners (1,1) and
					// (512,256) give 256 rows and 512 columns. The ushort cast keeps only the low
					// 16 bits of larger results.
					int rows = Math.Abs(bottomRightRow - topLeftRow) + 1;
					int columns = Math.Abs(bottomRightColumn - topLeftColumn) + 1;
					displaySize[0] = (ushort)rows;
					displaySize[1] = (ushort)columns;
				}
				else
				{
					// Without a displayed area, the image's own rows and columns are used, read
					// through the same tags that SetRows and SetColumns write.
					displaySize[0] = DAIUtil.GetUInt16Value(image, 2621456u);
					displaySize[1] = DAIUtil.GetUInt16Value(image, 2621457u);
				}
			}
			return displaySize;
		}

		private bool SetSupportedImageSizes(ITransferSettings transferSettings, string objectType, IDataObject image)
		{
			if (transferSettings == null)
			{
				return false;
			}
			int maxImageSize = 0;
			// The settings fill maxImageSize when a transferred size applies, and that value is
			// used for both dimensions. For example 1024 yields a 1024 by 1024 image.
			bool transferredImageSize = transferSettings.GetTransferredImageSize(objectType, image, ref maxImageSize);
			if (transferredImageSize)
			{
				SetRows(image, (ushort)maxImageSize);
				SetColumns(image, (ushort)maxImageSize);
			}
			return transferredImageSize;
		}

		private void SetRows(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621456u, newValue);
		}

		private void SetColumns(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621457u, newValue);
		}

		private void SetBitsStored(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621697u, newValue);
		}

		private void SetBitsAllocated(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621696u, newValue);
		}

		private void SetHighBit(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621698u, newValue);
		}

		private void SetPixelRepresentation(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621699u, newValue);
		}

		private void SetPhotoMetricInterpretation(IDataObject image, string newValue)
		{
			uint tag = 2621444u;
			string stringValue = DAIUtil.GetStringValue(image, tag);
			// The value is recorded only when the image lacks it or holds a different string.
			if (stringValue == null || !stringValue.Equals(newValue))
			{
				string[] valueArray = new string[]
				{
					newValue
				};
				SetString(tag, 15, 3, valueArray);
			}
		}

		private void SetPlanarConfiguration(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621446u, newValue);
		}

		private void SetSamplesPerPixel(IDataObject image, ushort newValue)
		{
			SetUInt16(image, 2621442u, newValue);
		}

		private void SetPixelAspectRatio(IDataObject image, int[] newValue)
		{
		}

		/// <summary>
		/// Set a UInt16 PSO attribute: if tag is not found, add it; if found replace it.
		/// </summary>
		/// <param name="dataObject">The data object.</param>
		/// <param name="tag">The tag.</param>
		/// <param name="newValue">new value.</param>
		private void SetUInt16(IDataObject dataObject, uint tag, ushort newValue)
		{
			// The current value is read from the given object, but a change is stored in this
			// object through the four-argument SetUInt16. An equal value records nothing.
			ushort uint16Value = DAIUtil.GetUInt16Value(dataObject, tag);
			if (uint16Value != newValue)
			{
				ushort[] valueArray = new ushort[]
				{
					newValue
				};
				SetUInt16(tag, 3, 24, valueArray);
			}
		}
	}
}
