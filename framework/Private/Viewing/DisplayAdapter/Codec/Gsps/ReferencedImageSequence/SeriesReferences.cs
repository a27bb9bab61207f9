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
		private const uint SeriesInstanceUIDTag = 0x0020000Eu;
		internal const uint ReferencedImageSequenceTag = 0x00081140u;

		private readonly SeriesReference[] references;

		/// <summary>the references of the sequence's items</summary>
		internal SeriesReferences(IDataObject[] items)
		{
			references = items.Select(item =>
			{
				IDataObject[] images = DAIUtil.GetDataObjectArrayValue(item, ReferencedImageSequenceTag);
				return new SeriesReference(DAIUtil.GetStringValue(item, SeriesInstanceUIDTag),
					images == null ? null : ImageReferences.Read(images));
			}).ToArray();
		}

		public SeriesReference[] AsArray
		{
			get { return references; }
		}
	}
}
