/*
 * Rewrites one data object in place as a secondary-capture image. The constructor keeps the
 * object, and ToDICOM99SecCaptureImage sets a fixed SOP class UID and a newly generated SOP
 * instance UID. It also writes fixed or time-stamped values into further tags, and adds some tags
 * only when related ones are present or absent.
 */
using System;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities;
	
namespace Zentevik.EvvaVex.Private.Viewing.Process
{	
	public class SecondaryCaptureConverter
	{
		private IDataObject imageObject;

		public SecondaryCaptureConverter(IDataObject anImageObject)
		{
			imageObject = anImageObject;
		}

		public virtual void ToDICOM99SecCaptureImage()
		{
			if (imageObject is IPkgDataObject)
				((IPkgDataObject)imageObject).Type = "SCImage"; 

			DataItemsFactoryUtil.SetIString(imageObject, DataSetTags.SOP_CLASS_UID, "1.2.840.10008.5.1.4.1.1.7");
			DataItemsFactoryUtil.SetIString(imageObject, DataSetTags.SOP_INSTANCE_UID, DicomUIDGenerator.DicomUID);
			DataItemsFactoryUtil.SetIString(imageObject, 0x00080064u, "WSD");

			if (imageObject.HasAttribute(0x00200062u))
				DataItemsFactoryUtil.SetIString(imageObject, 0x00200060u, null);
			string dateTime = DateTimeUtil.NowInMilliSeconds();
			// The first eight characters of the timestamp go to 0x00181012 and the rest go to
			// 0x00181014. A timestamp shorter than eight characters makes Substring throw.
			string date = dateTime.Substring(0, 8);
			string time = dateTime.Substring(8);
			DataItemsFactoryUtil.SetIString(imageObject, 0x00181012u, date);
			DataItemsFactoryUtil.SetIString(imageObject, 0x00181014u, time);

			if (!imageObject.HasAttribute(0x00281054u))
			{
				if (imageObject.HasAttribute(0x00281052u))
					DataItemsFactoryUtil.SetIString(imageObject, 0x00281054u, "US");

			}
			if (!imageObject.HasAttribute(0x00200020u)) 
			{
				((IDataObjectAttributeModify)imageObject).SetAttributeNoValue(0x00200020u, 16, 3); 
			}
		}
	}
}
