using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    ///	SUMMARY : This Process does alignment conversion of the DICOM pixel data to ZENNETO pixel data. It
    /// interleaved DICOM overlays in an image are converted to ZENNETO overlay data
    /// </summary>
    public class DICOM2ZENNETOPixelConverter : IDicom2ZennetoPixelConverter, IConversion
    {
        /// <summary>
        /// Image pixel attribute tags.
        /// </summary>
        private static class DicomTags
        {
            public const uint Rows = 0x00280010u;
            public const uint Columns = 0x00280011u;
            public const uint BitsAllocated = 0x00280100u;
            public const uint BitsStored = 0x00280101u;
            public const uint HighBit = 0x00280102u;
        }

        /// <summary>
        /// Overlay attribute tags.
        /// </summary>
        private static class OverlayTags
        {
            /// <summary>
            /// Every overlay item uses group 6000, because each item is its own data object.
            /// </summary>
            public const uint Rows = 0x60000010u;
            public const uint Columns = 0x60000011u;
            public const uint Origin = 0x60000050u;
            public const uint BitsAllocated = 0x60000100u;
            public const uint BitPosition = 0x60000102u;
            public const uint Data = 0x60003000u;
        }

        private const uint PixelDataTag = 0x7FE00010u;
        /// <summary>
        /// An odd group number makes this a private DICOM tag holding the overlay sequence.
        /// </summary>
        private const uint OverlaySequenceTag = 0x20011065u;
        private const int SignedShortVr = 18;

        #region IConversion Members
        /// <summary>
        /// Convert the DICOM pixel data to ZENNETO pixel data.
        /// Interleaved DICOM overlays in an image are converted to ZENNETO overlay data.
        /// </summary>
        /// <param name="imageDataObjectIn">image DataObject</param>
        /// <returns>The same image DataObject</returns>
        public virtual IDataObject Convert(IDataObject imageDataObjectIn)
        {
               // The object is changed in place, and the same instance is returned.
               ConvertOverlaysAndAlignPixels(imageDataObjectIn); 
            return imageDataObjectIn;

        }
        #endregion
        #region DICOM to ZENNETO pixel conversions
        /// <summary>
        /// Convert the DICOM pixel data to ZENNETO pixel data.
        /// Interleaved DICOM overlays in an image are converted to ZENNETO overlay data.
        /// </summary>
        /// <param name="imageDataObject">image DataObject</param>
        private static void ConvertOverlaysAndAlignPixels(IDataObject imageDataObject)
        {
            bool argMustAlignPixels = MustAlignPixels(imageDataObject);
            IList overlayDataObjects = GetInterleavedOverlays(imageDataObject);
            // A null list means no overlay sequence or no overlay needing conversion, and it
            // counts as zero.
            int overlaysCount = overlayDataObjects == null ? 0 : overlayDataObjects.Count;

            // With nothing to align and no overlays, the pixel data and its tags stay untouched.
            if (!argMustAlignPixels && overlaysCount <= 0)
            {
                return;
            }

            object pixels = null;

            try
            {
                DICOMCodec codec = new DICOMCodec(imageDataObject);

                // Ok is reset before the call because the codec reports failure through it, not
                // only by throwing.
                codec.Ok = true;
                pixels = codec.GetUnalignedPixels(0);
                if (!codec.Ok)
                {
                    pixels = null;
                }
            }
            catch (IOException)
            {
                pixels = null;
            }

            // A codec failure and an IOException both end up here, and this happens before any
            // overlay or pixel tag has been changed.
            if (pixels == null)
            {
                string aMessage = "Error converting DICOM to ZENNETO-pixel/overlay data, because the image does not contain pixel data.";

                throw new SystemException(aMessage);
            }

            //extract overlay data only when overlaysCount > 0, and overlays point to interleavedoverlays
            if (overlaysCount > 0)
            {
                IEnumerator enumerator = overlayDataObjects.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    IDataObject overlayDataObject = (IDataObject)enumerator.Current;
                    // Null sequence items are skipped.
                    if (overlayDataObject != null)
                    {
                        // Overlay bits are read from the unaligned pixels here, before the pixel
                        // bulk data is replaced below.
                        ExtractInterleavedOverlayData(pixels, overlayDataObject, imageDataObject);
                    }
                }
            }

            //align bits stored if MustAlignPixels == true
            convertDICOM2ZENNETOPixelBulkData(imageDataObject, pixels, overlaysCount > 0);
        }

        /// <summary>
        /// Convert the DICOM bulk data from a DICOM image dataObject to ZENNETO pixel bulk data
        /// stores the ZENNETO pixel bulk data in the pixel data element in the image dataObject
        /// </summary>
        /// <param name="imageDataObject">dataObject containing a image with DICOM pixel data</param>
        /// <param name="unalignedPixels">unaligned pixels</param>
        /// <param name="clearHighBits">clear high bits?</param>
        private static void convertDICOM2ZENNETOPixelBulkData(IDataObject imageDataObject, object unalignedPixels, bool clearHighBits)
        {
            // A missing tag is read through the same helper as in MustAlignPixels, so both see the
            // same values.
            int aBitsAllocated = DAIUtil.GetUInt16Value(imageDataObject, DicomTags.BitsAllocated);
            int aBitsStored = DAIUtil.GetUInt16Value(imageDataObject, DicomTags.BitsStored);
            int aHighBit = DAIUtil.GetUInt16Value(imageDataObject, DicomTags.HighBit);
            BulkDataFilter aBulkDataFilter = new BulkDataFilter((Array)unalignedPixels, aBitsAllocated, aBitsStored, aHighBit);
            byte[] alignedBulkPixelData = aBulkDataFilter.GetBulk(true, true, clearHighBits);

            IDataObjectWriteAccess aWriteAccess = (IDataObjectWriteAccess)imageDataObject;
            DataItemsFactoryUtil.SetIBulkData(aWriteAccess, PixelDataTag, alignedBulkPixelData, null);
            // Make sure that later codecs treat the pixels in the ZENNETO way
            DataItemsFactoryUtil.SetIUInt16(aWriteAccess, DicomTags.BitsAllocated, (ushort)aBulkDataFilter.BitsAllocated);
            // The tags are taken from the filter, so they describe the rewritten bulk data rather
            // than the values read above.
            DataItemsFactoryUtil.SetIUInt16(aWriteAccess, DicomTags.BitsStored, (ushort)aBulkDataFilter.BitsStored);
            DataItemsFactoryUtil.SetIUInt16(aWriteAccess, DicomTags.HighBit, (ushort)aBulkDataFilter.HighBit);
            aBulkDataFilter = null;
        }



        /// <summary>
        /// Determine if the pixels must be aligned, depending
        /// on bitsAllocated, bitsStored and highBit.
        /// </summary>
        /// <param name="imageDataObject">imageDataObject</param>
        /// <returns>true if alignment of pixels is required</returns>
        private static bool MustAlignPixels(IDataObject imageDataObject)
        {
            int aBitsAllocated = DAIUtil.GetUInt16Value(imageDataObject, DicomTags.BitsAllocated);
            int aBitsStored = DAIUtil.GetUInt16Value(imageDataObject, DicomTags.BitsStored);
            int aHighBit = DAIUtil.GetUInt16Value(imageDataObject, DicomTags.HighBit);

            return MustAlignPixels(aBitsAllocated, aBitsStored, aHighBit);
        }


        /// <summary>
        /// Returns the number of bytes required to store the specified nrBits
        /// bits (8 bits per byte)
        /// </summary>
        /// <param name="nrBits">number of bits</param>
        /// <returns>number of required bytes to store the bits</returns>
        private static int NrOfBytesfor(int nrBits)
        {
            // Rounds up to whole bytes, so 12 bits gives 2, 8 gives 1 and 0 gives 0.
            return ((nrBits + 7) / 8);
        }

        /// <summary>
        /// Determine if the pixels must be aligned
        /// depending on aBitsAllocated, aBitsStored and aHighBit.
        /// </summary>
        /// <param name="aBitsAllocated">bits allocated value</param>
        /// <param name="aBitsStored">bits stored value</param>
        /// <param name="aHighBit">high bit value</param>
        /// <returns>true if alignment of pixels is required</returns>
        private static bool MustAlignPixels(int aBitsAllocated, int aBitsStored, int aHighBit)
        {
            // Alignment is needed unless the high bit is the top stored bit and the allocated bits
            // are the stored bits rounded up to whole bytes. For example, allocated 16, stored 12,
            // high bit 11 needs nothing, while high bit 15 or allocated 12 does. One-bit allocated
            // data is exempt from the byte rule.
            return (aHighBit != aBitsStored - 1) ||
                (aBitsAllocated != (NrOfBytesfor(aBitsStored) * 8) && aBitsAllocated != 1);
        }
        #endregion

        #region DICOM to ZENNETO overlay conversions
        /// <summary>
        /// Extract interleaved overlay data from DICOM pixels and convert it to 
        /// plain overlay  data.
        /// The new overlay data replaces the old interleaved overlay data in the
        /// overlay dataObject.
        /// In case the overlay dataObject does not contain overlay bits, the overlay bulk data is generated
        /// from the interleaved bits in the image pixels.
        /// </summary>
        /// <param name="pixels">DICOM pixels</param>
        /// <param name="overlay">Overlay image dataObject</param>
        /// <param name="image">image dataObject for which the overlay is defined</param>
        /// <returns>always true</returns>
        private static bool ExtractInterleavedOverlayData(
            object pixels, IDataObject overlay, IDataObject image)
        {
            int overlayBitsAllocated = DAIUtil.GetUInt16Value(overlay, OverlayTags.BitsAllocated);
            int overlayBitPosition = DAIUtil.GetUInt16Value(overlay, OverlayTags.BitPosition);
            int overlayRows = DAIUtil.GetUInt16Value(overlay, OverlayTags.Rows);
            int overlayCols = DAIUtil.GetUInt16Value(overlay, OverlayTags.Columns);

            byte[] overlayPixels = null;

            if (HasOverlayData(overlay))
            {
                // We might have to align the pixel data, so use the codec
                // to do alignment or to get the unaligned pixels
                try
                {
                    DICOMCodec codec = new DICOMCodec(overlay);

                    codec.Ok = true;
                    // The overlay's own bits allocated and bit position decide which bit is taken
                    // from its data. The result is expected to be a byte array.
                    overlayPixels = (byte[])codec.GetPixels(-1, overlayBitsAllocated, overlayBitsAllocated, overlayBitPosition, OverlayTags.Data, true, true);
                    if (!codec.Ok) overlayPixels = null;
                }
                catch (IOException)
                {
                    overlayPixels = null;
                }

                if (overlayPixels == null)
                {
                    throw new SystemException("Error converting DICOM to ZENNETO overlay data, because the overlay data can not be read.");
                }
            }
            else
            {
                // Bits taken from the image pixels cover the whole image, so the image's rows and
                // columns replace the overlay's own values read above.
                overlayRows = DAIUtil.GetUInt16Value(image, DicomTags.Rows);
                overlayCols = DAIUtil.GetUInt16Value(image, DicomTags.Columns);
                // extract the overlay pixels from the DICOM pixels
                overlayPixels = DICOMCodec.ExtractDICOMOverlay((Array)pixels, overlayBitPosition, overlayRows, overlayCols);

                short[] aImageOrigin = new short[2];
                IDataAttributeValue aImageOriginValue = overlay.GetAttributeValue(OverlayTags.Origin);
                if (aImageOriginValue != null)
                {
                    // This assumes the origin is stored as a 16-bit array with at least two
                    // values.
                    IInt16Array anInt16Array = (IInt16Array)aImageOriginValue;
                    aImageOrigin[0] = anInt16Array[0];
                    aImageOrigin[1] = anInt16Array[1];
                }
                else
                {
                    // With no origin given, the overlay starts at the top-left pixel, which is 1,1
                    // in DICOM's 1-based origin.
                    aImageOrigin[0] = 1;
                    aImageOrigin[1] = 1;
                }
                ((IDataObjectWriteAccess)overlay).SetInt16(OverlayTags.Origin, 2, SignedShortVr, aImageOrigin);
            }

            // then replace the old pixels in overlay dataObject by the new pixel data
            // and switch to normal overlay data representation in the overlay dataObject
            IDataObjectWriteAccess aWriteAccess = (IDataObjectWriteAccess)overlay;
            DataItemsFactoryUtil.SetIBulkData(aWriteAccess, OverlayTags.Data, overlayPixels, null);
            // After this the overlay has data with one bit allocated at position 0, so
            // GetInterleavedOverlays no longer selects it on a later pass.
            DataItemsFactoryUtil.SetIUInt16(aWriteAccess, OverlayTags.BitsAllocated, 1);
            DataItemsFactoryUtil.SetIUInt16(aWriteAccess, OverlayTags.BitPosition, 0);
            DataItemsFactoryUtil.SetIUInt16(aWriteAccess, OverlayTags.Rows, (ushort)overlayRows);
            DataItemsFactoryUtil.SetIUInt16(aWriteAccess, OverlayTags.Columns, (ushort)overlayCols);

            return true;
        }


        /// <summary>
        /// Return whether the overlay data object contains overlay data.
        /// </summary>
        /// <param name="overlay">Overlay image dataObject</param>
        /// <returns>true if yes, false if no</returns>
        private static bool HasOverlayData(IDataObject overlay)
        {
            IDataAttributeValue aValue = DAIUtil.GetAttributeValue(overlay, OverlayTags.Data);
            // Only the presence of the Data attribute counts, whatever its length.
            return aValue != null;
        }



        /// <summary>
        /// Return a list with overlays which are interleaved in the pixel data of the image.
        /// </summary>
        /// <param name="imageDataObject">image dataObject</param>
        /// <returns>list with DataObjects of the overlays</returns>
        private static IList GetInterleavedOverlays(IDataObject imageDataObject)
        {
            IList interleavedOverlays = null;
            IDataObject[] overlayArray = DAIUtil.GetDataObjectArrayValue(imageDataObject, OverlaySequenceTag);
            if (overlayArray != null)
            {
                int itemCount = overlayArray.Length;

                // evaluate all (sequence) items
                for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                {
                    IDataObject overlayDataObject = overlayArray[itemIndex];
                    int aOverlayBitsAllocated = DAIUtil.GetUInt16Value(overlayDataObject, OverlayTags.BitsAllocated);
                    bool hasOverlayData = HasOverlayData(overlayDataObject);

                    // Get interleaved overlays, which are interleaved OR
                    // stored in plain overlay bit representation
                    if (!hasOverlayData || aOverlayBitsAllocated != 1)
                    {
                        if (interleavedOverlays == null)
                        {
                            interleavedOverlays = new ArrayList();
                        }
                        interleavedOverlays.Add(overlayDataObject);
                    }
                }
            }
            // Returns null rather than an empty list when nothing qualifies.
            return interleavedOverlays;
        }
        #endregion
    }
}
