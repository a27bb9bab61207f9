namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataChannel
{
	/// <summary>
	/// The tags of the data items (attributes) known by name: DICOM tags, and the product's private ones.
	/// </summary>
	public enum DataItemUID : uint
	{
		ImageSOPClassUID = 0x00080016u,
		Modality = 0x00080060u,
		ReferencedImageSequence = 0x00081140u,
		PatientID = 0x00100020u,
		SeriesInstanceUID = 0x0020000Eu,
		PhotometricInterpretation = 0x00280004u,
		GraphicLayerSequence = 0x00700060u,
		GraphicLayerOrder = 0x00700062u,
		/// <summary>the object type of an object sent in a stream (a series, a presentation state)</summary>
		Type = 0x10011001u,
		/// <summary>the headers of the single-frame images a multi-frame image was made of, one item each</summary>
		ReferencedSFImageSequence = 0x10011011u,
		/// <summary>how a presentation state came to be; "NEW AT IMPORT" for one made for an imported image</summary>
		ImageSequencePresentationStateReferenceSequence = 0x2001106Cu
	}
}
