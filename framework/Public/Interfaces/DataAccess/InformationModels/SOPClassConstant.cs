namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// DICOM SOP Class UIDs.
	/// </summary>
	public static class SOPClassConstant
	{
		public const string MR_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.4";
	}
}
