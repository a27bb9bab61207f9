/*
 * Moves, copies and renames attributes between a ZENNETO data object and a DICOM data object, in
 * either direction, as the shared base for the specialised converters. Subclasses implement seven
 * conversion entry points out of the protected helpers here, which edit both objects in place. The
 * helpers can move or copy single tags, rename a tag while moving it, lift the first item of a
 * sequence to top level, or put attributes into a private presentation-state item that
 * DICOMPrivatePS creates on demand. MoveToDicom, CopyToDicom, MoveToZENNETO and CopyToZENNETO do
 * nothing when both references are the same object.
 */
using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;



namespace Zentevik.EvvaVex.Private.Viewing.Process
{

	public abstract class AbstractConverter
	{
		/// <summary>
		/// Tag of the sequence whose first item is the private presentation state inside the DICOM
		/// object.
		/// </summary>
		private const uint PrivatePresentationStateSequenceTag = 0x20019000;

		protected IDataObject zennetoObject;
		protected IDataObject dicomObject;
		/// <summary>
		/// Each codec is created on first request by its getter and then reused for the lifetime of
		/// this converter.
		/// </summary>
		DICOMCodec dicomCodec = null;
		ZENNETOCodec zennetoCodec = null;
		protected ITransferSettings transferSettings = null;

		/// <summary>
		/// Only this constructor sets updateDicomObject; passing false makes MoveToZENNETO and
		/// MoveToZENNETOTag leave the DICOM source attribute in place.
		/// </summary>
		public AbstractConverter(IDataObject aZennetoObject, IDataObject aDicomObject
								, ITransferSettings theTransferSettings, bool doUpdateDicomObject)
		{
			zennetoObject = aZennetoObject;
			dicomObject = aDicomObject;
			transferSettings = theTransferSettings;
			updateDicomObject = doUpdateDicomObject;
		}
		
		/// <summary>
		/// Leaves updateDicomObject at its initializer value of true.
		/// </summary>
		public AbstractConverter(IDataObject aZennetoObject, IDataObject aDicomObject, ITransferSettings theTransferSettings)
		{
			zennetoObject = aZennetoObject;
			dicomObject = aDicomObject;
			transferSettings = theTransferSettings;
		}

		/// <summary>
		/// Chains with null transfer settings, so transferSettings is null for converters built
		/// this way.
		/// </summary>
		public AbstractConverter(IDataObject aZennetoObject, IDataObject aDicomObject) : this(aZennetoObject, aDicomObject, null)
		{ }

		/// <summary>
		/// One entry point per conversion direction; AttributeConverter picks which one to call
		/// from its mode.
		/// </summary>
		public abstract void ToDICOM99Image();
		public abstract void ToDICOM99ExtendedImage();
		public abstract void ToDICOM2000Image();
		public abstract void ToDICOM2000PS();
		public abstract void FromDICOM99Image();
		public abstract void FromDICOM2000Image();
		public abstract void FromDICOM2000PS();

		protected DICOMCodec GetDICOMCodec()
		{
			// Created once over dicomObject with recursion disabled; later calls return the cached
			// codec.
			if (dicomCodec == null)
			{
				dicomCodec = new DICOMCodec(dicomObject);
				dicomCodec.DisableRecursion();
			}

			return dicomCodec;
		}

		protected ZENNETOCodec GetZENNETOCodec()
		{
			if (zennetoCodec == null)
			{
				zennetoCodec = new ZENNETOCodec(zennetoObject);
				zennetoCodec.DisableRecursion();
			}

			return zennetoCodec;
		}

		/// <summary>
		/// This getter also writes to dicomObject. It returns the first item of the private
		/// sequence. When no first item is found, it creates a new item initialised as
		/// PresentationState and stores it in dicomObject as a one-item sequence, so later calls
		/// find that item instead of making another.
		/// </summary>
		protected IDataObject DICOMPrivatePS
		{
			get
			{
				IDataObject privatePS = null;

				IDataObject[] privatePSSequence = DAIUtil.GetDataObjectArrayValue(dicomObject, PrivatePresentationStateSequenceTag);

				if(privatePSSequence != null)
				{
					int itemCount = privatePSSequence.Length;

					if (itemCount > 0)
					{
						privatePS = privatePSSequence[0];
					}
				}

				if (privatePS == null)
				{
					privatePS = DataItemsFactoryUtil.CreateIDataObject(null);
					privatePS.Init("PresentationState");
                    ((IDataObjectWriteAccess)dicomObject).SetDataObject(PrivatePresentationStateSequenceTag,
                        0x14, 0x11, new IDataObject[] { privatePS });
				}

				return privatePS;
			}
		}

