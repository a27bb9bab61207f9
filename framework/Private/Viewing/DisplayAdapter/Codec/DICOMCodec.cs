using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of the DICOM form of an object.
	/// </summary>
	public class DICOMCodec : Display.Codec.AbstractCodec
	{
		private const int DataObjectArrayKind = 20;
		private const int SQVr = 17;
		private const uint SamplesPerPixelTag = 0x00280002u;
		private const uint RowsTag = 0x00280010u;
		private const uint ColumnsTag = 0x00280011u;
		private const uint BitsAllocatedTag = 0x00280100u;
		private const uint PixelDataTag = 0x7FE00010u;

		/// <summary>true while lookups may reach beyond the object's own attributes</summary>
		protected bool recursion = true;

		public DICOMCodec(IDataObject aDataObject) : base(aDataObject)
		{
		}

		public IDataObject DataObject
		{
			get { return dataObject; }
		}

		/// <summary>
		/// Restricts the codec to the object's own attributes.
		/// </summary>
		public void DisableRecursion()
		{
			recursion = false;
		}

		/// <summary>false after an operation failed; the caller sets it to true before</summary>
		public bool Ok { get; set; }

		/// <summary>
		/// The stored pixel words of the frame (-1: of all frames) as they are, not shifted nor masked: byte[] for 8 bits
		/// allocated, ushort[] for 16. Null, and Ok false, when the object holds no pixel data.
		/// </summary>
		public object GetUnalignedPixels(int frame)
		{
			return ReadWords(PixelDataTag, DAIUtil.GetUInt16Value(dataObject, BitsAllocatedTag), frame);
		}

		/// <summary>
		/// An overlay plane held in words of bulk data of its own, as one-bit overlay data: the bit at highBit of each
		/// word of bitsAllocated bits under the tag, of the frame (-1: of all frames), packed eight pixels a byte.
		/// Whatever bitsStored, the plane is one bit of each word, so it comes aligned and packed. Null, and Ok false,
		/// when the object holds no bulk data under the tag.
		/// </summary>
		public object GetPixels(int frame, int bitsAllocated, int bitsStored, int highBit, uint pixelTag, bool aligned, bool packed)
		{
			Array words = ReadWords(pixelTag, bitsAllocated, frame);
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

		private Array ReadWords(uint tag, int bitsAllocated, int frame)
		{
			if (!dataObject.HasAttribute(tag))
			{
				Ok = false;
				return null;
			}
			byte[] bulk = ((DataObject)dataObject).GetValues<byte>(tag);
			int bytesPerWord = bitsAllocated <= 8 ? 1 : 2;
			int frameWords = bulk.Length / bytesPerWord;
			if (frame >= 0)
				frameWords = DAIUtil.GetUInt16Value(dataObject, RowsTag) * DAIUtil.GetUInt16Value(dataObject, ColumnsTag)
					* Math.Max(1, (int)DAIUtil.GetUInt16Value(dataObject, SamplesPerPixelTag));
			int first = Math.Max(0, frame) * frameWords * bytesPerWord;
			if (bytesPerWord == 1)
			{
				byte[] bytes = new byte[frameWords];
				Array.Copy(bulk, first, bytes, 0, frameWords);
				return bytes;
			}
			ushort[] words = new ushort[frameWords];
			for (int index = 0; index < frameWords; index++)
				words[index] = (ushort)(bulk[first + 2 * index] | bulk[first + 2 * index + 1] << 8);
			return words;
		}

		public string SOPClassUID
		{
			set { DataItemsFactoryUtil.SetIString(dataObject, DataSetTags.SOP_CLASS_UID, value); }
		}

		public void SetObjectArray(uint tag, IDataObject[] items)
		{
			((IDataObjectWriteAccess)dataObject).SetDataObject(tag, DataObjectArrayKind, SQVr, items);
		}
	}
}
