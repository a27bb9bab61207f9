namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// Names of the information model.
	/// </summary>
	public static class Constants
	{
		/// <summary>the object type of MR images</summary>
		public const string MR_IMAGE_TYPE = "MRImage";
	}
}
