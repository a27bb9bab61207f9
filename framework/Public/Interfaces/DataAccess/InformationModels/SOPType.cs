namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// Object types of the information model.
	/// </summary>
	public static class SOPType
	{
		public const string VOLUME_DEFINITION = "VolumeDefinition";
		public const string ENHANCED_SPECTROSCOPY = "EnhancedSpectroscopy";
		public const string SPECTROSCOPY_FRAME = "SpectroscopyFrame";
		public const string VOXEL = "Voxel";
	}
}
