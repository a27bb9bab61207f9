namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataAttribute
{
	/// <summary>
	/// VR index codes of the stored VR information (the index in AE AS AT CS DA DS DT FL FD IS LO LT OB OW PN SH SL
	/// SQ SS ST TM UI UL UN US UT).
	/// </summary>
	public static class AttributeVr
	{
		public const int CS = 3;
		public const int IS = 9;
		public const int LT = 11;
		public const int SQ = 17;
		public const int UI = 21;
	}
}
