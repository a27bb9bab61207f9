using System.Collections.Generic;
using System.IO;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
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
