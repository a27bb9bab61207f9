using System.Collections.Generic;
using System.IO;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of a presentation state.
	/// </summary>
	public class PresentationCodec : Display.Codec.AbstractCodec
	{
		private const uint OverlaySequenceTag = 0x20011065u;

		/// <summary>the overlay ID of an overlay item: the offset of its repeating group from 6000</summary>
		private const uint OverlayIdTag = 0x20011066u;

		/// <summary>the highest overlay ID: 16 groups 6000 to 601E</summary>
		private const int MaxOverlayId = 0x1E;

		private const int UInt16Kind = 3;
		private const int USVr = 24;

		public PresentationCodec(IDataObject presentationState) : base(presentationState)
		{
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
				if (overlay.HasAttribute(OverlayIdTag) && usedIds.Add(DAIUtil.GetUInt16Value(overlay, OverlayIdTag)))
					continue;
				int freeId = 0;
				while (usedIds.Contains(freeId))
					freeId += 2;
				if (freeId > MaxOverlayId)
					throw new IOException("no free overlay group for overlay " + usedIds.Count);
				usedIds.Add(freeId);
				((IDataObjectWriteAccess)overlay).SetUInt16(OverlayIdTag, UInt16Kind, USVr, new[] { (ushort)freeId });
			}
		}
	}
}
