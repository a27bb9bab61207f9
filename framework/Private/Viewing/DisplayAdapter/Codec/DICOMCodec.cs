using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of the DICOM form of an object.
	/// </summary>
	public class DICOMCodec : Display.Codec.AbstractCodec
	{
		private const int DataObjectArrayKind = 20;
		private const int SQVr = 17;
		private const uint PhotometricInterpretationTag = 0x00280004u;
		private const uint RowsTag = 0x00280010u;
		private const uint ColumnsTag = 0x00280011u;
		private const uint BitsAllocatedTag = 0x00280100u;
		private const uint BitsStoredTag = 0x00280101u;

		/// <summary>true while lookups may reach beyond the object's own attributes</summary>
		protected bool recursion = true;

		public DICOMCodec(IDataObject aDataObject) : base(aDataObject)
		{
			Ok = true;
		}

		/// <summary>
		/// False once a read found nothing to give (the attribute absent, or no object); it stays false until
		/// the caller sets it true again.
		/// </summary>
		public bool Ok { get; set; }

		/// <summary>marks the read failed and gives the type's default</summary>
		protected T Fail<T>()
		{
			Ok = false;
			return default(T);
		}

		public IDataDictionary Dictionary
		{
			get { return Public.Base.Foundation.ToolKit.Dictionary.Dictionary.ZENNETODictionary; }
		}

		public IDataObject DataObject
		{
			get { return dataObject; }
		}

		/// <summary>
		/// Restricts the codec to the object's own attributes.
		/// </summary>
		public void DisableRecursion()
		{
			recursion = false;
		}

		public string SOPClassUID
		{
			get { return GetString(DataSetTags.SOP_CLASS_UID); }
			set { DataItemsFactoryUtil.SetIString(dataObject, DataSetTags.SOP_CLASS_UID, value); }
		}

		public string PhotometricInterpretation
		{
			get { return GetString(PhotometricInterpretationTag); }
			set { DataItemsFactoryUtil.SetIString(dataObject, PhotometricInterpretationTag, value); }
		}

		public int BitsStored
		{
			get { return HasAttribute(BitsStoredTag) ? DAIUtil.GetUInt16Value(dataObject, BitsStoredTag) : Fail<int>(); }
		}

		/// <summary>the geometry of the image: rows, columns and bits all present, else the read fails</summary>
		public ImageGeometry Geometry
		{
			get
			{
				if (!HasAttribute(RowsTag) || !HasAttribute(ColumnsTag) || !HasAttribute(BitsAllocatedTag) || !HasAttribute(BitsStoredTag))
					return Fail<ImageGeometry>();
				ImageGeometry geometry = new ImageGeometry();
				geometry.Size = new System.Drawing.Size(DAIUtil.GetUInt16Value(dataObject, ColumnsTag), DAIUtil.GetUInt16Value(dataObject, RowsTag));
				geometry.BitsAllocated = DAIUtil.GetUInt16Value(dataObject, BitsAllocatedTag);
				geometry.BitsStored = DAIUtil.GetUInt16Value(dataObject, BitsStoredTag);
				geometry.PixelAspectRatio = 1.0f;
				return geometry;
			}
		}

		/// <summary>the modality transform of the image (rescale or Modality LUT Sequence), one at most</summary>
		public virtual ModalityGLTrafo[] ModalityGLTrafos
		{
			get
			{
				ModalityGLTrafo trafo = GLTrafoAttributes.ReadModality(dataObject);
				return trafo == null ? Fail<ModalityGLTrafo[]>() : new ModalityGLTrafo[] { trafo };
			}
			set
			{
				RemoveModalityGLTrafos();
				if (value != null && value.Length > 0)
					GLTrafoAttributes.WriteModality(dataObject, value[0]);
			}
		}

		/// <summary>
		/// Removes the rescale attributes and the Modality LUT Sequence.
		/// </summary>
		public void RemoveModalityGLTrafos()
		{
			GLTrafoAttributes.Remove(dataObject, GLTrafoAttributes.RescaleInterceptTag, GLTrafoAttributes.RescaleSlopeTag,
				GLTrafoAttributes.RescaleTypeTag, GLTrafoAttributes.ModalityLutSequenceTag);
		}

		/// <summary>the VOI transform of the image (windows and VOI LUT Sequence), one at most</summary>
		public virtual VOIGLTrafo[] VOIGLTrafos
		{
			get
			{
				VOIGLTrafo trafo = GLTrafoAttributes.ReadVOI(dataObject);
				return trafo == null ? Fail<VOIGLTrafo[]>() : new VOIGLTrafo[] { trafo };
			}
			set
			{
				GLTrafoAttributes.Remove(dataObject, GLTrafoAttributes.WindowCenterTag, GLTrafoAttributes.WindowWidthTag,
					GLTrafoAttributes.WindowExplanationTag, GLTrafoAttributes.VoiLutSequenceTag);
				if (value != null && value.Length > 0)
					GLTrafoAttributes.WriteVOI(dataObject, value[0]);
			}
		}

		/// <summary>
		/// The presentation transform. DICOM holds either a Presentation LUT Sequence or a Presentation LUT Shape.
		/// </summary>
		public virtual PresentationGLTrafo PresentationGLTrafo
		{
			get { return GLTrafoAttributes.ReadPresentation(dataObject) ?? Fail<PresentationGLTrafo>(); }
			set
			{
				RemovePresentationLut();
				if (value.Luts != null)
					GLTrafoAttributes.WritePresentationLuts(dataObject, value);
				else
					GLTrafoAttributes.WritePresentationShape(dataObject, value);
			}
		}

		protected void RemovePresentationLut()
		{
			GLTrafoAttributes.Remove(dataObject, GLTrafoAttributes.PresentationLutSequenceTag, GLTrafoAttributes.PresentationLutShapeTag);
		}

		public bool HasAttribute(uint tag)
		{
			return dataObject != null && dataObject.HasAttribute(tag);
		}

		public void RemoveTag(uint tag)
		{
			((IDataObjectWriteAccess)dataObject).RemoveTag(tag);
		}

		/// <summary>the first value; the read fails when it is absent or empty</summary>
		public string GetString(uint tag)
		{
			return DAIUtil.GetStringValue(dataObject, tag) ?? Fail<string>();
		}

		/// <summary>the items of the sequence, the stored items themselves; the read fails when it is absent</summary>
		public IDataObject[] GetObjectArray(uint tag)
		{
			return HasAttribute(tag) ? ((IDataObjectReadAccess)dataObject).GetDataObject(tag) : Fail<IDataObject[]>();
		}

		public void SetObjectArray(uint tag, IDataObject[] items)
		{
			((IDataObjectWriteAccess)dataObject).SetDataObject(tag, DataObjectArrayKind, SQVr, items);
		}
	}
}
