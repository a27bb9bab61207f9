using System.Collections;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
	/// <summary>
	/// An external image processor for single-frame images that takes them as a list.
	/// </summary>
	public interface IProcessSFImageList
	{
		void InitSFProcessor(IDataObject presentationState, IList imageElements, IDataObject contextCookie);

		/// <summary>the next processed image, null when there is none left</summary>
		IDataObject GetNextSFImage();

		IDataObject SFPresentationState { get; }
	}
}
