using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	public class TransformationConverter : AbstractConverter
	{
		public TransformationConverter(IDataObject aZennetoObject, IDataObject aDicomObject) :
			base(aZennetoObject, aDicomObject) {}

		public override void ToDICOM99Image()
		{
			this.CopyPixelSpacingFromZENNETO();
			this.RemoveFromZENNETO(0x2001106Au);
			this.RemoveFromZENNETO(0x0070005Au);
		}

		public override void ToDICOM99ExtendedImage()
		{
			this.CopyPixelSpacingFromZENNETO();
			this.MoveToDicomPrivatePs(0x2001106Au);
			this.MoveToDicomPrivatePs(0x0070005Au);
		}

		public override void ToDICOM2000Image()
		{
			this.CopyPixelSpacingFromZENNETO();
		}

		public override void ToDICOM2000PS()
		{
			this.MoveToDicom(0x2001106Au);

			IDataObject[] pObjs = DAIUtil.GetDataObjectArrayValue(
				this.zennetoObject, 0x0070005Au);

			if (pObjs != null)
			{
				int length = pObjs.Length;

				if (length > 0)
				{
					IDataObject pObj = pObjs[0];

					((IDataObjectWriteAccess)pObj).RemoveTag(0x2001103Fu);
					((DICOMCodec)this.GetZENNETOCodec()).SetObjectArray(0x0070005Au, pObjs);
				}
				this.MoveToDicom(0x0070005Au);
			}
		}

		public override void FromDICOM99Image()
		{
			this.RemoveFromZENNETO(0x2001106Au);

			DisplayedArea[] dAreas = new DisplayedArea[]
			{
				new DisplayedArea(this.GetDICOMCodec().DataObject)
			};

			this.GetZENNETOCodec().DisplayedAreas = dAreas;
		}

		public override void FromDICOM2000Image()
		{
			this.FromDICOM99Image();
		}

		public override void FromDICOM2000PS()
		{
		}

		private void CopyPixelSpacingFromZENNETO()
		{
			if (!this.dicomObject.HasAttribute(DataSetTags.PIXEL_SPACING))
			{
				if (this.zennetoObject.HasAttribute(0x0070005Au))
				{
					IDataObject[] pObjs = DAIUtil.GetDataObjectArrayValue(
						this.zennetoObject, 0x0070005Au);

					if (pObjs != null)
					{
						int length = pObjs.Length;

						if (length > 0)
						{
							IDataObject pObj = pObjs[0];

							if (pObj.HasAttribute(0x00700101u))
							{
								double[] value = pObj.GetDouble(0x00700101u);

								((Zentevik.EvvaVex.Private.Viewing.Display.Codec.AbstractCodec)this.GetDICOMCodec()).Spacing = value;
							}
						}
					}
				}
			}
		}
	}
}
