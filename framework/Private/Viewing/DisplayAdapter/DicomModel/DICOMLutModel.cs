using System;
using System.Linq;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel
{
	/// <summary>
	/// The grey-level pipeline an object's codec gives: its first modality transform, then its first VOI transform
	/// (the first LUT, else the first window). Without a VOI transform the modality values are spread over 0 to 1.
	/// </summary>
	public class DICOMLutModel : LutModel
	{
		private readonly DICOMCodec codec;
		private readonly ImageGeometry geometry;

		public DICOMLutModel(DICOMCodec theCodec, ImageGeometry theGeometry)
		{
			codec = theCodec;
			geometry = theGeometry;
		}

		public override SampledFunction LutFunction
		{
			get
			{
				codec.Ok = true;
				ModalityGLTrafo[] modalityTrafos = codec.ModalityGLTrafos;
				ModalityGLTrafo modality = codec.Ok ? modalityTrafos[0] : new ModalityGLTrafo();
				codec.Ok = true;
				VOIGLTrafo[] voiTrafos = codec.VOIGLTrafos;
				VOIGLTrafo voi = codec.Ok ? voiTrafos[0] : null;

				double[] values = Enumerable.Range(0, 1 << geometry.BitsStored).Select(stored => Apply(modality, stored)).ToArray();
				if (voi == null)
				{
					double lowest = values.Min();
					double range = Math.Max(values.Max() - lowest, 1.0);
					return new SampledFunction(values.Select(value => (float)((value - lowest) / range)).ToArray());
				}
				return new SampledFunction(values.Select(value => (float)Apply(voi, value)).ToArray());
			}
		}

		private static double Apply(ModalityGLTrafo modality, double stored)
		{
			if (modality.Luts != null)
				return LookUp(modality.Luts[0], stored);
			return stored * modality.RescaleSlope + modality.RescaleIntercept;
		}

		/// <summary>the display value 0 to 1: the LUT output over its depth's range, else the DICOM linear window</summary>
		private static double Apply(VOIGLTrafo voi, double value)
		{
			if (voi.Luts != null)
				return LookUp(voi.Luts[0], value) / ((1 << voi.Luts[0].Depth) - 1);
			double center = voi.WindowCenter[0] - 0.5;
			double width = voi.WindowWidth[0] - 1.0;
			return Math.Max(0.0, Math.Min(1.0, (value - center) / width + 0.5));
		}

		/// <summary>the LUT output for the input; inputs outside the LUT take its first or last output</summary>
		private static double LookUp(Lut lut, double input)
		{
			int index = Math.Max(0, Math.Min(lut.LutData.Length - 1, (int)Math.Round(input) - lut.FirstIndex));
			return Convert.ToDouble(lut.LutData.GetValue(index));
		}
	}
}
