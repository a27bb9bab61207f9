using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// The pixel engine: makes from an image the image a control object asks for, applying the part of a
	/// presentation state handed to it.
	/// </summary>
	public interface IImageProcessor
	{
		/// <summary>
		/// Makes the output from the image, the presentation state object (may be null) and the control object that
		/// holds the wanted pixel attributes.
		/// </summary>
		void Init(IDataObject image, IDataObject presentationState, IDataObject control);

		/// <summary>the processed image</summary>
		IDataObject Image { get; }

		/// <summary>what the processing leaves for a presentation state (e.g. overlays), or null</summary>
		IDataObject PresentationState { get; }
	}
}
