using System;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataHandling;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{

	/// <summary>
	/// LUT converter class
	/// </summary>
	public class LutConverter :AbstractConverter {

		// DICOM attribute tags
		private const uint ModalityTag = 0x00080060;
		private const uint ModalityLutSequenceTag = 0x00283000;
		private const uint VoiLutSequenceTag = 0x00283110;
		private const uint RealWorldValueMappingSequenceTag = 0x00409096;
		private const uint RealWorldValueInterceptTag = 0x00409224;
		private const uint RealWorldValueSlopeTag = 0x00409225;
		private const uint PresentationLutSequenceTag = 0x20500010;
		private const uint PresentationLutShapeTag = 0x20500020;

		// private attribute tags
		private const uint PrivateModalityLutSequenceTag = 0x20011068;
		private const uint DicomPrivatePsTag = 0x20019000;

		string sopClassXa;

		string sopClassRf;

		void InitBlock()
		{
			sopClassXa = "1.2.840.10008.5.1.4.1.1.12.1";
			sopClassRf = "1.2.840.10008.5.1.4.1.1.12.2";
		}
		
		/// <summary>
		/// No transfer settings constructor
		/// </summary>
		/// <param name="aZennetoObject">ZENNETO image object</param>
		/// <param name="aDicomObject">DICOM image object</param>
		public LutConverter(IDataObject aZennetoObject, IDataObject aDicomObject) : base(aZennetoObject, aDicomObject) {
			InitBlock();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="aZennetoObject">ZENNETO image object</param>
		/// <param name="aDicomObject">DICOM image object</param>
		/// <param name="theTransferSettings">Transfer settings</param>
		public LutConverter(IDataObject aZennetoObject, IDataObject aDicomObject, ITransferSettings theTransferSettings)
			: base(aZennetoObject, aDicomObject, theTransferSettings) {
			InitBlock();
		}
		/// <summary>
		/// Convert from ZENNETO to DICOM99 image
		/// </summary>
		public override void ToDICOM99Image() {
			DICOMCodec dc = GetDICOMCodec();
			ZENNETOCodec pc = GetZENNETOCodec();
			bool combineMrRescaling = false;
			if (dicomObject.IsKindOfType("MRImage") && transferSettings != null) {

				dc.Ok = true;
				string mrSopClassUid = dc.SOPClassUID;
				if (dc.Ok) {
					string value = transferSettings.GetStringValue("MRImage", mrSopClassUid, PrivateProcessingConstant.COMBINE_MR_RESCALING);
					// Combining applies only without single-to-multiframe conversion and only when
					// the setting is exactly "TRUE", compared case-sensitively.
					combineMrRescaling = transferSettings.SF2MFConversionRequired == false && value != null && String.CompareOrdinal(value, "TRUE") == 0;
				}
			}

			IList<GLTrafo> trafos = new List<GLTrafo>();
			String sopClassUid = DAIUtil.GetStringValue(dicomObject, DC.SOPCLASSUID);

			ModalityGLTrafo[] zennetoTrafos = null;
			pc.Ok = true;

			// XA and RF images keep their modality trafos in reversed order, so they are read
			// through a fresh codec on the DICOM object instead of pc.
			if ((String.CompareOrdinal(sopClassUid, sopClassXa) == 0 || String.CompareOrdinal(sopClassUid, sopClassRf) == 0)) {
				//Defect 25044:: As this instance returns modality trafo are return in reversed order
				ZENNETOCodec reversedModalityZennetoCodec = new ZENNETOCodec(dicomObject);
				zennetoTrafos = reversedModalityZennetoCodec.ReversedModalityGLTrafos;
			}
			else {
				zennetoTrafos = pc.ModalityGLTrafos;
				if (combineMrRescaling) {
					if (zennetoTrafos == null || zennetoTrafos.Length <= 0) {
						dc.Ok = true;
						zennetoTrafos = dc.ModalityGLTrafos;
					}
				}
			}

			if (pc.Ok || dc.Ok) {
				if (zennetoTrafos != null && zennetoTrafos.Length > 0) {
					// When combining, the first modality trafo goes into the merge list and is
					// also stored as a real world value mapping. Otherwise the modality trafos are
					// written to the DICOM side as they are.
					if (combineMrRescaling) {
						trafos.Add(zennetoTrafos[0]);
						SetPrivateRealWorldValueMappingSequence(dc, zennetoTrafos[0]);
					}
					else {
						dc.ModalityGLTrafos = zennetoTrafos;
					}
				}
			}

			pc.Ok = true;

			VOIGLTrafo[] zennetoVOITrafos = pc.VOIGLTrafos;
			// Modality must be added to the list before VOI, because the merge applies the trafos
			// in list order.
			if (combineMrRescaling) {
				if (zennetoVOITrafos == null || zennetoVOITrafos.Length <= 0) {
					dc.Ok = true;
					zennetoVOITrafos = dc.VOIGLTrafos;
				}
			}


			if (pc.Ok || dc.Ok) {
				if (zennetoVOITrafos != null && zennetoVOITrafos.Length > 0) {
					trafos.Add(zennetoVOITrafos[0]);
				}
			}

			pc.Ok = true;
			PresentationGLTrafo presentationTrafo = pc.PresentationGLTrafo;

			if (pc.Ok) {
				Lut[] luts = presentationTrafo.Luts;
				// A presentation trafo without LUTs is written through only for DX. In processing
				// mode 0 or 1 an inverse trafo turns into MONOCHROME1.
				if (luts == null) {
					if (Compare.EqualsIgnoreCase(dc.GetString(ModalityTag), "DX")) {
						dc.PresentationGLTrafo = presentationTrafo;
					}
					if (presentationTrafo.Inverse && transferSettings != null) {
						int processingMode = transferSettings.GetProcessingMode(dicomObject);
						if (processingMode == 0 || processingMode == 1) {
							dc.PhotometricInterpretation = "MONOCHROME1";
						}
					}
				}
			}

			if (trafos.Count > 0) {
				// The list holds at most one modality and one VOI trafo, and they become the
				// single VOI trafo of the target.
				VOIGLTrafo merged = GLTrafoUtils.MergeToVOI(trafos, GetBitsStored(null));
				if (merged != null) {
					dc.VOIGLTrafos = new VOIGLTrafo[] { merged };
				}
			}
		}
		/// <summary>
		/// Convert from ZENNETO to Extended DICOM99 image
		/// </summary>
		public override void ToDICOM99ExtendedImage() {
			// The private sequences are copied before ToDICOM99Image rewrites the modality and VOI
			// trafos on the DICOM side.
			CopyToDicomPrivatePs(PrivateModalityLutSequenceTag);
			CopyToDicomPrivatePs(VoiLutSequenceTag);
			CopyToDicomPrivatePs(PresentationLutSequenceTag);
			CopyToDicomPrivatePs(PresentationLutShapeTag);
			CopyToDicomPrivatePs(0x20011053u);
			ToDICOM99Image();
		}
		/// <summary>
		/// Convert from ZENNETO to DICOM2000 stored image
		/// </summary>
		public override void ToDICOM2000Image() {
			DICOMCodec dc = GetDICOMCodec();
			ZENNETOCodec pc = GetZENNETOCodec();
			ModalityGLTrafo[] trafos = pc.ModalityGLTrafos;
			if (pc.Ok) {
				// pc.Ok is taken to mean at least one trafo is present. Only the first is written.
				dc.ModalityGLTrafos = new ModalityGLTrafo[] { trafos[0] };
			}
			else {
				dc.Ok = true;
				// With Apply preferred PS, nothing from the reference image is copied back into
				// the ZENNETO object.
				if (transferSettings == null || !transferSettings.ApplyPreferredPS) {
					trafos = dc.ModalityGLTrafos;
					if (dc.Ok) {
						pc.ModalityGLTrafos = trafos;
					}
				}
			}

			pc.Ok = true;
			VOIGLTrafo[] voiTrafos = pc.VOIGLTrafos;

			if (pc.Ok) {
				dc.VOIGLTrafos = new VOIGLTrafo[] { voiTrafos[0] };
			}
			else {
				dc.Ok = true;
				if (transferSettings == null || !transferSettings.ApplyPreferredPS) {
					voiTrafos = dc.VOIGLTrafos;
					if (dc.Ok) {
						pc.VOIGLTrafos = voiTrafos;
					}
				}
			}

			ToDICOM99Image();
			if (transferSettings != null && transferSettings.ApplyPreferredPS) {
				ResolveTrafoAttributesForAPPS();
			}
		}

		/// <summary>
		/// Resolves trafo attributes if user selects 'Apply preferred PS'.
		/// As per user selection ModalityLUT and VOILUT are resolved at the seq
		/// item levels and no attributes are traversed at dataset level.
		/// </summary>
		/// <remarks>Made it as a private to avoid exposing for customers.
		/// Anyway TransferSetting api does not expose this option for customer use.
		/// </remarks>
		private void ResolveTrafoAttributesForAPPS() {
			// If source image is same as target image(converted image)
			// don't remove private attributes of type IconImageSequnce.
			// This would be copied while generating converted image.
			if (this.zennetoObject == this.dicomObject) {
				// When source and target are one object, removing attributes would also strip them
				// from the source.
				return;
			}

			// tags and itemTypes are parallel arrays, so the same index must pair a sequence tag
			// with its item type.
			uint[] tags = { PrivateModalityLutSequenceTag, VoiLutSequenceTag };
			string[] itemTypes = { "ModalityGLTrafo", "VOILUT" };

			// XA and RF
			bool xaRfImage = false;
			string sopClassUid = DAIUtil.GetStringValue(dicomObject, DC.SOPCLASSUID);
			if (String.CompareOrdinal(sopClassUid, sopClassXa) == 0 || String.CompareOrdinal(sopClassUid, sopClassRf) == 0) {
				xaRfImage = true;
			}

			for (int i = 0; i < tags.Length; i++) {
				uint tag = tags[i];
				// Check whether Item Sequence exist in source.
				IDataObject[] sequenceItems = DAIUtil.GetDataObjectArrayValue(zennetoObject, tag);
				// Only sequences absent in the source have their item attributes cleared from the
				// target. A sequence that is present is left untouched.
				if (sequenceItems == null || sequenceItems.Length == 0) {
					// Remove attributes of Item Sequence fromt target.

					string objectType = itemTypes[i];
					// Attributes of VOILUTSeq and ModalityLUTSeq could be
					// defined at the dataset or macro level or ...
					IDataObjectTypeDefinition seqItemDataObjectDef = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary.Dictionary.ZENNETODictionary.GetObjectTypeDefinition(objectType);

					if (seqItemDataObjectDef == null) {
						seqItemDataObjectDef = ((IGetNestedObjectTypeDefinition)Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary.Dictionary.ZENNETODictionary).GetNestedObjectTypeDefinition(objectType);
					}

					if (seqItemDataObjectDef == null) {
						string msg = "Unable to get the ObjectTypeDefinition for Object Type :: " + objectType + " :: with Tag :: " + tag;
						Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.unknown, msg);
						// Not finding the definition in either dictionary lookup aborts the whole
						// conversion.
						throw new FailException(msg);
					}

					foreach (IDataAttributeDefinition attributeDefinition in seqItemDataObjectDef.AttributeDefinitions) {
						uint attribTag = attributeDefinition.Tag;
						if (dicomObject.HasAttribute(attribTag)) {
							// For XA and RF images, generate target DICOM image with only PS related info
							if (xaRfImage) {
								// XA and RF keep the modality LUT sequence and 0x200110CA, so the
								// target still carries its PS related info.
								switch (attribTag) {
								case ModalityLutSequenceTag :
									break;
								case 0x200110CAu :
									break;
								default :
									((IDataObjectWriteAccess)dicomObject).RemoveTag(attribTag);
									break;
								}
							}
							else {
								((IDataObjectWriteAccess)dicomObject).RemoveTag(attribTag);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Convert from ZENNETO to DICOM2000 PS stored image inside DICOM99Ps object
		/// </summary>
		public override void ToDICOM2000PS() {
			DICOMCodec dc = GetDICOMCodec();
			ZENNETOCodec pc = GetZENNETOCodec();

			CopyToDicom(PrivateModalityLutSequenceTag);
			CopyToDicom(VoiLutSequenceTag);

			pc.Ok = true;
			// The trafo is read before it is removed from a shared object, so the local copy is
			// still written below.
			PresentationGLTrafo presentationTrafo = pc.PresentationGLTrafo;
			if (zennetoObject == dicomObject) {
				// removes according to profiles
				pc.RemovePresentationGLTrafo();
			}

			if (pc.Ok) {
				Lut[] presentationLuts = presentationTrafo.Luts;
				bool inverse = presentationTrafo.Inverse;
				if (presentationLuts != null) {
					if (inverse) {
						// The LUT data is inverted in place and Inverse is cleared, so the
						// inversion is not applied a second time.
						GLTrafoUtils.Invert(presentationLuts, GetBitsStored(presentationLuts[0]));
						presentationTrafo.Inverse = false;
					}
				}

				// inform codec about real change
				dc.PresentationGLTrafo = presentationTrafo;
			}
			else {
				// With no readable presentation trafo, the target still gets an explicit
				// non-inverted one.
				PresentationGLTrafo dicomPresentationTrafo = new PresentationGLTrafo();
				dicomPresentationTrafo.Inverse = false;
				dc.PresentationGLTrafo = dicomPresentationTrafo;
			}
		}

		/// <summary>
		/// Implements InformationModelMapping interface
		/// </summary>
		public virtual void VoiLutFromImage() {
			DICOMCodec dc = GetDICOMCodec();
			ZENNETOCodec pc = GetZENNETOCodec();

			// Converting the VOIGLTrafos
			dc.Ok = true;
			VOIGLTrafo[] voiTrafos = dc.VOIGLTrafos; // in case something goes wrong
			if (dc.Ok) {
				pc.VOIGLTrafos = voiTrafos;
			}
		}

		/// <summary>
		/// Implements InformationModelMapping interface
		/// </summary>
		public virtual void ModalityLutFromImage() {
			DICOMCodec dc = GetDICOMCodec();
			ZENNETOCodec pc = GetZENNETOCodec();

			// Converting the ModalityGLTrafos
			dc.Ok = true;
			ModalityGLTrafo[] trafos = dc.ModalityGLTrafos; // in case something goes wrong
			if (dc.Ok) {
				pc.ModalityGLTrafos = trafos;
			}
		}

		/// <summary>
		/// Called after conversion DICOM reference -> ZENNETO
		/// </summary>
		public virtual void FromDICOMXRayImage() {
			DICOMCodec dc = GetDICOMCodec();
			ZENNETOCodec pc = GetZENNETOCodec();
			dc.Ok = true;
			ModalityGLTrafo[] trafos = dc.ModalityGLTrafos; // in case something goes wrong
			if (dc.Ok) {
				// Trafos from an X-ray reference are stored in reversed order, which matches how
				// XA and RF images are read back.
				pc.ReversedModalityGLTrafos = trafos;
			}
		}

		/// <summary>
		/// LUT conversion to ZENNETO
		/// </summary>
		public override void FromDICOM99Image() {
			DICOMCodec cdc = GetDICOMCodec(); // The Codec we use now
			ZENNETOCodec pc = GetZENNETOCodec();

			DICOMCodec sdc = cdc; // Standard DICOM Codec
			DICOMCodec pdc = null; // DICOM Codec of the private PS
			// This runs before the codec is swapped, so it always works on the standard DICOM
			// codec.
			RecalculateVoi();

			// Take the private PS sequence
			if (dicomObject.HasAttribute(DicomPrivatePsTag)) {
				// When a private PS is present, its modality and VOI trafos replace the standard
				// ones.
				pdc = new ZENNETOCodec(DICOMPrivatePS);
				cdc = pdc;
			}


			cdc.Ok = true;
			ModalityGLTrafo[] modTrafos = cdc.ModalityGLTrafos;
			if (cdc.Ok) {
				string sopClassUid = DAIUtil.GetStringValue(dicomObject, DC.SOPCLASSUID);
				if (String.CompareOrdinal(sopClassUid, sopClassXa) == 0 || String.CompareOrdinal(sopClassUid, sopClassRf) == 0) {
					pc.ReversedModalityGLTrafos = modTrafos;
				}
				else {
					pc.ModalityGLTrafos = modTrafos;
				}
			}

			// VOI is optional, as ZENNETO infers it. So we have a choice here.
			cdc.Ok = true;
			VOIGLTrafo[] voiTrafos = cdc.VOIGLTrafos;
			if (cdc.Ok) {
				pc.VOIGLTrafos = voiTrafos;
			}

			// Presentation GLTrafos
			PresentationGLTrafo presentationTrafo = null;
			if (pdc != null) {
				pdc.Ok = true;
				presentationTrafo = pdc.PresentationGLTrafo;
				if (!pdc.Ok) {
					presentationTrafo = null;
				}
			}

			// PresentationGLTrafo is technically protected by the LUT profile from being created automatically.
			if (presentationTrafo == null) {
				if (sdc != null) {
					sdc.Ok = true;
					presentationTrafo = sdc.PresentationGLTrafo;
					if (!sdc.Ok) {
						presentationTrafo = null;
					}
				}

				if (presentationTrafo == null) {
					presentationTrafo = new PresentationGLTrafo();
				}

				// Default DICOMPS is not allowed to contain an PresentationTrafo, but the reference image has it. Take it.
				presentationTrafo.Inverse = Compare.EqualsIgnoreCase(GetDICOMCodec().PhotometricInterpretation, "MONOCHROME1");
			}
			pc.PresentationGLTrafo = presentationTrafo;
		}


		/// <summary>
		/// Implements AbstractConverter interface
		/// </summary>
		public override void FromDICOM2000Image() {
			FromDICOM99Image();
		}

		/// <summary>
		/// Implements AbstractConverter interface
		/// </summary>
		public override void FromDICOM2000PS() {
		}

		/// <summary>
		/// Special implementation for MR EnhanceImages
		/// </summary>
		public void RecalculateVoi() {
			DICOMCodec dc = GetDICOMCodec();
			if (dicomObject.IsKindOfType("MRImage")) {
				if (dicomObject.HasAttribute(RealWorldValueMappingSequenceTag)) {
					IDataObject[] mappingItems = dc.GetObjectArray(RealWorldValueMappingSequenceTag);
					ModalityGLTrafo realWorldTrafo = new ModalityGLTrafo();
					// Only the first mapping item is used, and it must carry both slope and
					// intercept.
					realWorldTrafo.RescaleSlope = ((IDataObjectReadAccess)mappingItems[0]).GetDouble(RealWorldValueSlopeTag)[0];
					realWorldTrafo.RescaleIntercept = ((IDataObjectReadAccess)mappingItems[0]).GetDouble(RealWorldValueInterceptTag)[0];
					// The mapping and the modality trafos are removed so the rescale is not
					// applied again on top of the recalculated VOI.
					dc.RemoveTag(RealWorldValueMappingSequenceTag);
					dc.RemoveModalityGLTrafos();
					VOIGLTrafo[] voiTrafos = dc.VOIGLTrafos;
					if (dc.Ok) {
						VOIGLTrafo recalcVoi = GLTrafoUtils.RecalculateVOI(realWorldTrafo, voiTrafos[0]);
						if (recalcVoi != null) {
							dc.VOIGLTrafos = new VOIGLTrafo[] { recalcVoi };
						}
					}
				}
			}
		}

		/// <summary>
		/// Get the number of bits that should be used for storage
		/// </summary>
		/// <param name="lut">The lookup table</param>
		/// <returns>the number of bits that should be used for storage</returns>
		int GetBitsStored(Lut lut) {
			DICOMCodec dc = GetDICOMCodec();
			ZENNETOCodec pc = GetZENNETOCodec();
			// Fallback order is DICOM BitsStored, DICOM geometry, ZENNETO BitsStored, ZENNETO
			// geometry, then the LUT. Each Ok flag is reset before its read, so a failed read
			// moves on to the next source.
			dc.Ok = true;
			int bitsStored = dc.BitsStored;
			if (!dc.Ok) {
				dc.Ok = true;
				ImageGeometry geo = dc.Geometry;
				if (dc.Ok) {
					bitsStored = geo.BitsStored;
				}
				else {
					pc.Ok = true;
					bitsStored = pc.BitsStored;
					if (!pc.Ok) {
						pc.Ok = true;
						geo = pc.Geometry;
						if (pc.Ok) {
							bitsStored = geo.BitsStored;
						}
						else {
							if (lut != null) {
								bitsStored = GetBitsStoredFromLut(lut);
							}
						}
					}
				}
			}

			// With a null lut and every codec read failing, the result stays at or below zero and
			// conversion aborts here.
			if (bitsStored <= 0) {
				throw new Exception(Log.Msg.Format("bitsStored undefined,", this));
			}

			return bitsStored;
		}

		/// <summary>
		/// Extracts the number of bits used for storage from the given lookup table
		/// </summary>
		/// <param name="lut">The lookup table</param>
		/// <returns>the number of bits that should be used for storage</returns>
		int GetBitsStoredFromLut(Lut lut) {

			int bitsStored = 0;
			if (lut != null) {
				bitsStored = lut.Depth;
				if (bitsStored <= 0) {
					Array lutData = lut.LutData;
					if (lutData != null) {
						int len = lutData.Length;
						// Example: FirstIndex 0 and 4096 entries give highest index 4095, which
						// takes 12 shifts to reach 0, so 12 bits. A table whose highest index is 0
						// or below leaves 0 here, and GetBitsStored then throws.
						int highestIndex = lut.FirstIndex + len - 1;

						// compute highest bit number 
						while (highestIndex > 0) {
							highestIndex >>= 1;
							bitsStored++;
						}
					}
				}
			}
			return bitsStored;
		}

		/// <summary>
		/// Set the private real world value mapping sequence
		/// </summary>
		/// <param name="dicomCodec">the DICOM Codec</param>
		/// <param name="modalityTrafo">the modality transformation</param>
		void SetPrivateRealWorldValueMappingSequence(DICOMCodec dicomCodec, ModalityGLTrafo modalityTrafo) {
			// Only a linear rescale is kept as a real world value mapping. A LUT-based modality
			// trafo is simply dropped.
			if (modalityTrafo.Luts == null) {
				//Defect 43565 :: Store the Rescale Slope and Rescale Intercept value in dicom ObejctType LinearRealWorldValueMapping
				IDataObject mapping = DataItemsFactoryUtil.CreateDataObject("LinearRealWorldValueMapping", dicomCodec.Dictionary, "DEFAULT");
				((IDataObjectWriteAccess)mapping).SetDouble(RealWorldValueInterceptTag, ValueRepr.DS, 8, new double[] { modalityTrafo.RescaleIntercept });
				((IDataObjectWriteAccess)mapping).SetDouble(RealWorldValueSlopeTag, ValueRepr.DS, 8, new double[] { modalityTrafo.RescaleSlope });
				dicomCodec.SetObjectArray(RealWorldValueMappingSequenceTag, new IDataObject[] { mapping });
			}
			// Modality trafos are always removed here, because the caller has already put this
			// trafo into the merged VOI.
			dicomCodec.RemoveModalityGLTrafos();
		}
	}
}
