namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic
{
	/// <summary>
	/// A model object that has a DICOM representation a codec writes.
	/// </summary>
	public interface DICOM
	{
	}
}
