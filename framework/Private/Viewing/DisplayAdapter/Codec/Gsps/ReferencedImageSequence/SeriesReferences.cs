/*
 * Reads a Referenced Series Sequence once, at construction, into one SeriesReference per item in
 * item order, each holding the image references of that item's Referenced Image Sequence.
 */
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence
{
	/// <summary>
	/// The series references of a Referenced Series Sequence.
	/// </summary>
	public class SeriesReferences
	{
		internal const uint ReferencedImageSequenceTag = 0x00081140u;

		private readonly SeriesReference[] references;

		/// <summary>the references of the sequence's items</summary>
		internal SeriesReferences(IDataObject[] items)
		{
			references = items.Select(item =>
			{
				IDataObject[] images = DAIUtil.GetDataObjectArrayValue(item, ReferencedImageSequenceTag);
				// An item without a Referenced Image Sequence gets null image references rather
				// than an empty collection.
				return new SeriesReference(images == null ? null : ImageReferences.Read(images));
			}).ToArray();
		}

		public SeriesReference[] AsArray
		{
			get { return references; }
		}
	}
}
