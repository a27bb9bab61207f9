using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of the ZENNETO form of an object.
	/// </summary>
	public class ZENNETOCodec : DICOMCodec
	{
		private const uint DisplayedAreaSelectionSequenceTag = 0x0070005Au;
		private const uint ModalityGLTrafoSequenceTag = 0x20011068u;
		private const uint OverlayPlaneIDTag = 0x20011051u;
		private const uint GraphicAnnotationSequenceTag = 0x00700001u;
		private const uint GraphicLayerTag = 0x00700002u;
		private const uint GraphicObjectSequenceTag = 0x00700009u;
		private const uint AnnotationGroupIDTag = 0x20011048u;
		private const uint ParentAnnotationGroupIDTag = 0x20011005u;
		private const uint FrameNumberTag = 0x2001107Cu;

		/// <summary>the broker context the ZENNETO objects are made in</summary>
		public const string DEFAULT_BROKER_CONTEXT = "DEFAULT";

		public ZENNETOCodec(IDataObject aDataObject) : base(aDataObject)
		{
		}

		/// <summary>
		/// A codec over a new, empty object of its own.
		/// </summary>
		public ZENNETOCodec() : base(DataItemsFactoryUtil.CreateIDataObject(null))
		{
		}

		/// <summary>the modality transforms, each an item "ModalityGLTrafo" of the private modality sequence</summary>
		public override ModalityGLTrafo[] ModalityGLTrafos
		{
			get { return ReadItems(ModalityGLTrafoSequenceTag, GLTrafoAttributes.ReadModality); }
			set { WriteItems(ModalityGLTrafoSequenceTag, "ModalityGLTrafo", value, GLTrafoAttributes.WriteModality); }
		}

		/// <summary>the number of a frame in its image, from 1; the read fails when the object has none</summary>
		public int FrameNumber
		{
			get { return HasAttribute(FrameNumberTag) ? (int)DAIUtil.GetUInt32Value(dataObject, FrameNumberTag) : Fail<int>(); }
		}

		/// <summary>the modality transforms in reverse order (as XA and RF images apply them)</summary>
		public ModalityGLTrafo[] ReversedModalityGLTrafos
		{
			get
			{
				ModalityGLTrafo[] trafos = ModalityGLTrafos;
				return trafos == null ? null : trafos.Reverse().ToArray();
			}
			set { ModalityGLTrafos = value.Reverse().ToArray(); }
		}

		/// <summary>the VOI transforms, each an item "VOILUT" of the Softcopy VOI LUT Sequence, as the presentation
		/// state's VOI aspects</summary>
		public override VOIGLTrafo[] VOIGLTrafos
		{
			get { return ReadItems(GLTrafoAttributes.SoftcopyVoiLutSequenceTag, GLTrafoAttributes.ReadVOI); }
			set { WriteItems(GLTrafoAttributes.SoftcopyVoiLutSequenceTag, "VOILUT", value, GLTrafoAttributes.WriteVOI); }
		}

		/// <summary>
		/// The presentation transform. ZENNETO holds the shape always and the Presentation LUT Sequence too when
		/// there are LUTs, so that an inverse LUT keeps both.
		/// </summary>
		public override PresentationGLTrafo PresentationGLTrafo
		{
			set
			{
				RemovePresentationLut();
				GLTrafoAttributes.WritePresentationShape(dataObject, value);
				if (value.Luts != null)
					GLTrafoAttributes.WritePresentationLuts(dataObject, value);
			}
		}

		/// <summary>
		/// Removes the presentation transform's attributes.
		/// </summary>
		public void RemovePresentationGLTrafo()
		{
			RemovePresentationLut();
		}

		private T[] ReadItems<T>(uint sequenceTag, System.Func<IDataObject, T> read)
		{
			IDataObject[] items = GetObjectArray(sequenceTag);
			return items == null || items.Length == 0 ? Fail<T[]>() : items.Select(read).ToArray();
		}

		private void WriteItems<T>(uint sequenceTag, string itemType, T[] trafos, System.Action<IDataObject, T> write)
		{
			SetObjectArray(sequenceTag, trafos.Select(trafo =>
			{
				IDataObject item = DataItemsFactoryUtil.CreateDataObject(itemType, null, null);
				write(item, trafo);
				return item;
			}).ToArray());
		}

		/// <summary>the overlay plane ID of an overlay: the offset of its repeating group (0, 2, ... for 6000, 6002, ...)</summary>
		public int OverlayID
		{
			get { return GetInt32(OverlayPlaneIDTag); }
			set { DataItemsFactoryUtil.SetIInt32((IDataObjectWriteAccess)dataObject, OverlayPlaneIDTag, value); }
		}

		/// <summary>the Referenced Image Sequence; the read fails when it is absent</summary>
		public ImageReferences ImageReferences
		{
			get
			{
				IDataObject[] items = GetObjectArray(SeriesReferences.ReferencedImageSequenceTag);
				return items == null ? null : ImageReferences.Read(items);
			}
			set { SetObjectArray(SeriesReferences.ReferencedImageSequenceTag, value.ToDataObjects()); }
		}

		/// <summary>
		/// The layer of a graphic annotation: its group id (2001,1048), the group id of the annotation it belongs
		/// to (2001,1005), its graphic layer and its image references.
		/// </summary>
		public GfxLayer GfxLayer
		{
			get
			{
				if (dataObject == null)
					return Fail<GfxLayer>();
				GfxLayer layer = new GfxLayer();
				layer.Id = DAIUtil.GetInt16Value(dataObject, AnnotationGroupIDTag);
				layer.ParentId = DAIUtil.GetInt16Value(dataObject, ParentAnnotationGroupIDTag);
				layer.Name = DAIUtil.GetStringValue(dataObject, GraphicLayerTag);
				IDataObject[] references = DAIUtil.GetDataObjectArrayValue(dataObject, SeriesReferences.ReferencedImageSequenceTag);
				layer.ImageReferences = references == null ? null : ImageReferences.Read(references);
				return layer;
			}
		}

		/// <summary>the graphic object the codec's object is an item of, a live view of it</summary>
		public GfxObject GfxObject
		{
			get { return dataObject == null ? Fail<GfxObject>() : new GfxObject(dataObject); }
		}

		/// <summary>
		/// Writes the Graphic Annotation Sequence: an item per layer with the layer's group ids, graphic layer,
		/// image references and its graphic objects.
		/// </summary>
		public GfxAnnotations GfxAnnotations
		{
			set
			{
				SetObjectArray(GraphicAnnotationSequenceTag, value.Layers.Select(layer =>
				{
					IDataObjectWriteAccess item = (IDataObjectWriteAccess)DataItemsFactoryUtil.CreateIDataObject(null);
					DataItemsFactoryUtil.SetIInt16(item, AnnotationGroupIDTag, layer.Id);
					DataItemsFactoryUtil.SetIInt16(item, ParentAnnotationGroupIDTag, layer.ParentId);
					if (layer.Name != null)
						DataItemsFactoryUtil.SetIString(item, GraphicLayerTag, layer.Name);
					if (layer.ImageReferences != null)
						DataItemsFactoryUtil.SetIDataObjectArray(item, SeriesReferences.ReferencedImageSequenceTag, layer.ImageReferences.ToDataObjects());
					DataItemsFactoryUtil.SetIDataObjectArray(item, GraphicObjectSequenceTag, layer.Objects.Select(gfxObject => gfxObject.Item).ToArray());
					return (IDataObject)item;
				}).ToArray());
			}
		}

		/// <summary>
		/// Copies every attribute of the source, deeply, into the codec's object.
		/// </summary>
		public void CopyFrom(IDataObject source)
		{
			DAIUpdateUtil.MoveAllAttributes(source, dataObject, false);
		}

		/// <summary>the displayed areas, written as the Displayed Area Selection Sequence</summary>
		public DisplayedArea[] DisplayedAreas
		{
			set { SetObjectArray(DisplayedAreaSelectionSequenceTag, value.Select(area => area.ToDataObject()).ToArray()); }
		}
	}
}
