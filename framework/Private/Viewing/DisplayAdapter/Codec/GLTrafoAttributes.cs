/*
 * Converts grey-level transforms to and from the attributes of a holder object. Modality is stored
 * as rescale slope and intercept or as a LUT sequence, VOI as window centers and widths and/or a
 * LUT sequence, and presentation as a shape and/or a LUT sequence. Each Read method returns null
 * unless one of its kind's tags is present; otherwise it fills a new transform and appends one Lut
 * per sequence item through ReadLuts. Write methods set attributes through a cast to write access,
 * and WriteLuts replaces the whole sequence with one item per Lut, built by LutItem.
 */
using System;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// Reads and writes one grey-level transform in the attributes of the object holding it: a DICOM image
	/// holds one of each kind, a ZENNETO object holds each as an item of its trafo sequence.
	/// </summary>
	internal static class GLTrafoAttributes
	{
		internal const uint RescaleInterceptTag = 0x00281052u;
		internal const uint RescaleSlopeTag = 0x00281053u;
		internal const uint RescaleTypeTag = 0x00281054u;
		internal const uint ModalityLutSequenceTag = 0x00283000u;
		internal const uint WindowCenterTag = 0x00281050u;
		internal const uint WindowWidthTag = 0x00281051u;
		internal const uint WindowExplanationTag = 0x00281055u;
		internal const uint VoiLutSequenceTag = 0x00283010u;
		/// <summary>the Softcopy VOI LUT Sequence: the VOI aspects of a presentation state</summary>
		internal const uint SoftcopyVoiLutSequenceTag = 0x00283110u;
		internal const uint PresentationLutSequenceTag = 0x20500010u;
		internal const uint PresentationLutShapeTag = 0x20500020u;
		private const uint LutDescriptorTag = 0x00283002u;
		private const uint LutDataTag = 0x00283006u;
		private const int USVr = 24;
		private const int DSVr = 5;
		private const int SQVr = 17;
		private const int MaximalEntries = 65536;
		private const string Inverse = "INVERSE";
		private const string Identity = "IDENTITY";

		/// <summary>the modality transform held, null when there is none</summary>
		internal static ModalityGLTrafo ReadModality(IDataObject holder)
		{
			// A null holder, or one with none of the three tags, yields null rather than an
			// identity transform.
			if (!Has(holder, ModalityLutSequenceTag) && !Has(holder, RescaleSlopeTag) && !Has(holder, RescaleInterceptTag))
				return null;
			ModalityGLTrafo trafo = new ModalityGLTrafo();
			// Only the first value of a multi-valued slope or intercept is used; an absent one
			// keeps the ModalityGLTrafo default.
			if (Has(holder, RescaleSlopeTag))
				trafo.RescaleSlope = holder.GetDouble(RescaleSlopeTag)[0];
			if (Has(holder, RescaleInterceptTag))
				trafo.RescaleIntercept = holder.GetDouble(RescaleInterceptTag)[0];
			ReadLuts(holder, ModalityLutSequenceTag, trafo);
			return trafo;
		}

		internal static void WriteModality(IDataObject holder, ModalityGLTrafo trafo)
		{
			// LUTs take precedence: when Luts is set, no rescale slope or intercept is written.
			if (trafo.Luts != null)
			{
				WriteLuts(holder, ModalityLutSequenceTag, trafo);
				return;
			}
			Write(holder).SetDouble(RescaleSlopeTag, ValueKind.DoubleArray, DSVr, new double[] { trafo.RescaleSlope });
			Write(holder).SetDouble(RescaleInterceptTag, ValueKind.DoubleArray, DSVr, new double[] { trafo.RescaleIntercept });
		}

		/// <summary>the VOI transform held, null when there is none</summary>
		internal static VOIGLTrafo ReadVOI(IDataObject holder)
		{
			if (!Has(holder, VoiLutSequenceTag) && !Has(holder, WindowCenterTag))
				return null;
			VOIGLTrafo trafo = new VOIGLTrafo();
			if (Has(holder, WindowCenterTag))
			{
				// Window values are kept as whole arrays, and the width is read only alongside a
				// center, so a holder with widths but no center gets neither.
				trafo.WindowCenter = holder.GetDouble(WindowCenterTag);
				trafo.WindowWidth = holder.GetDouble(WindowWidthTag);
			}
			ReadLuts(holder, VoiLutSequenceTag, trafo);
			return trafo;
		}

		internal static void WriteVOI(IDataObject holder, VOIGLTrafo trafo)
		{
			if (trafo.WindowCenter != null)
			{
				Write(holder).SetDouble(WindowCenterTag, ValueKind.DoubleArray, DSVr, trafo.WindowCenter);
				Write(holder).SetDouble(WindowWidthTag, ValueKind.DoubleArray, DSVr, trafo.WindowWidth);
			}
			if (trafo.Luts != null)
				WriteLuts(holder, VoiLutSequenceTag, trafo);
		}

		/// <summary>the presentation transform held (a LUT, a shape or both), null when there is none</summary>
		internal static PresentationGLTrafo ReadPresentation(IDataObject holder)
		{
			if (!Has(holder, PresentationLutSequenceTag) && !Has(holder, PresentationLutShapeTag))
				return null;
			PresentationGLTrafo trafo = new PresentationGLTrafo();
			// Only the exact string INVERSE sets Inverse; an absent shape, IDENTITY or any other
			// value reads as not inverse.
			trafo.Inverse = DAIUtil.GetStringValue(holder, PresentationLutShapeTag) == Inverse;
			ReadLuts(holder, PresentationLutSequenceTag, trafo);
			return trafo;
		}

		internal static void WritePresentationShape(IDataObject holder, PresentationGLTrafo trafo)
		{
			DataItemsFactoryUtil.SetIString(holder, PresentationLutShapeTag, trafo.Inverse ? Inverse : Identity);
		}

		internal static void WritePresentationLuts(IDataObject holder, PresentationGLTrafo trafo)
		{
			WriteLuts(holder, PresentationLutSequenceTag, trafo);
		}

		internal static void Remove(IDataObject holder, params uint[] tags)
		{
			foreach (uint tag in tags)
				Write(holder).RemoveTag(tag);
		}

		private static bool Has(IDataObject holder, uint tag)
		{
			// A null holder counts as having no tag, so the Read methods return null for it
			// instead of throwing.
			return holder != null && holder.HasAttribute(tag);
		}

		private static IDataObjectWriteAccess Write(IDataObject holder)
		{
			// A holder without write access fails here with InvalidCastException, before any
			// attribute is set.
			return (IDataObjectWriteAccess)holder;
		}

		/// <summary>
		/// Adds a Lut for each item of the sequence: LUT Descriptor (entries, first mapped value, bits) and LUT
		/// Data. Data of up to 8 bits is held as bytes.
		/// </summary>
		private static void ReadLuts(IDataObject holder, uint sequenceTag, GLTrafo trafo)
		{
			IDataObject[] items = DAIUtil.GetDataObjectArrayValue(holder, sequenceTag);
			if (items == null)
				return;
			foreach (DataObject item in items)
			{
				// The descriptor holds entries, first mapped value and bits; the entry count at
				// index 0 is not read, because the data length carries it.
				int[] descriptor = item.GetValues<int>(LutDescriptorTag);
				ushort[] data = item.GetValues<ushort>(LutDataTag);
				Lut lut = new Lut();
				lut.FirstIndex = descriptor[1];
				lut.Depth = descriptor[2];
				// Example: Depth 8 with data {0, 255} gives the byte array {0, 255}, while Depth
				// 12 or Depth 0 keeps the ushort array as read.
				lut.LutData = lut.Depth > 0 && lut.Depth <= 8 ? (Array)data.Select(value => (byte)value).ToArray() : data;
				trafo.AddLut(lut);
			}
		}

		private static void WriteLuts(IDataObject holder, uint sequenceTag, GLTrafo trafo)
		{
			// Luts must be non-null here, and the existing sequence is replaced as a whole, not
			// appended to.
			IDataObject[] items = trafo.Luts.Select(lut => LutItem(lut)).ToArray();
			Write(holder).SetDataObject(sequenceTag, ValueKind.DataObjectArray, SQVr, items);
		}

		private static IDataObject LutItem(Lut lut)
		{
			IDataObjectWriteAccess item = (IDataObjectWriteAccess)DataItemsFactoryUtil.CreateIDataObject(null);
			// Convert.ToUInt16 accepts both byte and ushort elements, so LUTs that ReadLuts turned
			// into bytes are written back as 16-bit values.
			ushort[] data = lut.LutData.Cast<object>().Select(value => Convert.ToUInt16(value)).ToArray();
			// The LUT Descriptor writes a count of 65536 as 0: for example, 4096 entries stay 4096
			// and 65536 entries become 0.
			ushort entries = (ushort)(data.Length % MaximalEntries);
			item.SetUInt16(LutDescriptorTag, ValueKind.UInt16Array, USVr, new ushort[] { entries, (ushort)lut.FirstIndex, (ushort)lut.Depth });
			item.SetUInt16(LutDataTag, ValueKind.UInt16Array, USVr, data);
			return item;
		}
	}
}
