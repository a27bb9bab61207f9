// Stand-in for the product's pixel engine, the renderer the broker hands out as "IImageProcessor" (context DEFAULT)
// to SingleImageProcessor. It makes, from the input pixels (of an image, or of a frame with its image's size and
// bits), the image the control object asks for: rows, columns, bits allocated, bits stored and high bit; it samples
// the displayed area of the presentation state object (the whole image when it has none) to that size, nearest pixel
// first, and applies the object's VOI window when it holds one (else the values are shifted down when the bit depth
// goes down). The output is of the input's type and has the input's parent, without being one of its children. It
// burns in nothing else; overlays it is handed are given back in its output presentation state.
using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Stubs.Viewing
{
	/// <summary>
	/// Converts the pixels of an image to the format a control object asks for.
	/// </summary>
	public class ImageProcessor : IImageProcessor
	{
		private const uint RowsTag = 0x00280010u;
		private const uint ColumnsTag = 0x00280011u;
		private const uint BitsAllocatedTag = 0x00280100u;
		private const uint BitsStoredTag = 0x00280101u;
		private const uint HighBitTag = 0x00280102u;
		private const uint RescaleInterceptTag = 0x00281052u;
		private const uint RescaleSlopeTag = 0x00281053u;
		private const uint PixelDataTag = 0x7FE00010u;
		private const uint SoftcopyVOILUTSequenceTag = 0x00283110u;
		private const uint WindowCenterTag = 0x00281050u;
		private const uint WindowWidthTag = 0x00281051u;
		private const uint DisplayedAreaSelectionSequenceTag = 0x0070005Au;
		private const uint TopLeftHandCornerTag = 0x00700052u;
		private const uint BottomRightHandCornerTag = 0x00700053u;
		private const uint OverlaySequenceTag = 0x20011065u;

		public IDataObject Image { get; private set; }

		public IDataObject PresentationState { get; private set; }

		public void Init(IDataObject imageOrFrame, IDataObject presentationState, IDataObject control)
		{
			IDataObject image = FrameUtilities.IsFrame(imageOrFrame) ? FrameUtilities.ConvertFrameToImage(imageOrFrame) : imageOrFrame;
			int rows = DAIUtil.GetUInt16Value(image, RowsTag);
			int columns = DAIUtil.GetUInt16Value(image, ColumnsTag);
			int bitsStored = DAIUtil.GetUInt16Value(image, BitsStoredTag);
			int highBit = DAIUtil.GetUInt16Value(image, HighBitTag);
			int outputRows = Wanted(control, image, RowsTag);
			int outputColumns = Wanted(control, image, ColumnsTag);
			int outputBitsAllocated = Wanted(control, image, BitsAllocatedTag);
			int outputBitsStored = Wanted(control, image, BitsStoredTag);
			int outputHighBit = Wanted(control, image, HighBitTag);

			// the displayed area: columns and rows of its corners, counted from 1
			IDataObject area = FirstItem(presentationState, DisplayedAreaSelectionSequenceTag);
			int[] topLeft = DAIUtil.GetInt32ArrayValue(area, TopLeftHandCornerTag) ?? new[] { 1, 1 };
			int[] bottomRight = DAIUtil.GetInt32ArrayValue(area, BottomRightHandCornerTag) ?? new[] { columns, rows };
			IDataObject window = FirstItem(presentationState, SoftcopyVOILUTSequenceTag);

			Array words = (Array)new DICOMCodec(image).GetUnalignedPixels(0);
			int outputMaximum = (1 << outputBitsStored) - 1;
			byte[] bulk = new byte[outputRows * outputColumns * (outputBitsAllocated <= 8 ? 1 : 2)];
			for (int row = 0; row < outputRows; row++)
			{
				int sourceRow = topLeft[1] - 1 + row * (bottomRight[1] - topLeft[1] + 1) / outputRows;
				for (int column = 0; column < outputColumns; column++)
				{
					int sourceColumn = topLeft[0] - 1 + column * (bottomRight[0] - topLeft[0] + 1) / outputColumns;
					bool inside = sourceRow >= 0 && sourceRow < rows && sourceColumn >= 0 && sourceColumn < columns;
					int stored = inside ? (Convert.ToInt32(words.GetValue(sourceRow * columns + sourceColumn)) >> (highBit - bitsStored + 1)) & ((1 << bitsStored) - 1) : 0;
					int value = window != null ? Windowed(Modality(image, stored), window, outputMaximum)
						: outputBitsStored < bitsStored ? stored >> (bitsStored - outputBitsStored) : stored & outputMaximum;
					int word = value << (outputHighBit - outputBitsStored + 1);
					int index = row * outputColumns + column;
					if (outputBitsAllocated <= 8)
						bulk[index] = (byte)word;
					else
					{
						bulk[2 * index] = (byte)word;
						bulk[2 * index + 1] = (byte)(word >> 8);
					}
				}
			}

			IDataObject output = DataItemsFactoryUtil.CreateIDataObject(null);
			output.InitFrom(imageOrFrame);
			((IHierarchicalDataObjectModify)output).Parent = ((IHierarchicalDataObject)imageOrFrame).Parent;
			IDataObjectWriteAccess writeAccess = (IDataObjectWriteAccess)output;
			DataItemsFactoryUtil.SetIUInt16(writeAccess, RowsTag, (ushort)outputRows);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, ColumnsTag, (ushort)outputColumns);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, BitsAllocatedTag, (ushort)outputBitsAllocated);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, BitsStoredTag, (ushort)outputBitsStored);
			DataItemsFactoryUtil.SetIUInt16(writeAccess, HighBitTag, (ushort)outputHighBit);
			DataItemsFactoryUtil.SetIBulkData(writeAccess, PixelDataTag, bulk, null);
			Image = output;

			PresentationState = null;
			if (presentationState != null && presentationState.HasAttribute(OverlaySequenceTag))
			{
				PresentationState = DataItemsFactoryUtil.CreateIDataObject(null);
				PresentationState.Init("PresentationState");
				DAIUpdateUtil.MoveDataAttribute(OverlaySequenceTag, presentationState, OverlaySequenceTag, PresentationState, false);
			}
		}

		/// <summary>the value the control object asks for, else the image's</summary>
		private static int Wanted(IDataObject control, IDataObject image, uint tag)
		{
			return DAIUtil.GetUInt16Value(control.HasAttribute(tag) ? control : image, tag);
		}

		private static IDataObject FirstItem(IDataObject dataObject, uint tag)
		{
			IDataObject[] items = DAIUtil.GetDataObjectArrayValue(dataObject, tag);
			return items == null || items.Length == 0 ? null : items[0];
		}

		/// <summary>the stored value through the image's rescale</summary>
		private static double Modality(IDataObject image, int stored)
		{
			double[] slope = DAIUtil.GetDoubleArrayValue(image, RescaleSlopeTag);
			double[] intercept = DAIUtil.GetDoubleArrayValue(image, RescaleInterceptTag);
			return stored * (slope == null ? 1.0 : slope[0]) + (intercept == null ? 0.0 : intercept[0]);
		}

		/// <summary>the DICOM linear window function, from 0 to maximum</summary>
		private static int Windowed(double value, IDataObject window, int maximum)
		{
			double center = DAIUtil.GetDoubleArrayValue(window, WindowCenterTag)[0];
			double width = DAIUtil.GetDoubleArrayValue(window, WindowWidthTag)[0];
			if (value <= center - 0.5 - (width - 1) / 2)
				return 0;
			if (value > center - 0.5 + (width - 1) / 2)
				return maximum;
			return (int)Math.Round(((value - (center - 0.5)) / (width - 1) + 0.5) * maximum);
		}
	}
}