		/// <summary>
		/// Defaults to true; read by MoveToZENNETO, MoveToZENNETOTag and UpdateDicomObject.
		/// </summary>
		private bool updateDicomObject = true;
		protected internal virtual void RemoveFromZENNETO(uint tag)
		{
			((IDataObjectWriteAccess)zennetoObject).RemoveTag(tag);
		}

		protected internal virtual void RemoveFromDICOM(uint tag)
		{
			((IDataObjectWriteAccess)dicomObject).RemoveTag(tag);
		}

		/// <summary>
		/// Removes the tag from ZENNETO first. If DICOM already holds the tag, both attributes go
		/// to DICOMMerger.Merge and the result replaces the DICOM one. A null merge result falls
		/// back to the ZENNETO attribute.
		/// </summary>
		protected internal virtual void MoveToDicom(uint tag)
		{
			if (zennetoObject != dicomObject)
			{
				try
				{
					IDataAttribute zennetoAttribute = zennetoObject.GetAttribute(tag);

					if (zennetoAttribute != null)
					{
						((IDataObjectWriteAccess)zennetoObject).RemoveTag(tag);

						IDataAttribute dicomAttribute = dicomObject.GetAttribute(tag);

						if (dicomAttribute != null)
						{
							((IDataObjectWriteAccess)dicomObject).RemoveTag(tag);
							IDataAttribute attributeToAdd = DICOMMerger.Merge(dicomAttribute, zennetoAttribute);

							if (attributeToAdd == null)
							{
								attributeToAdd = zennetoAttribute;
							}

							((IDataObjectModify)dicomObject).AddAttribute(attributeToAdd);
						}
						else
						{
							((IDataObjectModify)dicomObject).AddAttribute(zennetoAttribute);
						}
					}
				}
				catch (System.IO.IOException e)
				{
					// IOException is rewrapped with its stack trace as message;
					// NotPresentException is ignored and ends the move at whichever step raised
					// it.
					throw new Exception(e.StackTrace, e);
				}
				catch (NotPresentException)
				{
				}
			}
		}

		/// <summary>
		/// Adds the ZENNETO attribute to DICOM with no merge and no removal from the source.
		/// </summary>
		protected internal virtual void CopyToDicom(uint tag)
		{
			if (zennetoObject != dicomObject)
			{
				IDataAttribute dataAttribute = zennetoObject.GetAttribute(tag);

				if (dataAttribute != null)
				{
					((IDataObjectModify)dicomObject).AddAttribute(dataAttribute);
				}
			}
		}

		/// <summary>
		/// VR and length come from how the value is stored in DICOM, so ZENNETO receives the same
		/// representation.
		/// </summary>
		protected internal virtual void MoveToZENNETO(uint tag)
		{
			if (zennetoObject != dicomObject)
			{
				IDataAttributeValue dataAttributeValue = dicomObject.GetAttributeValue(tag);

				if (dataAttributeValue != null)
				{
					int length;
					int vr;

					Representation.GetStoredVRInformation(dicomObject, tag, out vr, out length);
					((IDataObjectAttributeModify)zennetoObject).SetAttributeValue(tag, vr, length, dataAttributeValue);

					if (updateDicomObject == true)
					{
						((IDataObjectWriteAccess)dicomObject).RemoveTag(tag);
					}
				}
			}
		}

		/// <summary>
		/// Unlike CopyToDicom, the attribute passes through DICOMCodecUtils.CopyDataAttribute
		/// before being added.
		/// </summary>
		protected void CopyToZENNETO(uint tag)
		{
			if (zennetoObject != dicomObject)
			{
				IDataAttribute dataAttribute = dicomObject.GetAttribute(tag);

				if (dataAttribute != null)
				{
					dataAttribute = DICOMCodecUtils.CopyDataAttribute(dataAttribute);

					((IDataObjectModify)zennetoObject).AddAttribute(dataAttribute);
				}
			}
		}

		/// <summary>
		/// Moves the value from zennetoTag to dicomTag, using the stored VR and length of the
		/// source. The source tag is removed even when it had no value, and there is no same-object
		/// check.
		/// </summary>
		protected void MoveToDicomTag(uint zennetoTag, uint dicomTag)
		{
			IDataAttributeValue dataAttributeValue = zennetoObject.GetAttributeValue(zennetoTag);

			if (dataAttributeValue != null)
			{
				int length;
				int vr;

				Representation.GetStoredVRInformation(zennetoObject, zennetoTag, out vr, out length);
				((IDataObjectAttributeModify)dicomObject).SetAttributeValue(dicomTag, vr, length, dataAttributeValue);
			}

			((IDataObjectWriteAccess)zennetoObject).RemoveTag(zennetoTag);
		}

