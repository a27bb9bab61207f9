/*
 * Translates display shutters, overlays and graphic annotations between a ZENNETO data object and
 * a DICOM data object, in both directions. Each public To/From override picks the steps for one
 * target layout: shutter attributes are moved or copied between the top level of the DICOM object
 * and a nested shutter sequence, overlays are renumbered and tied to image frames, and graphic
 * objects have their type, closure and arrowheads rewritten. The base class holds the shared
 * state: the zenneto and dicom objects and the transfer settings. The overlay and shutter helpers
 * skip themselves when the settings' processing task does not match their direction. Arrowheads
 * travel as a usage flag on a polyline in ZENNETO form and as separate three-point annotations in
 * DICOM form, so the graphics converters create or consume those extra annotations.
 */
namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
    using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
    using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence;
    using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw;
    using Zentevik.EvvaVex.Private.Viewing.Display.Codec;
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
    using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    /**
     *  Converts shutters, overlays and graphic annotations between the ZENNETO and the DICOM representation.
     */
    public class GraphicsConverter : AbstractConverter
    {
        /// <summary>
        /// Tag numbers of the attributes and sequences this converter reads and writes; each is
        /// passed as-is to the data object accessors and codecs.
        /// </summary>
        private const uint OVERLAY_SEQUENCE = 536940645u;
        private const uint PS_SHUTTER_SEQUENCE = 536940649u;
        private const uint GRAPHIC_ANNOTATION = 7340033u;
        private const uint GRAPHIC_LAYER = 7340128u;
        private const uint GRAPHIC_LAYER_ID = 7340034u;
        private const uint GRAPHIC_LAYER_LEVEL = 7340130u;
        private const uint GRAPHIC_OBJECT = 7340041u;
        private const uint TEXT_OBJECT = 7340040u;
        private const uint GRAPHIC_DIMENSIONS = 7340064u;
        private const uint NUMBER_OF_GRAPHIC_POINTS = 7340065u;
        private const uint GRAPHIC_DATA = 7340066u;
        private const uint GRAPHIC_ANNOTATION_GRAPHIC_TYPE = 7340067u;
        private const uint ZENNETO_GRAPHICS_UNCLOSED = 7340068u;
        private const uint DICOM_SHUTTER_SHAPE = 1578496u;
        private const uint DICOM_SHUTTER_LEFT_VERTICAL_EDGE = 1578498u;
        private const uint DICOM_SHUTTER_RIGHT_VERTICAL_EDGE = 1578500u;
        private const uint DICOM_SHUTTER_UPPER_HORIZONTAL_EDGE = 1578502u;
        private const uint DICOM_SHUTTER_LOWER_HORIZONTAL_EDGE = 1578504u;
        private const uint DICOM_SHUTTER_CENTER_OF_CIRCULAR_SHUTTER = 1578512u;
        private const uint DICOM_SHUTTER_RADIUS_OF_CIRCULAR_SHUTTER = 1578514u;
        private const uint DICOM_SHUTTER_POLYGONAL_COORD = 1578528u;
        private const uint DISPLAY_SHUTTER_SHUTTER_VALUE = 1578530u;
        private const uint DICOM_SHUTTER_OVERLAY_GROUP = 1578531u;
        private const uint EXTENDED_IMAGE_REFERENCE = 528704u;
        private const uint SOP_INSTANCE_NUMBER_IN_SERIES = 1610612817u;
        private const uint OVERLAY_FRAMES = 1610612757u;
        private const uint GRAPHIC_LAYER_BACKUP_ID = 1610616833u;
        private const uint GRAPHIC_ANNOTATION_GROUP_ID = 536940549u;
        private const uint DISPLAY_SHUTTER_ELLIPSE_CENTER = 536940611u;
        private const uint DISPLAY_SHUTTER_ELLIPSE_EDGE1 = 536940612u;
        private const uint DISPLAY_SHUTTER_ELLIPSE_EDGE2 = 536940613u;
        private const uint FILL_STATE = 536940614u;
        private const uint GRAPHICS_ANNOTATION_LAYER_GROUP_ID = 536940616u;
        private const uint GRAPHICS_OBJECT_INTERPOLATION_METHODE = 536940619u;
        private const uint ZENNETO_FIRSTPOINTANNOTATIONUSAGE = 536940620u;
        private const uint ZENNETO_LASTPOINTANNOTATIONUSAGE = 536940621u;
        private const uint DISPLAY_SHUTTER_OVERLAY_PLANE_ID = 536940625u;
        private const uint GRAPHICS_OBJECT_GRAPHIC_TYPE = 536940630u;
        private const uint DICOM_SHUTTER_ELLIPSE_ANGLE = 536940658u;
        private const uint ZENNETO_GRAPHICS_POLYLINE_ARROWHEAD = 536940762u;

        /// <summary>
        /// Only used for the info log when more overlays are converted; larger counts are still
        /// converted in full.
        /// </summary>
        private const int MAX_OVERLAYS = 16;
        /// <summary>
        /// Error code placed on every FailException this class builds itself.
        /// </summary>
        private const int ERROR_INVALID_RANGE = 2;

        /// <summary>
        /// Tags taken from the top level of a DICOM object into a new DisplayShutter object by
        /// GetDisplayShutterSequence; the overlay group tag is handled separately there because it
        /// is rewritten as a plane ID.
        /// </summary>
        private static uint[] displayShutterTags = 
        {
            DICOM_SHUTTER_SHAPE,
            DISPLAY_SHUTTER_SHUTTER_VALUE,
            DICOM_SHUTTER_LEFT_VERTICAL_EDGE,
            DICOM_SHUTTER_RIGHT_VERTICAL_EDGE,
            DICOM_SHUTTER_UPPER_HORIZONTAL_EDGE,
            DICOM_SHUTTER_LOWER_HORIZONTAL_EDGE,
            DICOM_SHUTTER_CENTER_OF_CIRCULAR_SHUTTER,
            DICOM_SHUTTER_RADIUS_OF_CIRCULAR_SHUTTER,
            DICOM_SHUTTER_POLYGONAL_COORD
        };

        /// <summary>
        /// Used only in ConvertShutter, when an elliptical shutter is turned into a polygon.
        /// </summary>
        private const int ellipseSamples = 24;      // how many points to sample ellipse with 

        /// <summary>
        /// Fetched lazily on the first CreateDataObject call and reused for every later copy.
        /// </summary>
        private Broker defaultbroker;

        public GraphicsConverter(IDataObject aZennetoObject, IDataObject aDicomObject,
                                 ITransferSettings theTransferSettings, 
                                 bool doUpdateDicomObject) : 
            base(aZennetoObject, aDicomObject, theTransferSettings, doUpdateDicomObject)
        {
        }

        public GraphicsConverter(IDataObject aZennetoObject, IDataObject aDicomObject) : 
            base(aZennetoObject, aDicomObject)
        {
        }

        public GraphicsConverter(IDataObject aZennetoObject, IDataObject aDicomObject,
                                 ITransferSettings theTransferSettings) : 
            base(aZennetoObject, aDicomObject, theTransferSettings)
        {

        }

        /// <summary>
        /// Shutters in the ZENNETO object are converted first, so that
        /// MoveDisplayShutterAttributesToDicom flattens already converted attributes into the DICOM
        /// top level without overwriting tags already there; the sequence stays in the ZENNETO
        /// object. The second shutter pass covers a PS_SHUTTER_SEQUENCE held by the DICOM object
        /// itself. Graphic annotations and layers are not carried over but removed from the ZENNETO
        /// side.
        /// </summary>
        public override void ToDICOM99Image()
        {
            ConvertZENNETO2DICOMShutters(zennetoObject, false);
            MoveDisplayShutterAttributesToDicom(false,false);

            ConvertZENNETO2DICOMShutters(dicomObject, false);

            MoveToDicom(OVERLAY_SEQUENCE);
            ConvertZENNETO2DICOMOverlays(dicomObject, false);

            RemoveFromZENNETO(GRAPHIC_ANNOTATION);
            RemoveFromZENNETO(GRAPHIC_LAYER);
        }

        /// <summary>
        /// Unlike ToDICOM99Image, the shutter sequence is also copied into the private presentation
        /// part before flattening, and the flattening removes it from the ZENNETO object.
        /// Annotations and layers are moved to the private part instead of being dropped.
        /// </summary>
        public override void ToDICOM99ExtendedImage()
        {
            CopyToDicomPrivatePs(PS_SHUTTER_SEQUENCE);
            ConvertZENNETO2DICOMShutters(zennetoObject, false);
            MoveDisplayShutterAttributesToDicom(true,false);
            ConvertZENNETO2DICOMShutters(dicomObject, false);

            MoveToDicom(OVERLAY_SEQUENCE);
            ConvertZENNETO2DICOMOverlays(dicomObject, false);

            MoveToDicomPrivatePs(GRAPHIC_ANNOTATION);
            MoveToDicomPrivatePs(GRAPHIC_LAYER);
        }

        public override void ToDICOM2000Image()
        {
            // Everything here depends on ApplyPreferredPS and requires transferSettings to be set.
            // Shutter values from the ZENNETO object overwrite those in the DICOM object, and
            // ResolveShutterAttributesForAPPS then clears DICOM shutter attributes when the
            // ZENNETO object had no shutters.
            if (transferSettings.ApplyPreferredPS==true)
            {
                MoveDisplayShutterAttributesToDicom(false,true);
                ConvertZENNETO2DICOMShutters(dicomObject, false);
                ResolveShutterAttributesForAPPS();

                // Overlays are copied rather than moved, so the ZENNETO object keeps its own
                // overlay sequence while the copy in dicomObject is converted.
                CopyToDicom(OVERLAY_SEQUENCE);
                ConvertZENNETO2DICOMOverlays(dicomObject, false);
            }
        }

        /// <summary>
        /// Presentation state output: bitmap shutters are allowed and overlay layer IDs are backed
        /// up (the true arguments). Graphic annotations are converted only after the annotation and
        /// layer sequences have been moved into dicomObject, because the conversion works on that
        /// object.
        /// </summary>
        public override void ToDICOM2000PS()
        {
            MoveToDicom(PS_SHUTTER_SEQUENCE);
            ConvertZENNETO2DICOMShutters(dicomObject, true);

            MoveToDicom(OVERLAY_SEQUENCE);
            ConvertZENNETO2DICOMOverlays(dicomObject, true);

            MoveToDicom(GRAPHIC_ANNOTATION);
            MoveToDicom(GRAPHIC_LAYER);
            ConvertZENNETO2DICOMGraphics(dicomObject);
        }

        public override void FromDICOM99Image()
        {
            MoveToZENNETO(OVERLAY_SEQUENCE);
            ConvertDICOM2ZENNETOOverlays(zennetoObject);
            
            // Rebuilds the shutter sequence from the flat DICOM shutter attributes; the
            // presentation value is normalized only if a sequence resulted. The default layer is
            // added after the overlays are converted, so its ID overwrites each overlay's layer
            // ID, including one restored from a backup.
            CopyDisplayShutterAttributesToZENNETO();
            if (zennetoObject.HasAttribute(PS_SHUTTER_SEQUENCE))
            {
                SetDefaultShutterPresentationValue();
            }
            AddDefaultGraphicsLayer(zennetoObject);
        }

        public override void FromDICOM2000Image()
        {
            // Same steps as FromDICOM99Image, except that the overlay sequence is copied, so the
            // DICOM object keeps its overlays.
            CopyToZENNETO(OVERLAY_SEQUENCE);
            ConvertDICOM2ZENNETOOverlays(zennetoObject);

            CopyDisplayShutterAttributesToZENNETO();
            if (zennetoObject.HasAttribute(PS_SHUTTER_SEQUENCE))
            {
                SetDefaultShutterPresentationValue();
            }
            AddDefaultGraphicsLayer(zennetoObject);
        }

        public override void FromDICOM2000PS()
        {
            // Only overlays and graphics are converted from a presentation state; this converter
            // leaves shutters as they are.
            ConvertDICOM2ZENNETOOverlays(zennetoObject);
            ConvertDICOM2ZENNETOGraphics(zennetoObject);
        }

        /// <summary>
        /// Walks every object of the ZENNETO shutter sequence and writes
        /// DISPLAY_SHUTTER_SHUTTER_VALUE back as an unsigned 16-bit zero on each shutter where it
        /// reads as zero; other values are left alone. Callers invoke it only after checking that
        /// the sequence exists, because the returned array is indexed without a null check.
        /// </summary>
        private void SetDefaultShutterPresentationValue()
        {
            IDataObject[] shutterObjs = ((IDataObjectReadAccess) (zennetoObject)).GetDataObject(PS_SHUTTER_SEQUENCE);
            for (int i = 0; i < shutterObjs.Length; ++i)
            {
                ushort shutterpresent = DAIUtil.GetUInt16Value(shutterObjs[i], DISPLAY_SHUTTER_SHUTTER_VALUE);
                if (shutterpresent == 0)
                {
                    DataItemsFactoryUtil.SetIUInt16((IDataObjectWriteAccess)shutterObjs[i], DISPLAY_SHUTTER_SHUTTER_VALUE, 0);
                }
            }
        }

        /// <summary>
        /// Wraps the top-level DICOM shutter attributes into a one-element PS_SHUTTER_SEQUENCE on
        /// the ZENNETO object; when the DICOM object has no shutter shape, nothing is set.
        /// FailExceptions, including the range errors GetDisplayShutterSequence raises without
        /// logging, are logged here and rethrown unchanged.
        /// </summary>
        private void CopyDisplayShutterAttributesToZENNETO()
        {
            try
            {
                var shutters = GetDisplayShutterSequence(dicomObject);
                if (shutters != null)
                    ((IDataObjectWriteAccess) (zennetoObject)).SetDataObject(PS_SHUTTER_SEQUENCE, 20, 17, shutters);
            }
            catch (FailException e)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, e.Message, e);
                throw;
            }
        }

        /// <param name="removeOriginalDisplayShutterSeq">when true, the shutter sequence is removed from the ZENNETO object</param>
        /// <param name="overwriteExisting">when false, shutter values already present in the DICOM object are kept</param>
        private void MoveDisplayShutterAttributesToDicom(bool removeOriginalDisplayShutterSeq,bool overwriteExisting)
        {
            var displayShutterArray = DAIUtil.GetDataObjectArrayValue(zennetoObject, PS_SHUTTER_SEQUENCE);

            if (displayShutterArray != null)
            {
                // At most one shutter object can be flattened into the top level, so two or more
                // is a hard failure.
                if (displayShutterArray.Length > 1)
                {
                    string msg = "There are too many shutter objects present in the zenneto object";
                    Log.LogNonRecoverableError(LogEvent.unknown, msg);
                    throw new FailException(msg);
                }

                if (displayShutterArray.Length > 0)
                {
                    IDataObject displayShutter = displayShutterArray[0];
                    // Overwrite mode moves every attribute of the shutter object. Otherwise tags
                    // the DICOM object already has win: a DICOM object that already carries a
                    // shutter shape keeps it, while missing edge values are taken from the
                    // shutter.
                    if (overwriteExisting == true)
                    {
                        DAIUpdateUtil.MoveAllAttributes(displayShutter, dicomObject, false);
                    }
                    else 
                    {
                        foreach (uint tag in displayShutter.AttributeTags)
                        {
                            if (dicomObject.HasAttribute(tag) == false)
                            {
                                DAIUpdateUtil.MoveDataAttribute(tag, displayShutter, tag, dicomObject, false);
                            }
                        }
                    }
                }
                // Runs even when the sequence was present but empty.
                if(removeOriginalDisplayShutterSeq==true)
                {
                    ((IDataObjectWriteAccess)(zennetoObject)).RemoveTag(PS_SHUTTER_SEQUENCE);
                }
            }
        }

        /// <summary>
        /// Acts only when the two objects differ and the ZENNETO object has no shutter. In that
        /// case every attribute defined for the DisplayShutter object type is removed from the
        /// DICOM object, so no shutter values remain there that the ZENNETO side does not have.
        /// </summary>
        private void ResolveShutterAttributesForAPPS()
        {
            if (zennetoObject == dicomObject)
            {
                return;
            }
            IDataObject[] displayShutterArray = DAIUtil.GetDataObjectArrayValue(zennetoObject, PS_SHUTTER_SEQUENCE);
            if (displayShutterArray == null || displayShutterArray.Length == 0)
            {
                // The type may be registered at top level or as a nested type, so both lookups are
                // tried before failing.
                IDataObjectTypeDefinition dstype = Dictionary.ZENNETODictionary.GetObjectTypeDefinition("DisplayShutter");
                if (dstype == null)
                {
                    dstype = ((IGetNestedObjectTypeDefinition)Dictionary.ZENNETODictionary).GetNestedObjectTypeDefinition("DisplayShutter");
                }
                if (dstype == null)
                {
                    string msg = "Unable to get the ObjectTypeDefinition for Object Type:: DisplayShutter";
                    Log.LogNonRecoverableError(LogEvent.unknown, msg);
                    throw new FailException(msg);
                }
                else
                {
                    foreach (IDataAttributeDefinition def in dstype.AttributeDefinitions)
                    {
                        if (dicomObject.HasAttribute(def.Tag))
                        {
                            ((IDataObjectWriteAccess)(dicomObject)).RemoveTag(def.Tag);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one DICOM-namespace DisplayShutter object from the flat shutter attributes of
        /// tmpDataObject and returns it as a one-element array. It returns null when no shape is
        /// present, when the shape list is empty, or when a NotPresentException is raised. Up to
        /// three shape values are accepted; four or more throw with ERROR_INVALID_RANGE.
        /// </summary>
        private IDataObject[] GetDisplayShutterSequence(IDataObject tmpDataObject)
        {
            if (!tmpDataObject.HasAttribute(DICOM_SHUTTER_SHAPE))
                return null;

            try
            {
                string[] shapes = ((IDataObjectReadAccess) (tmpDataObject)).GetString(DICOM_SHUTTER_SHAPE);

                if (shapes != null && shapes.Length > 0)
                {
                    if (shapes.Length > 3)
                    {
                        string msg = "Too many shutter shapes in Data object";
                        FailException fe = new FailException( msg );
                        fe.ErrorCode = ERROR_INVALID_RANGE;
                        throw fe;
                    }
                    IDataObject displayShutter = DataItemsFactoryUtil.CreateDataObject( 
                        "DisplayShutter", null, "DICOM" );
                    // Only the tags in displayShutterTags are taken over, through
                    // DAIUpdateUtil.MoveDataAttribute.
                    foreach (uint tag in displayShutterTags)
                    {
                        DAIUpdateUtil.MoveDataAttribute(tag, tmpDataObject, tag, displayShutter, false);
                    }

                    // Only the low byte of the overlay group is kept as the plane ID; for example,
                    // a group value of 300 gives 300 & 0xFF = 44. Any failure here is logged and
                    // turned into a range FailException.
                    if (tmpDataObject.HasAttribute(DICOM_SHUTTER_OVERLAY_GROUP))
                    {
                        try
                        {
                            ushort value = DAIUtil.GetUInt16Value(tmpDataObject, DICOM_SHUTTER_OVERLAY_GROUP);
                            DataItemsFactoryUtil.SetIInt32((IDataObjectWriteAccess)displayShutter, DISPLAY_SHUTTER_OVERLAY_PLANE_ID, value & 0xFF );
                        }
                        catch (Exception e)
                        {
                            string msg = "Error setting overlay plane id for shutter : " + e.Message;
                            Log.LogNonRecoverableError(LogEvent.processing, msg, e);
                            FailException fe = new FailException( msg );
                            fe.ErrorCode = ERROR_INVALID_RANGE;
                            throw fe;
                        }
                    }

                    return new[] {displayShutter};
                }
            }
            catch (NotPresentException)
            {
            }
            return null;
        }

        /// <summary>
        /// Acts only when the object holds overlays. It sets GRAPHIC_LAYER to a single layer with
        /// ID CREATED_LAYER and level 1, then stamps that ID on every non-null overlay, so each
        /// overlay names an existing layer.
        /// </summary>
        private void AddDefaultGraphicsLayer(IDataObject psObject)
        {
            if (psObject.HasAttribute(OVERLAY_SEQUENCE))
            {
                string layerId = "CREATED_LAYER";

                IDataObject graphicLayer = DataItemsFactoryUtil.CreateDataObject(
                    "GraphicsLayer", null, "DORLELIO_DICOM");

                DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)graphicLayer, GRAPHIC_LAYER_ID, layerId);
                DataItemsFactoryUtil.SetIInt32((IDataObjectWriteAccess)graphicLayer, 
                    GRAPHIC_LAYER_LEVEL, 1);

                IDataObject[] graphicLayerArray = new[] { graphicLayer };

                ((IDataObjectWriteAccess)(psObject)).SetDataObject(
                    GRAPHIC_LAYER, 20, 17, graphicLayerArray);

                IDataObject[] overlayArray = DAIUtil.GetDataObjectArrayValue(psObject, OVERLAY_SEQUENCE);

                // GetDataObjectArrayValue can yield null, in which case the loop is skipped.
                int overlayCount = overlayArray != null ? overlayArray.Length : 0;

                for (int j = 0; j < overlayCount; j++)
                {
                    IDataObject overlay = overlayArray[j];

                    if (overlay != null) 
                    {
                        DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)overlay, GRAPHIC_LAYER_ID, layerId);
                    }
                }
            }
        }

        /**
         *  Convert an array of ZENNETO overlays into an array of DICOM overlay objects.
         */
        private void ConvertZENNETO2DICOMOverlays(IDataObject aDicomObject, bool retainLayer)
        {
            // Runs when no transfer settings are given or when the task converts from the ZENNETO
            // object; any other task leaves the overlays as they are.
            if (transferSettings != null && transferSettings.ProcessingTask != TransferSettings.ProcessingTaskEnum.FromZennetoObject &&
                transferSettings.ProcessingTask != TransferSettings.ProcessingTaskEnum.FromZennetoObject_And_AttachToReceivedDicomObject)
            {
                return;
            }
            // The codec wraps the object whose overlay sequence is rewritten; its SOP instance UID
            // and frame count are also used below to build a missing image reference.
            ZENNETOCodec zennetoCodec = new ZENNETOCodec(aDicomObject);
            zennetoCodec.Ok = true;
            IDataObject[] overlays = zennetoCodec.GetObjectArray(OVERLAY_SEQUENCE);
            if (overlays == null)
                return;

            int overlayCount = overlays.Length;

            // A count above MAX_OVERLAYS is only reported; every overlay is still converted.
            if (overlayCount > MAX_OVERLAYS)
            {
                JLog.Info = "Converted more than 16 overlays. Number of overlays = " + overlayCount;
            }

            for (int j = 0; j < overlayCount; j++)
            {
                IDataObject overlay = overlays[j];

                // Ok is set to true before each codec read, so a false value afterwards reflects
                // only that read; the same pattern is used throughout this class.
                ZENNETOCodec overlayCodec = new ZENNETOCodec(overlay);
                overlayCodec.Ok = true;
                // Overlays are renumbered by position with even IDs: j = 0, 1, 2 gives 0, 2, 4.
                // The old ID is read only to learn, through Ok, whether the overlay has one; an
                // overlay without an ID is not given one.
                int overlayNumberInGSPS = overlayCodec.OverlayID;
                if (overlayCodec.Ok)
                {
                    overlayCodec.OverlayID = j*2;
                }

                // In retain mode the layer ID is saved once into GRAPHIC_LAYER_BACKUP_ID, and an
                // existing backup is never overwritten; ConvertDICOM2ZENNETOOverlays restores it
                // later. The layer ID itself is removed in both modes.
                if (retainLayer && overlayCodec.HasAttribute(GRAPHIC_LAYER_BACKUP_ID) == false)
                {
                    overlayCodec.Ok = true;
                    string overlayLayerID = overlayCodec.GetString(GRAPHIC_LAYER_ID);
                    if (overlayLayerID != null)
                    {
                        overlayCodec.SetString(GRAPHIC_LAYER_BACKUP_ID, overlayLayerID);
                    }
                }
                overlayCodec.RemoveTag(GRAPHIC_LAYER_ID);

                overlayCodec.Ok = true;
                ImageReferences refSeq = overlayCodec.ImageReferences;

                if (refSeq == null)
                {
                    // import overlay from current dicomObject present in presentation state dicomObject.
                    // create Image reference Sequence using number of frames in current overlay.
                    // no refernce present in original overlay as overlay created history is not preserved in the presentation state.
                    PresentationCodec presentationCodec = new PresentationCodec(zennetoObject);
                    // A reference is taken from the presentation state only if its first image
                    // reference points to this object's SOP instance and lists fewer frames than
                    // the object has, for example frames {1,2} of a 10-frame object. Otherwise the
                    // overlay is skipped and keeps its extended image reference.
                    ImageReference[] refs = presentationCodec.GetAllImageReferences();
                    if (Utils.IsNullOrEmpty(refs) == false)
                    {
                        string studySopUID = zennetoCodec.SOPInstanceUID;
                        ImageReference firstSopRef = refs[0];
                        if (firstSopRef.SOPInstanceUID == studySopUID)
                        {
                            if (firstSopRef.Frames != null)
                            {
                                int numberOfFrames = zennetoCodec.NumberOfFrames;
                                if (firstSopRef.Frames.Length < numberOfFrames)
                                {
                                    refSeq = new ImageReferences();
                                    refSeq.Add(firstSopRef);
                                }
                            }
                        }
                    }

                    if (refSeq == null)
                    {
                        continue;
                    }
                }

                // Frame lists must be ascending, and equal neighbours pass: {3,5,5} is accepted
                // and {5,3} throws. Each reference writes its frame count and first frame into the
                // overlay, so with several references the last one that has frames decides.
                foreach (ImageReference imageReference in refSeq.AsArray)
                {
                    int[] frames = imageReference.Frames;
                    if (frames != null && frames.Length > 0)
                    {
                        if (frames.Length > 1)
                        {
                            for (int i = 0; i < frames.Length - 1; ++i)
                            {
                                if (frames[i] > frames[i + 1])
                                {
                                    throw new FailException("ConvertZENNETO2DICOMOverlays: frame references arenot allowed out of order inside OverLay Image references");
                                }
                            }
                        }
                        // The first frame is narrowed to ushort, so frame numbers above 65535
                        // wrap.
                        SetOverlayFields(overlayCodec, frames.Length, (ushort)frames[0]);
                    }
                }
                // The extended reference is dropped once its frames have been folded into the two
                // overlay fields.
                DAIUpdateUtil.RemoveDataAttribute(overlay, EXTENDED_IMAGE_REFERENCE);
            }
        }

        /// <summary>
        /// Stores the frame origin and the number of frames on the overlay object; these are the
        /// two fields ConvertDICOM2ZENNETOOverlays reads back.
        /// </summary>
        private void SetOverlayFields(ZENNETOCodec overlayCodec, int noOfFrames, ushort imageFrameOrigin)
        {
            overlayCodec.SetUInt16(SOP_INSTANCE_NUMBER_IN_SERIES, imageFrameOrigin);
            ((IDataObjectWriteAccess)overlayCodec.DataObject).SetInt32(OVERLAY_FRAMES, 5, 9, new []{noOfFrames});
        }

        /**
         *  Convert an array of DICOM Overlay objects into an array of ZENNETO Graphic Layer objects.
         *  Overlays get the default layer ID of all zero bits (length according to the ZENNETO
         *  Object Definition).
         */
        private void ConvertDICOM2ZENNETOOverlays(IDataObject zennetoPS)
        {
            // Runs when no settings are given or when the task converts from the DICOM object.
            if(transferSettings!=null && 
                transferSettings.ProcessingTask != TransferSettings.ProcessingTaskEnum.FromDicomObject &&
                transferSettings.ProcessingTask != TransferSettings.ProcessingTaskEnum.FromDicomObject_And_AttachToReceivedZennetoObject)
            {
                return;
            }
            ZENNETOCodec zennetoCodec = new ZENNETOCodec(zennetoPS);
            zennetoCodec.Ok = true;
            IDataObject[] overlays = zennetoCodec.GetObjectArray(OVERLAY_SEQUENCE);
            if (overlays == null)
                return;

            int length = overlays.Length;
            for (int j = 0; j < length; j++)
            {
                IDataObject dataObject = overlays[j];

                ZENNETOCodec overlayCodec = new ZENNETOCodec(dataObject);
                // Reverses the backup made in ConvertZENNETO2DICOMOverlays: a missing layer ID is
                // restored from the backup, and the backup tag is then removed in every case.
                if(overlayCodec.HasAttribute(GRAPHIC_LAYER_ID)==false)
                {
                    overlayCodec.Ok = true;
                    string overlayLayerBackupID = overlayCodec.GetString(GRAPHIC_LAYER_BACKUP_ID);
                    if (overlayLayerBackupID != null)
                    {
                        overlayCodec.SetString(GRAPHIC_LAYER_ID, overlayLayerBackupID);
                    }
                }
                overlayCodec.RemoveTag(GRAPHIC_LAYER_BACKUP_ID);
            }

            // check whether set of overlays have a relevant frameReference
            if(DICOMCodecUtils.HasAttribute(overlays, SOP_INSTANCE_NUMBER_IN_SERIES, false, false) == false)
            {
                return;
            }
            // A frame-tied overlay needs one image to refer to. Each series reference that lists
            // images must list exactly one, and the last such series provides the reference. A
            // missing series sequence, or no series with an image, fails.
            ImageReference imageReference = null;
            SeriesReferences refSeq = zennetoCodec.SeriesReferences;
            if (refSeq == null)
            {
                throw new FailException("Presentationstate has no REFERENCED_SERIES_SEQUENCE.");
            }
            SeriesReference[] refs = refSeq.AsArray;
            if (refs != null)
            {
                for (int i = 0; i < refs.Length; ++i)
                {
                    var serieref = refs[i];
                    ImageReferences imageReferences = serieref.ImageReferences;
                    if (imageReferences != null)
                    {
                        ImageReference[] imageRefs = imageReferences.AsArray;
                        if (imageRefs != null)
                        {
                            if (imageRefs.Length != 1)
                            {
                                throw new FailException(
                                    "convertDICOM2ZENNETOOverlays:Unexpected number of image references. REFERENCED_IMAGE_SEQUENCE contains " +
                                    imageRefs.Length + " elements. 1 expected.");
                            }
                            imageReference = imageRefs[0];
                        }
                    }
                }
            }
            if (imageReference == null)
            {
                throw new FailException("Presentationstate corrupted.");
            }

            // Overlays without a frame origin are kept as they are. An overlay with one is kept
            // only if the presentation image reference covers that frame; it is then deep-copied,
            // and its frame origin is replaced by an image reference naming that single frame.
            // Overlays on frames that are not referenced are dropped.
            List<IDataObject> resultOverlays = new List<IDataObject>();
            for (int j = 0; j < length; j++)
            {
                IDataObject overlay = overlays[j];
                ZENNETOCodec overlayCodec = new ZENNETOCodec(overlay);
                overlayCodec.Ok = true;
                int numberofFrames = overlayCodec.GetInt32(OVERLAY_FRAMES);
                // Only single-frame overlays are supported: an OVERLAY_FRAMES value of 2 or more
                // throws, while a missing value passes.
                if(overlayCodec.Ok && numberofFrames > 1)
                {
                    FailException fe = new FailException("Multiple frames per overlay cannot be Handled (yet).");
                    fe.ErrorCode = ERROR_INVALID_RANGE;
                    throw fe;
                }

                overlayCodec.Ok = true;
                int imageFrameOriginInMultiframe = overlayCodec.GetUInt16(SOP_INSTANCE_NUMBER_IN_SERIES);

                if(overlayCodec.Ok)
                {
                    ImageReference overlayRefernce = new ImageReference(
                                                        imageReference.SOPInstanceUID,
                                                        imageReference.SOPClassUID,
                                                        new []{ imageFrameOriginInMultiframe }
                                                    );
                    if (imageReference.References(overlayRefernce))
                    {
                        // we do a deep copy so that we don't mess around with the original presentation state.
                        overlay = DICOMCodecUtils.DeepCopyDataObject(overlay, ZENNETOCodec.DEFAULT_BROKER_CONTEXT);
                        //update codec
                        overlayCodec = new ZENNETOCodec(overlay);
                        // The frame origin is removed because the new image reference now carries
                        // the frame.
                        overlayCodec.RemoveTag(SOP_INSTANCE_NUMBER_IN_SERIES);
                        ImageReferences imageRefs = new ImageReferences();
                        imageRefs.Add(overlayRefernce);
                        overlayCodec.ImageReferences = imageRefs;

                        resultOverlays.Add(overlay);
                    }
                }
                else
                {
                    resultOverlays.Add(overlay);
                }
            }
            // When every overlay was dropped, the sequence is removed instead of being set empty.
            if(resultOverlays.Count == 0)
            {
                zennetoCodec.RemoveTag(OVERLAY_SEQUENCE);
                return;
            }
            zennetoCodec.SetObjectArray(OVERLAY_SEQUENCE, resultOverlays.ToArray());
        }

        /// <summary>
        /// Copies an object by creating a new one on the default broker context and initialising it
        /// from the original; the broker is fetched once and cached in defaultbroker.
        /// </summary>
        private IDataObject CreateDataObject(IDataObject originalDataObject)
        {
            if (defaultbroker == null)
            {
                defaultbroker = Broker.GetBroker(ZENNETOCodec.DEFAULT_BROKER_CONTEXT);
            }
            // deep copy, create new data object
            IDataObject copy = DataItemsFactoryUtil.CreateIDataObject(defaultbroker);
            copy.InitFrom(originalDataObject);
            return copy;
        }

        /**
         * Convert the ZENNETO display shutter objects into DICOM display shutters.
         * Shutters that cannot be converted are removed.
         * @param anObject will be updated to hold the conversion result.
         */
        private void ConvertZENNETO2DICOMShutters(IDataObject anObject, bool bitmapShutterAllowed)
        {
            // Same task filter as the overlay conversion: skipped unless the settings are absent
            // or the task converts from the ZENNETO object.
            if (transferSettings != null &&
                transferSettings.ProcessingTask != TransferSettings.ProcessingTaskEnum.FromZennetoObject &&
                transferSettings.ProcessingTask != TransferSettings.ProcessingTaskEnum.FromZennetoObject_And_AttachToReceivedDicomObject)
            {
                return;
            }
            IDataObject[] dataObjects = DAIUtil.GetDataObjectArrayValue(anObject, PS_SHUTTER_SEQUENCE);
            int length = dataObjects != null ? dataObjects.Length : 0;
            // Shutters that ConvertShutter rejects are collected by reference and filtered out
            // afterwards. For example, three shutters with a disallowed bitmap in the middle leave
            // a two-element sequence in the original order.
            IList<IDataObject> ignoredObjects = new List<IDataObject>();
            for (int i = 0; i < length; i++)
            {
                IDataObject dataObject = dataObjects[i];
                if (ConvertShutter(dataObject, bitmapShutterAllowed) == false)
                {
                    ignoredObjects.Add(dataObject);
                }
            }

            // When all shutters are rejected, including the case of an empty sequence, the tag is
            // removed. When none are rejected, the sequence is left as ConvertShutter edited it in
            // place.
            int nrOfIgnoredObjects = ignoredObjects.Count;
            // Removed ignored objects from PS_SHUTTER_TAG array
            if (nrOfIgnoredObjects == length && anObject.HasAttribute(PS_SHUTTER_SEQUENCE))
            {
                ((IDataObjectWriteAccess)(anObject)).RemoveTag(PS_SHUTTER_SEQUENCE);
            }
            else if (nrOfIgnoredObjects > 0)
            {
                IDataObject[] newshuttersObjects = new IDataObject[length - nrOfIgnoredObjects];
                int nrOfValids = 0;

                for (int i = 0; i < length; i++)
                {
                    IDataObject shutterObj = dataObjects[i];
                    if (!ignoredObjects.Contains(shutterObj))
                    {
                        newshuttersObjects[nrOfValids++] = shutterObj;
                    }
                }
                IDataObjectWriteAccess dao = ((IDataObjectWriteAccess)(anObject));
                dao.SetDataObject(PS_SHUTTER_SEQUENCE, 20, 17, newshuttersObjects);
            }
        }

        /// <summary>
        /// Returns false only for a BITMAP shutter when bitmaps are not allowed; any other shape
        /// returns true. A shape list with ELLIPSE is rewritten in place: the ellipse is sampled
        /// into a POLYGONAL shutter unless one already exists. If one exists, only a warning is
        /// logged and the ellipse is dropped. In both cases the ELLIPSE shape and its four ellipse
        /// attributes are removed.
        /// </summary>
        private bool ConvertShutter(IDataObject dataObject,bool bitmapShutterAllowed)
        {
            IStringArray shapesAV = (IStringArray)DataObjectToolkit.GetAttributeValue(dataObject, DICOM_SHUTTER_SHAPE);

            // MissingAttributeException always throws, so a shutter without a shape never reaches
            // the checks below.
            if (shapesAV == null)
            {
                MissingAttributeException("DICOM_SHUTTER_SHAPE");
            }
            // BITMAP is checked first, so a shape list holding both BITMAP and ELLIPSE is not
            // converted.
            if (DAIUtil.ContainsString(shapesAV, "BITMAP"))
            {
                return bitmapShutterAllowed;
            }
            if (DAIUtil.ContainsString(shapesAV, "ELLIPSE"))
            {
                string[] shapes = DAIUtil.GetStringArrayValue(dataObject, DICOM_SHUTTER_SHAPE);
                List<string> tmpShapes = new List<string>();
                for (int i = 0; i < shapes.Length; i++)
                {
                    tmpShapes.Add(shapes[i]);
                }
                if (DAIUtil.ContainsString(shapesAV, "POLYGONAL"))
                {
                    Log.LogWarning(LogEvent.processing, "Ellipse shutter can not be converted to polygonal shutter, because" +
                        " there is already one");
                }
                else
                {
                    // convert to polygonal shutter
                    tmpShapes.Add("POLYGONAL");

                    try
                    {
                        ZENNETOCodec codec = new ZENNETOCodec(dataObject);
                        codec.DisableRecursion();
                        codec.Ok = true;
                        // All four reads share one Ok flag, so a failure in any of them aborts
                        // with a generic exception, which the catch below wraps into a range
                        // FailException.
                        int[] center = codec.GetInt32Array(DISPLAY_SHUTTER_ELLIPSE_CENTER);
                        int[] r1 = codec.GetInt32Array(DISPLAY_SHUTTER_ELLIPSE_EDGE1);
                        int[] r2 = codec.GetInt32Array(DISPLAY_SHUTTER_ELLIPSE_EDGE2);
                        int[] angle = codec.GetInt32Array(DICOM_SHUTTER_ELLIPSE_ANGLE);
                        if (!(codec.Ok))
                            throw new Exception("Error reading ellipse coordinatess");

                        // the ellipse is sampled with zero based coordinates, the polygon is written back one based
                        PointF[] pts = GraphicSampler.SampleEllipse(new PointF(center[0] - 1, center[1] - 1),
                                                                new PointF(r1[0] - 1, r1[1] - 1),
                                                                new PointF(r2[0] - 1, r2[1] - 1),
                                                                new PointF(angle[0] - 1, angle[1] - 1), ellipseSamples);

                        int pointCount = pts.Length;
                        int[] polygonCoords = new int[pointCount * 2];
                        for (int pointIndex = 0, coordIndex = 0; pointIndex < pointCount; pointIndex++)
                        {
                            // Casting truncates toward zero before the one is added back: a
                            // sampled x of 148.7 becomes 148 + 1 = 149. The polygon is stored as
                            // interleaved x, y pairs, two values per sampled point.
                            polygonCoords[coordIndex++] = (int) pts[pointIndex].X + 1;
                            polygonCoords[coordIndex++] = (int) pts[pointIndex].Y + 1;
                        }
                        codec.SetInt32StringArray(DICOM_SHUTTER_POLYGONAL_COORD, polygonCoords);
                    }
                    catch (Exception e)
                    {
                        Log.LogNonRecoverableError(LogEvent.processing, "ellipse shutter conversion failed", e);
                        FailException fe = new FailException(e.StackTrace, e);
                        fe.ErrorCode = ERROR_INVALID_RANGE;
                        throw fe;
                    }
                }
                // remove ELLIPSE shape flag
                int idx = tmpShapes.IndexOf("ELLIPSE");
                tmpShapes.RemoveAt(idx);
                // remove old attributes
                DAIUpdateUtil.RemoveDataAttribute(dataObject, DISPLAY_SHUTTER_ELLIPSE_CENTER);
                DAIUpdateUtil.RemoveDataAttribute(dataObject, DISPLAY_SHUTTER_ELLIPSE_EDGE1);
                DAIUpdateUtil.RemoveDataAttribute(dataObject, DISPLAY_SHUTTER_ELLIPSE_EDGE2);
                DAIUpdateUtil.RemoveDataAttribute(dataObject, DICOM_SHUTTER_ELLIPSE_ANGLE);
                // write new shutter shape flags back
                string[] newShapes = new string[tmpShapes.Count];
                tmpShapes.CopyTo(newShapes);
                ((IDataObjectWriteAccess)(dataObject)).SetString(DICOM_SHUTTER_SHAPE, 16, 3, newShapes);
            }

            return true;
        }

        /**
         *  Convert an array of ZENNETO graphic annotation objects into an array of DICOM annotation objects.
         *  @param anObject will be updated to hold the conversion result.
         */
        private void ConvertZENNETO2DICOMGraphics(IDataObject anObject)
        {
            // Every annotation is converted first, while arrowhead annotations are collected; the
            // collected ones are then appended after the originals, each as its own annotation.
            IDataObject[] graphicAnnotationArray = DAIUtil.GetDataObjectArrayValue(anObject, GRAPHIC_ANNOTATION);

            int groupAnnotationIdCounter = 0;
            if (graphicAnnotationArray != null)
            {
                groupAnnotationIdCounter = graphicAnnotationArray.Length;
            }

            IList<DICOM> createdArrowAnnotations = null;

            for (short j = 0; j < groupAnnotationIdCounter; j++)
            {
                IDataObject tmpAnnotation = graphicAnnotationArray[j];
                createdArrowAnnotations = ConvertGraphicObjectSequenceToDicom(tmpAnnotation, createdArrowAnnotations);
            }

            // recreate graphicAnnotation sequence with newly created arrowhead graphic annotations
            if (createdArrowAnnotations != null && createdArrowAnnotations.Count > 0)
            {
                int arrowAnnotCounter = createdArrowAnnotations.Count;

                // New arrowhead annotations get layer group IDs counting up from the highest ID
                // among the original annotations; originals with 3 and 7 give 8 and 9 to two
                // arrowheads. The maximum starts at 0, so negative IDs do not lower it.
                short annotationSequenceChildGroupId = 0;
                IDataObject[] newGraphicAnnotationArray = new IDataObject[groupAnnotationIdCounter + arrowAnnotCounter];

                for (short i = 0; i < groupAnnotationIdCounter; i++)
                {
                    newGraphicAnnotationArray[i] = graphicAnnotationArray[i];

                    short annotGroupID = DAIUtil.GetInt16Value(newGraphicAnnotationArray[i], GRAPHICS_ANNOTATION_LAYER_GROUP_ID);

                    if (annotationSequenceChildGroupId < annotGroupID)
                    {
                        annotationSequenceChildGroupId = annotGroupID;
                    }
                }

                for (short i = 0; i < arrowAnnotCounter; i++)
                {
                    GfxAnnotations annotations = (GfxAnnotations) createdArrowAnnotations[i];
                    // Each created annotation is wrapped in a fresh codec and converted by a
                    // recursive call. Its polyline already carries NONE for both point usages, so
                    // that call creates no further arrowheads and returns without appending
                    // anything. Only the first annotation of the converted object is taken.
                    ZENNETOCodec gfxAnnotationCodec = new ZENNETOCodec();
                    gfxAnnotationCodec.GfxAnnotations = annotations; 
                    IDataObject tmpDataObject = gfxAnnotationCodec.DataObject;
                    ConvertZENNETO2DICOMGraphics(tmpDataObject);
                    IDataAttributeValue annotationObjects = DataObjectToolkit.GetAttributeValue( tmpDataObject, GRAPHIC_ANNOTATION );

                    // groupAnnotationIdCounter now serves as the next free slot, starting right
                    // after the originals.
                    newGraphicAnnotationArray[groupAnnotationIdCounter] = ((IDataObjectArray) annotationObjects).get_Element(0);

                    DataItemsFactoryUtil.SetIInt16((IDataObjectWriteAccess)newGraphicAnnotationArray[groupAnnotationIdCounter],
                                                    GRAPHICS_ANNOTATION_LAYER_GROUP_ID,
                                                    ++annotationSequenceChildGroupId);

                    groupAnnotationIdCounter++;
                }

                // The sequence is rewritten only when arrowheads were created; otherwise the
                // in-place conversions already stand.
                DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess)anObject, GRAPHIC_ANNOTATION, newGraphicAnnotationArray);
            }
        }

        /// <summary>
        /// Converts each graphic object of one annotation, passing along the annotation's layer,
        /// and threads the list of created arrowhead annotations through; the list stays null until
        /// the first arrowhead is made.
        /// </summary>
        private IList<DICOM> ConvertGraphicObjectSequenceToDicom(IDataObject graphicAnnotation, IList<DICOM> createdAnnotations)
        {
            IDataAttributeValue graphicObjects = DataObjectToolkit.GetAttributeValue(graphicAnnotation, GRAPHIC_OBJECT);

            ZENNETOCodec codec = new ZENNETOCodec( graphicAnnotation );
            codec.Ok = true;
            GfxLayer layer = codec.GfxLayer;

            if (graphicObjects != null)
            {
                for (int nr = graphicObjects.NrOfElements, i = 0; i < nr; i++)
                {
                    IDataObject graphicObject = ((IDataObjectArray) graphicObjects).get_Element(i);
                    createdAnnotations = ConvertGraphicObjectToDicom( graphicObject, layer, createdAnnotations );
                }
            }
            return createdAnnotations;
        }

        /// <summary>
        /// Logs and throws a FailException with ERROR_INVALID_RANGE. It never returns, so code
        /// after a call to it is not reached.
        /// </summary>
        private void MissingAttributeException(string attributeText)
        {
            string msg = "Missing mandatory attribute: " + attributeText;
            Log.LogNonRecoverableError(LogEvent.processing, msg);
            FailException fe = new FailException(msg);
            fe.ErrorCode = ERROR_INVALID_RANGE;
            throw fe;
        }

        /// <summary>
        /// Same as MissingAttributeException, for an attribute that is present but unreadable.
        /// </summary>
        private void InvalidAttributeException(string attributeText)
		{
			string msg = "Attribute: " + attributeText + " has invalid data";
			Log.LogNonRecoverableError(LogEvent.processing, msg);
			FailException fe = new FailException(msg);
            fe.ErrorCode = ERROR_INVALID_RANGE;
			throw fe;
		}

        /*
         * Convert a graphicObject with ZENNETO representation to DICOM form.
         */
        private IList<DICOM> ConvertGraphicObjectToDicom( IDataObject gfxObject, GfxLayer curGfxLayer,IList<DICOM> createdAnnotations)
        {
            // Maps the ZENNETO graphic type onto the DICOM graphic types and rewrites the object
            // in place. POLYLINE gets closure and arrowhead handling, POLYGON is closed by
            // repeating its first point, and ANGLE becomes POLYLINE. POINT, CIRCLE, ELLIPSE and
            // INTERPOLATED keep their names. The ZENNETO type attribute stays on the object, and
            // the reverse conversion uses it to restore ANGLE and POLYGON.
            ZENNETOCodec codec = new ZENNETOCodec( gfxObject );

            codec.Ok = true;
            string origType = codec.GetString(GRAPHICS_OBJECT_GRAPHIC_TYPE);
            if (codec.Ok == false)
            {
                MissingAttributeException("ZENNETO_GRAPHIC_TYPE\n" + ObjectInfo.ToString(gfxObject));
            }

            string gfxType = null;

            if (String.CompareOrdinal(origType, "POINT") == 0)
            {
                gfxType = "POINT";
            }
            else if (String.CompareOrdinal(origType, "POLYLINE") == 0)
            {
                // Any interpolation other than LINEAR maps to INTERPOLATED.
                string interpolation = codec.GetString(GRAPHICS_OBJECT_INTERPOLATION_METHODE);
                if (codec.Ok == false)
                {
                    MissingAttributeException("ZENNETO_INTERPOLATION_METHOD");
                }

                if (String.CompareOrdinal(interpolation, "LINEAR") == 0)
                {
                    gfxType = "POLYLINE";
                }
                else
                {
                    gfxType = "INTERPOLATED";
                }

                short gfxDim = (short)codec.GetUInt16(GRAPHIC_DIMENSIONS);
                if (codec.Ok == false)
                {
                    MissingAttributeException("DICOM_GRAPHIC_DIMENSIONS");
                }
                short gfxNum = (short)codec.GetUInt16(NUMBER_OF_GRAPHIC_POINTS);
                if (codec.Ok == false)
                {
                    MissingAttributeException("DICOM_NUMBER_OF_GRAPHIC_POINTS");
                }

                // Graphic data holds dimensions times points values: 2 dimensions and 3 points
                // read 6 floats.
                int numPointValues = gfxDim * gfxNum;
                float[] points = codec.GetSingleArray(GRAPHIC_DATA, numPointValues);
                if (codec.Ok == false)
                {
					if (gfxObject.HasAttribute(GRAPHIC_DATA))
						InvalidAttributeException("DICOM_GRAPHIC_DATA");
					else
						MissingAttributeException("DICOM_GRAPHIC_DATA");
				}

				// A polyline whose first and last points are equal is marked with the unclosed
				// flag set to NO, unless the flag is already present. With 2 dimensions and data
				// {0,0, 5,5, 0,0}, the loop compares points[0] with points[4] and points[1] with
				// points[5]; both are equal, so NO is written.
				if (!gfxObject.HasAttribute(ZENNETO_GRAPHICS_UNCLOSED))
				{
					//Fix for DICOM Angle, where two points are used forming only one line
					bool checkClosed = true;
					if (gfxNum > 1)
					{
						for (int i = 0; i < gfxDim; i++)
						{
							checkClosed &= (points[i] == points[i - gfxDim + numPointValues]);
						}

						if (checkClosed)
							codec.SetString(ZENNETO_GRAPHICS_UNCLOSED, "NO");
					}
				}

                // Arrowheads need at least two points. The start arrow passes the whole data
                // array, of which ComputeArrowheadCoords uses the first two points. The end arrow
                // passes the last point followed by the one before it, taking two values per
                // point. After each arrow is split off into its own annotation, its usage is set
                // to NONE.
                if (gfxNum > 1) 
                {
                    string startAnnotationUsageFlag = codec.GetString(ZENNETO_FIRSTPOINTANNOTATIONUSAGE);
                    if (codec.Ok && String.CompareOrdinal(startAnnotationUsageFlag, "ARROW") == 0)
                    {
                        createdAnnotations = ArrowheadConversionToDICOM(gfxObject, curGfxLayer, points, createdAnnotations);
                        codec.SetString(ZENNETO_FIRSTPOINTANNOTATIONUSAGE, "NONE");
                    }

                    string stopAnnotationUsageFlag = codec.GetString(ZENNETO_LASTPOINTANNOTATIONUSAGE);
                    if (codec.Ok && String.CompareOrdinal(stopAnnotationUsageFlag, "ARROW") == 0)
                    {
                        int pointsLength = points.Length;
                        float[] coords = new float[4];
                        coords[0] = points[pointsLength - 2];
                        coords[1] = points[pointsLength - 1];
                        coords[2] = points[pointsLength - 4];
                        coords[3] = points[pointsLength - 3];

                        createdAnnotations = ArrowheadConversionToDICOM(gfxObject, curGfxLayer, coords, createdAnnotations);
                        codec.SetString(ZENNETO_LASTPOINTANNOTATIONUSAGE, "NONE");
                    }
                }
            }
            else if (String.CompareOrdinal(origType, "ANGLE") == 0)
            {
                gfxType = "POLYLINE";
            }
            else if (String.CompareOrdinal(origType, "POLYGON") == 0)
            {
                // Interpolation maps to POLYLINE or INTERPOLATED as in the POLYLINE branch.
                string interpolation = codec.GetString(GRAPHICS_OBJECT_INTERPOLATION_METHODE);
                if (codec.Ok == false)
                {
                    MissingAttributeException("ZENNETO_INTERPOLATION_METHOD");
				}
				if (String.CompareOrdinal(interpolation, "LINEAR") == 0)
                {
                    gfxType = "POLYLINE";
                }
                else
                {
                    gfxType = "INTERPOLATED";
                }

                short gfxDimensions = (short)codec.GetUInt16(GRAPHIC_DIMENSIONS);
                if (codec.Ok == false)
                {
                    MissingAttributeException("DICOM_GRAPHIC_DIMENSIONS");
                }
                short gfxNum = (short)codec.GetUInt16(NUMBER_OF_GRAPHIC_POINTS);
                if (codec.Ok == false)
                {
                    MissingAttributeException("DICOM_NUMBER_OF_GRAPHIC_POINTS");
                }

                int origGfxSize = gfxDimensions * gfxNum;
                float[] origGraphicData = codec.GetSingleArray(GRAPHIC_DATA, origGfxSize);

                if (codec.Ok == false)
                {
					MissingAttributeException("DICOM_GRAPHIC_DATA");
                }

                // The polygon gets one more point, a copy of its first, so DICOM sees it as
                // closed. With 2 dimensions, {0,0, 4,0, 0,3} becomes {0,0, 4,0, 0,3, 0,0}, and the
                // point count goes from 3 to 4.
                int newGfxSize = gfxDimensions * (gfxNum + 1);
                float[] newGraphicData = new float[newGfxSize];

                // Copy original graphic data, and last point too
                int i = 0;
                for (; i < origGfxSize; i++)
                {
                    newGraphicData[i] = origGraphicData[i];
                }

                int j = 0;
                while (i < newGfxSize)
                {
                    newGraphicData[i] = origGraphicData[j];
                    i++;
                    j++;
                }
                // Increment the points count
                gfxNum++;

                // Count and data are written back together so that they stay consistent.
                codec.SetUInt16(NUMBER_OF_GRAPHIC_POINTS, (ushort)gfxNum);
                codec.SetSingleArray(GRAPHIC_DATA, newGraphicData);

				//Set Unclosed flag
				if (!gfxObject.HasAttribute(ZENNETO_GRAPHICS_UNCLOSED))
					codec.SetString(ZENNETO_GRAPHICS_UNCLOSED, "NO");

            }
            else if (String.CompareOrdinal(origType, "CIRCLE") == 0)
            {
                gfxType = "CIRCLE";
            }
            else if (String.CompareOrdinal(origType, "ELLIPSE") == 0)
            {
                gfxType = "ELLIPSE";
            }
            else if (String.CompareOrdinal(origType, "INTERPOLATED") == 0)
            {
                gfxType = "INTERPOLATED";
            }
            else 
            {
                // Any other ZENNETO type is rejected with a range error.
                string msg = "Illegal ZENNETO GraphicType value: " + origType;
                Log.LogNonRecoverableError(LogEvent.processing, msg);
                FailException fe = new FailException(msg);
                fe.ErrorCode = ERROR_INVALID_RANGE;
                throw fe;
            }

            // The DICOM type is added alongside the ZENNETO type; ConvertGraphicObjectToZENNETO
            // removes it again.
            codec.SetString(GRAPHIC_ANNOTATION_GRAPHIC_TYPE, gfxType);
            return createdAnnotations;
        }

		/**
		 * Convert graphics objects from DICOM-format to ZENNETO-format in data object.
		 */
		private void ConvertDICOM2ZENNETOGraphics(IDataObject anObject)
		{
            // Two passes over the annotations. The first indexes arrowhead annotations by their
            // GRAPHIC_ANNOTATION_GROUP_ID. The second converts each annotation and hands every
            // polyline the arrowhead annotations whose group ID equals its own annotation's
            // GRAPHICS_ANNOTATION_LAYER_GROUP_ID.
            IDataAttributeValue graphicAnnotations = DataObjectToolkit.GetAttributeValue(anObject, GRAPHIC_ANNOTATION);
			int annotationCount = 0;
			if (graphicAnnotations != null)
			{
                annotationCount = graphicAnnotations.NrOfElements;
            }

            IDictionary<short, IList<IDataObject>> childIdToArrowheadAnnotations = new Dictionary<short, IList<IDataObject>>();

            for (int graphicAnnotIndex = 0; graphicAnnotIndex < annotationCount; graphicAnnotIndex++)
            {
                IDataObject tmpAnnotation = ((IDataObjectArray) graphicAnnotations).get_Element(graphicAnnotIndex);
                CheckForArrowhead(tmpAnnotation, childIdToArrowheadAnnotations);
            }

            for (short annotationIndex = 0; annotationIndex < annotationCount; annotationIndex++)
            {
                IDataObject tmpAnnotation = ((IDataObjectArray) graphicAnnotations).get_Element( annotationIndex );
                ConvertGraphicObjectSequenceToZENNETO(tmpAnnotation, childIdToArrowheadAnnotations, anObject);
            }
		}

        /// <summary>
        /// Looks up the arrowhead annotations registered under this annotation's layer group ID, or
        /// none if it has no such ID or no match, and converts each graphic object with that list.
        /// </summary>
        private void ConvertGraphicObjectSequenceToZENNETO(IDataObject graphicAnnotation, IDictionary<short, IList<IDataObject>> parentIdToArrowheadAnnotations, IDataObject dicomObj)
        {
            IDataAttributeValue graphicObjects = DataObjectToolkit.GetAttributeValue(graphicAnnotation, GRAPHIC_OBJECT);

            IDataAttributeValue annotGrpId = graphicAnnotation.GetAttributeValue( GRAPHICS_ANNOTATION_LAYER_GROUP_ID );  
            IList<IDataObject> annotationCombos = null;
            if (annotGrpId != null)
            {
                short annotId = ((IInt16) annotGrpId).Value;
                parentIdToArrowheadAnnotations.TryGetValue(annotId, out annotationCombos);
            }

            if (graphicObjects != null)
            {
                for (int nr = graphicObjects.NrOfElements, i = 0; i < nr; i++)
                {
                    IDataObject graphicObject = ((IDataObjectArray) graphicObjects).get_Element(i);
                    ConvertGraphicObjectToZENNETO(graphicObject, annotationCombos, dicomObj);
                }
            }
        }

		/*
		 * Convert a graphicObject with DICOM representation to ZENNETO form.
		 */
		private void ConvertGraphicObjectToZENNETO(IDataObject gfxObject, IList<IDataObject> corresArrowheadAnnotations, IDataObject dicomObj)
		{
			// Objects that have only a ZENNETO type are already converted and are returned
			// untouched; objects with neither type fail. For POLYLINE and INTERPOLATED, closure
			// and arrowheads decide between POLYGON and POLYLINE. CIRCLE, ELLIPSE and POINT keep
			// their names, and any other DICOM type throws.
			string origType, gfxType;
			ZENNETOCodec codec = new ZENNETOCodec( gfxObject );

            codec.Ok = true;
			origType = codec.GetString(GRAPHIC_ANNOTATION_GRAPHIC_TYPE);
            string dorlelioGfxType = codec.GetString(GRAPHICS_OBJECT_GRAPHIC_TYPE);
            gfxType = dorlelioGfxType;

			if (origType == null)
			{
				if (dorlelioGfxType == null)
				{
					MissingAttributeException("DICOM_GRAPHIC_TYPE\n" + ObjectInfo.ToString(gfxObject));
				}
				else
				{
					return;
				}
			}

			if (String.CompareOrdinal(origType, "POINT") == 0)
			{
				gfxType = "POINT";
			}
			else if (String.CompareOrdinal(origType, "POLYLINE") == 0 || String.CompareOrdinal(origType, "INTERPOLATED") == 0)
			{
                codec.Ok = true;
                short gfxDim = (short)codec.GetUInt16(GRAPHIC_DIMENSIONS);
				if (codec.Ok == false)
				{
					MissingAttributeException("DICOM_GRAPHIC_DIMENSIONS");
				}
                short gfxNum = (short)codec.GetUInt16(NUMBER_OF_GRAPHIC_POINTS);
				if (codec.Ok == false)
				{
					MissingAttributeException("DICOM_NUMBER_OF_GRAPHIC_POINTS");
				}

				int numPointValues =  gfxDim * gfxNum;
				float[] points = codec.GetSingleArray(GRAPHIC_DATA, numPointValues);
				if (codec.Ok == false)
				{
					if(gfxObject.HasAttribute(GRAPHIC_DATA))
						InvalidAttributeException("DICOM_GRAPHIC_DATA");
					else
						MissingAttributeException("DICOM_GRAPHIC_DATA");
				}

				// checkClosed starts true and stays true for a single point, so one-point lines
				// skip the unclosed-flag test below and still end up open.
				bool checkClosed = true;
				bool isClosed = false;

				// Closed means the last point repeats the first, as written by
				// ConvertGraphicObjectToDicom.
				if (gfxNum > 1)
				{
					for (int i = 0; i < gfxDim; i++)
					{
						checkClosed &= (points[i] == points[i - gfxDim + numPointValues]);
					}
					if (checkClosed) 
						isClosed = true;
				}

				// A ZENNETO POLYGON whose points do not repeat counts as closed when it carries
				// the unclosed flag at all, whatever the flag's value.
				if (checkClosed == false)
				{
					if (dorlelioGfxType != null && String.CompareOrdinal(dorlelioGfxType, "POLYGON") == 0)
					{
						if (codec.HasAttribute(ZENNETO_GRAPHICS_UNCLOSED))
							isClosed = true;
					}
				}

				// Only DICOM POLYLINE objects are matched against arrowheads. A match makes the
				// line open, even if its ends meet.
				if (String.CompareOrdinal(origType, "POLYLINE") == 0)
				{
					if (ArrowHeadConversionToZENNETO(codec, corresArrowheadAnnotations, dicomObj))
						isClosed = false;
				}

				if (isClosed)
				{
					gfxType = "POLYGON";

					// The repeated closing point is dropped again, reversing the POLYGON step
					// toward DICOM: {0,0, 4,0, 0,3, 0,0} with 4 points becomes {0,0, 4,0, 0,3}
					// with 3. A polygon closed only by the flag keeps its data.
					if (checkClosed)
					{
						int newSize = numPointValues - gfxDim;
						float[] newPoints = new float[newSize];
						for (int i = 0; i < newSize; i++)
							newPoints[i] = points[i];

						codec.SetSingleArray(GRAPHIC_DATA, newPoints);
						codec.SetUInt16(NUMBER_OF_GRAPHIC_POINTS, (ushort)(gfxNum - 1));
					}

				}
				else
				{
					// an existing ANGLE type is kept
					if (gfxType == null || String.CompareOrdinal(gfxType, "ANGLE") != 0)
						gfxType = "POLYLINE";

					// Missing point usages default to NONE; ARROW values set by
					// ArrowHeadConversionToZENNETO are kept.
					if (!gfxObject.HasAttribute(ZENNETO_FIRSTPOINTANNOTATIONUSAGE))
						codec.SetString(ZENNETO_FIRSTPOINTANNOTATIONUSAGE, "NONE");

					if (!gfxObject.HasAttribute(ZENNETO_LASTPOINTANNOTATIONUSAGE))
						codec.SetString(ZENNETO_LASTPOINTANNOTATIONUSAGE, "NONE");
				}

                // POLYLINE maps back to LINEAR and INTERPOLATED to SMOOTH, so any other
                // interpolation method set before conversion comes back as SMOOTH.
                string interpolation = null;

                if (String.CompareOrdinal(origType, "POLYLINE") == 0)
                {
                    interpolation = "LINEAR";
                }
                else
                {
					interpolation = "SMOOTH";
				}

                codec.SetString(GRAPHICS_OBJECT_INTERPOLATION_METHODE, interpolation);
			}
			else if (String.CompareOrdinal(origType, "CIRCLE") == 0)
			{
				gfxType = "CIRCLE";
			}
			else if (String.CompareOrdinal(origType, "ELLIPSE") == 0)
			{
				gfxType = "ELLIPSE";
			}
			else
			{
				string msg = "Illegal DICOM GraphicType value: " + origType;
				Log.LogNonRecoverableError(LogEvent.processing, msg);
				FailException fe = new FailException(msg);
				fe.ErrorCode = ERROR_INVALID_RANGE;
				throw fe;
			}

			// The DICOM type is replaced by the ZENNETO type, and FILL_STATE defaults to SOLID
			// when absent.
			codec.SetString(GRAPHICS_OBJECT_GRAPHIC_TYPE, gfxType);
			codec.RemoveTag(GRAPHIC_ANNOTATION_GRAPHIC_TYPE);

			if (!gfxObject.HasAttribute(FILL_STATE))
			{
				codec.SetString(FILL_STATE, "SOLID");
			}
		}

        // creates a separate three point polyline annotation that draws the arrowhead at the given line end
        private IList<DICOM> ArrowheadConversionToDICOM(IDataObject polylineObject, GfxLayer curGfxLayer, float[] coords, IList<DICOM> createdAnnotations)
        {            
            // The arrowhead is a three-point polyline built from a copy of the source polyline, so
            // it inherits the source's other attributes, such as dimensions. It is marked with the
            // arrowhead flag, which CheckForArrowhead looks for on the way back.
            float[] newCoords = ComputeArrowheadCoords(coords);

            ZENNETOCodec gfxObjectCodec = new ZENNETOCodec();
            gfxObjectCodec.CopyFrom(polylineObject);

            gfxObjectCodec.SetUInt16(NUMBER_OF_GRAPHIC_POINTS, 3);
            gfxObjectCodec.SetSingleArray(GRAPHIC_DATA, newCoords);
            gfxObjectCodec.SetString(ZENNETO_FIRSTPOINTANNOTATIONUSAGE, "NONE");
            gfxObjectCodec.SetString(ZENNETO_LASTPOINTANNOTATIONUSAGE, "NONE");
            gfxObjectCodec.SetString(ZENNETO_GRAPHICS_POLYLINE_ARROWHEAD, "YES");

            gfxObjectCodec.Ok = true;
            GfxObject gfxObject = gfxObjectCodec.GfxObject;

            // The new layer takes over the current layer's ID, references, level and name, and its
            // color unless that is empty; ParentId is set to the same layer ID. Without a current
            // layer, the defaults of GfxLayer stay.
            GfxLayer layer = new GfxLayer();

            if (curGfxLayer != null)
            {
                if (curGfxLayer.Color != Color.Empty)
                {
                    layer.Color = curGfxLayer.Color;
                }
                layer.Id = curGfxLayer.Id;
                layer.ImageReferences = curGfxLayer.ImageReferences;
                layer.Level = curGfxLayer.Level;
                layer.Name = curGfxLayer.Name;
                layer.ParentId = curGfxLayer.Id;
            }

            layer.Add(gfxObject);

            // Each arrowhead becomes its own GfxAnnotations entry. The list is created on first
            // use and returned, so callers keep threading it.
            if (createdAnnotations == null)
            {
                createdAnnotations = new List<DICOM>();
            }
            GfxAnnotations gfxAnnotations = new GfxAnnotations();
            gfxAnnotations.Add(layer);
            createdAnnotations.Add(gfxAnnotations);

            return createdAnnotations;
        }

        /// <summary>
        /// Registers the annotation under its GRAPHIC_ANNOTATION_GROUP_ID when it has one and at
        /// least one graphic object whose arrowhead flag does not start with N, ignoring case: YES
        /// counts and no does not. Returning after the first match keeps the annotation from being
        /// listed twice.
        /// </summary>
        private void CheckForArrowhead(IDataObject graphicAnnotation, IDictionary<short, IList<IDataObject>> parentIdToArrowheadAnnotations)
        {
            IDataAttributeValue groupId = graphicAnnotation.GetAttributeValue(GRAPHIC_ANNOTATION_GROUP_ID);
            if (groupId != null)
            {
                IDataAttributeValue graphicObjects = graphicAnnotation.GetAttributeValue(GRAPHIC_OBJECT);
                if (graphicObjects != null)
                {
                    for (int nr = graphicObjects.NrOfElements, i = 0; i < nr; i++)
                    {
                        IDataObject graphicObject = ((IDataObjectArray) graphicObjects).get_Element(i);
                        IDataAttributeValue arrowhead = graphicObject.GetAttributeValue(ZENNETO_GRAPHICS_POLYLINE_ARROWHEAD);
                        if (arrowhead != null)
                        {
                            string value = ((IString) arrowhead).Value;
                            if (value != null && String.Compare(value.Substring(0, 1), "NO"[0].ToString(), StringComparison.InvariantCultureIgnoreCase) != 0)
                            {
                                short annotationGroupId = ((IInt16) groupId).Value;
                                IList<IDataObject> arrowheadAnnotations = null;
                                if (!parentIdToArrowheadAnnotations.TryGetValue(annotationGroupId, out arrowheadAnnotations))
                                {
                                    arrowheadAnnotations = new List<IDataObject>();
                                    parentIdToArrowheadAnnotations[annotationGroupId] = arrowheadAnnotations;
                                }
                                arrowheadAnnotations.Add(graphicAnnotation);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when at least one arrowhead annotation matches an end of this polyline.
        /// Expected arrowheads are computed for both ends the same way ArrowheadConversionToDICOM
        /// builds them. Each six-value graphic object of the candidate annotations is compared with
        /// them, and a match sets the corresponding usage to ARROW.
        /// </summary>
        private bool ArrowHeadConversionToZENNETO(ZENNETOCodec gfxCodec, IList<IDataObject> corresArrowheadAnnotations, IDataObject dicomObj)
        {
            if (corresArrowheadAnnotations == null)
            {
                return false;
            }

            bool hasArrowhead = false;
            int nrOfComboAnnotations = corresArrowheadAnnotations.Count;

            gfxCodec.Ok = true;
            GfxObject gfxObject = gfxCodec.GfxObject;
            float[] origCoords = gfxObject.Coordinates;
            float[] startCoords = ComputeArrowheadCoords(origCoords);

            // The end arrow uses the last point as the tip and the point before it for direction,
            // taking two values per point.
            float[] endThreeCoords = new float[4];
            endThreeCoords[0] = origCoords[origCoords.Length - 2];
            endThreeCoords[1] = origCoords[origCoords.Length - 1];
            endThreeCoords[2] = origCoords[origCoords.Length - 4];
            endThreeCoords[3] = origCoords[origCoords.Length - 3];
            float[] endCoords = ComputeArrowheadCoords(endThreeCoords);

            for (int i = 0; i < nrOfComboAnnotations; i++)
            {
                IDataObject objectAsAnnotation = corresArrowheadAnnotations[i];

                IDataObjectArray arrowheadGfxObject = (IDataObjectArray)objectAsAnnotation.GetAttributeValue(GRAPHIC_OBJECT);

                if (arrowheadGfxObject != null)
                {
                    IList<IDataObject> createdAnnotations = null;
                    // Scanning stops at the first object that does not hold exactly six values;
                    // objects after it are not compared.
                    int gfxObjectCount = arrowheadGfxObject.Capacity;
                    for (int j = 0; j < gfxObjectCount; j++)
                    {
                        IDataObject grapicObject = arrowheadGfxObject.get_Element(j);

                        ISingleArray graphicData = (ISingleArray) grapicObject.GetAttributeValue(GRAPHIC_DATA);
                        int arrowCoordsLen = graphicData.Capacity;

                        if (arrowCoordsLen != 6)
                        {
                            break;
                        }

                        float[] arrowheadCoords = new float[arrowCoordsLen];
                        arrowheadCoords = graphicData.GetElementsRange(0, arrowCoordsLen - 1);

                        if (CoordsMatch(arrowheadCoords, startCoords))
                        {
                            gfxCodec.SetString(ZENNETO_FIRSTPOINTANNOTATIONUSAGE, "ARROW");
                            if (createdAnnotations == null)
                            {
                                createdAnnotations = new List<IDataObject>();
                            }
                            createdAnnotations.Add(grapicObject);
                            hasArrowhead = true;
                        }
                        if (CoordsMatch(arrowheadCoords, endCoords))
                        {
                            gfxCodec.SetString(ZENNETO_LASTPOINTANNOTATIONUSAGE, "ARROW");
                            if (createdAnnotations == null)
                            {
                                createdAnnotations = new List<IDataObject>();
                            }
                            createdAnnotations.Add(grapicObject);
                            hasArrowhead = true;
                        }

                        // The scan also stops once the GfxObject read at the start of this method
                        // reports ARROW for both point styles.
                        if (String.CompareOrdinal(gfxObject.BeginPointStyle.ToString(), "ARROW") == 0 &&
                            String.CompareOrdinal(gfxObject.EndPointStyle.ToString(), "ARROW") == 0)
                        {
                            break;
                        }
                    }

                    // Matched arrowhead objects are removed from their annotation. If nothing is
                    // left and the annotation has no text, the annotation is also removed from the
                    // DICOM object's annotation sequence, by group ID.
                    if (createdAnnotations != null)
                    {
                        List<IDataObject> unConvertedArrowheads = new List<IDataObject>();
                        for (int j = 0; j < gfxObjectCount; j++)
                        {
                            IDataObject grapicObject = arrowheadGfxObject.get_Element(j);

                            if (!createdAnnotations.Contains(grapicObject))
                            {
                                unConvertedArrowheads.Add(grapicObject);
                            }
                        }

                        if (unConvertedArrowheads.Count > 0)
                        {
                            IDataObject[] unConvertedObjects = new IDataObject[unConvertedArrowheads.Count];
                            unConvertedArrowheads.CopyTo(unConvertedObjects);
                            DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess)objectAsAnnotation, GRAPHIC_OBJECT, unConvertedObjects);
                        }
                        else
                        {
                            DAIUpdateUtil.RemoveDataAttribute(objectAsAnnotation, GRAPHIC_OBJECT);
                            if (objectAsAnnotation.HasAttribute(TEXT_OBJECT) == false)
                            {
                                RemoveAnnotationObject(dicomObj, objectAsAnnotation);
                            }
                        }
                    }
                }
            }
            return hasArrowhead;
        }

        /// <summary>
        /// Rebuilds GRAPHIC_ANNOTATION without every annotation whose layer group ID equals that of
        /// annotationObj, so all annotations sharing that ID are removed. When that would leave no
        /// annotation, the sequence is not rewritten.
        /// </summary>
        private void RemoveAnnotationObject(IDataObject anObject, IDataObject annotationObj)
        {
            IDataAttributeValue graphicAnnotationArray = DataObjectToolkit.GetAttributeValue(anObject, GRAPHIC_ANNOTATION);
            int length = 0;
            if (graphicAnnotationArray != null)
            {
                length = graphicAnnotationArray.NrOfElements;
            }
            List<IDataObject> graphicAnnotationList = new List<IDataObject>();
            short annotGroupId = DAIUtil.GetInt16Value( annotationObj, GRAPHICS_ANNOTATION_LAYER_GROUP_ID ); 
            IDataObject tmpAnnotation = null;
            for (int i = 0; i < length; i++)
            {
                tmpAnnotation = ((IDataObjectArray) graphicAnnotationArray).get_Element( i );
                short tmpAnnotGrpId = DAIUtil.GetInt16Value( tmpAnnotation, GRAPHICS_ANNOTATION_LAYER_GROUP_ID ); 
                if (annotGroupId != tmpAnnotGrpId)
                {
                    graphicAnnotationList.Add(tmpAnnotation);
                }
            }
            if (graphicAnnotationList.Count > 0)
            {
                IDataObject[] graphicAnnotations = new IDataObject[graphicAnnotationList.Count];
                graphicAnnotationList.CopyTo(graphicAnnotations);
                DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess)anObject, GRAPHIC_ANNOTATION, graphicAnnotations);
            }
        }

        /// <summary>
        /// Requires equal lengths and every value within 0.0001 of its counterpart, which absorbs
        /// float rounding between computed and stored arrowheads.
        /// </summary>
        private bool CoordsMatch(float[] coords1, float[] coords2)
        {
            if (coords1.Length != coords2.Length)
            {
                return false;
            }
            for (int i = 0; i < coords1.Length; i++)
            {
                float difference = coords1[i] - coords2[i];
                if (Math.Abs(difference) > 0.0001f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the tip (x, y) from the first two values and the direction point from the next
        /// two; Atan2 gives the heading toward the tip. The wings lie at 30 degrees either side of
        /// the line, set back by 5% of the segment length. Tip (10,0) with direction point (0,0)
        /// gives angle 0, length 10, size 0.5, and wings at (9.567, 0.25) and (9.567, -0.25), so
        /// the result is {9.567, 0.25, 10, 0, 9.567, -0.25}.
        /// </summary>
        private float[] ComputeArrowheadCoords(float[] coords)
        {

            float x = coords[0];
            float y = coords[1];
            float x1 = coords[2];
            float y1 = coords[3];
            double baseAngle = Math.Atan2((y - y1),(x - x1));

            double arrowheadSize = (Math.Pow(Math.Pow(y - y1, 2) + Math.Pow(x - x1, 2), 0.5)) * 0.05;
            double alpha = baseAngle - (Math.PI/6); // 30 degree arrowhead
            double beta = baseAngle + (Math.PI/6); // 30 degree arrowhead
            float[] arrowheadtopLeftCoords = new[] { x - (float)(arrowheadSize * Math.Cos(alpha)), y - (float)(arrowheadSize * Math.Sin(alpha)) };
            float[] arrowheadtopRightCoords = new[] { x - (float)(arrowheadSize * Math.Cos(beta)), y - (float)(arrowheadSize * Math.Sin(beta)) };
            return new[]
                      {
                          arrowheadtopLeftCoords[0],
                          arrowheadtopLeftCoords[1],
                          x,
                          y,
                          arrowheadtopRightCoords[0],
                          arrowheadtopRightCoords[1]
                      };
        }
    }
}
