using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// Gives the objects an export changes their new instance UIDs.
	/// </summary>
	public class UIDManager
	{
		/// <summary>option: every object handed to AssignInstanceUID gets a new UID</summary>
		public const int NEW_UID_FOR_CHANGED_OBJECTS = 1;

		/// <summary>option: the references of the related objects follow an object's new UID</summary>
		public const int UPDATE_REFERENCES = 2;

		private const uint ReferencedSOPInstanceUIDTag = 0x00081155u;

		private readonly int options;

		/// <summary>the UIDs of the objects handed to this manager, as they left it</summary>
		private readonly HashSet<string> assignedUIDs = new HashSet<string>();

		/// <summary>
		/// A manager with options, the sum of NEW_UID_FOR_CHANGED_OBJECTS and UPDATE_REFERENCES.
		/// </summary>
		public UIDManager(int theOptions)
		{
			options = theOptions;
		}

		/// <summary>
		/// Gives the object a new SOP Instance UID, whatever it had.
		/// </summary>
		public void AssignInstanceUIDAlways(IDataObject dataObject)
		{
			AssignInstanceUIDAlways(dataObject, null);
		}

		/// <summary>
		/// Gives the object a new SOP Instance UID, whatever it had; with UPDATE_REFERENCES the related objects then
		/// reference the new UID where they referenced the old one.
		/// </summary>
		public void AssignInstanceUIDAlways(IDataObject dataObject, IDataObject[] relatedObjects)
		{
			string oldUID = DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_INSTANCE_UID);
			string newUID = DicomUIDGenerator.DicomUID;
			DataItemsFactoryUtil.SetIString(dataObject, DataSetTags.SOP_INSTANCE_UID, newUID);
			assignedUIDs.Add(newUID);
			if ((options & UPDATE_REFERENCES) == 0 || oldUID == null || relatedObjects == null)
				return;
			foreach (IDataObject relatedObject in relatedObjects)
			{
				if (relatedObject != null)
					DICOMCodecUtils.ReplaceAll(relatedObject, ReferencedSOPInstanceUIDTag, DataItemsFactoryUtil.CreateIString(oldUID, null),
						DataItemsFactoryUtil.CreateIString(newUID, null));
			}
		}

		/// <summary>
		/// Gives the object a new SOP Instance UID when the options ask for it for changed objects, or when its UID
		/// was given out before by this manager (so that no UID goes out twice); a null object is left alone.
		/// </summary>
		public void AssignInstanceUID(IDataObject dataObject, IDataObject[] relatedObjects)
		{
			if (dataObject == null)
				return;
			string uid = DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_INSTANCE_UID);
			if ((options & NEW_UID_FOR_CHANGED_OBJECTS) != 0 || uid == null || assignedUIDs.Contains(uid))
				AssignInstanceUIDAlways(dataObject, relatedObjects);
			else
				assignedUIDs.Add(uid);
		}

		/// <summary>
		/// Gives the object a new SOP Instance UID as AssignInstanceUID(dataObject, relatedObjects) does, with no
		/// related objects.
		/// </summary>
		public void AssignInstanceUID(IDataObject dataObject)
		{
			AssignInstanceUID(dataObject, null);
		}
	}
}
