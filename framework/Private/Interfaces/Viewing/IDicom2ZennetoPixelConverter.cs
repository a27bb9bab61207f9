using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing
{
	/// <summary>
	/// The conversion of the pixel data and overlays of a DICOM image to their ZENNETO form: aligned pixels and
	/// one-bit overlays of their own.
	/// </summary>
	public interface IDicom2ZennetoPixelConverter : IConversion
	{
	}
}
