namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Imports a DICOM stream: hands out its objects converted to ZENNETO, then the objects made for them.
	/// </summary>
	public interface IDICOM2ZENNETOProcessor
	{
	}
}
