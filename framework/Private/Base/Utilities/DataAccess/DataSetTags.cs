/*
 * Names DICOM tags as uint constants, group in the high 16 bits, element in the low 16.
 */
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	public static class DataSetTags
	{
		public const uint SOP_CLASS_UID = 0x00080016u;
		public const uint SOP_INSTANCE_UID = 0x00080018u;
		public const uint SERIES_INSTANCE_UID = 0x0020000Eu;
		public const uint NUM_OF_FRAMES = 0x00280008u;
		public const uint PIXEL_SPACING = 0x00280030u;
	}
}
