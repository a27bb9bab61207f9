namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence
{
	/// <summary>
	/// A referenced series with the images referenced in it.
	/// </summary>
	public class SeriesReference
	{
		public SeriesReference(ImageReferences theImageReferences)
		{
			ImageReferences = theImageReferences;
		}

		/// <summary>the images referenced, null when the item has no Referenced Image Sequence</summary>
		public ImageReferences ImageReferences { get; private set; }
	}
}
