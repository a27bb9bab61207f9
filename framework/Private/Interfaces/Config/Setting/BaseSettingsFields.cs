namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
	/// <summary>
	/// The tags of the transfer settings in a settings data object.
	/// </summary>
	public enum BaseSettingsFields : uint
	{
		ApplyPreferredPS = 0x30011010u,
		FindPreferredPS = 0x30011018u,
		SupportsPresentationStates = 0x30011015u,
		/// <summary>a sequence of one item: the object handed to external image processors</summary>
		ExternalProcessorCookie = 0x30011014u,
		/// <summary>a sequence of per-object-type settings: items of the object type, with a SOP Class UID when they hold for that class only</summary>
		ObjectTypeSettings = 0x30011001u,
		/// <summary>the processing mode (a number as text) of the objects the settings hold for</summary>
		ProcessingMode = 0x30011002u,
		/// <summary>"TRUE" when images of the object type go out fully processed (presentation state burnt in)</summary>
		ConvertToProcessedImage = 0x30011019u,
		/// <summary>the class name of the external image processor of the object type</summary>
		ExternalImageProcessor = 0x30011052u,
		/// <summary>"TRUE" when objects of the SOP class are compressed lossily, so that they go out with a new UID</summary>
		LossyCompression = 0x30011008u,
		/// <summary>"TRUE" when objects of the object type are not exported</summary>
		SkipObject = 0x30011009u,
		SF2MFConversionRequired = 0x30011012u,
		/// <summary>the largest number of rows and of columns of an image sent (a number as text)</summary>
		MaximumImageSize = 0x30011013u,
		/// <summary>the direction of the transfer (a TransferSettings.ProcessingTaskEnum number as text)</summary>
		ProcessingTask = 0x30011003u,
		/// <summary>"FALSE" when an import makes no presentation state for the grayscale images that bring none</summary>
		PASTPresentationState = 0x30011016u,
		/// <summary>"TRUE" when an import joins the presentation states it makes for the single-frame images of a series</summary>
		PASTCreatePresentationStatePerSeries = 0x30011017u,
	}
}
