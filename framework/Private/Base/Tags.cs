/*
 * DICOM tags named in code; ReferencedSeriesSequence equals
 * AttributeId.Private_ReferencedSeriesSequence, both 0x00081115.
 */
namespace Zentevik.EvvaVex.Private.Base
{
	/// <summary>
	/// DICOM tags.
	/// </summary>
	public static class Tags
	{
		public const uint SOPInstanceUID = 0x00080018u;
		public const uint ReferencedSeriesSequence = 0x00081115u;
		public const uint ReferencedImageSequence = 0x00081140u;
		public const uint ReferencedSOPInstanceUID = 0x00081155u;
		public const uint SeriesInstanceUID = 0x0020000Eu;
	}
}
