using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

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
	}
}
