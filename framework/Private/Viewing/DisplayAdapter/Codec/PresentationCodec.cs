using System.Collections.Generic;
using System.IO;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of a presentation state.
	/// </summary>
	public class PresentationCodec : DICOMCodec
	{
		private const uint OverlaySequenceTag = 0x20011065u;
		private const uint ReferencedFrameNumberTag = 0x00081160u;
		private const int ISVr = 9;

		/// <summary>the highest overlay ID: 16 groups 6000 to 601E</summary>
		private const int MaxOverlayId = 0x1E;

		public PresentationCodec(IDataObject presentationState) : base(presentationState)
		{
		}

		/// <summary>
		/// The image references of all referenced series, in series order; empty when there are none.
		/// </summary>
		public ImageReference[] GetAllImageReferences()
		{
			SeriesReferences seriesReferences = SeriesReferences;
			if (seriesReferences == null)
				return new ImageReference[0];
			return seriesReferences.AsArray.Where(series => series.ImageReferences != null)
				.SelectMany(series => series.ImageReferences.AsArray).ToArray();
		}

		/// <summary>
		/// True when a reference of the presentation state names frames of its image (Referenced Frame Number).
		/// </summary>
		public bool HasExplicitFrameReferences()
		{
			return GetAllImageReferences().Any(reference => reference.Frames != null);
		}

		/// <summary>
		/// Joins the presentation state of another frame of the same image into this one: the items of each of its
		/// sequences are added to the sequence here. Squeeze then merges what the frames share. Nothing is joined
		/// into or from a frame without a presentation state (null).
		/// </summary>
		public void Join(IDataObject presentationState)
		{
			if (dataObject == null || presentationState == null)
				return;
			foreach (uint tag in presentationState.AttributeTags)
			{
				if (!(presentationState.GetAttributeValue(tag) is IDataObjectArray))
					continue;
				IDataObject[] items = DAIUtil.GetDataObjectArrayValue(dataObject, tag) ?? new IDataObject[0];
				SetObjectArray(tag, items.Concat(DAIUtil.GetDataObjectArrayValue(presentationState, tag)).ToArray());
			}
		}

		/// <summary>
		/// Merges the items of each sequence that are equal but for the frames their image references name: one
		/// item is kept, naming the frames of all (all frames when one of them names none). A codec without a
		/// presentation state has nothing to merge.
		/// </summary>
		public void Squeeze()
		{
			if (dataObject == null)
				return;
			foreach (uint tag in dataObject.AttributeTags)
			{
				if (!(dataObject.GetAttributeValue(tag) is IDataObjectArray))
					continue;
				List<IDataObject> kept = new List<IDataObject>();
				foreach (IDataObject item in DAIUtil.GetDataObjectArrayValue(dataObject, tag))
				{
					IDataObject equal = kept.FirstOrDefault(other => DataObjectUtil.EqualsByValue(other, item, ReferencedFrameNumberTag));
					if (equal == null)
						kept.Add(item);
					else
						MergeFrames(equal, item);
				}
				SetObjectArray(tag, kept.ToArray());
			}
		}

		/// <summary>gives the kept item, at every depth, the frames of both items (none when either names none)</summary>
		private static void MergeFrames(IDataObject kept, IDataObject merged)
		{
			int[] keptFrames = DAIUtil.GetInt32ArrayValue(kept, ReferencedFrameNumberTag);
			int[] mergedFrames = DAIUtil.GetInt32ArrayValue(merged, ReferencedFrameNumberTag);
			if (keptFrames != null && mergedFrames != null)
				((IDataObjectWriteAccess)kept).SetInt32(ReferencedFrameNumberTag, ValueKind.Int32Array, ISVr,
					keptFrames.Union(mergedFrames).OrderBy(frame => frame).ToArray());
			else
				((IDataObjectWriteAccess)kept).RemoveTag(ReferencedFrameNumberTag);
			foreach (uint tag in kept.AttributeTags)
			{
				IDataObject[] keptItems = kept.GetAttributeValue(tag) is IDataObjectArray ? DAIUtil.GetDataObjectArrayValue(kept, tag) : null;
				for (int i = 0; keptItems != null && i < keptItems.Length; i++)
					MergeFrames(keptItems[i], DAIUtil.GetDataObjectArrayValue(merged, tag)[i]);
			}
		}

		/// <summary>
		/// Gives each overlay whose ID an earlier overlay already has, or that has none, the lowest free ID, so
		/// that every overlay has its own repeating group. Throws IOException when no group is left.
		/// </summary>
		public void AssureUniqueSequencialOverlayIDs()
		{
			IDataObject[] overlays = DAIUtil.GetDataObjectArrayValue(dataObject, OverlaySequenceTag) ?? new IDataObject[0];
			HashSet<int> usedIds = new HashSet<int>();
			foreach (IDataObject overlay in overlays)
			{
				ZENNETOCodec overlayCodec = new ZENNETOCodec(overlay);
				int overlayId = overlayCodec.OverlayID;
				if (overlayCodec.Ok && usedIds.Add(overlayId))
					continue;
				int freeId = 0;
				while (usedIds.Contains(freeId))
					freeId += 2;
				if (freeId > MaxOverlayId)
					throw new IOException("no free overlay group for overlay " + usedIds.Count);
				usedIds.Add(freeId);
				overlayCodec.OverlayID = freeId;
			}
		}
	}
}
