using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM
{
	/// <summary>
	/// DICOM attribute tags the codecs' users name.
	/// </summary>
	public static class DC
	{
		public const uint SOPCLASSUID = DataSetTags.SOP_CLASS_UID;
	}
}
