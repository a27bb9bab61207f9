using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Moves and removes attributes between data objects; an absent attribute is left alone.
	/// </summary>
	public static class DAIUpdateUtil
	{
		/// <summary>
		/// Sets a deep copy of the source attribute under the target tag, replacing one there; the source
		/// attribute is removed when removeFromSource is true.
		/// </summary>
		public static void MoveDataAttribute(uint sourceTag, IDataObject source, uint targetTag, IDataObject target, bool removeFromSource)
		{
			IDataAttribute attribute = source.GetAttribute(sourceTag);
			if (attribute == null)
				return;
			DataAttribute copy = (DataAttribute)DICOMCodecUtils.CopyDataAttribute(attribute);
			((IDataObjectAttributeModify)target).SetAttributeValue(targetTag, copy.ValueKind, copy.Vr, copy.Value);
			if (removeFromSource)
				((IDataObjectWriteAccess)source).RemoveTag(sourceTag);
		}

		/// <summary>
		/// Moves the attribute from the source to the target under its own tag: the source loses it.
		/// </summary>
		public static void MoveDataAttribute(uint tag, IDataObject source, IDataObject target)
		{
			MoveDataAttribute(tag, source, tag, target, true);
		}

		/// <summary>
		/// Moves every attribute of the source to the target under its own tag.
		/// </summary>
		public static void MoveAllAttributes(IDataObject source, IDataObject target, bool removeFromSource)
		{
			foreach (uint tag in source.AttributeTags)
				MoveDataAttribute(tag, source, tag, target, removeFromSource);
		}

		public static void RemoveDataAttribute(IDataObject dataObject, uint tag)
		{
			((IDataObjectWriteAccess)dataObject).RemoveTag(tag);
		}
	}
}
