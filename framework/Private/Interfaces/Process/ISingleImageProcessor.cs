using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Processes the pixels of one image (or frame) for a transfer, with or without a presentation state.
	/// </summary>
	public interface ISingleImageProcessor
	{
		/// <summary>sets the settings of the transfer</summary>
		void Init(ITransferSettings theTransferSettings);

		/// <summary>what is left of the presentation state of the last call, to be sent beside the image</summary>
		IDataObject PresentationState { get; }

		/// <summary>the image processed without a presentation state</summary>
		IDataObject ProcessImage(IDataObject imageElement);

		/// <summary>the image processed with the part of the presentation state that goes into its pixels</summary>
		IDataObject ProcessImage(IDataObject presentationState, IDataObject imageElement, string imageSeriesUID);
	}
}
