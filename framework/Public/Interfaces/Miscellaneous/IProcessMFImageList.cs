using System.Collections;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
	/// <summary>
	/// An external image processor for multi-frame images that takes them as lists.
	/// </summary>
	public interface IProcessMFImageList
	{
		void InitMFProcessor(IDataObject presentationState, IList images, IList frames, IDataObject contextCookie);

		/// <summary>the next processed image, null when there is none left</summary>
		IDataObject GetNextMFImage();

		/// <summary>the next processed frame of the last image, null when there is none left</summary>
		IDataObject GetNextFrame();

		IDataObject MFPresentationState { get; }
	}
}
