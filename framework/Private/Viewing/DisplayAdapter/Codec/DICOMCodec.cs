using System;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Models;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of the DICOM form of an object.
	/// </summary>
	public class DICOMCodec : Display.Codec.AbstractCodec
	{
		private const int DataObjectArrayKind = 20;
		private const int SQVr = 17;
		private const uint RowsTag = 0x00280010u;
		private const uint ColumnsTag = 0x00280011u;
		private const uint BitsAllocatedTag = 0x00280100u;
		private const uint PixelDataTag = 0x7FE00010u;
		private const uint PhotometricInterpretationTag = 0x00280004u;
		private const uint BitsStoredTag = 0x00280101u;
		private const uint NumberOfFramesTag = 0x00280008u;
		private const uint ReferencedSeriesSequenceTag = 0x00081115u;
		private const int ISVr = 9;
		private const int FLVr = 7;
		private const int SSVr = 18;
		private const uint OverlaySequenceTag = 0x20011065u;
		private const uint OverlayPlaneIdTag = 0x20011051u;
		private const uint OverlayRowsTag = 0x60000010u;
		private const uint OverlayColumnsTag = 0x60000011u;
		private const uint OverlayTypeTag = 0x60000040u;
		private const uint OverlayOriginTag = 0x60000050u;
		private const uint ImageFrameOriginTag = 0x60000051u;
		private const uint OverlayBitsAllocatedTag = 0x60000100u;
		private const uint OverlayBitPositionTag = 0x60000102u;
		private const uint OverlayDataTag = 0x60003000u;

		public DICOMCodec(IDataObject aDataObject) : base(aDataObject)
		{
			Ok = true;
		}

		/// <summary>
		/// False once a read found nothing to give (the attribute absent, or no object); it stays false until
		/// the caller sets it true again.
		/// </summary>
		public bool Ok { get; set; }

		/// <summary>marks the read failed and gives the type's default</summary>
		protected T Fail<T>()
		{
			Ok = false;
			return default(T);
		}

		public IDataDictionary Dictionary
		{
			get { return Public.Base.Foundation.ToolKit.Dictionary.Dictionary.ZENNETODictionary; }
		}

		public IDataObject DataObject
		{
			get { return dataObject; }
		}

		/// <summary>
		/// Restricts the codec to the object's own attributes: this codec reads nothing else (not its parents'), so
		/// there is nothing to switch off.
		/// </summary>
		public void DisableRecursion()
		{
		}

		/// <summary>
		/// The stored pixel words of all frames, the whole Pixel Data, as they are, not shifted nor masked: byte[] for 8
		/// bits allocated, ushort[] for 16. No caller reads a frame alone: whatever the frame given, all come. Null, and
		/// Ok false, when the object holds no pixel data.
		/// </summary>
		public object GetUnalignedPixels(int frame)
		{
			return ReadWords(PixelDataTag, DAIUtil.GetUInt16Value(dataObject, BitsAllocatedTag));
		}

		/// <summary>
		/// An overlay plane held in words of bulk data of its own, as one-bit overlay data: the bit at highBit of each
		/// word of bitsAllocated bits under the tag, of all frames (as GetUnalignedPixels), packed eight pixels a byte.
		/// Whatever bitsStored, the plane is one bit of each word, so it comes aligned and packed. Null, and Ok false,
		/// when the object holds no bulk data under the tag.
		/// </summary>
		public object GetPixels(int frame, int bitsAllocated, int bitsStored, int highBit, uint pixelTag, bool aligned, bool packed)
		{
			Array words = ReadWords(pixelTag, bitsAllocated);
			return words == null ? null : ExtractDICOMOverlay(words, highBit, 1, words.Length);
		}

		/// <summary>
		/// The overlay held in bit bitPosition of the pixel words, as one-bit overlay data: rows times columns
		/// pixels, eight a byte, the first pixel in the lowest bit.
		/// </summary>
		public static byte[] ExtractDICOMOverlay(Array pixels, int bitPosition, int rows, int columns)
		{
			byte[] overlay = new byte[(rows * columns + 7) / 8];
			for (int index = 0; index < rows * columns; index++)
			{
				if (((Convert.ToInt32(pixels.GetValue(index)) >> bitPosition) & 1) != 0)
					overlay[index / 8] |= (byte)(1 << (index % 8));
			}
			return overlay;
		}

		/// <summary>
		/// Puts the overlay into the Overlay Sequence as the plane of the id, in place of a plane of that id: its size,
		/// origin (row, column, from 1), type ("G" graphics, "R" region), one bit a pixel in the order of
		/// ExtractDICOMOverlay; on the frame (its Image Frame Origin, from 1), or on every frame for -1.
		/// </summary>
		public void SetOverlay(Overlay overlay, int frame, int planeId)
		{
			OverlayBitMap bitmap = overlay.Bitmap;
			byte[] pixels = new byte[bitmap.Width * bitmap.Height];
			for (int index = 0; index < pixels.Length; index++)
				pixels[index] = bitmap.IsSet(index / bitmap.Width, index % bitmap.Width) ? (byte)1 : (byte)0;
			IDataObject plane = DataItemsFactoryUtil.CreateIDataObject(null);
			IDataObjectWriteAccess planeAccess = (IDataObjectWriteAccess)plane;
			DataItemsFactoryUtil.SetIInt32(planeAccess, OverlayPlaneIdTag, planeId);
			DataItemsFactoryUtil.SetIUInt16(planeAccess, OverlayRowsTag, (ushort)bitmap.Height);
			DataItemsFactoryUtil.SetIUInt16(planeAccess, OverlayColumnsTag, (ushort)bitmap.Width);
			DataItemsFactoryUtil.SetIString(plane, OverlayTypeTag, overlay.Graphics ? "G" : "R");
			planeAccess.SetInt16(OverlayOriginTag, ValueKind.Int16Array, SSVr, new short[] { (short)(overlay.Location.Y + 1), (short)(overlay.Location.X + 1) });
			if (frame >= 0)
				DataItemsFactoryUtil.SetIUInt16(planeAccess, ImageFrameOriginTag, (ushort)(frame + 1));
			DataItemsFactoryUtil.SetIUInt16(planeAccess, OverlayBitsAllocatedTag, 1);
			DataItemsFactoryUtil.SetIUInt16(planeAccess, OverlayBitPositionTag, 0);
			DataItemsFactoryUtil.SetIBulkData(planeAccess, OverlayDataTag, ExtractDICOMOverlay(pixels, 0, bitmap.Height, bitmap.Width), null);
			IDataObject[] planes = DAIUtil.GetDataObjectArrayValue(dataObject, OverlaySequenceTag) ?? new IDataObject[0];
			SetObjectArray(OverlaySequenceTag, planes.Where(other => !other.HasAttribute(OverlayPlaneIdTag)
				|| DAIUtil.GetInt32ArrayValue(other, OverlayPlaneIdTag)[0] != planeId).Concat(new[] { plane }).ToArray());
		}

		private Array ReadWords(uint tag, int bitsAllocated)
		{
			if (!dataObject.HasAttribute(tag))
			{
				Ok = false;
				return null;
			}
			byte[] bulk = ((DataObject)dataObject).GetValues<byte>(tag);
			if (bitsAllocated <= 8)
				return (byte[])bulk.Clone();
			ushort[] words = new ushort[bulk.Length / 2];
			for (int index = 0; index < words.Length; index++)
				words[index] = (ushort)(bulk[2 * index] | bulk[2 * index + 1] << 8);
			return words;
		}

		/// <summary>the size of the image: columns wide, rows high; the read fails when either is absent</summary>
		public System.Drawing.Size Size
		{
			get
			{
				if (!HasAttribute(RowsTag) || !HasAttribute(ColumnsTag))
					return Fail<System.Drawing.Size>();
				return new System.Drawing.Size(DAIUtil.GetUInt16Value(dataObject, ColumnsTag), DAIUtil.GetUInt16Value(dataObject, RowsTag));
			}
		}

		public string SOPClassUID
		{
			get { return GetString(DataSetTags.SOP_CLASS_UID); }
			set { DataItemsFactoryUtil.SetIString(dataObject, DataSetTags.SOP_CLASS_UID, value); }
		}

		public string SOPInstanceUID
		{
			get { return GetString(DataSetTags.SOP_INSTANCE_UID); }
		}

		public int NumberOfFrames
		{
			get { return HasAttribute(NumberOfFramesTag) ? GetValues<int>(NumberOfFramesTag)[0] : Fail<int>(); }
			set { DataItemsFactoryUtil.SetIString(dataObject, NumberOfFramesTag, value.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
		}

		/// <summary>the Referenced Series Sequence; the read fails when it is absent</summary>
		public SeriesReferences SeriesReferences
		{
			get
			{
				IDataObject[] items = GetObjectArray(ReferencedSeriesSequenceTag);
				return items == null ? null : new SeriesReferences(items);
			}
		}

		public string PhotometricInterpretation
		{
			get { return GetString(PhotometricInterpretationTag); }
			set { DataItemsFactoryUtil.SetIString(dataObject, PhotometricInterpretationTag, value); }
		}

		public int BitsStored
		{
			get { return HasAttribute(BitsStoredTag) ? DAIUtil.GetUInt16Value(dataObject, BitsStoredTag) : Fail<int>(); }
		}

		/// <summary>the geometry of the image: rows, columns and bits all present, else the read fails</summary>
		public ImageGeometry Geometry
		{
			get
			{
				if (!HasAttribute(RowsTag) || !HasAttribute(ColumnsTag) || !HasAttribute(BitsAllocatedTag) || !HasAttribute(BitsStoredTag))
					return Fail<ImageGeometry>();
				ImageGeometry geometry = new ImageGeometry();
				geometry.Size = new System.Drawing.Size(DAIUtil.GetUInt16Value(dataObject, ColumnsTag), DAIUtil.GetUInt16Value(dataObject, RowsTag));
				geometry.BitsAllocated = DAIUtil.GetUInt16Value(dataObject, BitsAllocatedTag);
				geometry.BitsStored = DAIUtil.GetUInt16Value(dataObject, BitsStoredTag);
				return geometry;
			}
		}

		/// <summary>the modality transform of the image (rescale or Modality LUT Sequence), one at most</summary>
		public virtual ModalityGLTrafo[] ModalityGLTrafos
		{
			get
			{
				ModalityGLTrafo trafo = GLTrafoAttributes.ReadModality(dataObject);
				return trafo == null ? Fail<ModalityGLTrafo[]>() : new ModalityGLTrafo[] { trafo };
			}
			set
			{
				RemoveModalityGLTrafos();
				if (value != null && value.Length > 0)
					GLTrafoAttributes.WriteModality(dataObject, value[0]);
			}
		}

		/// <summary>
		/// Removes the rescale attributes and the Modality LUT Sequence.
		/// </summary>
		public void RemoveModalityGLTrafos()
		{
			GLTrafoAttributes.Remove(dataObject, GLTrafoAttributes.RescaleInterceptTag, GLTrafoAttributes.RescaleSlopeTag,
				GLTrafoAttributes.RescaleTypeTag, GLTrafoAttributes.ModalityLutSequenceTag);
		}

		/// <summary>the VOI transform of the image (windows and VOI LUT Sequence), one at most</summary>
		public virtual VOIGLTrafo[] VOIGLTrafos
		{
			get
			{
				VOIGLTrafo trafo = GLTrafoAttributes.ReadVOI(dataObject);
				return trafo == null ? Fail<VOIGLTrafo[]>() : new VOIGLTrafo[] { trafo };
			}
			set
			{
				GLTrafoAttributes.Remove(dataObject, GLTrafoAttributes.WindowCenterTag, GLTrafoAttributes.WindowWidthTag,
					GLTrafoAttributes.WindowExplanationTag, GLTrafoAttributes.VoiLutSequenceTag);
				if (value != null && value.Length > 0)
					GLTrafoAttributes.WriteVOI(dataObject, value[0]);
			}
		}

		/// <summary>
		/// The presentation transform. DICOM holds either a Presentation LUT Sequence or a Presentation LUT Shape.
		/// </summary>
		public virtual PresentationGLTrafo PresentationGLTrafo
		{
			get { return GLTrafoAttributes.ReadPresentation(dataObject) ?? Fail<PresentationGLTrafo>(); }
			set
			{
				RemovePresentationLut();
				if (value.Luts != null)
					GLTrafoAttributes.WritePresentationLuts(dataObject, value);
				else
					GLTrafoAttributes.WritePresentationShape(dataObject, value);
			}
		}

		protected void RemovePresentationLut()
		{
			GLTrafoAttributes.Remove(dataObject, GLTrafoAttributes.PresentationLutSequenceTag, GLTrafoAttributes.PresentationLutShapeTag);
		}

		/// <summary>the value as stored; the read fails when it is absent</summary>
		public IDataAttributeValue GetAttributeValue(uint tag)
		{
			return HasAttribute(tag) ? dataObject.GetAttributeValue(tag) : Fail<IDataAttributeValue>();
		}

		public bool HasAttribute(uint tag)
		{
			return dataObject != null && dataObject.HasAttribute(tag);
		}

		public void RemoveTag(uint tag)
		{
			((IDataObjectWriteAccess)dataObject).RemoveTag(tag);
		}

		/// <summary>the first value; the read fails when it is absent or empty</summary>
		public string GetString(uint tag)
		{
			return DAIUtil.GetStringValue(dataObject, tag) ?? Fail<string>();
		}

		public void SetString(uint tag, string value)
		{
			DataItemsFactoryUtil.SetIString(dataObject, tag, value);
		}

		public ushort GetUInt16(uint tag)
		{
			return HasAttribute(tag) ? DAIUtil.GetUInt16Value(dataObject, tag) : Fail<ushort>();
		}

		public void SetUInt16(uint tag, ushort value)
		{
			DataItemsFactoryUtil.SetIUInt16((IDataObjectWriteAccess)dataObject, tag, value);
		}

		public int GetInt32(uint tag)
		{
			return HasAttribute(tag) ? GetValues<int>(tag)[0] : Fail<int>();
		}

		public int[] GetInt32Array(uint tag)
		{
			return HasAttribute(tag) ? GetValues<int>(tag) : Fail<int[]>();
		}

		/// <summary>writes the integers as an IS (integer string) value</summary>
		public void SetInt32StringArray(uint tag, int[] values)
		{
			((IDataObjectWriteAccess)dataObject).SetString(tag, ValueKind.StringArray, ISVr,
				System.Array.ConvertAll(values, value => value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		}

		/// <summary>the floats; the read fails when they are absent or not as many as expected</summary>
		public float[] GetSingleArray(uint tag, int expectedCount)
		{
			float[] values = HasAttribute(tag) ? GetValues<float>(tag) : null;
			return values != null && values.Length == expectedCount ? values : Fail<float[]>();
		}

		public void SetSingleArray(uint tag, float[] values)
		{
			((IDataObjectAttributeModify)dataObject).SetAttributeValue(tag, ValueKind.SingleArray, FLVr, new SingleArray(values));
		}

		private T[] GetValues<T>(uint tag)
		{
			return ((DataObject)dataObject).GetValues<T>(tag);
		}

		/// <summary>the items of the sequence, the stored items themselves; the read fails when it is absent</summary>
		public IDataObject[] GetObjectArray(uint tag)
		{
			return HasAttribute(tag) ? ((IDataObjectReadAccess)dataObject).GetDataObject(tag) : Fail<IDataObject[]>();
		}

		public void SetObjectArray(uint tag, IDataObject[] items)
		{
			((IDataObjectWriteAccess)dataObject).SetDataObject(tag, DataObjectArrayKind, SQVr, items);
		}
	}
}
