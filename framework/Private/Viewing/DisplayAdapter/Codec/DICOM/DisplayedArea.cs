using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM
{
	/// <summary>
	/// A displayed area: the part of an image shown and how it is sized.
	/// </summary>
	public class DisplayedArea
	{
		private const uint RowsTag = 0x00280010u;
		private const uint ColumnsTag = 0x00280011u;
		private const uint TopLeftHandCornerTag = 0x00700052u;
		private const uint BottomRightHandCornerTag = 0x00700053u;
		private const uint PresentationSizeModeTag = 0x00700100u;
		private const uint PresentedPixelSpacingTag = 0x00700101u;
		private const uint PresentationPixelAspectRatioTag = 0x00700102u;

		private readonly int[] topLeftHandCorner;
		private readonly int[] bottomRightHandCorner;
		private readonly double[] pixelSpacing;

		/// <summary>
		/// The whole image, scaled to fit, with the image's pixel spacing.
		/// </summary>
		public DisplayedArea(IDataObject image)
		{
			topLeftHandCorner = new int[] { 1, 1 };
			bottomRightHandCorner = new int[] { DAIUtil.GetUInt16Value(image, ColumnsTag), DAIUtil.GetUInt16Value(image, RowsTag) };
			if (image.HasAttribute(DataSetTags.PIXEL_SPACING))
				pixelSpacing = image.GetDouble(DataSetTags.PIXEL_SPACING);
		}

		/// <summary>
		/// The area as an item of the Displayed Area Selection Sequence.
		/// </summary>
		internal IDataObject ToDataObject()
		{
			IDataObjectWriteAccess item = (IDataObjectWriteAccess)DataItemsFactoryUtil.CreateIDataObject(null);
			item.SetInt32(TopLeftHandCornerTag, 6, 16, topLeftHandCorner);
			item.SetInt32(BottomRightHandCornerTag, 6, 16, bottomRightHandCorner);
			DataItemsFactoryUtil.SetIString(item, PresentationSizeModeTag, "SCALE TO FIT");
			if (pixelSpacing != null)
				item.SetDouble(PresentedPixelSpacingTag, 14, 5, pixelSpacing);
			else
				item.SetInt32(PresentationPixelAspectRatioTag, 6, 9, new int[] { 1, 1 });
			return item;
		}
	}
}
