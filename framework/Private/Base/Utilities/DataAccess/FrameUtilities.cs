using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	public static class FrameUtilities
	{
		private const string FrameType = "Frame";
		private const string ImageType = "Image";
		private const uint NumberOfFramesTag = 0x00280008u;
		private const uint SeriesInstanceUidTag = 0x0020000Eu;
		private const uint PixelDataTag = 0x7FE00010u;
		private const uint FrameNumberTag = 0x2001107Cu;
		private const int ULVr = 22;

		/// <summary>
		/// True for a frame of a multi-frame image.
		/// </summary>
		public static bool IsFrame(this IDataObject dataObject)
		{
			return dataObject != null && dataObject.IsKindOfType(FrameType);
		}

		/// <summary>
		/// The image of a frame (its parent); any other object is returned as it is, null as null.
		/// </summary>
		public static IDataObject FindImage(this IDataObject imageOrFrame)
		{
			return IsFrame(imageOrFrame) ? ((IHierarchicalDataObject)imageOrFrame).Parent : imageOrFrame;
		}

		/// <summary>
		/// A single-frame image of the frame: its image's attributes but the number of frames and the pixel data,
		/// with the frame's attributes (its pixel data) but its frame number, of the image's type.
		/// </summary>
		public static IDataObject ConvertFrameToImage(IDataObject frame)
		{
			IDataObject image = FindImage(frame);
			DataObject singleFrameImage = new DataObject();
			singleFrameImage.InitFrom(image);
			singleFrameImage.RemoveTag(NumberOfFramesTag);
			singleFrameImage.RemoveTag(PixelDataTag);
			foreach (uint tag in frame.AttributeTags)
			{
				if (tag != FrameNumberTag)
					singleFrameImage.AddAttribute(DICOMCodecUtils.CopyDataAttribute(frame.GetAttribute(tag)));
			}
			singleFrameImage.Parent = ((IHierarchicalDataObject)image).Parent;
			return singleFrameImage;
		}

		/// <summary>
		/// A frame of the image's attributes with the frame number (from 1), of type "Frame".
		/// </summary>
		public static IDataObject ConvertImageToFrame(IDataObject image, int frameNumber)
		{
			DataObject frame = new DataObject();
			frame.InitFrom(image);
			frame.Init(FrameType);
			frame.SetUInt32(FrameNumberTag, ValueKind.UInt32Array, ULVr, new uint[] { (uint)frameNumber });
			return frame;
		}

		/// <summary>
		/// True for an image of more than one frame: by its Number of Frames, or by the frames it holds.
		/// </summary>
		public static bool IsMultiFrameImage(IDataObject dataObject)
		{
			if (dataObject == null || !dataObject.IsKindOfType(ImageType))
				return false;
			int[] numberOfFrames = DAIUtil.GetInt32ArrayValue(dataObject, NumberOfFramesTag);
			IHierarchicalDataObject image = dataObject as IHierarchicalDataObject;
			return (numberOfFrames != null && numberOfFrames[0] > 1) || (image != null && image.Children.Count > 1);
		}

		/// <summary>the SOP Instance UID of the image, of a frame that of its image; null when absent</summary>
		public static string GetSOPInstanceUID(this IDataObject imageOrFrame)
		{
			return DAIUtil.GetStringValue(FindImage(imageOrFrame), DataSetTags.SOP_INSTANCE_UID);
		}

		/// <summary>the SOP Class UID of the image, of a frame that of its image; null when absent</summary>
		public static string GetSOPClassUID(this IDataObject imageOrFrame)
		{
			return DAIUtil.GetStringValue(FindImage(imageOrFrame), DataSetTags.SOP_CLASS_UID);
		}

		/// <summary>
		/// The Series Instance UID of the object or, when it has none, of the nearest object above it that has one
		/// (its series); null when none has.
		/// </summary>
		public static string GetSeriesInstanceUID(this IDataObject dataObject)
		{
			for (IDataObject level = dataObject; level != null; level = (level as IHierarchicalDataObject)?.Parent)
			{
				if (level.HasAttribute(SeriesInstanceUidTag))
					return DAIUtil.GetStringValue(level, SeriesInstanceUidTag);
			}
			return null;
		}

		/// <summary>
		/// A copy of the frame whose parent is the image, for a frame that was handed out without its image.
		/// </summary>
		public static IDataObject CreateHierarchicalFrame(this IDataObject frame, IDataObject parentImage)
		{
			DataObject hierarchicalFrame = new DataObject();
			hierarchicalFrame.InitFrom(frame);
			hierarchicalFrame.Parent = (IHierarchicalDataObject)parentImage;
			return hierarchicalFrame;
		}
	}
}
