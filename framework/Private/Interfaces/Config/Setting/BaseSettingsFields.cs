namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
	/// <summary>
	/// The tags of the transfer settings in a settings data object.
	/// </summary>
	public enum BaseSettingsFields : uint
	{
		ApplyPreferredPS = 0x30011010u,

		/// <summary>the settings of one object type or SOP class: items of the object type they are for, restricted
		/// to one SOP class by a SOP Class UID, each holding its settings as attributes</summary>
		ObjectSettings = 0x30011000u,
	}
}
