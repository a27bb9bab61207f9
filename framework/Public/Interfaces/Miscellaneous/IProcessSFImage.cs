using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
	/// <summary>
	/// An external image processor for single-frame images: initialised once, then pulled image by image.
	/// </summary>
	public interface IProcessSFImage
	{
		/// <summary>starts a session on the images with the presentation state that applies to them</summary>
		void InitSFProcessor(IDataObject presentationState, IDataObject[] images, IDataObject contextCookie);

		/// <summary>the next processed image; NotPresentException when there is none left</summary>
		IDataObject GetNextSFImage();

		/// <summary>the presentation state of the processed images</summary>
		IDataObject SFPresentationState { get; }
	}
}
