namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// DICOM value representations, valued by their VR index (AE AS AT CS DA DS DT FL FD IS LO LT OB OW PN SH SL SQ
	/// SS ST TM UI UL UN US UT).
	/// </summary>
	public enum DICOMVR
	{
		CS = 3,
		SQ = 17
	}
}