		/// <summary>
		/// Reverse rename; as in MoveToZENNETO, dicomTag is removed only when updateDicomObject is
		/// true.
		/// </summary>
		protected void MoveToZENNETOTag(uint dicomTag, uint zennetoTag)
		{
			IDataAttributeValue dataAttributeValue = dicomObject.GetAttributeValue(dicomTag);

			if (dataAttributeValue != null)
			{
				int length;
				int vr;

				Representation.GetStoredVRInformation(dicomObject, dicomTag, out vr, out length);
				((IDataObjectAttributeModify)zennetoObject).SetAttributeValue(zennetoTag, vr, length, dataAttributeValue);

				if (updateDicomObject == true)
				{
					((IDataObjectWriteAccess)dicomObject).RemoveTag(dicomTag);
				}
			}
		}

		/// <summary>
		/// Writes every attribute of the first sequence item to the top level of DICOM, under the
		/// same tags. It then removes the whole sequence tag from ZENNETO, dropping any later
		/// items. Example: two items with three and two attributes yield three DICOM attributes. An
		/// empty sequence is simply removed.
		/// </summary>
		protected void MoveToDicomWithoutEnclosingSequence(uint tag)
		{
			IDataObject[] dataObjectArray = ((IDataObjectReadAccess)zennetoObject).GetDataObject(tag);

			if (dataObjectArray != null)
			{
				int itemCount = dataObjectArray.Length;

				if (itemCount > 0)
				{
					IDataObject dataObject = dataObjectArray[0];
					uint[] tagsToMove = dataObject.AttributeTags;

					int attributeAmount = tagsToMove.Length;

					for (int index = 0; index < attributeAmount; index++)
					{
						IDataAttributeValue dataAttributeValue = dataObject.GetAttributeValue(tagsToMove[index]);

						// move attributes to DICOM dataObjects
						int length;
						int vr;

						Representation.GetStoredVRInformation(dataObject, tagsToMove[index], out vr, out length);
						((IDataObjectAttributeModify)dicomObject).SetAttributeValue(tagsToMove[index], vr, length, dataAttributeValue);
					}
				}

				((IDataObjectWriteAccess)zennetoObject).RemoveTag(tag);
			}
		}

		/// <summary>
		/// Checks presence only; unlike DICOMPrivatePS it never creates the sequence.
		/// </summary>
		protected bool HasDICOMPrivatePS()
		{
			return dicomObject.HasAttribute(PrivatePresentationStateSequenceTag);
		}

		/// <summary>
		/// Puts the attribute into the private presentation-state item, creating that item if
		/// needed, then removes it from ZENNETO.
		/// </summary>
		protected internal virtual void MoveToDicomPrivatePs(uint tag)
		{
			IDataAttribute attribute = zennetoObject.GetAttribute(tag);

			if (attribute != null)
			{
				IDataObject privatePS = DICOMPrivatePS;
				((IDataObjectModify)privatePS).AddAttribute(attribute);
				((IDataObjectWriteAccess)zennetoObject).RemoveTag(tag);
			}
		}

        protected internal virtual void CopyToDicomPrivatePs(uint tag)
		{
			IDataAttribute attribute = zennetoObject.GetAttribute(tag);

			if (attribute != null)
			{
				CopyToDicomPrivatePs(attribute);
			}
		}

		/// <summary>
		/// The ZENNETO source stays untouched; a NotPresentException from copying or adding is
		/// ignored.
		/// </summary>
		protected internal virtual void CopyToDicomPrivatePs(IDataAttribute attribute)
		{
			try
			{
				attribute = DICOMCodecUtils.CopyDataAttribute(attribute);
				IDataObject privatePS = DICOMPrivatePS;
				((IDataObjectModify)privatePS).AddAttribute(attribute);
			}
			catch (NotPresentException)
			{

			}
		}

		/// <summary>
		/// Throws FailException unless a subclass overrides it.
		/// </summary>
		protected virtual void RecursiveRemove(IDataObject target, int group)
		{
			throw new FailException();
		}

		protected internal virtual bool UpdateDicomObject()
		{
			return updateDicomObject;
		}

		public override string ToString()
		{
			return Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log.ObjectInfo.ToString(this);
		}
	}
}
