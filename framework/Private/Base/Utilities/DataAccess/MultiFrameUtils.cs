using System.Collections;
using System.Linq;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Multi-frame images and the single-frame images they are made of.
	/// </summary>
	public static class MultiFrameUtils
	{
		private const string MRSpectroscopyStorage = "1.2.840.10008.5.1.4.1.1.4.2";
		/// <summary>the headers of the single-frame images a multi-frame image was made of, one item each</summary>
		private const uint ReferencedSFImageSequenceTag = 0x10011011u;
		private const uint NumberOfFramesTag = 0x00280008u;
		private const uint PixelDataTag = 0x7FE00010u;
		private const uint FrameNumberTag = 0x2001107Cu;

		public static bool IsMultiFrameImage(IDataObject dataObject)
		{
			return FrameUtilities.IsMultiFrameImage(dataObject);
		}

		/// <summary>
		/// The Number of Frames of the image; when it has none and countFrames is true, the number of its frames.
		/// </summary>
		public static int GetNrOfFrames(IDataObject image, bool countFrames)
		{
			// A Number of Frames attribute wins over the counted children, even when the two
			// differ.
			if (image.HasAttribute(NumberOfFramesTag))
				return DAIUtil.GetInt32Value(image, NumberOfFramesTag);
			IHierarchicalDataObject hierarchicalImage = image as IHierarchicalDataObject;
			// An object without children of its own gives 0.
			return countFrames && hierarchicalImage != null ? hierarchicalImage.NumberOfChildren : 0;
		}

		/// <summary>
		/// The number of single-frame images a multi-frame image was made of (items of its Referenced SF Image
		/// Sequence); when it holds none and countFrames is true, the number of its frames.
		/// </summary>
		public static int GetNrOfSFImages(IHierarchicalDataObject image, bool countFrames)
		{
			IDataObject[] headers = DAIUtil.GetDataObjectArrayValue(image, ReferencedSFImageSequenceTag);
			// An empty sequence gives 0 and never falls back to the frame count.
			if (headers != null)
				return headers.Length;
			return countFrames ? image.NumberOfChildren : 0;
		}

		/// <summary>
		/// The number of voxels of a spectroscopy object: the children of all its frames.
		/// </summary>
		public static int GetNrOfVoxels(IDataObject spectroscopy)
		{
			IHierarchicalDataObject hierarchical = spectroscopy as IHierarchicalDataObject;
			// Every frame must itself be hierarchical, or the cast throws.
			return hierarchical == null ? 0 : hierarchical.Children.Cast<IHierarchicalDataObject>().Sum(frame => frame.NumberOfChildren);
		}

		/// <summary>
		/// True for an MR spectroscopy object, whose frames hold voxels.
		/// </summary>
		public static bool IsEnhancedSpectroscopy(IDataObject dataObject)
		{
			return DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_CLASS_UID) == MRSpectroscopyStorage;
		}

		/// <summary>
		/// The single-frame images a multi-frame image was made of, one for each item of its Referenced SF Image
		/// Sequence: the image's attributes without those of the frames (number of frames, pixel data) and with the
		/// item's (SOP Class and Instance UID, frame number), of the SOP class's object type, with the pixel data of
		/// the frame the item names (from 1); without a Number of Frames the image has a frame for each item. Null
		/// when the image holds no such item.
		/// </summary>
		public static IList GenerateSFImages(IDataObject multiFrameImage)
		{
			IDataObject[] headers = DAIUtil.GetDataObjectArrayValue(multiFrameImage, ReferencedSFImageSequenceTag);
			if (headers == null || headers.Length == 0)
				return null;
			// Reading the pixel data requires the concrete DataObject class.
			byte[] pixels = multiFrameImage.HasAttribute(PixelDataTag) ? ((DataObject)multiFrameImage).GetValues<byte>(PixelDataTag) : null;
			int nrOfFrames = GetNrOfFrames(multiFrameImage, false);
			// For example, 1000 bytes over 4 frames gives 250 bytes a frame. The division
			// truncates, so leftover bytes belong to no frame.
			int frameLength = pixels == null ? 0 : pixels.Length / (nrOfFrames > 0 ? nrOfFrames : headers.Length);
			IList images = new ArrayList();
			foreach (IDataObject header in headers)
			{
				IDataObject image = DataItemsFactoryUtil.CopyDataObject(multiFrameImage);
				// An unknown SOP class keeps the multi-frame image's own object type.
				image.Init(Dictionary.ZENNETODictionary.SopClassUIDToDataObjectType(DAIUtil.GetStringValue(header, DataSetTags.SOP_CLASS_UID)) ?? multiFrameImage.Type);
				// The removal comes before the item's attributes are copied in, so none of those
				// are removed.
				foreach (uint tag in new uint[] { ReferencedSFImageSequenceTag, NumberOfFramesTag, PixelDataTag })
					((IDataObjectWriteAccess)image).RemoveTag(tag);
				foreach (uint tag in header.AttributeTags)
					((IDataObjectModify)image).AddAttribute(DICOMCodecUtils.CopyDataAttribute(header.GetAttribute(tag)));
				if (pixels != null)
				{
					// Frame numbers count from 1. For example, frame 3 at 250 bytes a frame starts
					// at byte 500; a frame past the end of the data gets fewer bytes, or none, and
					// does not fail.
					int first = ((int)DAIUtil.GetUInt32Value(header, FrameNumberTag) - 1) * frameLength;
					DataItemsFactoryUtil.SetIBulkData((IDataObjectWriteAccess)image, PixelDataTag, pixels.Skip(first).Take(frameLength).ToArray(), null);
				}
				images.Add(image);
			}
			return images;
		}
	}
}
