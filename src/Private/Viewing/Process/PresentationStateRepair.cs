/*
 * Rewrites presentation-state data objects so that their image references and grayscale LUT items
 * match images that were pulled or duplicated into the local store. Callers first fill
 * per-instance caches: CacheUIDsforRepair records, per series, each original SOP instance UID with
 * its SOP class and, optionally, the UID of its duplicate, and CacheImageLUTs groups images by
 * equal modality or VOI transforms. Repair then works on a factory copy of the presentation state.
 * It sorts the referenced series, fills empty image references from the study, the pull tree or
 * the cache, and adds LUT items for cached images that no existing LUT item covers. It then prunes
 * references to images absent from the caches and asks the UIDManager for a new instance UID; a
 * forced pass swaps original UIDs for duplicate UIDs. The caches are never cleared here, so one
 * instance serves a whole batch of presentation states and must be filled before the first Repair
 * call.
 */
#region Using directives...
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
#endregion


namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// State accumulates across calls: the UID maps and LUT lists only grow, and forceRepair, once
    /// set, stays true, so every later Repair on the same instance also runs the forced UID
    /// substitution.
    /// </summary>
    public class PresentationStateRepair
    {
        /// <summary>
        /// Pairs one image transform with the SOP instance UIDs of every cached image that shares
        /// it; CacheImageLUTs fills only one of the two transform slots in each instance, depending
        /// on which cached list it goes into.
        /// </summary>
        private class LUTInfo
        {
            /// <summary>
            /// Ordered, duplicate-free list of SOP instance UIDs; its order becomes the order of
            /// image references in the LUT item later built from it.
            /// </summary>
            private IList<string> imageUIDs;
            private ModalityGLTrafo modalityLUT;
            private VOIGLTrafo voiLUT;

            public LUTInfo()
            {
                imageUIDs = new List<string>(1024);
                modalityLUT = null;
                voiLUT = null;
            }

            public IList<string> GetImageInstanceUIDs()
            {
                return imageUIDs;
            }

            /// <summary>
            /// Duplicates are skipped through a linear Contains scan, so adding n distinct UIDs
            /// costs on the order of n squared comparisons.
            /// </summary>
            public void PutImageInstanceUID(string sopInstanceUID)
            {
                if (!imageUIDs.Contains(sopInstanceUID))
                    imageUIDs.Add(sopInstanceUID);
            }

            public ModalityGLTrafo GetModalityLUT()
            {
                return modalityLUT;
            }

            /// <summary>
            /// Only the first transform of the array is kept; an empty array makes the index throw.
            /// </summary>
            public void PutModalityLUT(ModalityGLTrafo[] imageModLUT)
            {
                modalityLUT = imageModLUT[0];
            }

            public VOIGLTrafo GetVoiLUT()
            {
                return voiLUT;
            }

            /// <summary>
            /// Same rule as the modality slot: only element 0 is stored.
            /// </summary>
            public void PutVoiLUT(VOIGLTrafo[] imageVoiLUT)
            {
                voiLUT = imageVoiLUT[0];
            }
        }

        #region private fields...

        /// <summary>
        /// Read from the presentation state only to label it in the debug log.
        /// </summary>
        private const uint ContentLabelTag = 0x00700080;
        /// <summary>
        /// Real world value mapping tags, read only in the MR branch of CacheImageLUTs when the
        /// codec cannot supply a modality transform.
        /// </summary>
        private const uint RealWorldValueMappingSequenceTag = 0x00409096;
        private const uint RealWorldValueInterceptTag = 0x00409224;
        private const uint RealWorldValueSlopeTag = 0x00409225;

        // SeriesInstanceUID to a Dictionary of original SOPInstanceUID to a list 
        // containing SOPClassUID and SOPInstanceUID of duplicated object.
        private IDictionary<string, IDictionary<string, IList<string>>> seriesToPulledImages;

        /// <summary>
        /// SOP instance UID to SOP class UID. It is filled from both cache methods, from the pull
        /// tree and from pull-tree PS info. It supplies classes for LUT image references, and any
        /// UID among its keys survives pruning in UpdateImageReferences.
        /// </summary>
        private IDictionary<string,  string> sopInstanceTosopClass;
        
        /// <summary>
        /// Used only inside Repair, after references were removed or LUT items were added; it must
        /// be set through the UIDManager property before such a repair happens.
        /// </summary>
        private UIDManager uidManager;
        
        // Image LUTs need to be cached through CacheImageLUTs() method before 
        // using Repair() method. These should not to reset until all PS objects 
        // are repaired.
        private IList<LUTInfo> cachedModalityLUTs;
        /// <summary>
        /// Parallel to cachedModalityLUTs but holding VOI transforms; RepairLUTs walks each list
        /// against its own LUT tag.
        /// </summary>
        private IList<LUTInfo> cachedVOILUTs;

        /// <summary>
        /// Set only by the three-argument CacheUIDsforRepair when it records a new
        /// original-to-duplicate mapping; when true, Repair runs ForceRepairPS.
        /// </summary>
        private bool forceRepair;
        /// <summary>
        /// Null with the default constructor. When set, empty non-pulled series references are
        /// filled from it, and RepairLUTs loads extra LUT data for non-pulled series from it.
        /// </summary>
        private IPullFromLeafClient pullTree;
        #endregion

        #region Constructor...
        /// <summary>
        /// Leaves pullTree null, so an empty non-pulled series reference can be filled only from
        /// the study, and only when no pulled series is referenced.
        /// </summary>
        public PresentationStateRepair()
        {
            Init();
        }

        /// <summary>
        /// Constructor used when pullFromPACSLeaf is turned on.
        /// </summary>
        /// <param name="pullFromLeafClient"></param>
        public PresentationStateRepair(IPullFromLeafClient pullFromLeafClient)
        {
            pullTree = pullFromLeafClient;
            Init();   
        }

        /// <summary>
        /// Lists start with room for 1024 entries. The outer dictionaries use ordinal comparison,
        /// so UIDs match only by exact characters.
        /// </summary>
        private void Init()
        {
            cachedModalityLUTs = new List<LUTInfo>(1024);
            cachedVOILUTs = new List<LUTInfo>(1024);
            seriesToPulledImages = new Dictionary<string, IDictionary<string, IList<string>>>(StringComparer.Ordinal);
            sopInstanceTosopClass = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        #endregion

        // Needed for image lock, a last minute fix.
        public UIDManager UIDManager
        {
            // Write-only; Repair dereferences the stored value whenever references were removed or
            // LUTs were added.
            set
            {
                uidManager = value;
            }
        }

        // This method expects DICOM images. Do not use with ZENNETOImages.
        //This version is to support same SOPUID for different SeriesUID in the same Study
        public virtual void CacheUIDsforRepair(IDataObject pulledObject, string seriesUID, string originalUID)
        {
            // A null series UID makes the call a no-op, so nothing is cached and forceRepair is
            // unchanged.
            if (seriesUID != null)
            {
                if (originalUID != null)
                {
                    // Per-series map from original SOP instance UID to a two-element list [SOP
                    // class UID, SOP instance UID of the pulled duplicate]; e.g. original 1.2.3
                    // duplicated as 1.2.9 is stored as images["1.2.3"] = [class, "1.2.9"].
                    IDictionary<string, IList<string>> images;
                    if (!seriesToPulledImages.TryGetValue(seriesUID, out images))
                    {
                        images = new Dictionary<string, IList<string>>();
                        seriesToPulledImages[seriesUID] = images;
                    }

                    // The first mapping recorded for an original UID wins; later calls for the
                    // same series and UID change nothing.
                    if (!images.ContainsKey(originalUID))
                    {
                        forceRepair = true;
                        // Class and instance UIDs come from the pulled duplicate, while the key is
                        // the caller's original UID, which lets ForceRepairPS and
                        // UpdateImageReferences turn original references into duplicate ones.
                        string sopClassUID = DAIUtil.GetStringValue(pulledObject,ZennetoDictionaries.SOPClassUID);
                        string sopInstanceUID = DAIUtil.GetStringValue(pulledObject, ZennetoDictionaries.SOPInstanceUID);
                        IList<string> ids = new List<string>();
                        ids.Add(sopClassUID);
                        ids.Add(sopInstanceUID);
                        images[originalUID] = ids;
                        // The class is keyed by the original UID, so references still carrying the
                        // original UID are treated as pulled during pruning.
                        sopInstanceTosopClass[originalUID] = sopClassUID;
                    }
                } else {
                       // Without an original UID the pulled object's own instance UID becomes the
                       // key, and forceRepair is left unchanged.
                       CacheUIDsforRepair(pulledObject, seriesUID);
                }
            }
        }

        // This method expects DICOM images. Do not use with ZENNETOImages.
        public virtual void CacheUIDsforRepair(IDataObject pulledObject, string seriesUID)
        {
            // Null series UID: nothing cached.
            if (seriesUID != null)
            {
                IDictionary<string, IList<string>> images;
                if (!seriesToPulledImages.TryGetValue(seriesUID, out images))
                {
                    // The series entry is created even if the object below has no instance UID,
                    // and that alone makes SegregateSeriesRef treat the series as pulled.
                    images = new Dictionary<string, IList<string>>(StringComparer.Ordinal);
                    seriesToPulledImages[seriesUID] = images;
                }

                string originalSOPInstanceUID = DAIUtil.GetStringValue(pulledObject, ZennetoDictionaries.SOPInstanceUID);
             
                if (originalSOPInstanceUID != null && !images.ContainsKey(originalSOPInstanceUID))
                {
                    string sopClassUID = DAIUtil.GetStringValue(pulledObject, ZennetoDictionaries.SOPClassUID);
                    // A one-element list [SOP class UID]: CreateReferences then uses the key
                    // itself as the instance UID, and the Exists overload with an out parameter
                    // reports no replacement UID.
                    IList<string> ids = new List<string>();
                    ids.Add(sopClassUID);
                    images[originalSOPInstanceUID] = ids;
                    sopInstanceTosopClass[originalSOPInstanceUID] = sopClassUID;
                }
            }
        }

        /// <summary>
        /// Caches the image's modality transform, then its VOI transform, each grouped with equal
        /// transforms already cached. When the codec cannot give a modality transform but the
        /// object is an MR image with a real world value mapping, a transform built from that
        /// mapping replaces it and the VOI is recalculated against it before returning early.
        /// </summary>
        public virtual void CacheImageLUTs(IDataObject pulledObject)
        {

            string sopInstanceUID = DAIUtil.GetStringValue(pulledObject, ZennetoDictionaries.SOPInstanceUID);
            ZENNETOCodec codec = new ZENNETOCodec(pulledObject);
            // Ok is reset to true before each codec read and tested right after it, so each read's
            // outcome is judged on its own.
            codec.Ok = true; 
            ModalityGLTrafo[] modGLT = codec.ModalityGLTrafos;

            if (codec.Ok)
            {
                // Equal transforms (by Equals) share one LUTInfo, so a single LUT item later
                // references all of them; e.g. three images with the same modality transform end
                // up as one entry holding three UIDs.
                LUTInfo imageLUTInfo = FindMatchingImageLUT(modGLT[0]);
                if (imageLUTInfo == null)
                {
                    imageLUTInfo = new LUTInfo();
                    imageLUTInfo.PutModalityLUT(modGLT);
                    cachedModalityLUTs.Add(imageLUTInfo);
                }
                imageLUTInfo.PutImageInstanceUID(sopInstanceUID);
            }
            else if (pulledObject.IsKindOfType("MRImage") && pulledObject.HasAttribute(RealWorldValueMappingSequenceTag))
            {
                // MR fallback: slope and intercept are taken from the first item of the mapping
                // sequence, each from the first value of its tag.
                ModalityGLTrafo markerAnalysisGLT = new ModalityGLTrafo();
                codec.Ok = true;
                IDataObject[] modGltSequence = codec.GetObjectArray(RealWorldValueMappingSequenceTag);
                double[] slopeIntercept = new double[1];
                slopeIntercept = modGltSequence[0].GetDouble(RealWorldValueSlopeTag);
                markerAnalysisGLT.RescaleSlope = slopeIntercept[0];
                slopeIntercept = modGltSequence[0].GetDouble(RealWorldValueInterceptTag);
                markerAnalysisGLT.RescaleIntercept = slopeIntercept[0];

                // This entry is not matched against existing ones, so each such MR image gets its
                // own LUTInfo and later its own LUT item.
                LUTInfo imageLutInfo = new LUTInfo();
                imageLutInfo.PutModalityLUT(new ModalityGLTrafo[] {markerAnalysisGLT});
                cachedModalityLUTs.Add(imageLutInfo);
                imageLutInfo.PutImageInstanceUID(sopInstanceUID);

                // we do not know the voi for this image, we can only calculate it.
                codec.Ok = true;
                // VOI window from the codec is recalculated relative to the new slope and
                // intercept; if the codec cannot read a VOI, the image gets only the modality
                // entry.
                VOIGLTrafo[] imageVoiGLT = codec.VOIGLTrafos;
                if (codec.Ok)
                {
                    VOIGLTrafo recalculatedVOI = GLTrafoUtils.RecalculateVOI(markerAnalysisGLT, imageVoiGLT[0]);
                    LUTInfo imageVoiLutInfo = new LUTInfo();
                    imageVoiLutInfo.PutVoiLUT(new VOIGLTrafo[] {recalculatedVOI});
                    cachedVOILUTs.Add(imageVoiLutInfo);
                    imageVoiLutInfo.PutImageInstanceUID(sopInstanceUID);
                }
                // Skips the shared VOI path below, so the image's unrecalculated VOI is not cached
                // as well.
                return;
            }
            
            // Reached when the modality read succeeded and also when it failed for an image
            // outside the MR fallback.
            codec.Ok = true; 
            VOIGLTrafo[] voiGLT = codec.VOIGLTrafos;
            if (codec.Ok) {
                LUTInfo imageLUTInfo = FindMatchingImageLUT(voiGLT[0]);
                if (imageLUTInfo == null)
                {
                    imageLUTInfo = new LUTInfo();
                    imageLUTInfo.PutVoiLUT(voiGLT);
                    cachedVOILUTs.Add(imageLUTInfo);
                }
                imageLUTInfo.PutImageInstanceUID(sopInstanceUID);
            }
        }

        /// <summary>
        /// Linear search of the list chosen by the runtime type of obj; null or any other type
        /// returns null, which callers treat as "no match, create a new entry".
        /// </summary>
        private LUTInfo FindMatchingImageLUT(object obj)
        {
            if (obj != null)
            {
                if (obj is ModalityGLTrafo)
                {
                    for (int i = 0; i < cachedModalityLUTs.Count; i++)
                    {
                        LUTInfo imageLUTInfo = cachedModalityLUTs[i];
                        if (imageLUTInfo != null && obj.Equals(imageLUTInfo.GetModalityLUT()))
                            return imageLUTInfo;
                    }
                }
                else if (obj is VOIGLTrafo)
                {
                    for (int i = 0; i < cachedVOILUTs.Count; i++)
                    {
                        LUTInfo imageLUTInfo = cachedVOILUTs[i];
                        if (imageLUTInfo != null && obj.Equals(imageLUTInfo.GetVoiLUT()))
                            return imageLUTInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Order matters: series are sorted before references are added, and LUTs are repaired
        /// before non-pulled references are pruned, because pruning reads the caches and the class
        /// map that RepairLUTs extends.
        /// </summary>
        public virtual IDataObject Repair(IDataObject presentationState, IDataObjectFactory dataObjectFactory)
        {
            long startTimer = 0;
            if (LogEvent.zennetoPsRepair.IsOn)
            {
                Log.LogInfo(LogEvent.zennetoPsRepair, "******** Begin PS Repair ********");
                DateTime startDateTime = DateTime.UtcNow;
                // Start time in milliseconds, taken only when the log event is on; the end log
                // subtracts it.
                startTimer = startDateTime.Ticks / TimeSpan.TicksPerMillisecond;
            }

            // make a private copy
            IDataObject repairedPresentationState = DataItemsFactoryUtil.CopyDataObjectViaFactory(presentationState, null, dataObjectFactory); // 13%

            string psUID = DAIUtil.GetStringValue(presentationState, ContentLabelTag); //10%
            Log.LogDebug(LogEvent.zennetoPsRepair, "PS being repaired: " + psUID);

            IList<IDataObject> pulledSeriesRef;
            IList<IDataObject> pulledEmptySeriesRef;
            IList<IDataObject> nonPulledSeriesRef;
            bool nonPulledRefEmptyFound = false;
            bool luTRepairOccured = false;
            // The three lists hold items of the copy, so filling their image sequences changes the
            // copy directly.
            SegregateSeriesRef(repairedPresentationState, out pulledSeriesRef, out pulledEmptySeriesRef, out nonPulledSeriesRef); //10
            nonPulledRefEmptyFound = AddMissingReferences(presentationState, pulledSeriesRef, pulledEmptySeriesRef, nonPulledSeriesRef, dataObjectFactory);
            luTRepairOccured = RepairLUTs(repairedPresentationState, nonPulledSeriesRef, dataObjectFactory);

            // If either step changed references, references to objects outside the caches are
            // stripped and a new instance UID is requested for the copy.
            if(nonPulledRefEmptyFound || luTRepairOccured)
            {
                RemoveNonPulledObjectReferences(repairedPresentationState);
                uidManager.AssignInstanceUIDAlways(repairedPresentationState);
            }

            // Independent of the step above: once any original-to-duplicate mapping was cached,
            // every repaired presentation state has its image UIDs substituted and is pruned.
            if (forceRepair)
                ForceRepairPS(repairedPresentationState);

            if (LogEvent.zennetoPsRepair.IsOn)
            {
                long stopTimer = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - startTimer;
                Log.LogInfo(LogEvent.zennetoPsRepair, "******* End PS Repair *********\nPSRepair Total time:"+ stopTimer);
            }
            return repairedPresentationState;
        }

        /// <summary>
        /// Walks each referenced-series item that has an image sequence and replaces original
        /// instance UIDs with duplicate ones, then prunes unknown references. It throws
        /// FailException when the series sequence is missing, or when an item with images lacks a
        /// series UID.
        /// </summary>
        private void ForceRepairPS(IDataObject presentationState)
        {
            IDataObject[] sequence = DAIUtil.GetDataObjectArrayValue(presentationState, ZennetoDictionaries.ReferencedSeriesSequence);
            if (sequence == null)
            {
                string errorMessage = "Missing PresentationState attribute: DICOM_REFERENCED_SERIES_SEQUENCE";
                Log.LogNonRecoverableError(LogEvent.zennetoPsRepair, errorMessage);
                throw new Public.Exceptions.FailException(errorMessage);
            }

            int length = sequence.Length;
            for (int i = 0; i < length; i++)
            {
                IDataObject currentSequence = sequence[i];
                IDataObject[] referencedImages = DAIUtil.GetDataObjectArrayValue(currentSequence, ZennetoDictionaries.ReferencedImageSequence);
                if (referencedImages != null)
                {
                    string referencedSeriesUID = DAIUtil.GetStringValue(currentSequence, ZennetoDictionaries.SeriesInstanceUID);
                    if (referencedSeriesUID == null)
                    {
                        string errorMessage = "Referenced series UID is null in ForceRepairPS";
                        Log.LogNonRecoverableError(LogEvent.zennetoPsRepair, errorMessage);
                        throw new Public.Exceptions.FailException(errorMessage);
                    }
                    IDataObject[] images = UpdateImageRefWithNewSOPRef(referencedSeriesUID, referencedImages);
                    // UpdateImageRefWithNewSOPRef edits the elements in place and returns the same
                    // array; the sequence is written back to the item.
                    currentSequence.SetDataObject(ZennetoDictionaries.ReferencedImageSequence, DICOMVR.SQ, (uint)OBTypeVR.OT, images);
                }
            }
            
            RemoveNonPulledObjectReferences(presentationState);
            
        }

        /// <summary>
        /// Only entries whose list has a second element, recorded by the three-argument
        /// CacheUIDsforRepair, are replaced; references to unknown series or UIDs stay untouched.
        /// </summary>
        private IDataObject[] UpdateImageRefWithNewSOPRef(string referencedSeriesUID, IDataObject[] referencedImages)
        {
            int length = referencedImages.Length;

            for (int i = 0; i < length; i++)
            {
                // Get the referenced image Instance UID from the PS sequence
                string sopInstanceUID = DAIUtil.GetStringValue(referencedImages[i], ZennetoDictionaries.ReferencedSopInstanceUID);
                IDictionary<string, IList<string>> images;
                if (sopInstanceUID != null && seriesToPulledImages.TryGetValue(referencedSeriesUID, out images) && images != null && images.ContainsKey(sopInstanceUID))
                {
                    IList<string> duplicatedInstance = images[sopInstanceUID];
                    // Be sure we only replace the instance UID with the one pulled from PACS, if any and if we need so.
                    if (duplicatedInstance != null && duplicatedInstance.Count > 1)
                        DAIUtil.SetStringValue(referencedImages[i], ZennetoDictionaries.ReferencedSopInstanceUID,
                                               duplicatedInstance[1]);
                }
            }
            return referencedImages;
        }

        /// <summary>
        /// Sorts referenced-series items into three lists. Items whose series UID is in
        /// seriesToPulledImages count as pulled, split by whether their image sequence has
        /// elements. For example, series A pulled with images, B pulled with no image sequence and
        /// C never cached give pulled [A], pulledEmpty [B] and nonPulled [C].
        /// </summary>
        private void SegregateSeriesRef(IDataObject presentationState, out IList<IDataObject> pulledSeriesRef, out IList<IDataObject> pulledEmptySeriesRef, out IList<IDataObject> nonPulledSeriesRef)
        {

            pulledSeriesRef = new List<IDataObject>();
            nonPulledSeriesRef = new List<IDataObject>();
            pulledEmptySeriesRef = new List<IDataObject>();
               
            IDataObject[] sequence = DAIUtil.GetDataObjectArrayValue(presentationState, ZennetoDictionaries.ReferencedSeriesSequence);
            if (sequence == null)
            {
                string errorMessage = "Missing PresentationState attribute: DICOM_REFERENCED_SERIES_SEQUENCE";
                Log.LogNonRecoverableError(LogEvent.zennetoPsRepair, errorMessage);
                throw new Public.Exceptions.FailException(errorMessage);
            }
                 

            for (int i = 0; i < sequence.Length; i++)
            {
                IDataObject currentSequence = sequence[i];
                string referencedSeriesUID = DAIUtil.GetStringValue(currentSequence, ZennetoDictionaries.SeriesInstanceUID);
                // A missing series UID in any item aborts the whole repair with FailException.
                if (referencedSeriesUID == null)
                {
                    string errorMessage = "Referenced series UID is null in SegregateSeriesRef";
                    Log.LogNonRecoverableError(LogEvent.zennetoPsRepair, errorMessage);
                    throw new Public.Exceptions.FailException(errorMessage);
                }

                if (!seriesToPulledImages.ContainsKey(referencedSeriesUID))
                {
                    nonPulledSeriesRef.Add(currentSequence);
                }
                else
                {
                    IDataObject[] currentSequenceRef = DAIUtil.GetDataObjectArrayValue(currentSequence, ZennetoDictionaries.ReferencedImageSequence);
                    if(currentSequenceRef == null || currentSequenceRef.Length == 0)
                    {
                        pulledEmptySeriesRef.Add(currentSequence);
                    } else{
                        pulledSeriesRef.Add(currentSequence);
                    }
                }

            }

        }

        /// <summary>
        /// Fills image references for series items that have none and returns true when references
        /// were added or found missing. Pulled empty items are rebuilt from the cache. Non-pulled
        /// items without an image sequence are filled from the Study only if the presentation state
        /// references no pulled series at all; otherwise they come from the pull tree, or the loop
        /// stops.
        /// </summary>
        private bool AddMissingReferences(IDataObject originalPresentationState, IList<IDataObject> pulledSeriesRef, IList<IDataObject> pulledEmptySeriesRef, IList<IDataObject> nonPulledSeriesRef, IDataObjectFactory dataObjectFactory)
        {
            bool returnValue = false;
            bool searchInStudy = true;
            bool foundEmptyNonPulledSeriesRef = false; //Except special case
            // A study search would add every image of the series, so it is used only when no
            // pulled series is referenced.
            if ((pulledSeriesRef != null && pulledSeriesRef.Count > 0) || (pulledEmptySeriesRef != null && pulledEmptySeriesRef.Count > 0))
            {
                searchInStudy = false;
            }
            // Any pulled empty series counts as a repair, since its references are rebuilt from
            // the cache below.
            returnValue = (pulledEmptySeriesRef != null && pulledEmptySeriesRef.Count > 0);
            if (nonPulledSeriesRef != null)
            {
                for (int i = 0; i < nonPulledSeriesRef.Count; i++)
                {
                    IDataObject nonPulledSeriesReference = nonPulledSeriesRef[i];
                    string referencedSeriesUID = DAIUtil.GetStringValue(nonPulledSeriesReference, ZennetoDictionaries.SeriesInstanceUID);

                    IDataObject[] referencedImages = DAIUtil.GetDataObjectArrayValue(nonPulledSeriesReference, ZennetoDictionaries.ReferencedImageSequence);
                    // Only items with no image sequence attribute are handled here; an item with
                    // an empty but present sequence is left alone.
                    if (referencedImages == null)
                    {
                        returnValue = true;

                        if (searchInStudy)
                        {
                            // Searches the study that owns the original presentation state; a
                            // series missing there aborts the repair.
                            IDataObject matchingSeries = GetMatchingSeriesInStudy(originalPresentationState, referencedSeriesUID);
                            if (matchingSeries != null)
                            {
                                // The children of the matching series become the image references
                                // of this item.
                                PresentationStateUtilities.AddImageReferenceSequence(nonPulledSeriesReference, ((IHierarchicalDataObject)matchingSeries).Children, dataObjectFactory);
                            }
                            else
                            {
                                string errorMessage = "PS referred to non-existent series, cannot repair PS";
                                Log.LogNonRecoverableError(LogEvent.zennetoPsRepair, errorMessage);
                                throw new Public.Exceptions.FailException(errorMessage);
                            }
                           
                        }
                        else if (pullTree != null)
                        {
                            FillEmptyRefFromPullTree(nonPulledSeriesReference, ref foundEmptyNonPulledSeriesRef, dataObjectFactory);
                        }
                        else
                        {
                            // Without a pull tree, the first empty non-pulled item ends the loop,
                            // and later items keep their missing sequences.
                            foundEmptyNonPulledSeriesRef = true;
                            break;
                        }
                    }
                }
            }

            if (pulledEmptySeriesRef != null)
            {
                for (int i = 0; i < pulledEmptySeriesRef.Count; i++)
                {
                    IDataObject pulledEmptySeriesReference = pulledEmptySeriesRef[i];
                    string referencedSeriesUID = DAIUtil.GetStringValue(pulledEmptySeriesReference, ZennetoDictionaries.SeriesInstanceUID);
                    // References are rebuilt from every cached image of the series, and the new
                    // array replaces the item's image sequence.
                    IDataObject[] referencedImages = CreateReferences(referencedSeriesUID, dataObjectFactory);
                    pulledEmptySeriesReference.SetDataObject(ZennetoDictionaries.ReferencedImageSequence, DICOMVR.SQ, (uint)OBTypeVR.OT, referencedImages);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Asks the pull tree for the images of the series; each entry is read as [SOP class UID,
        /// SOP instance UID]. When the list is empty or null, only the flag is set and the item is
        /// left unchanged.
        /// </summary>
        private void FillEmptyRefFromPullTree(IDataObject referencedSeries, ref bool foundEmptySeriesRef, IDataObjectFactory dataObjectFactory)
        {
            string referencedSeriesUID = DAIUtil.GetStringValue(referencedSeries, ZennetoDictionaries.SeriesInstanceUID);
            IList<string[]> referencedImagesInfo = pullTree.GetImagesInfo(referencedSeriesUID);
            if (referencedImagesInfo != null && referencedImagesInfo.Count > 0)
            {
                IDataObject[] referencedImages = new IDataObject[referencedImagesInfo.Count];

                int index = 0;
                for (int countImages = 0; countImages < referencedImagesInfo.Count; countImages++)
                {
                    string[] imageInfo = referencedImagesInfo[countImages];
                    // Recording the class keeps these new references through the pruning in
                    // UpdateImageReferences.
                    sopInstanceTosopClass[imageInfo[1]] = imageInfo[0];
                    referencedImages[index++] = PresentationStateUtilities.CreateImageReference(imageInfo[0], imageInfo[1], null, null, dataObjectFactory);
                }

                DAIUtil.SetDataObjectArrayValue(referencedSeries, ZennetoDictionaries.ReferencedImageSequence, referencedImages);
            }
            else
            {
                foundEmptySeriesRef = true;
            }
        }

        /// <summary>
        /// Walks parents from startSearchObject up to the first Study, switching to its
        /// OriginalDataObject when the Study is storable. It then flattens Study to examination
        /// children to series children and returns the first series whose UID equals
        /// matchingSeriesUID, or null. The first cast throws if the start object is not
        /// hierarchical.
        /// </summary>
        private static IDataObject GetMatchingSeriesInStudy(IDataObject startSearchObject, string matchingSeriesUID)
        {
            if (startSearchObject == null || matchingSeriesUID == null)
                return null;

            IHierarchicalDataObject item = (IHierarchicalDataObject)startSearchObject;
            while (!(item is null) && !item.IsKindOfType("Study"))
                item = item.Parent;

            if (item is null || !item.IsKindOfType("Study"))
                return null;

            IHierarchicalDataObject study;
            if (item is IStorableObject)
            {
                study = (IHierarchicalDataObject)(((IStorableObject)item).OriginalDataObject);
            }
            else
            {
                study = item;
            }

            System.Collections.IList examinations = study.Children;
            if (examinations == null)
                return null;

            IList<IDataObject> allSeriesList = new List<IDataObject>();
            for (int i = 0; i < examinations.Count; i++)
            {
                System.Collections.IList examinationSeries = ((IHierarchicalDataObject)examinations[i]).Children;
                for (int j = 0; j < examinationSeries.Count; j++)
                {
					allSeriesList.Add((IDataObject)examinationSeries[j]);
                }
            }


          if (allSeriesList.Count == 0)
                return null;

            int seriesCount = allSeriesList.Count;
            if (seriesCount == 0)
                return null;

            // Exact, case-sensitive string match; series without a UID are skipped.
            for (int i = 0; i < seriesCount; i++)
            {
                IDataObject series = allSeriesList[i];
                string seriesUID = DAIUtil.GetStringValue(series, ZennetoDictionaries.SeriesInstanceUID); //10%
                if (seriesUID != null && seriesUID.Equals(matchingSeriesUID))
                {
                    return series;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one image reference per cached original UID of the series, in dictionary
        /// enumeration order. It uses the duplicate UID when one was recorded and the key
        /// otherwise, e.g. ["1.2.3" -&gt; class, "1.2.9"] gives 1.2.9 and ["1.2.4" -&gt; class]
        /// gives 1.2.4. A null series UID is logged and yields null; an uncached series throws.
        /// </summary>
        private IDataObject[] CreateReferences(string seriesUID, IDataObjectFactory dataObjectFactory)
        {
            if (seriesUID == null)
            {
                string errorMessage = "seriesUID is null in CreateReferences";
                Log.LogNonRecoverableError(LogEvent.zennetoPsRepair, errorMessage);
                return null;
            }

            IDictionary<string, IList<string>> images;
            if (!seriesToPulledImages.TryGetValue(seriesUID, out images))
            {
                string errorMessage = "no objects in series to repair the presentation state";
                Log.LogNonRecoverableError(LogEvent.zennetoPsRepair, errorMessage);
                throw new Public.Exceptions.FailException(errorMessage);
            }
            int imagesLength = images == null ? 0 : images.Count;
            IDataObject[] psSeriesRef = new IDataObject[imagesLength];
            int index = 0;

            foreach (KeyValuePair<string, IList<string>> instances in images)
            {
                // instances.Value[0] gets a SOPClassUID, instances.Value[1] gets us a
                // DicomSOPInstanceUID. Even if instances.Value[1] = null, instance.key is still 
                // a valid DicomSOPInstanceUID. This is for backward compatibility, There are 
                // images that may have been pulled from PACS prior to this change. replication images.

                IList<string> refValue = instances.Value;
                string sopClassUID = refValue[0];
                string newSOPInstanceUid;
                if (refValue.Count >= 2 && refValue[1] != null)
                {
                     newSOPInstanceUid = refValue[1];
                } 
                else
                {
                    newSOPInstanceUid = instances.Key;
                }

                psSeriesRef[index++] = PresentationStateUtilities.CreateImageReference(sopClassUID, newSOPInstanceUid, null, null, dataObjectFactory);
            }
            return psSeriesRef;
        }

        /// <summary>
        /// With a pull tree, it first loads PS info objects for each non-pulled series and runs
        /// them through CacheImageLUTs and the class map. If any LUTs are cached, it then adds
        /// modality and then VOI LUT items. Both passes always run, and the result is true if
        /// either added an item.
        /// </summary>
        private bool RepairLUTs(IDataObject presentationState, IList<IDataObject> nonPulledSeriesRef, IDataObjectFactory dataObjectFactory)
        {
            if(pullTree != null && nonPulledSeriesRef != null && nonPulledSeriesRef.Count>0)
            {
                for(int count = 0;count < nonPulledSeriesRef.Count ;count++)
                {
                    IDataObject currentNonPulledSeriesRef = nonPulledSeriesRef[count];
                    string seriesUID = DAIUtil.GetStringValue(currentNonPulledSeriesRef, ZennetoDictionaries.SeriesInstanceUID);
                    IList<IDataObject> psInfo = pullTree.GetPSInfoFromImages(seriesUID);
                    for (int countPsInfo = 0; psInfo != null && countPsInfo < psInfo.Count; countPsInfo++)
                    {
                        CacheImageLUTs(psInfo[countPsInfo]);

                        string sopClassUID = DAIUtil.GetStringValue(psInfo[countPsInfo], ZennetoDictionaries.SOPClassUID);
                        string newSOPInstanceUid = DAIUtil.GetStringValue(psInfo[countPsInfo], ZennetoDictionaries.SOPInstanceUID);
                        sopInstanceTosopClass[newSOPInstanceUid] = sopClassUID;
                    }
                }
            }

            bool modLUTrepairOccured = false;
            bool voiLUTrepairOccured = false;
            if (cachedModalityLUTs.Count > 0 || cachedVOILUTs.Count > 0)
            {
                // Series UID to per-image maps of this presentation state; here it is used only to
                // test whether an image UID appears under any series.
                IDictionary<string, IDictionary<string, GenericSet<int>>> seriesReferences = PresentationStateUtilities.BuildPSReferencesMap(presentationState, false); //8%

                // For each LUT tag, one aspect map per item of that LUT sequence, telling which
                // images that item already covers.
                IDictionary<uint, IDictionary<string, GenericSet<int>>[]> lutReferences = BuildLutsReferencesMap(presentationState); //5%
                
                // check for repair
                uint tag = ZennetoDictionaries.PresentationLUTModalityLUT; //Modality LUT
                IDictionary<string, GenericSet<int>>[] lutAspectReferences;
                // TryGetValue leaves null when the PS has no such LUT sequence; IsLUTRepair then
                // treats every referenced cached image as needing a LUT.
                lutReferences.TryGetValue(tag, out lutAspectReferences);
                modLUTrepairOccured = RepairLUTs(presentationState, seriesReferences, lutAspectReferences, tag, cachedModalityLUTs, dataObjectFactory);
             
                tag = ZennetoDictionaries.PresentationLUTVOILUT;
                lutReferences.TryGetValue(tag, out lutAspectReferences);
                voiLUTrepairOccured = RepairLUTs(presentationState, seriesReferences, lutAspectReferences, tag, cachedVOILUTs, dataObjectFactory);
            }
            if(modLUTrepairOccured)
                return true;
            else
                return voiLUTrepairOccured;

        }

        /// <summary>
        /// For each repair tag, reads the sequence through a DICOMCodec and maps each item to its
        /// aspect references. Tags that are absent, fail to read or have zero items get no entry.
        /// </summary>
        private IDictionary<uint, IDictionary<string, GenericSet<int>>[]> BuildLutsReferencesMap(IDataObject presentationState)
        {
            IDictionary<uint, IDictionary<string, GenericSet<int>>[]> lutReferences = new Dictionary<uint, IDictionary<string, GenericSet<int>>[]>();
            uint[] lutTags = PresentationStateUtilities.PresentationStateRepairTags;
            DICOMCodec codec = new DICOMCodec(presentationState);

            for (int count = 0; count < lutTags.Length; count++)
            {
                codec.Ok = true;
                IDataAttributeValue lutSequence = codec.GetAttributeValue(lutTags[count]);
                if (codec.Ok && lutSequence != null)
                {
                    int length = lutSequence.NrOfElements;
                    IDictionary<string, GenericSet<int>>[] lutAspectReferences = new IDictionary<string, GenericSet<int>>[length];
                    for (int j = 0; j < length; j++)
                    {
                        // Assumes the attribute value is an object array; each element becomes a
                        // map keyed by the image UIDs it references.
                        lutAspectReferences[j] = PresentationStateUtilities.BuildPsAspectReferencesMap(((IDataObjectArray)lutSequence).GetElement(j), true);
                    }
                    if (lutAspectReferences.Length > 0)
                    {
                        lutReferences[lutTags[count]] = lutAspectReferences;
                    }
                }
            }
            return lutReferences;
        }

        /// <summary>
        /// For each cached LUTInfo, collects references to its images that the PS shows but no LUT
        /// item covers, and adds one new LUT item under tag when at least one was found.
        /// </summary>
        private bool RepairLUTs(IDataObject presentationState, IDictionary<string, IDictionary<string, GenericSet<int>>> seriesReferences, IDictionary<string, GenericSet<int>>[] lutAspectReferences, uint tag, IList<LUTInfo> cachedImageLUTs, IDataObjectFactory dataObjectFactory)
        {
            bool returnValue = false;
            for(int count = 0;count < cachedImageLUTs.Count;count++)
            {
                LUTInfo imageLut = cachedImageLUTs[count];
                IDataObjectArray imageReferences = CreateLUTReferences(imageLut, seriesReferences, lutAspectReferences, dataObjectFactory);
                if (imageReferences.NrOfElements > 0)
                {
                    returnValue = true;
                    BuildLUTObject(presentationState, imageLut, imageReferences, tag, dataObjectFactory);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Fills reference slots from index 0 in the order of the LUTInfo's UID list, skipping UIDs
        /// the PS does not reference or that a LUT item already covers; the SOP class comes from
        /// the class map and stays null if unknown.
        /// </summary>
        private IDataObjectArray CreateLUTReferences(LUTInfo imageLUT, IDictionary<string, IDictionary<string, GenericSet<int>>> seriesReferences, IDictionary<string, GenericSet<int>>[] lutAspectReferences, IDataObjectFactory dataObjectFactory)
        {
            int elemCtr = 0;
            IList<string> imageUIDs = imageLUT.GetImageInstanceUIDs();
            IDataObjectArray imageReferences = DataItemsFactoryUtil.CreateIDataObjectArray(null);
            imageReferences.Init(imageUIDs.Count);
            for (int i = 0; i < imageUIDs.Count; i++)
            {
                string imageUID = imageUIDs[i];
                if (imageUID != null && IsLUTRepair(imageUID, seriesReferences, lutAspectReferences))
                {
                    string sopClassUid;
                    sopInstanceTosopClass.TryGetValue(imageUID, out sopClassUid);
                    imageReferences.SetElement(elemCtr++, PresentationStateUtilities.CreateImageReference(sopClassUid, imageUID, null, null, dataObjectFactory));
                }
            }

            return imageReferences;
        }

        /// <summary>
        /// True only if the image appears in the PS references and none of the existing LUT items
        /// references it. A null aspect map counts as covering; e.g. maps [{U2},{U3}] for image U
        /// give true, while [{U},{U3}] give false.
        /// </summary>
        private bool IsLUTRepair(string imageInstanceUID, IDictionary<string, IDictionary<string, GenericSet<int>>> seriesReferences, IDictionary<string, GenericSet<int>>[] lutAspectReferences)
        {
            if (!Exists(imageInstanceUID, seriesReferences))
                return false;
            
            if (lutAspectReferences != null)
            {
                for (int count = 0; count < lutAspectReferences.Length; count++)
                {
                    if (lutAspectReferences[count] == null || lutAspectReferences[count].ContainsKey(imageInstanceUID))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scans every cached series and stops at the first that holds the UID. The out value gets
        /// the duplicate UID only when a second list element exists; otherwise it stays null while
        /// the method still returns true.
        /// </summary>
        private bool Exists(string sopInstanceUID, IDictionary<string, IDictionary<string, IList<string>>> seriesToImages, out string newImageUID)
        {
            newImageUID = null;
            if (seriesToImages != null && sopInstanceUID != null)
            {
                foreach (IDictionary<string, IList<string>> images in seriesToImages.Values)
                {
                    if (images != null && images.ContainsKey(sopInstanceUID))
                    {
                        IList<string> duplicatedInstance = images[sopInstanceUID];
                        if (duplicatedInstance != null && duplicatedInstance.Count > 1)
                        {
                            newImageUID = duplicatedInstance[1];
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Key test across all series maps; the set values are not examined.
        /// </summary>
        private bool Exists(string sopInstanceUID, IDictionary<string, IDictionary<string, GenericSet<int>>> seriesToImages)
        {
            if (seriesToImages != null && sopInstanceUID != null)
            {
                foreach (IDictionary<string, GenericSet<int>> images in seriesToImages.Values)
                {
                    if (images != null && images.ContainsKey(sopInstanceUID))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the linear or non-linear class by whether the transform has LUT data, creates the
        /// item through the factory and encodes the transform into it with a DICOMCodec. Modality
        /// items also get their type string. The references are attached and the item is added to
        /// the PS; any other tag does nothing.
        /// </summary>
        private void BuildLUTObject(IDataObject presentationState, LUTInfo imageLUT, IDataObjectArray imageRefs, uint tag, IDataObjectFactory dataObjectFactory)
        {
            if (tag == ZennetoDictionaries.PresentationLUTModalityLUT)
            {
                string gltClassName;
                string gltLutType;
                if ((imageLUT.GetModalityLUT()).Luts == null)
                {
                    gltClassName = "LinearModalityGLTrafo";
                    gltLutType = "LINEARMODALITY";
                }
                else
                {
                    gltClassName = "NonLinearModalityGLTrafo";
                    gltLutType = "NL_MODALITY";
                }
                IDataObject modalityLUT = PresentationStateUtilities.CreateDataObject(gltClassName, dataObjectFactory);
                DICOMCodec codec = new DICOMCodec(modalityLUT);
                ModalityGLTrafo[] imageModLUT = new ModalityGLTrafo[] {imageLUT.GetModalityLUT()};
                codec.ModalityGLTrafos = imageModLUT;
                modalityLUT.SetString(ZennetoDictionaries.ModalityLUTType, DICOMVR.CS, new string[] {gltLutType});
                SetDataObjectArray(modalityLUT, tag, imageRefs, presentationState);
            }
            else if (tag == ZennetoDictionaries.PresentationLUTVOILUT)
            {
                string gltClassName;
                if ((imageLUT.GetVoiLUT()).Luts == null)
                {
                    gltClassName = "LinearVOIGLTrafo";
                }
                else
                {
                    gltClassName = "NonLinearVOIGLTrafo";
                }
                IDataObject voiLUT = PresentationStateUtilities.CreateDataObject(gltClassName, dataObjectFactory);
                DICOMCodec codec = new DICOMCodec(voiLUT);
                VOIGLTrafo[] imageVoiLUT = new VOIGLTrafo[] {imageLUT.GetVoiLUT()};
                codec.VOIGLTrafos = imageVoiLUT;
                SetDataObjectArray(voiLUT, tag, imageRefs, presentationState);
            }
        }

        /// <summary>
        /// Called only after RepairLUTs checked NrOfElements &gt; 0, so the end index length - 1 is
        /// never negative.
        /// </summary>
        private void SetDataObjectArray(IDataObject LUTToAdd, uint tag, IDataObjectArray imageReferencesArray, IDataObject presentationState)
        {
            int length = imageReferencesArray.NrOfElements;
            IDataObject[] imageReferences = imageReferencesArray.GetElementsRange(0, length - 1);
            LUTToAdd.SetDataObject(ZennetoDictionaries.ReferencedImageSequence, DICOMVR.SQ, (uint)OBTypeVR.OT, imageReferences);
            //Since the added LUT is not being created from a template, it has to be added explicitly
            PresentationStateUtilities.AddObjectByValue(tag, presentationState, LUTToAdd);
        }

        /// <summary>
        /// For every PS tag that holds series references, prunes each series item and writes the
        /// survivors back; when none survive, the tag is removed so no empty sequence remains.
        /// </summary>
        private void RemoveNonPulledObjectReferences(IDataObject presentationState)
        {
            uint[] seriesRefTags = PresentationStateUtilities.PSTagsWithSeriesReference;
            for (int count = 0; count < seriesRefTags.Length; count++)
            {
                IDataObjectArray referencedSeriesSQ = (IDataObjectArray)DataObjectToolkit.GetAttributeValue(presentationState, seriesRefTags[count]);
                if (referencedSeriesSQ != null)
                {
                    referencedSeriesSQ = UpdateSequence(referencedSeriesSQ);
                    int length = referencedSeriesSQ.NrOfElements;
                    if (length > 0)
                    {
                        IDataObject[] referencedSeries = referencedSeriesSQ.GetElementsRange(0, length - 1);
                        presentationState.SetDataObject(seriesRefTags[count],
                                    DICOMVR.SQ, (uint)OBTypeVR.OT,
                                    referencedSeries);
                    }
                    else
                    {
						if (presentationState.HasAttribute(seriesRefTags[count]))
							presentationState.RemoveTag(seriesRefTags[count]);						
                    }
                }
            }
        }

        /// <summary>
        /// This removes non-pulled sequences and pulls and then updates the referenced images.
        /// </summary>
        /// <param name="sequence"></param>
        /// <returns></returns>
        private IDataObjectArray UpdateSequence(IDataObjectArray sequence)
        {
            // An item is removed when its image sequence empties after pruning. Otherwise its
            // volume sequence is pruned, but for items with a series UID the result is replaced by
            // whether the image sequence is missing or empty. Removed items are dropped from the
            // array.
            int length = sequence.NrOfElements;

            for (int j = 0; j < length; j++)
            {
                IDataObject currentSequence = sequence.GetElement(j);
                bool remove = UpdateCurrentSequence(currentSequence, ZennetoDictionaries.ReferencedImageSequence);
                if (!remove)
                {
                    remove = UpdateCurrentSequence(currentSequence, ZennetoDictionaries.ReferencedVolumeSequence);
                    
                    // images in series or even the series themselves can become 
                    // empty after updating. If the referenced image sequence is empty remove
                    // the series.
                    if (currentSequence.HasAttribute(ZennetoDictionaries.SeriesInstanceUID))
                    {
                        IDataObject[] referencedImages = DAIUtil.GetDataObjectArrayValue(currentSequence, ZennetoDictionaries.ReferencedImageSequence);
                        remove = referencedImages == null || referencedImages.Length == 0;
                    }
                }
                
                if (remove)
                {
                    sequence = DICOMCodecUtils.RemoveFromObjectArray(sequence, currentSequence);
                    // Removal shifts later elements down, so the index steps back and the bound
                    // shrinks to revisit the slot; e.g. removing element 1 of 4 makes the old
                    // element 2 the next checked at index 1.
                    j--;
                    length--;
                }
            }
            return sequence;
        }

        /// <summary>
        /// Prunes the image references under tag and writes them back; returns true when nothing
        /// survives, leaving the attribute unwritten. A missing attribute returns false.
        /// </summary>
        private bool UpdateCurrentSequence(IDataObject currentSequence, uint tag)
        {
            bool remove = false;
            IDataObjectArray sequenceData = (IDataObjectArray)DataObjectToolkit.GetAttributeValue(currentSequence, tag);
            if (sequenceData != null)
            {
                sequenceData = UpdateImageReferences(sequenceData);
                int length = sequenceData.NrOfElements;
                if (length != 0)
                {
                    IDataObject[] referencedSeries = sequenceData.GetElementsRange(0, length - 1);
                    currentSequence.SetDataObject(tag, DICOMVR.SQ, (uint)OBTypeVR.OT, referencedSeries);
                }
                else
                {
                    remove = true;
                }
            }
            return remove;
        }

        /// <summary>
        /// Keeps a reference if its UID is an original key in any cached series or appears in the
        /// class map, rewriting it to the duplicate UID when one was recorded; all other references
        /// are removed.
        /// </summary>
        private IDataObjectArray UpdateImageReferences(IDataObjectArray referencedImages)
        {
            int length = referencedImages.NrOfElements;
            for (int i = 0; i < length; i++)
            {
                IDataObject currentSequence = referencedImages.GetElement(i);
                string sopInstanceUID = DAIUtil.GetStringValue(currentSequence, ZennetoDictionaries.ReferencedSopInstanceUID);
                string newImageUID;
                // If the current object is not in the new structure and is not a pulled object then remove it from structure.
                // check if it exists in the map for reasons that the referenced image is not in the map but has been pulled.
                if (!Exists(sopInstanceUID, seriesToPulledImages, out newImageUID) && !sopInstanceTosopClass.ContainsKey(sopInstanceUID))
                {
                    // Same index adjustment as in UpdateSequence, so the element shifted into slot
                    // i is still checked.
                    referencedImages = DICOMCodecUtils.RemoveFromObjectArray(referencedImages, currentSequence);

                    length--;
                    i--;
                }
                else if (newImageUID != null)
                {
                    // Rewrites an original UID to its pulled duplicate, so pruned presentation
                    // states point at the copies.
                    DAIUtil.SetStringValue(currentSequence, ZennetoDictionaries.ReferencedSopInstanceUID, newImageUID);
                }
            }
            return referencedImages;
        }
    }
}
