namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Exports ("pull image image model to DICOM") the leaves a pull client selected as a stream of DICOM objects.
	/// </summary>
	public interface IPIIM2DICOMProcessor
	{
	}
}
