using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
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

		/// <summary>the VOI transforms, each an item "VOILUT" of the VOI LUT Sequence</summary>
		public override VOIGLTrafo[] VOIGLTrafos
		{
			get { return ReadItems(GLTrafoAttributes.VoiLutSequenceTag, GLTrafoAttributes.ReadVOI); }
			set { WriteItems(GLTrafoAttributes.VoiLutSequenceTag, "VOILUT", value, GLTrafoAttributes.WriteVOI); }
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

		/// <summary>the displayed areas, written as the Displayed Area Selection Sequence</summary>
		public DisplayedArea[] DisplayedAreas
		{
			set { SetObjectArray(DisplayedAreaSelectionSequenceTag, value.Select(area => area.ToDataObject()).ToArray()); }
		}
	}
}
