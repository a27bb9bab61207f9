namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit
{
	/// <summary>
	/// Tags of the ZENNETO data dictionary.
	/// </summary>
	public static class ZennetoDictionaries
	{
		public const uint SOPClassUID = 0x00080016u;
		public const uint SOPInstanceUID = 0x00080018u;
		public const uint ReferencedSeriesSequence = 0x00081115u;
		public const uint ReferencedImageSequence = 0x00081140u;
		public const uint ReferencedSopInstanceUID = 0x00081155u;
		public const uint SeriesInstanceUID = 0x0020000Eu;
		public const uint ModalityLUTType = 0x00283004u;
		/// <summary>the presentation state's sequence of modality LUTs (ModalityGLTrafoSequence)</summary>
		public const uint PresentationLUTModalityLUT = 0x20011068u;
		/// <summary>the presentation state's sequence of VOI LUTs (Softcopy VOI LUT Sequence)</summary>
		public const uint PresentationLUTVOILUT = 0x00283110u;
		public const uint ReferencedVolumeSequence = 0x20011073u;
	}
}
