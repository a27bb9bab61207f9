using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of a presentation state.
	/// </summary>
	public class PresentationCodec : DICOMCodec
	{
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
	}
}
