using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
	/// <summary>
	/// An external image processor that takes all presentation states at once and gives each processed image
	/// with its own.
	/// </summary>
	public interface IProcessImagesWithPSList
	{
		void InitProcessor(IList<IDataObject> presentationStates, IList<IDataObject> imageElements, IDataObject contextCookie);

		/// <summary>starts a session on frames of the parent image</summary>
		void InitProcessor(IList<IDataObject> presentationStates, IList<IDataObject> frames, IDataObject parentImage, IDataObject contextCookie);

		/// <summary>the next processed image, null when there is none left; its presentation state in presentationState</summary>
		IDataObject GetNextImage(ref IDataObject presentationState);

		/// <summary>the next processed frame, null when there is none left; its presentation state in presentationState</summary>
		IDataObject GetNextFrame(out IDataObject presentationState);

		/// <summary>the presentation states of the processed images</summary>
		IList<IDataObject> PresentationStateList { get; }
	}
}
