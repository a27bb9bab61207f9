using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	public class TransformationConverter : AbstractConverter
	{
		private const uint BitsStoredTag = 0x00280101u;
		private const uint PixelDataTag = 0x7FE00010u;
		private const uint ModalityGLTrafoSequenceTag = 0x20011068u;
		private const uint VOILUTSequenceTag = 0x00283010u;
		private const uint OverlaySequenceTag = 0x20011065u;

		public TransformationConverter(IDataObject aZennetoObject, IDataObject aDicomObject) :
			base(aZennetoObject, aDicomObject) {}

		public override void ToDICOM99Image()
		{
			this.CopyPixelSpacingFromZENNETO();
			this.RemoveFromZENNETO(0x2001106Au);
			this.RemoveFromZENNETO(0x0070005Au);
		}

		/// <summary>
		/// Same as ToDICOM99Image, except that the two attributes go to the private presentation
		/// state instead of being removed.
		/// </summary>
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

			IDataObject[] displayedAreas = DAIUtil.GetDataObjectArrayValue(
				this.zennetoObject, 0x0070005Au);

			if (displayedAreas != null)
			{
				int length = displayedAreas.Length;

				if (length > 0)
				{
					// Only the first displayed area loses 0x2001103Fu; the array is written back
					// before the move, so the moved value lacks it.
					IDataObject displayedArea = displayedAreas[0];

					((IDataObjectWriteAccess)displayedArea).RemoveTag(0x2001103Fu);
					this.GetZENNETOCodec().SetObjectArray(0x0070005Au, displayedAreas);
				}
				// Moves the displayed areas even when the array is empty.
				this.MoveToDicom(0x0070005Au);
			}
		}

		public override void FromDICOM99Image()
		{
			this.RemoveFromZENNETO(0x2001106Au);

			// One displayed area built from the whole DICOM object replaces any that the ZENNETO
			// object held.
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

		/// <summary>
		/// Burns the first VOI transform of the presentation state's VOI LUT Sequence into the pixels of every frame
		/// of the image: each stored value, through the image's modality transform, goes through the window (or the
		/// LUT) onto the range of the bits stored. With removeLuts the image's own modality and VOI transforms are
		/// removed, as its pixels now hold what they gave.
		/// </summary>
		public static void ApplyVOILUTSequenceAllFrames(IDataObject image, IDataObject presentationState, bool removeLuts)
		{
			VOIGLTrafo[] voiTrafos = new ZENNETOCodec(presentationState).VOIGLTrafos;
			ZENNETOCodec imageCodec = new ZENNETOCodec(image);
			System.Array pixels = (System.Array)imageCodec.GetUnalignedPixels(-1);
			// Pixels are read before this check, so a presentation state without VOI transforms
			// still reads all frames.
			if (voiTrafos == null || voiTrafos.Length == 0 || pixels == null)
				return;
			ModalityGLTrafo[] modalityTrafos = imageCodec.ModalityGLTrafos;
			// Without a modality transform, a default ModalityGLTrafo is used.
			ModalityGLTrafo modality = modalityTrafos != null && modalityTrafos.Length > 0 ? modalityTrafos[0] : new ModalityGLTrafo();
			int bitsStored = DAIUtil.GetUInt16Value(image, BitsStoredTag);
			// Example: 12 bits stored give maximum 4095, and the mask keeps the low 12 bits, so
			// every stored value is read as unsigned.
			double maximum = (1 << bitsStored) - 1;
			// Byte input yields one byte per pixel; wider input yields two bytes each, low byte
			// first.
			byte[] windowed = new byte[pixels.Length * (pixels is byte[] ? 1 : 2)];
			for (int index = 0; index < pixels.Length; index++)
			{
				double value = (System.Convert.ToInt32(pixels.GetValue(index)) & (int)maximum) * modality.RescaleSlope + modality.RescaleIntercept;
				int output = (int)System.Math.Round(ApplyVOI(voiTrafos[0], value, maximum));
				if (pixels is byte[])
					windowed[index] = (byte)output;
				else
				{
					windowed[2 * index] = (byte)output;
					windowed[2 * index + 1] = (byte)(output >> 8);
				}
			}
			DataItemsFactoryUtil.SetIBulkData((IDataObjectWriteAccess)image, PixelDataTag, windowed, null);
			if (removeLuts)
			{
				((IDataObjectWriteAccess)image).RemoveTag(ModalityGLTrafoSequenceTag);
				((IDataObjectWriteAccess)image).RemoveTag(VOILUTSequenceTag);
			}
		}

		/// <summary>
		/// The output of the VOI transform for the modality value, between 0 and maximum: the linear window of
		/// DICOM (PS3.3 C.11.2.1.2), or the first LUT, its output scaled from its depth.
		/// </summary>
		private static double ApplyVOI(VOIGLTrafo voi, double value, double maximum)
		{
			if (voi.WindowCenter == null && voi.Luts != null && voi.Luts.Length > 0)
			{
				Lut lut = voi.Luts[0];
				int index = System.Math.Min(System.Math.Max((int)value - lut.FirstIndex, 0), lut.LutData.Length - 1);
				// Example: value 50 with FirstIndex 100 clamps to entry 0; an 8-bit LUT entry of
				// 255 with maximum 4095 gives 4095.
				return System.Convert.ToDouble(lut.LutData.GetValue(index)) * maximum / ((1 << lut.Depth) - 1);
			}
			// Example: center 40 and width 400 give 0 at or below -160 and maximum above 239;
			// value 40 gives about 0.501 times maximum. With width 1 both bounds equal center -
			// 0.5, so the division is never reached.
			double center = voi.WindowCenter[0], width = voi.WindowWidth[0];
			if (value <= center - 0.5 - (width - 1) / 2)
				return 0;
			if (value > center - 0.5 + (width - 1) / 2)
				return maximum;
			return ((value - (center - 0.5)) / (width - 1) + 0.5) * maximum;
		}

		/// <summary>
		/// Removes the overlays from the image: its Overlay Sequence and the overlay planes of the groups 6000 to
		/// 601E.
		/// </summary>
		public static void RemoveOverlays(IDataObject image)
		{
			((IDataObjectWriteAccess)image).RemoveTag(OverlaySequenceTag);
			foreach (uint tag in image.AttributeTags)
			{
				// The mask keeps the high byte and the lowest group bit, so every even group from
				// 6000 to 60FE is removed.
				if ((tag & 0xFF010000u) == 0x60000000u)
					((IDataObjectWriteAccess)image).RemoveTag(tag);
			}
		}

		private void CopyPixelSpacingFromZENNETO()
		{
			// An existing Pixel Spacing wins; otherwise the first displayed area's 0x00700101u is
			// used when present.
			if (!this.dicomObject.HasAttribute(DataSetTags.PIXEL_SPACING))
			{
				if (this.zennetoObject.HasAttribute(0x0070005Au))
				{
					IDataObject[] displayedAreas = DAIUtil.GetDataObjectArrayValue(
						this.zennetoObject, 0x0070005Au);

					if (displayedAreas != null)
					{
						int length = displayedAreas.Length;

						if (length > 0)
						{
							IDataObject displayedArea = displayedAreas[0];

							if (displayedArea.HasAttribute(0x00700101u))
							{
								double[] presentedPixelSpacing = displayedArea.GetDouble(0x00700101u);

								this.GetDICOMCodec().Spacing = presentedPixelSpacing;
							}
						}
					}
				}
			}
		}
	}
}
