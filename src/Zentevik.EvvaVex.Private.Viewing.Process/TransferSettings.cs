using System;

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
		private readonly IDataObject settings;

		public TransferSettings(IDataObject theSettings)
		{
			settings = theSettings;
		}

		public bool ApplyPreferredPS
		{
			get { return IsTrue(BaseSettingsFields.ApplyPreferredPS); }
		}

		private bool IsTrue(BaseSettingsFields field)
		{
			return String.CompareOrdinal(DAIUtil.GetStringValue(settings, (uint)field), "TRUE") == 0;
		}
	}
}
