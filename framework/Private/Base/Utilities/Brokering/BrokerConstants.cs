namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
	/// <summary>
	/// The names of the broker contexts.
	/// </summary>
	public static class BrokerConstants
	{
		/// <summary>the context of DICOM objects made for the repository (the picture archive)</summary>
		public const string PMS_DICOM = "PMS_DICOM";
	}
}
