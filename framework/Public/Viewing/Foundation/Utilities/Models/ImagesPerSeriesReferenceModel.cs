/*
 * Wraps a per-series reference: a read-only series instance uid and the referenced image sequence
 * as ImageReferenceModel items.
 */
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	public class ImagesPerSeriesReferenceModel : DataObjectModel
	{
		private const uint SeriesInstanceUidTag = 0x0020000Eu;
		private const uint ReferencedImageSequenceTag = 0x00081140u;

		protected internal override string ObjectType
		{
			get { return "ImagesPerSeriesReference"; }
		}

		public string SeriesInstanceUid
		{
			get { return GetString(SeriesInstanceUidTag); }
		}

		public IList<ImageReferenceModel> ReferencedImages
		{
			// Each read builds a new list over the current items and is null when the sequence is
			// absent. Changes to the list are written back.
			get { return GetModels<ImageReferenceModel>(ReferencedImageSequenceTag); }
			set { SetModels(ReferencedImageSequenceTag, value); }
		}
	}
}
