/*
 * Wraps a secondary capture image for writing only: each property is set-only and stores its value
 * in a tagged attribute of the object. Flags and uids go through SetString. The content time is
 * split into two attributes, and the image type is written as a string array.
 */
using System;
using System.Globalization;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataAttribute;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	/// <summary>
	/// A secondary capture image.
	/// </summary>
	public class ScImageModel : DataObjectModel
	{
		private const uint ImageTypeTag = 0x00080008u;
		private const uint SopClassUidTag = 0x00080016u;
		private const uint SopInstanceUidTag = 0x00080018u;
		private const uint ContentDateTag = 0x00080023u;
		private const uint ContentTimeTag = 0x00080033u;
		private const uint BurnedInAnnotationTag = 0x00280301u;

		protected internal override string ObjectType
		{
			get { return "SCImage"; }
		}

		/// <summary>whether the pixels show text that identifies the patient</summary>
		public bool BurnedInAnnotation
		{
			// The boolean is stored as the text "YES" or "NO", not as a number.
			set { SetString(BurnedInAnnotationTag, value ? "YES" : "NO"); }
		}

		/// <summary>when the content was made: the content date and time</summary>
		public DateTime ContentTime
		{
			set
			{
				// The date part goes in as eight digits, year, month and day. The invariant
				// culture keeps digits and separators independent of the current culture.
				SetString(ContentDateTag, value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
				// Example: 14:05:09.25 becomes 140509.250000, hours in 24-hour form.
				SetString(ContentTimeTag, value.ToString("HHmmss.ffffff", CultureInfo.InvariantCulture));
			}
		}

		public string SopClassUid
		{
			set { SetString(SopClassUidTag, value); }
		}

		public string SopInstanceUid
		{
			set { SetString(SopInstanceUidTag, value); }
		}

		public ScImageType ScImageType
		{
			// Values gives the two enum names in order, for example DERIVED then SECONDARY, as a
			// CS string array.
			set { ((IDataObjectWriteAccess)DataObject).SetString(ImageTypeTag, ValueKind.StringArray, AttributeVr.CS, value.Values); }
		}
	}
}
