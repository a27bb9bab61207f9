/*
 * Collapses a chain of grayscale transforms into a single VOI transform for an image with a given
 * stored bit depth. When no transform carries LUT data, the result is a window center and width in
 * stored-pixel units, found by undoing the last modality rescale on the last window seen.
 * Otherwise the transforms are loaded into a codec, and a DICOM LUT model samples their combined
 * function over every stored value; that table becomes the single LUT of a new VOI transform.
 * RecalculateVOI does the same window conversion for one modality/VOI pair, and Invert flips LUT
 * entries in place. No state is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// Utility class for merging DICOM Presentation State or Modality LUTs, rescale parameters and VOI Windowing
    /// in list of GLTrafos down to single Rescale slope and intercept
    /// </summary>
    public sealed class GLTrafoUtils
    {
        /// <summary>
        /// Private so the class cannot be instantiated; every member is static.
        /// </summary>
        private GLTrafoUtils()
        { }

        /// <summary>
        /// Returns null for an empty array. The result is always a new VOIGLTrafo, and the input
        /// transforms are left unchanged.
        /// </summary>
        public static VOIGLTrafo MergeToVOI(GLTrafo[] trafos,
                                            int imageBitsStored)
        {
            int trafoCount = trafos.Length;

            if (trafoCount == 0)
            {
                return null;
            }

            VOIGLTrafo mergedVoiLut = null;
            // A single transform with non-null Luts sends the whole list down the LUT sampling
            // path.
            bool rescaleTrafoOnly = true;

            for (int i = 0; i < trafoCount; i++)
            {
                GLTrafo trafo = trafos[i];
                if (trafo.Luts != null)
                {
                    rescaleTrafoOnly = false;
                    break;
                }
            }
            if (rescaleTrafoOnly)
            {
                // If all trafos are just GLTrafos without LUTs (i.e. representing just Rescale Slope/Intercept, VOI LUT) then we need not use LUT calculation approach, which has been golden so far. 
                // Instead we can simply apply trafos on the default VOI as the algorithm below 
                int maxVal = (1 << imageBitsStored) - 1;

                // Used when the list has no VOI transform, this window spans the full stored
                // range. For 12 bits, maxVal is 4095, so the center is 2047 (integer division) and
                // the width is 4096.
                double[] windowCenter = new double[] { maxVal / 2 };
                double[] windowWidth = new double[] { (maxVal) + 1 };
                double intercept = 0.0;
                double slope = 1.0;

                // Transforms of the same kind are not composed. A later modality or VOI transform
                // overwrites the values taken from an earlier one, so only the last of each kind
                // counts.
                for (int i = 0; i < trafoCount; i++)
                {
                    GLTrafo trafo = trafos[i];
                    if (trafo is ModalityGLTrafo)
                    {
                        ModalityGLTrafo modalityTrafo = (ModalityGLTrafo)trafo;
                        intercept = modalityTrafo.RescaleIntercept;
                        slope = modalityTrafo.RescaleSlope;
                    }
                    else if (trafo is VOIGLTrafo)
                    {
                        VOIGLTrafo vTrafo = (VOIGLTrafo)trafo;
                        windowCenter = vTrafo.WindowCenter;
                        windowWidth = vTrafo.WindowWidth;
                    }
                    else
                    {
                        throw new SystemException("unknown trafo:" + Utils.Id(trafo));
                    }
                }
                mergedVoiLut = new VOIGLTrafo();

                // The window arrays are referenced from the input VOI transform, so they are
                // copied first to keep the conversion below from changing that transform.
                double[] tmpWindowCenter = new double[windowCenter.Length];
                double[] tmpWindowWidth = new double[windowWidth.Length];

                System.Array.Copy(windowCenter, 0, tmpWindowCenter, 0, windowCenter.Length);
                System.Array.Copy(windowWidth, 0, tmpWindowWidth, 0, windowWidth.Length);

                for (int i = 0; i < windowCenter.Length; i++)
                {
                    // Converts the window from rescaled units back to stored values. With center
                    // 40, intercept -1024 and slope 1, the center becomes 1064. With width 400 and
                    // slope 2, the width below becomes 200.
                    tmpWindowCenter[i] = (tmpWindowCenter[i] - intercept) / slope;
                }

                for (int i = 0; i < windowWidth.Length; i++)
                {
                    tmpWindowWidth[i] = tmpWindowWidth[i] / slope;
                }

                mergedVoiLut.WindowCenter = tmpWindowCenter;
                mergedVoiLut.WindowWidth = tmpWindowWidth;
            }
            else
            {
                // Depth ends up as the largest LUT Depth across all transforms and sets the output
                // range of the merged table.
                int depth = 0;
                int lutMaxDN = 0;

                try
                {
                    ZENNETOCodec codec = new ZENNETOCodec();

                    Lut[] luts = null;

                    for (int i = 0; i < trafoCount; i++)
                    {
                        GLTrafo trafo = trafos[i];

                        luts = trafo.Luts;

                        if (luts != null)
                        {
                            for (int j = 0; j < luts.Length; j++)
                            {
                                if (luts[j].Depth > depth)
                                {
                                    depth = luts[j].Depth;
                                }
                            }
                        }

                        if (trafo is ModalityGLTrafo)
                        {
                            ModalityGLTrafo mTrafo = (ModalityGLTrafo)trafo;
                            // Each assignment replaces the codec's array, so the codec ends up
                            // holding only the last modality and the last VOI transform in the
                            // list.
                            codec.ModalityGLTrafos = new ModalityGLTrafo[] { mTrafo };
                        }
                        else if (trafo is VOIGLTrafo)
                        {
                            VOIGLTrafo vTrafo = (VOIGLTrafo)trafo;
                            codec.VOIGLTrafos = new VOIGLTrafo[] { vTrafo };
                        }
                        else
                        {
                            throw new SystemException("unknown trafo:" + Utils.Id(trafo));
                        }
                    }

                    // With depth 8, lutMaxDN is 255, and output values run from 0 to 255.
                    lutMaxDN = (1 << depth) - 1;

                    // A one-pixel geometry is enough because only the bit settings matter for
                    // building the LUT model, not the image size.
                    ImageGeometry geometry = new ImageGeometry();
                    geometry.Size = new Size(1, 1);
                    geometry.BitsStored = imageBitsStored;
                    geometry.BitsAllocated = 16;
                    geometry.PixelAspectRatio = 1.0f;

                    LutModel lutModel = new DICOMLutModel(codec, geometry);

                    SampledFunction lutFunction = lutModel.LutFunction;
                    // Unlike the rescale path, maxVal here is the entry count (2^bits), not the
                    // largest value. For 12 bits there are 4096 entries, and scale.X is 1/4095,
                    // which maps entry indexes onto 0..1. scale.Y is lutMaxDN + 1.
                    int maxVal = (1 << imageBitsStored);
                    PointF scale = new PointF((float)(1 / (float)(maxVal - 1)), lutMaxDN + 1);

                    Array lut;
                    // Bytes are used while lutMaxDN is at most 256, which holds for depths up to
                    // 8. A depth of 9 gives 511 and switches to a short table.
                    if (lutMaxDN <= 256)
                    {
                        lut = ArrayFactory.Create(typeof(byte), maxVal);
                    }
                    else
                    {
                        lut = ArrayFactory.Create(typeof(short), maxVal);
                    }

                    // Fills lut with maxVal samples of the combined function, bounded by 0 and
                    // lutMaxDN.
                    lutFunction.Resample(lut, maxVal, 0, lutMaxDN, 0f, scale.X, scale.Y, new PointF(0, 0));

                    mergedVoiLut = new VOIGLTrafo();
                    Lut mergedLut = new Lut();
                    mergedLut.LutData = lut;
                    // Depth is recorded so consumers know the output range of the stored values.
                    mergedLut.Depth = depth;

                    mergedVoiLut.AddLut(mergedLut);
                }
                catch (Exception e)
                {
                    // Rethrows with the same message and keeps the original exception as
                    // InnerException.
                    throw new Exception(e.Message, e);
                }
            }

            return mergedVoiLut;
        }

        /// <summary>
        /// Copies the list into an array in enumeration order and delegates to the array overload,
        /// so the behaviour is the same, including null for an empty list.
        /// </summary>
        public static VOIGLTrafo MergeToVOI(IList<GLTrafo> trafos,
                                            int imageBitsStored)
        {
            GLTrafo[] trafoArray = new GLTrafo[trafos.Count];
            IEnumerator<GLTrafo> enumerator = trafos.GetEnumerator();
            int index = 0;
            while (enumerator.MoveNext())
            {
                trafoArray[index++] = enumerator.Current;
            }
            return MergeToVOI(trafoArray, imageBitsStored);
        }        

        /// <summary>
        /// Works only when neither transform has LUTs. Otherwise it logs and returns null. Only the
        /// first center and width are read, so empty window arrays throw. For example, center 40,
        /// width 400, intercept -1024 and slope 1 give center 1064 and width 400. New arrays are
        /// built, so the inputs are not modified.
        /// </summary>
        public static VOIGLTrafo RecalculateVOI(ModalityGLTrafo modalityTrafo, VOIGLTrafo voiGLTrafo)
        {
            VOIGLTrafo recalculatedVOIGLTrafo = null;

            bool rescaleTrafoOnly = ((modalityTrafo.Luts == null) && (voiGLTrafo.Luts == null));

            if (rescaleTrafoOnly)
            {
                // This funtions should be se only sadly to take care of cases where we need to separate VOI Trafos from 
                // Modality Trafos cases are applying Window Center/Width on top of frames that have Modality Trafos applied

                // Algorithm : 
                // To the receiving end , we will pass just a data array, rescale slope, rescale intercept and voi window. Application of
                // Modality Trafo is deduced from recueved rescale slope and intercept.
                // so to apply Presentation State Trafos say on W/L dragging here's the formula : 
                // Y = (W - intercept) / slope, where W is new Window Center Value from presentation state trafo and Y is new rescale value
                double[] windowCenter = voiGLTrafo.WindowCenter;
                double[] windowWidth = voiGLTrafo.WindowWidth;

                double intercept = modalityTrafo.RescaleIntercept;
                double slope = modalityTrafo.RescaleSlope;

                recalculatedVOIGLTrafo = new VOIGLTrafo();

                // Decision currently is to understand only 1st W/L values in PState Trafos and apply the same
                double modifiedWindowCenter = (windowCenter[0] - intercept) / slope;
                double modifiedWindowWidth = windowWidth[0] / slope;

                recalculatedVOIGLTrafo.WindowCenter = new double[] { modifiedWindowCenter };
                recalculatedVOIGLTrafo.WindowWidth = new double[] { modifiedWindowWidth };
            }
            else
            {
                Log.LogInfo(LogEvent.unknown, "Recalculation of Non-Linear VOI Trafos from Modality Trafos is not supported"); ;
            }

            return recalculatedVOIGLTrafo;
        }

        /// <summary>
        /// Overwrites each LUT's data in place, with no copy made. Entries are mirrored about
        /// (2^bitsStored) - 1, taken from bitsStored rather than the LUT's own Depth. With
        /// bitsStored 8, an entry of 10 becomes 245.
        /// </summary>
        public static void Invert(Lut[] luts, int bitsStored)
        {
            int lutCount = luts.Length;

            for (int lutNo = 0; lutNo < lutCount; lutNo++)
            {
                int maxVal = (1 << bitsStored) - 1;

                Array lutData = luts[lutNo].LutData;
                int lutLength = lutData.Length;

                if (lutData.GetType() == typeof(byte[]))
                {
                    byte[] lut = (byte[])lutData;

                    for (int i = 0; i < lutLength; i++)
                    {
                        lut[i] = (byte)(maxVal - (lut[i] & 255));
                    }
                }
                else if (lutData.GetType() == typeof(UInt16[]))
                {
                    UInt16[] lut = (UInt16[])lutData;

                    for (int i = 0; i < lutLength; i++)
                    {
                        lut[i] = (UInt16)(maxVal - (lut[i] & 65535));
                    }
                }
                else
                {
                    // Arrays other than byte[] and UInt16[] are rejected, and any LUTs processed
                    // before this one stay inverted.
                    throw new NotImplementedException("Signed data not supported yet");
                }
            }
        }
    }
}
