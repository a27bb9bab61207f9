namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Converts the presentation attributes of objects between the ZENNETO and the DICOM form.
	/// </summary>
	public interface IAttributeConverter
	{
	}
}
