/*
 * Does real work in two directions only. For the DICOM 99 extended image, it moves every ZENNETO
 * attribute that is not a presentation-state tag into the DICOM private presentation-state item.
 * For DICOM 2000 presentation states judged specialised, it sets the SOP class UID through the
 * DICOM codec. All other directions do nothing.
 */
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	public class AdminConverter : AbstractConverter
	{
		public AdminConverter(IDataObject aZennetoObject, IDataObject aDicomObject) : base(aZennetoObject, aDicomObject)
		{ }

		public override void ToDICOM99Image()
		{ }

		public override void ToDICOM99ExtendedImage()
		{
			// Returns early for in-place conversion, because MoveToDicomPrivatePs has no
			// same-object check of its own.
			if ((zennetoObject == null) || (dicomObject == null) || (zennetoObject == dicomObject))
			{
				return;
			}

			uint[] tags = zennetoObject.AttributeTags;

			if (tags == null)
			{
				return;
			}

			int tagCount = tags.Length;

			for (int i = 0; i < tagCount; i++)
			{
				uint tag = tags[i];

				if (PresentationStateUtilities.IsPresentationStateTag(tag) == false)
				{
					this.MoveToDicomPrivatePs(tag);
				}
			}
		}

		public override void ToDICOM2000Image()
		{ }

		public override void ToDICOM2000PS()
		{
			if ((dicomObject == null) || (zennetoObject == null))
			{
				return;
			}

			if (PresentationStateUtilities.IsSpecialized(zennetoObject))
			{
				GetDICOMCodec().SOPClassUID = "1.2.840.10008.5.1.4.1.1.11.1";
			}
		}

		public override void FromDICOM99Image()
		{ }

		public override void FromDICOM2000Image()
		{ }

		public override void FromDICOM2000PS()
		{ }
	}
}
