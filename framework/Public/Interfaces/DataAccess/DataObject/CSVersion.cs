namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// Value-kind codes of the stored VR information for character strings.
	/// </summary>
	public static class CSVersion
	{
		/// <summary>a string</summary>
		public const int Version_3 = 15;
	}
}
