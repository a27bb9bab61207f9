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
			IDataObject iDataObject = FrameUtilities.FindImage(imageElement);
			int num = (transferSettings != null) ? transferSettings.GetProcessingMode(iDataObject) : 12;
			switch (num)
			{
				case 0:
				case 1:
					ToDICOM99(transferSettings, iDataObject);
					break;
				case 2:
				case 3:
				case 4:
					ToDICOM2000(transferSettings, iDataObject);
					break;
				case 5:
				case 11:
				case 13:
					ToDICOMSC(transferSettings, iDataObject, presentationState);
					break;
				case 12:
					ToProcessedImage(transferSettings, iDataObject, presentationState);
					break;
				case 6:
				case 7:
					FromDICOM99(transferSettings, iDataObject);
					break;
				case 8:
				case 9:
				case 10:
					FromDICOM2000(transferSettings, iDataObject);
					break;
			}
		}

		private void ToDICOM99(ITransferSettings transferSettings, IDataObject image)
		{
			string objectType = null;
			string sopClassUID = null;
			if (image != null)
			{
				objectType = image.Type;
				sopClassUID = DAIUtil.GetStringValue(image, 524310u);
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
				sopClassUID = DAIUtil.GetStringValue(image, 524310u);
			}
			SetMRBitsAllocated(transferSettings, objectType, image);
			if (transferSettings.ApplyPreferredPS)
			{
				SetConvertGfxToOverlay(transferSettings, objectType, sopClassUID);
			}
		}

		private void ToProcessedImage(ITransferSettings transferSettings, IDataObject image, IDataObject presentationState)
		{
			string text = "SCImage";
			CheckRotation(image, presentationState);
			if (!SetSupportedImageSizes(transferSettings, text, image) && transferSettings != null)
			{
				string stringValue = DAIUtil.GetStringValue(image, 524310u);
				IDataAttributeValue attributeValue = transferSettings.GetAttributeValue(text, stringValue, 2621456u);
				if (attributeValue != null)
				{
					SetRows(image, ((IUInt16)attributeValue).Value);
				}
				IDataAttributeValue attributeValue2 = transferSettings.GetAttributeValue(text, stringValue, 2621457u);
				if (attributeValue2 != null)
				{
					SetColumns(image, ((IUInt16)attributeValue2).Value);
				}
			}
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
			if (objectType == null || !objectType.Equals("MRImage"))
			{
				return;
			}
			string sopClassUID = DAIUtil.GetStringValue(image, 524310u);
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
			ushort[] array = CheckDisplayArea(image, presentationState);
			uint num = 536940650u;
			if (presentationState != null && presentationState.HasAttribute(num))
			{
				IDataObject[] dataObjectArrayValue = DAIUtil.GetDataObjectArrayValue(presentationState, num);
				IDataObject dataObject = dataObjectArrayValue[0];
				num = 7340098u;
				if (dataObject.HasAttribute(num))
				{
					uint uint16Value = DAIUtil.GetUInt16Value(dataObject, num);
					if (uint16Value == 90 || uint16Value == 270)
					{
						ushort num2 = array[0];
						array[0] = array[1];
						array[1] = num2;
					}
				}
				SetRows(image, array[0]);
				SetColumns(image, array[1]);
			}
		}

		/// <summary>
		/// find width and height of the image area, to be sure SC image has this size
		/// </summary>
		private ushort[] CheckDisplayArea(IDataObject image, IDataObject presentationState)
		{
			ushort[] array = new ushort[2];
			int num = 0;
			int num2 = 0;
			int num3 = 0;
			int num4 = 0;
			uint num5 = 7340122u;
			if (presentationState != null)
			{
				if (presentationState.HasAttribute(num5))
				{
					IDataObject[] dataObject = ((IDataObjectReadAccess)presentationState).GetDataObject(num5);
					IDataObject iDataObject = dataObject[0];
					num5 = 7340114u;
					if (iDataObject.HasAttribute(num5))
					{
						int[] int32ArrayValue = DAIUtil.GetInt32ArrayValue(iDataObject, num5);
						num = int32ArrayValue[0];
						num2 = int32ArrayValue[1];
					}
					num5 = 7340115u;
					if (iDataObject.HasAttribute(num5))
					{
						int[] int32ArrayValue2 = DAIUtil.GetInt32ArrayValue(iDataObject, num5);
						num3 = int32ArrayValue2[0];
						num4 = int32ArrayValue2[1];
					}
					int num6 = Math.Abs(num4 - num2) + 1;
					int num7 = Math.Abs(num3 - num) + 1;
					array[0] = (ushort)num6;
					array[1] = (ushort)num7;
				}
				else
				{
					array[0] = DAIUtil.GetUInt16Value(image, 2621456u);
					array[1] = DAIUtil.GetUInt16Value(image, 2621457u);
				}
			}
			return array;
		}

		private bool SetSupportedImageSizes(ITransferSettings transferSettings, string objectType, IDataObject image)
		{
			if (transferSettings == null)
			{
				return false;
			}
			int maxImageSize = 0;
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
