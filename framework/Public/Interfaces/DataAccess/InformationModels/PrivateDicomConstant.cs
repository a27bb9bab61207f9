namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// Tags of the product's private attributes.
	/// </summary>
	public static class PrivateDicomConstant
	{
		/// <summary>the SOP Instance UID an image had when its export began, kept through the conversions</summary>
		public const uint RECON_UNIQUE_PROCESS_ID = 0x20011062u;
		/// <summary>present on an image whose modality LUTs are kept in reverse order</summary>
		public const uint REVERSE_MODALITY_LUT_SEQUENCE = 0x20011063u;
		/// <summary>the ROID of the series a presentation state belongs to</summary>
		public const uint PARENT_SERIES_ROOT = 0x10011003u;
	}
}
