using System.Collections;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Prepares the objects of a transfer task: hands out the images (multi-frame images frame by frame), each with
	/// its presentation state, and the other objects.
	/// </summary>
	public interface IPreProcessor
	{
		/// <summary>takes the objects of the task; false when this pre-processor has nothing to do for them</summary>
		bool Init(IList images, IList privateObjects, IList presentationStates, ITransferSettings transferSettings, IDataObject inParamsObject);

		/// <summary>the next image or frame, null at the end; lastFrame tells the last frame of an image</summary>
		IDataObject GetNextImageElement(ref bool lastFrame);

		/// <summary>the presentation state of the element handed out last</summary>
		IDataObject PresentationState { get; }

		/// <summary>the presentation states of the task</summary>
		IList PresentationStateList { get; }

		/// <summary>the next object that is not an image, null at the end</summary>
		IDataObject NextPrivateElement { get; }
	}
}
