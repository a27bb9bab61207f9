/*
 * Checks GLTrafoUtils, which combines a modality rescale with a window or a VOI LUT into one VOI
 * transform. It also mirrors LUT values and recalculates a window through a rescale. The three
 * internal helpers build a rescale, a VOI with one window, and a LUT of a given bit depth from an
 * array.
 */
using System;
using System.Collections.Generic;

using Xunit;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	public class GLTrafoUtilsTests
	{
		internal static ModalityGLTrafo Rescale(double slope, double intercept)
		{
			ModalityGLTrafo trafo = new ModalityGLTrafo();
			trafo.RescaleSlope = slope;
			trafo.RescaleIntercept = intercept;
			return trafo;
		}

		internal static VOIGLTrafo Window(double center, double width)
		{
			VOIGLTrafo trafo = new VOIGLTrafo();
			trafo.WindowCenter = new double[] { center };
			trafo.WindowWidth = new double[] { width };
			return trafo;
		}

		internal static Lut MakeLut(int depth, Array data)
		{
			Lut lut = new Lut();
			lut.Depth = depth;
			lut.LutData = data;
			return lut;
		}

		[Fact]
		public void MergeToVOIFoldsTheRescaleIntoTheWindow()
		{
			// (300 - -100) / 2 = 200, 400 / 2 = 200
			VOIGLTrafo merged = GLTrafoUtils.MergeToVOI(new List<GLTrafo> { Rescale(2, -100), Window(300, 400) }, 12);
			Assert.Equal(new[] { 200.0 }, merged.WindowCenter);
			Assert.Equal(new[] { 200.0 }, merged.WindowWidth);
			Assert.Null(merged.Luts);

			// no window: the default one of 12 bits, centre 4095 / 2 = 2047 (integer), width 4096
			merged = GLTrafoUtils.MergeToVOI(new List<GLTrafo> { Rescale(2, -100) }, 12);
			// The default window goes through the same inverse rescale: (2047 - -100) / 2 = 1073.5
			// and 4096 / 2 = 2048.
			Assert.Equal(new[] { 1073.5 }, merged.WindowCenter);
			Assert.Equal(new[] { 2048.0 }, merged.WindowWidth);

			// An empty list gives null, and a list holding only a presentation transform throws.
			Assert.Null(GLTrafoUtils.MergeToVOI(new List<GLTrafo>(), 12));
			Assert.Throws<SystemException>(() => GLTrafoUtils.MergeToVOI(new List<GLTrafo> { new PresentationGLTrafo() }, 12));
		}

		[Fact]
		public void MergeToVOISamplesTheRescaleThroughAVOILut()
		{
			// stored 0..3, times 2: 0 2 4 6 -> LUT 0 20 40 60 of 8 bits; sampled to 8 bits as floor(v / 255 * 256)
			VOIGLTrafo voi = new VOIGLTrafo();
			voi.AddLut(MakeLut(8, new byte[] { 0, 10, 20, 30, 40, 50, 60, 70 }));
			VOIGLTrafo merged = GLTrafoUtils.MergeToVOI(new List<GLTrafo> { Rescale(2, 0), voi }, 2);

			// The result holds exactly one LUT, of 8 bits, with one entry per stored value.
			Lut lut = Assert.Single(merged.Luts);
			Assert.Equal(8, lut.Depth);
			Assert.Equal(new byte[] { 0, 20, 40, 60 }, lut.LutData);
		}

		[Fact]
		public void InvertMirrorsTheLutValues()
		{
			Lut bytes = MakeLut(8, new byte[] { 0, 10, 255 });
			Lut words = MakeLut(12, new ushort[] { 0, 1000, 4095 });
			// Each LUT is mirrored within the range shown here: 10 becomes 245 in the byte LUT and
			// 1000 becomes 3095 in the 12-bit ushort LUT.
			GLTrafoUtils.Invert(new[] { bytes, words }, 12);
			Assert.Equal(new byte[] { 255, 245, 0 }, bytes.LutData);
			Assert.Equal(new ushort[] { 4095, 3095, 0 }, words.LutData);

			// Inverting the byte LUT again restores its first values.
			GLTrafoUtils.Invert(new[] { bytes }, 8);
			Assert.Equal(new byte[] { 0, 10, 255 }, bytes.LutData);
			// A short array is not a supported LUT type.
			Assert.Throws<NotImplementedException>(() => GLTrafoUtils.Invert(new[] { MakeLut(12, new short[] { 1 }) }, 12));
		}

		[Fact]
		public void RecalculateVOIAppliesTheRescaleToTheFirstWindow()
		{
			// through the inverse rescale, as MergeToVOI: (100 - 10) / 2 = 45, 50 / 2 = 25
			VOIGLTrafo recalculated = GLTrafoUtils.RecalculateVOI(Rescale(2, 10), Window(100, 50));
			Assert.Equal(new[] { 45.0 }, recalculated.WindowCenter);
			Assert.Equal(new[] { 25.0 }, recalculated.WindowWidth);
			VOIGLTrafo merged = GLTrafoUtils.MergeToVOI(new List<GLTrafo> { Rescale(2, 10), Window(100, 50) }, 12);
			// RecalculateVOI gives the same centre as MergeToVOI for the same rescale and window.
			Assert.Equal(merged.WindowCenter, recalculated.WindowCenter);

			VOIGLTrafo voiLut = new VOIGLTrafo();
			voiLut.AddLut(MakeLut(8, new byte[] { 0 }));
			// A VOI holding a LUT and no window gives null.
			Assert.Null(GLTrafoUtils.RecalculateVOI(Rescale(2, 10), voiLut));
		}
	}
}
