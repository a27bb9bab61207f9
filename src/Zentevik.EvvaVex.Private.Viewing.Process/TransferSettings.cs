using System;
using System.Linq;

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
		private const uint SOPClassUIDTag = 0x00080016u;

		private readonly IDataObject settings;

		public TransferSettings(IDataObject theSettings)
		{
			settings = theSettings;
		}

		public bool ApplyPreferredPS
		{
			get { return IsTrue(BaseSettingsFields.ApplyPreferredPS); }
		}

		/// <summary>
		/// The setting for objects of the type and SOP class: that of the SOP class, else that of the object type,
		/// else the general one; null when none is set.
		/// </summary>
		public string GetStringValue(string objectType, string sopClassUID, uint tag)
		{
			return DAIUtil.GetStringValue(FindSettings(objectType, sopClassUID, tag), tag);
		}

		private IDataObject FindSettings(string objectType, string sopClassUID, uint tag)
		{
			IDataObject[] objectSettings = DAIUtil.GetDataObjectArrayValue(settings, (uint)BaseSettingsFields.ObjectSettings);
			if (objectSettings == null)
				return settings;
			return objectSettings.FirstOrDefault(item => item.HasAttribute(tag) && sopClassUID != null
					&& DAIUtil.GetStringValue(item, SOPClassUIDTag) == sopClassUID)
				?? objectSettings.FirstOrDefault(item => item.HasAttribute(tag) && objectType != null
					&& item.Type == objectType && !item.HasAttribute(SOPClassUIDTag))
				?? settings;
		}

		private bool IsTrue(BaseSettingsFields field)
		{
			return String.CompareOrdinal(DAIUtil.GetStringValue(settings, (uint)field), "TRUE") == 0;
		}
	}
}
