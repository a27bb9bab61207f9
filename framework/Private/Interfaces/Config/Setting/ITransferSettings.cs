using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
	/// <summary>
	/// The settings of one transfer (export or import): how objects are converted on the way.
	/// </summary>
	public interface ITransferSettings
	{
		/// <summary>true when the preferred presentation state is applied to the images sent</summary>
		bool ApplyPreferredPS { get; }

		/// <summary>true when the preferred presentation states of the images are looked for</summary>
		bool FindPreferredPS { get; }

		/// <summary>true when the receiver takes presentation states</summary>
		bool SupportsPresentationStates { get; }

		/// <summary>the object handed to external image processors with each session, null when there is none</summary>
		IDataObject ExternalProcessorCookie { get; }

		/// <summary>the direction of the running transfer, one of TransferSettings.ProcessingTaskEnum</summary>
		int ProcessingTask { get; }

		/// <summary>true when single-frame images are converted to multi-frame images</summary>
		bool SF2MFConversionRequired { get; }

		/// <summary>
		/// The setting under the tag for objects of the type and SOP class, else the general one; null when not set.
		/// </summary>
		string GetStringValue(string objectType, string sopClassUid, uint tag);

		/// <summary>true when the setting (found as by GetStringValue) is "TRUE"</summary>
		bool GetBooleanValue(string objectType, string sopClassUid, uint tag);

		/// <summary>true when the image goes out fully processed, its presentation state burnt in</summary>
		bool GetConvertToProcessedImage(IDataObject image);

		/// <summary>true when an external image processor processes the image</summary>
		bool GetExternalProcessedImage(IDataObject image);

		/// <summary>true when objects of the SOP class are compressed lossily, so that they need a new UID</summary>
		bool UIDChangeForLossyRequired(string sopClassUid);

		/// <summary>the setting's attribute, found as by GetStringValue; null when not set</summary>
		IDataAttribute GetAttribute(string objectType, string sopClassUid, uint tag);

		/// <summary>the setting's value, found as by GetStringValue; null when not set</summary>
		IDataAttributeValue GetAttributeValue(string objectType, string sopClassUid, uint tag);

		/// <summary>
		/// True when images of the object type may have at most maxImageSize rows and columns and the image has more;
		/// maxImageSize is then that size.
		/// </summary>
		bool GetTransferredImageSize(string objectType, IDataObject image, ref int maxImageSize);

		/// <summary>the processing mode for the object (the mode numbers of the attribute converter)</summary>
		int GetProcessingMode(IDataObject dataObject);
	}
}
