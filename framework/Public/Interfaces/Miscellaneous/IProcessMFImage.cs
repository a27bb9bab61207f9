using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
	/// <summary>
	/// An external image processor for multi-frame images: initialised once, then pulled an image and its frames
	/// at a time.
	/// </summary>
	public interface IProcessMFImage
	{
		/// <summary>starts a session on the images (and those of their frames given; all frames when none are)</summary>
		void InitMFProcessor(IDataObject presentationState, IDataObject[] images, IDataObject[] frames, IDataObject contextCookie);

		/// <summary>the next processed image; NotPresentException when there is none left</summary>
		IDataObject GetNextMFImage();

		/// <summary>the next processed frame of the last image; NotPresentException when there is none left</summary>
		IDataObject GetNextFrame();

		/// <summary>the presentation state of the processed images</summary>
		IDataObject MFPresentationState { get; }
	}
}
