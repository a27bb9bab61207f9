namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// Tags of DICOM attributes.
	/// </summary>
	public static class DicomConstant
	{
		public const uint SOPCLASSUID = 0x00080016u;
		public const uint SOPINSTANCEUID = 0x00080018u;
		public const uint SERIESINSTANCEUID = 0x0020000Eu;
		public const uint NUMBEROFFRAMES = 0x00280008u;
		/// <summary>the VOI LUT sequence of a presentation state: the Softcopy VOI LUT Sequence</summary>
		public const uint VOILUTSEQUENCE1 = 0x00283110u;
	}
}
