namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM
{
	/// <summary>
	/// The presentation transform: identity or inverse shape, or a Presentation LUT.
	/// </summary>
	public class PresentationGLTrafo : GLTrafo
	{
		/// <summary>true when the display values are shown inverted (shape INVERSE)</summary>
		public bool Inverse { get; set; }
	}
}
