using System;
using System.Globalization;
using System.Linq;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// Transfer settings read from a settings data object: each setting is an attribute under its
	/// BaseSettingsFields tag, switches hold "TRUE" or "FALSE".
	/// </summary>
	public class TransferSettings : ITransferSettings
	{
		private const uint RowsTag = 0x00280010u;
		private const uint ColumnsTag = 0x00280011u;

		private readonly IDataObject settings;

		/// <summary>the processing modes of an export (the mode numbers of the attribute converter)</summary>
		public const int STANDARD_VALUE = 0;
		public const int Without_Data_Load = 1;
		public const int SUPERCOMPOSE = 2;
		public const int SKIP_CONVERSION = 3;
		public const int SUPERCOMPOSE_WITHOUT_SIZE_CHANGE = 4;
		public const int HARD_COPY_MODE = 5;
		public const int HARD_COPY_MODE_Without_Data_Load = 11;
		public const int NO_CONVERTION_MODE = 12;
		public const int ANYTHING_GO_MODE_Without_Data_Load = 13;

		/// <summary>the setting that keeps objects of a type out of an export</summary>
		public const uint SKIP_OBJECT = (uint)BaseSettingsFields.SkipObject;

		/// <summary>
		/// The directions of a transfer.
		/// </summary>
		public static class ProcessingTaskEnum
		{
			public const int FromZennetoObject = 0;
			public const int FromZennetoObject_And_AttachToReceivedDicomObject = 1;
			public const int FromDicomObject = 2;
			public const int FromDicomObject_And_AttachToReceivedZennetoObject = 3;
		}

		public TransferSettings(IDataObject theSettings)
		{
			settings = theSettings;
		}

		public bool ApplyPreferredPS
		{
			get { return IsTrue(BaseSettingsFields.ApplyPreferredPS); }
		}

		public bool FindPreferredPS
		{
			get { return IsTrue(BaseSettingsFields.FindPreferredPS); }
		}

		public bool SupportsPresentationStates
		{
			get { return IsTrue(BaseSettingsFields.SupportsPresentationStates); }
		}

		public IDataObject ExternalProcessorCookie
		{
			get
			{
				IDataObject[] items = DAIUtil.GetDataObjectArrayValue(settings, (uint)BaseSettingsFields.ExternalProcessorCookie);
				// Only the first item counts; a missing or empty array gives null.
				return items == null || items.Length == 0 ? null : items[0];
			}
		}

		/// <summary>the direction the settings name, FromZennetoObject (an export) when they name none</summary>
		public int ProcessingTask
		{
			get
			{
				string task = DAIUtil.GetStringValue(settings, (uint)BaseSettingsFields.ProcessingTask);
				// Invariant culture keeps parsing independent of the thread culture; text that is
				// not an integer throws.
				return task == null ? ProcessingTaskEnum.FromZennetoObject : Int32.Parse(task, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// The name of a processing mode for messages.
		/// </summary>
		public static string GetModeString(int mode)
		{
			return "processing mode " + mode.ToString(CultureInfo.InvariantCulture);
		}

		public bool SF2MFConversionRequired
		{
			get { return IsTrue(BaseSettingsFields.SF2MFConversionRequired); }
		}

		/// <summary>
		/// The value from the first per-object-type item of the type (of the SOP class, or of any class when the
		/// item names none) that holds the tag, else the general value; null when neither is set.
		/// </summary>
		public string GetStringValue(string objectType, string sopClassUid, uint tag)
		{
			return DAIUtil.GetStringValue(FindSettingsHolding(objectType, sopClassUid, tag), tag);
		}

		public bool GetBooleanValue(string objectType, string sopClassUid, uint tag)
		{
			// Exact, case-sensitive match: "true" or a missing value reads as false.
			return String.CompareOrdinal(GetStringValue(objectType, sopClassUid, tag), "TRUE") == 0;
		}

		public bool GetConvertToProcessedImage(IDataObject image)
		{
			return GetBooleanValue(image.Type, image.GetSOPClassUID(), (uint)BaseSettingsFields.ConvertToProcessedImage);
		}

		/// <summary>true when an external image processor is set for the image's type (of its SOP class)</summary>
		public bool GetExternalProcessedImage(IDataObject image)
		{
			// FindImage lets a frame look up settings under the type of its image.
			return GetStringValue(image.FindImage().Type, image.GetSOPClassUID(), (uint)BaseSettingsFields.ExternalImageProcessor) != null;
		}

		/// <summary>true when objects of the SOP class (of its object type) are compressed lossily</summary>
		public bool UIDChangeForLossyRequired(string sopClassUid)
		{
			return GetBooleanValue(Dictionary.ZENNETODictionary.SopClassUIDToDataObjectType(sopClassUid), sopClassUid, (uint)BaseSettingsFields.LossyCompression);
		}

		public IDataAttribute GetAttribute(string objectType, string sopClassUid, uint tag)
		{
			return DAIUtil.GetAttribute(FindSettingsHolding(objectType, sopClassUid, tag), tag);
		}

		public IDataAttributeValue GetAttributeValue(string objectType, string sopClassUid, uint tag)
		{
			return DAIUtil.GetAttributeValue(FindSettingsHolding(objectType, sopClassUid, tag), tag);
		}

		/// <summary>
		/// The first per-object-type item of the type (of the SOP class, or of any class when the item names none)
		/// that holds the tag, else the general settings.
		/// </summary>
		private IDataObject FindSettingsHolding(string objectType, string sopClassUid, uint tag)
		{
			// A missing item array leaves only the general settings to fall back on.
			IDataObject[] items = DAIUtil.GetDataObjectArrayValue(settings, (uint)BaseSettingsFields.ObjectTypeSettings) ?? new IDataObject[0];
			// A null objectType matches no item, so IsTrue reads only the general settings. An
			// item without a SOP Class UID matches every class, and an item lacking the tag is
			// passed over for later ones.
			return items.FirstOrDefault(item => objectType != null && item.Type == objectType && item.HasAttribute(tag)
				&& (DAIUtil.GetStringValue(item, DataSetTags.SOP_CLASS_UID) ?? sopClassUid) == sopClassUid)
				?? settings;
		}

		/// <summary>
		/// The maximum image size set for the object type (of the image's SOP class), when the image has more rows or
		/// columns than that.
		/// </summary>
		public bool GetTransferredImageSize(string objectType, IDataObject image, ref int maxImageSize)
		{
			string size = GetStringValue(objectType, DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID), (uint)BaseSettingsFields.MaximumImageSize);
			if (size == null)
				return false;
			int maximum = Int32.Parse(size, CultureInfo.InvariantCulture);
			// Example: maximum 512 and a 1024x768 image give true with maxImageSize 512; a 512x512
			// image gives false and leaves maxImageSize as it was.
			if (Math.Max(DAIUtil.GetUInt16Value(image, RowsTag), DAIUtil.GetUInt16Value(image, ColumnsTag)) <= maximum)
				return false;
			maxImageSize = maximum;
			return true;
		}

		/// <summary>the mode set for the object's type (of its SOP class), NO_CONVERTION_MODE when none is set</summary>
		public int GetProcessingMode(IDataObject dataObject)
		{
			string mode = GetStringValue(dataObject.Type, DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_CLASS_UID),
				(uint)BaseSettingsFields.ProcessingMode);
			// A mode that is not an integer throws, as in ProcessingTask.
			return mode == null ? NO_CONVERTION_MODE : Int32.Parse(mode, CultureInfo.InvariantCulture);
		}

		private bool IsTrue(BaseSettingsFields field)
		{
			return GetBooleanValue(null, null, (uint)field);
		}
	}
}
