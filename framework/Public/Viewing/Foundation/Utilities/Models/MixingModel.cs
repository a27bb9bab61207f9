/*
 * Wraps one mixing item of a presentation state: whether subtraction is active, and its referenced
 * mask images.
 */
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	public class MixingModel : DataObjectModel
	{
		private const uint SubtractionActiveTag = 0x20011026u;
		private const uint ReferencedMaskImageSequenceTag = 0x20011073u;

		protected internal override string ObjectType
		{
			get { return "Mixing"; }
		}

		/// <summary>true while the subtraction is active</summary>
		public bool Enabled
		{
			// Only the exact string "YES" counts as active. Any other string gives false.
			get { return GetString(SubtractionActiveTag) == "YES"; }
		}

		public IList<ImageReferenceModel> ReferencedMaskImages
		{
			// Each read gives a new write-back list, or null when the sequence is absent.
			get { return GetModels<ImageReferenceModel>(ReferencedMaskImageSequenceTag); }
		}
	}
}
