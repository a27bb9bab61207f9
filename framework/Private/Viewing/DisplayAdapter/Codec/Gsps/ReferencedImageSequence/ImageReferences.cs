/*
 * Holds the image references of a Referenced Image Sequence in insertion order and converts
 * between them and the sequence's items. Read builds a collection from items, taking the instance
 * UID, class UID and frame numbers of each. ToDataObjects writes each reference back as a new
 * item, in the same order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence
{
	/// <summary>
	/// The image references of a Referenced Image Sequence.
	/// </summary>
	public class ImageReferences
	{
		private const uint ReferencedSOPClassUIDTag = 0x00081150u;
		private const uint ReferencedSOPInstanceUIDTag = 0x00081155u;
		private const uint ReferencedFrameNumberTag = 0x00081160u;
		private const int ISVr = 9;

		private readonly List<ImageReference> references = new List<ImageReference>();

		public void Add(ImageReference reference)
		{
			references.Add(reference);
		}

		public ImageReference[] AsArray
		{
			// Returns a copy, so changing the returned array does not change the collection.
			get { return references.ToArray(); }
		}

		/// <summary>the references of the sequence's items</summary>
		internal static ImageReferences Read(IDataObject[] items)
		{
			ImageReferences imageReferences = new ImageReferences();
			foreach (DataObject item in items)
			{
				// An item without Referenced Frame Number gives null frames, which means the whole
				// image.
				int[] frames = item.HasAttribute(ReferencedFrameNumberTag) ? item.GetValues<int>(ReferencedFrameNumberTag) : null;
				imageReferences.Add(new ImageReference(DAIUtil.GetStringValue(item, ReferencedSOPInstanceUIDTag),
					DAIUtil.GetStringValue(item, ReferencedSOPClassUIDTag), frames));
			}
			return imageReferences;
		}

		/// <summary>the references as items of a Referenced Image Sequence</summary>
		internal IDataObject[] ToDataObjects()
		{
			return references.Select(reference =>
			{
				IDataObject item = DataItemsFactoryUtil.CreateIDataObject(null);
				DataItemsFactoryUtil.SetIString(item, ReferencedSOPClassUIDTag, reference.SOPClassUID);
				DataItemsFactoryUtil.SetIString(item, ReferencedSOPInstanceUIDTag, reference.SOPInstanceUID);
				// Frames are written as decimal strings in the invariant culture, so frame 12
				// becomes "12" whatever the locale; null frames write no frame attribute.
				if (reference.Frames != null)
					((IDataObjectWriteAccess)item).SetString(ReferencedFrameNumberTag, ValueKind.StringArray, ISVr,
						reference.Frames.Select(frame => frame.ToString(CultureInfo.InvariantCulture)).ToArray());
				return item;
			}).ToArray();
		}
	}
}
