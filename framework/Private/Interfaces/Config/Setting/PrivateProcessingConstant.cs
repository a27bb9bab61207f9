namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
	/// <summary>
	/// The tags of processing settings in a settings data object.
	/// </summary>
	public static class PrivateProcessingConstant
	{
		/// <summary>"TRUE" when an MR image's rescaling is combined with its window</summary>
		public const uint COMBINE_MR_RESCALING = 0x30011005u;
		/// <summary>"TRUE" (the default) when an object that fails to be processed is skipped and the transfer goes on</summary>
		public const uint SKIP_OBJECTS_ON_FAILURE = 0x30011006u;
	}
}
