using System.Linq;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence
{
	/// <summary>
	/// A reference to an image, or to some of its frames.
	/// </summary>
	public class ImageReference
	{
		public ImageReference(string theSOPInstanceUID, string theSOPClassUID, int[] theFrames)
		{
			SOPInstanceUID = theSOPInstanceUID;
			SOPClassUID = theSOPClassUID;
			Frames = theFrames;
		}

		public string SOPInstanceUID { get; private set; }

		public string SOPClassUID { get; private set; }

		/// <summary>the frame numbers referenced, null for the whole image</summary>
		public int[] Frames { get; private set; }

		/// <summary>
		/// True when this reference covers the other: the same image, and all its frames or every frame of the other.
		/// </summary>
		public bool References(ImageReference other)
		{
			return SOPInstanceUID == other.SOPInstanceUID
				&& (Frames == null || other.Frames != null && other.Frames.All(frame => Frames.Contains(frame)));
		}
	}
}
