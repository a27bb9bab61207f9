namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM
{
	/// <summary>
	/// The modality transform: stored pixel values to modality values (rescale, or a Modality LUT).
	/// </summary>
	public class ModalityGLTrafo : GLTrafo
	{
		public ModalityGLTrafo()
		{
			RescaleSlope = 1.0;
		}

		public double RescaleSlope { get; set; }

		public double RescaleIntercept { get; set; }

		public override bool Equals(object obj)
		{
			return base.Equals(obj) && RescaleSlope == ((ModalityGLTrafo)obj).RescaleSlope && RescaleIntercept == ((ModalityGLTrafo)obj).RescaleIntercept;
		}

		public override int GetHashCode()
		{
			return RescaleSlope.GetHashCode() ^ RescaleIntercept.GetHashCode();
		}
	}
}
