namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants
{
	/// <summary>
	/// The kind of pixels of an image.
	/// </summary>
	public enum ImageType
	{
		/// <summary>red, green and blue samples of a pixel</summary>
		TrueColor
	}
}
