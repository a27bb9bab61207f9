using System;
using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// Rules and helpers for presentation states.
	/// </summary>
	public class PresentationStateUtilities
	{
		/// <summary>
		/// The tags of the presentation state object itself: its identity and header, not its presentation aspects.
		/// </summary>
		private static readonly uint[] PresentationStateTags = {
			0x00080012u, 0x00080013u,	// instance creation date and time
			0x00080016u, 0x00080018u,	// SOP class and instance
			0x00081115u,				// referenced series
			0x00200013u,				// instance number
			0x00700080u, 0x00700081u, 0x00700082u, 0x00700083u, 0x00700084u	// presentation state identification
		};

		private const uint ReferencedImageSequenceTag = 0x00081140u;
		private const uint ReferencedSOPInstanceUIDTag = 0x00081155u;
		private const uint ReferencedFrameNumberTag = 0x00081160u;

		public static bool IsPresentationStateTag(uint tag)
		{
			return Array.IndexOf(PresentationStateTags, tag) >= 0;
		}

		/// <summary>
		/// True for a presentation state of a specialized type: a kind of "PresentationState", not that type itself.
		/// It is kept as it is: not split, and sent as a Grayscale Softcopy Presentation State.
		/// </summary>
		public static bool IsSpecialized(IDataObject ps)
		{
			return ps.Type != "PresentationState" && ps.IsKindOfType("PresentationState");
		}

		/// <summary>
		/// The image references (Referenced Image Sequence items) of the presentation state, in any of its sequences
		/// at any depth: one for each image referenced, the first found.
		/// </summary>
		public static IDataObject[] GetAllImageReferences(IDataObject ps)
		{
			return ImageReferences(ps).GroupBy(reference => DAIUtil.GetStringValue(reference, ReferencedSOPInstanceUIDTag))
				.Select(references => references.First()).ToArray();
		}

		/// <summary>
		/// The index of the first item whose (first) string under the tag is the value, -1 when there is none.
		/// </summary>
		public static int GetIndex(IDataObject[] items, uint tag, string value)
		{
			return Array.FindIndex(items, item => DAIUtil.GetStringValue(item, tag) == value);
		}

		/// <summary>
		/// The frames of the image that the presentation state references, in order; null when a reference to the
		/// image names no frames, so that it applies to all of them.
		/// </summary>
		public static int[] GetFrameReferences(IDataObject ps, string sopInstanceUID)
		{
			IDataObject[] references = ImageReferences(ps)
				.Where(reference => DAIUtil.GetStringValue(reference, ReferencedSOPInstanceUIDTag) == sopInstanceUID).ToArray();
			if (references.Any(reference => !reference.HasAttribute(ReferencedFrameNumberTag)))
				return null;
			return references.SelectMany(reference => DAIUtil.GetInt32ArrayValue(reference, ReferencedFrameNumberTag))
				.Distinct().OrderBy(frame => frame).ToArray();
		}

		private static IEnumerable<IDataObject> ImageReferences(IDataObject dataObject)
		{
			foreach (uint tag in dataObject.AttributeTags)
			{
				IDataObject[] items = dataObject.GetAttributeValue(tag) is IDataObjectArray ? DAIUtil.GetDataObjectArrayValue(dataObject, tag) : new IDataObject[0];
				foreach (IDataObject item in items)
				{
					if (tag == ReferencedImageSequenceTag)
						yield return item;
					else
						foreach (IDataObject reference in ImageReferences(item))
							yield return reference;
				}
			}
		}
	}
}
