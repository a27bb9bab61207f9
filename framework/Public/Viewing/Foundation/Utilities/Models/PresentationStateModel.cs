/*
 * Wraps a presentation state and exposes its first mixing and its referenced series. Each item is
 * a model over the item's own object, so writes through these models change the presentation
 * state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	public class PresentationStateModel : DataObjectModel
	{
		private const uint ReferencedSeriesSequenceTag = 0x00081115u;
		private const uint MixingSequenceTag = 0x2001106Fu;

		protected internal override string ObjectType
		{
			get { return "PresentationState"; }
		}

		/// <summary>the mixing (subtraction) of the presentation state: the first item of its mixing sequence</summary>
		public MixingModel Mixing
		{
			get
			{
				IList<MixingModel> mixings = GetModels<MixingModel>(MixingSequenceTag);
				// Null both when the sequence is absent and when it is empty. Items after the
				// first are ignored.
				return mixings == null ? null : mixings.FirstOrDefault();
			}
		}

		public IList<ImagesPerSeriesReferenceModel> ReferencedSeries
		{
			// Each read builds a fresh list, or null when there is no sequence.
			get { return GetModels<ImagesPerSeriesReferenceModel>(ReferencedSeriesSequenceTag); }
		}
	}
}
