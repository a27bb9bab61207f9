using Zentevik.EvvaVex.Private.Base;

namespace Zentevik.EvvaVex.Public.Foundation.ToolKit
{
	/// <summary>
	/// The tags of the DICOM elements, by name.
	/// </summary>
	public static class ElementIndex
	{
		public const uint SOPInstanceUID = Tags.SOPInstanceUID;
		public const uint SeriesInstanceUID = Tags.SeriesInstanceUID;
		public const uint ReferencedImageSequence = Tags.ReferencedImageSequence;
		public const uint ReferencedSOPInstanceUID = Tags.ReferencedSOPInstanceUID;
	}
}
