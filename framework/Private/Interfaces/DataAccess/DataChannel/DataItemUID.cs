namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataChannel
{
	/// <summary>
	/// The tags of the data items (attributes) the product's own processing knows by name.
	/// </summary>
	public enum DataItemUID : uint
	{
		SOPInstanceUID = 0x00080018u,
		ReferencedFrameNumber = 0x00081160u,
		NumberOfFrames = 0x00280008u,
		/// <summary>"TRUE" on an object changed since it was read</summary>
		DirtyFlag = 0x10011004u,
		/// <summary>the presentation state an image carries along in a DICOM stream (one item)</summary>
		DICOMPrivatePresentationStateSequence = 0x20019000u
	}
}
