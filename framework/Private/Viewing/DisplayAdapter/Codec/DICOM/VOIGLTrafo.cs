using System.Collections;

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

		public override bool Equals(object obj)
		{
			return base.Equals(obj) && StructuralComparisons.StructuralEqualityComparer.Equals(WindowCenter, ((VOIGLTrafo)obj).WindowCenter)
				&& StructuralComparisons.StructuralEqualityComparer.Equals(WindowWidth, ((VOIGLTrafo)obj).WindowWidth);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
