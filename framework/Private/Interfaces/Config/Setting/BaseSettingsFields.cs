namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
	/// <summary>
	/// The tags of the transfer settings in a settings data object.
	/// </summary>
	public enum BaseSettingsFields : uint
	{
		ApplyPreferredPS = 0x30011010u,
	}
}
