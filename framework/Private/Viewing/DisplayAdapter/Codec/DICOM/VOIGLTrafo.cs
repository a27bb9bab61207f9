namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM
{
	/// <summary>
	/// The VOI transform: modality values to display values (windows, or a VOI LUT).
	/// </summary>
	public class VOIGLTrafo : GLTrafo
	{
		/// <summary>the window centres, one per window; null when there is none</summary>
		public double[] WindowCenter { get; set; }

		/// <summary>the window widths, one per window</summary>
		public double[] WindowWidth { get; set; }
	}
}
