/*
 * Feeds a consumer image elements, their presentation states and private objects one at a time,
 * from lists handed to Init. GetNextImageElement walks the image list. Through
 * PreparePullFrameObjects and PullNextFrameObject it expands multi-frame objects into frames,
 * voxels or generated single-frame images before it moves on. The PresentationState getter, read
 * for the current element, picks a state in one of two ways: GetReferingPS looks it up in a map
 * keyed by SOP or series UID, and GetPreferredPS scans forward through the list. GetReferingPS can
 * set resendCurrentImage so that the same image is returned again for each further state.
 * NextPrivateElement drains the private objects and VolumeSet children, sharing the leafIndex
 * cursor with the image walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.Process;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    public class MIPPreProcessor : IPreProcessor
    {
        /// <summary>
        /// Source image list. When writable, its entries are removed as they are pulled; when
        /// read-only, they are only indexed through leafIndex.
        /// </summary>
        private IList images;
        private IList presentationStateList;
        private IDataObject currentImageElement;
        private string imageSopInstanceUid;
        private string imageSeriesUid;
        private int currentFrameNr;
        private IList frameList;
        private int currentVoxelNr;
        private IList voxelList;
        private int currentSFImageNr;
        private IList sfImageList;
        private IReferenceConversion referenceConverter;
        private IList privateObjects;
        /// <summary>
        /// Read position shared by the image list and the private object list. In writable lists it
        /// stays put because each pulled entry is removed, and it is reset to 0 when either list
        /// runs out.
        /// </summary>
        private int leafIndex;
        /// <summary>
        /// Set once PreparePullFrameObjects has set up the converter; from then on, presentation
        /// states and private objects are passed through ConvertMFReference2SFReference.
        /// </summary>
        private bool mfReferenceConversionNeeded;
        internal Zentevik.EvvaVex.Private.Interfaces.Config.Setting.ITransferSettings transferSettings;
        private bool applyPreferredPS;
        private bool findPreferredPS;

        /// <summary>
        /// True in the processing modes listed in Init when ApplyPreferredPS is off; it makes
        /// PresentationState use GetReferingPS instead of GetPreferredPS.
        /// </summary>
        private bool resendImage;
        /// <summary>
        /// Set by GetReferingPS while more referring states remain, so GetNextImageElement returns
        /// the same image again for each of them.
        /// </summary>
        private bool resendCurrentImage;
        /// <summary>
        /// Makes PresentationState return currentPS unchanged; it is set for every frame after the
        /// first of a frame list.
        /// </summary>
        private bool resendCurrentPS;

        private IDataObject currentPS;
        /// <summary>
        /// Maps a referenced SOP instance UID, or a series UID for series items without image
        /// references, to the states that refer to it; both kinds of key share this dictionary.
        /// </summary>
        private Dictionary<string, IList<IDataObject>> psReferenceMap;
        private IEnumerator<IDataObject> psListReferringToImage;
        private IEnumerator<IDataObject> psListReferringToSeries;
        /// <summary>
        /// Next index into presentationStateList, advanced both by the scan in GetPreferredPS and
        /// by the sequential fallback in PresentationState.
        /// </summary>
        private int psIndex;

        private IList privateChildren;
        private int privateChildNr;
        /// <summary>
        /// Makes GetReferingPS build psReferenceMap once, on its first call after Init.
        /// </summary>
        private bool firstAccessToPS = true;

        public bool Init(IList theImages, IList thePrivateObjects, IList thePresentationStates,
            Zentevik.EvvaVex.Private.Interfaces.Config.Setting.ITransferSettings theTransferSettings,
            IDataObject inParamsObject)
        {
            images = theImages;
            presentationStateList = thePresentationStates;
            privateObjects = thePrivateObjects;
            transferSettings = theTransferSettings;
            applyPreferredPS = transferSettings.ApplyPreferredPS;
            findPreferredPS = transferSettings.FindPreferredPS;

            // Default when there are no images; 2 is not among the resend modes, so resendImage
            // ends up false.
            int processingMode = 2;

            if (images != null && images.Count != 0)
            {
                // The first image seeds the UIDs and the processing mode; GetNextImageElement
                // overwrites the UIDs when it pulls an Image.
                currentImageElement = (IDataObject) images[0];
                imageSopInstanceUid = FrameUtilities.GetSOPInstanceUID(currentImageElement);
                imageSeriesUid = FrameUtilities.GetSeriesInstanceUID(currentImageElement);
                processingMode = transferSettings.GetProcessingMode(currentImageElement);
            }

            // Resets state selection so that a reused instance rebuilds its map and enumerators;
            // the map is cleared by replacing it.
            psIndex = 0;
            firstAccessToPS = true;
            psListReferringToImage = null;
            psListReferringToSeries = null;
            psReferenceMap = new Dictionary<string, IList<IDataObject>>();
            resendImage = processingMode == 0
                          || processingMode == 1
                          || processingMode == 5
                          || processingMode == 12
                          || processingMode == 13;

            // With ApplyPreferredPS on, state selection goes through GetPreferredPS whenever there
            // is a current image.
            resendImage = resendImage && !applyPreferredPS; //For multiple preferred PS

            return true;
        }

        /// <summary>
        /// Returns the next element to send, or null once the image list is used up. lastFrame is
        /// set on the last child of an expanded object and on a Frame that ends the list.
        /// </summary>
        public virtual IDataObject GetNextImageElement(ref bool lastFrame)
        {
            lastFrame = false;

            // Pending frames, voxels or generated single-frame images of the current object are
            // sent before the list advances.
            if ((frameList != null && frameList.Count != 0)
                || (voxelList != null && voxelList.Count != 0)
                || (sfImageList != null && sfImageList.Count != 0))
            {
                return PullNextFrameObject(ref lastFrame);
            }

            // Cleared only when no expanded children are pending, so a new element starts with a
            // fresh state choice.
            resendCurrentPS = false;

            // GetReferingPS asked for this image again, so it is expanded once more, or returned
            // as is, without advancing the list.
            if (resendCurrentImage)
            {
                if (PreparePullFrameObjects(currentImageElement))
                {
                    return GetNextImageElement(ref lastFrame);
                }
                return currentImageElement;
            }

            // End of list: clears the image state and the shared cursor, so NextPrivateElement
            // starts at index 0 of its own list.
            if (images == null || leafIndex == images.Count)
            {
                images = null;
                leafIndex = 0;
                imageSopInstanceUid = null;
                currentImageElement = null;
                return null;
            }

            IDataObject retDataObject = null;

            // Read-only lists are walked by index. Writable ones are consumed at leafIndex, which
            // then stays put.
            if (images.IsReadOnly)
            {                
                retDataObject = (IDataObject) images[leafIndex++];
            }
            else
            {                
                retDataObject = (IDataObject) images[leafIndex];
                images.RemoveAt(leafIndex);
            }

           if (retDataObject.IsKindOfType("Frame"))
            {
                // A Frame is last when no entry follows it. With a writable list [F1, F2], pulling
                // F2 removes it, so Count becomes 0 and equals leafIndex 0.
                if (images.Count == leafIndex)
                {
                    lastFrame = true;
                }                
            }

           // A new Image clears the enumerators, so GetReferingPS looks up references for this
           // image and its series afresh.
           if (retDataObject.IsKindOfType("Image"))
           {
               resendCurrentPS = false;
               imageSopInstanceUid = FrameUtilities.GetSOPInstanceUID(retDataObject);
               imageSeriesUid = FrameUtilities.GetSeriesInstanceUID(retDataObject);
               psListReferringToImage = null;
               psListReferringToSeries = null;
           }

            currentImageElement = retDataObject;
            // When the element expands into children, the recursion returns its first child
            // instead of the element itself.
            if (PreparePullFrameObjects(retDataObject))
            {
                return GetNextImageElement(ref lastFrame);
            }
            Log.LogDebug(LogEvent.zennetoProcessor, "GetNextImageElement : Image SOP UID: " + imageSopInstanceUid);
            return retDataObject;
        }

        /// <summary>
        /// Returns the state to pair with the element last returned by GetNextImageElement, or null
        /// if Init got no state list.
        /// </summary>
        public virtual IDataObject PresentationState
        {
            get
            {
                IDataObject ps = null;

                if (presentationStateList == null)
                {
                    return null;
                }

                // Frames after the first of a multi-frame object reuse the state chosen for the
                // first frame without moving any enumerator.
                if (resendCurrentPS && currentPS != null)
                {
                    return currentPS;
                }

                if (currentImageElement != null)
                {
                    if (resendImage)
                    {
                        ps = GetReferingPS();
                    }
                    else
                    {
                        ps = GetPreferredPS();
                    }
                }
                else
                {
                    // Without a current image, states are handed out in list order, one per read,
                    // starting from psIndex.
                    if (presentationStateList != null && psIndex < presentationStateList.Count)
                    {
                        ps = (IDataObject)presentationStateList[psIndex];
                        psIndex++;
                    }
                }
                // After single-frame images have been generated, references to the multi-frame
                // object are rewritten through the converter; the flag passed follows
                // SupportsPresentationStates.
                if (mfReferenceConversionNeeded && ps != null)
                {
                    if (transferSettings.SupportsPresentationStates)
                    {
                        ps = referenceConverter.ConvertMFReference2SFReference(ps, true);
                    }
                    else
                    {
                        ps = referenceConverter.ConvertMFReference2SFReference(ps, false);
                    }
                }
                // Remembered for the resendCurrentPS case.
                currentPS = ps;
                return ps;
            }
        }

        public virtual IList PresentationStateList
        {
            get { return presentationStateList; }
        }

        /// <summary>
        /// Returns private objects one by one, then null once the list is used up. Each VolumeSet
        /// is returned first, followed by its children, before the next object.
        /// </summary>
        public virtual IDataObject NextPrivateElement
        {
            get
            {
                if (privateChildren != null && privateChildren.Count != 0)
                {
                    // Children are returned as they are, without MF reference conversion.
                    return PullNextPrivateChild();
                }

                // Same end-of-list and cursor handling as the image walk, using the shared
                // leafIndex.
                if (privateObjects == null || leafIndex == privateObjects.Count)
                {
                    privateObjects = null;
                    leafIndex = 0;
                    return null;
                }

                IDataObject pulledDataObject = null;

                if (privateObjects.IsReadOnly)
                {                    
                    pulledDataObject = (IDataObject) privateObjects[leafIndex++];
                }
                else
                {
                    pulledDataObject = (IDataObject)privateObjects[leafIndex];
                    privateObjects.RemoveAt(leafIndex);
                }

                IDataObject retDataObject = pulledDataObject;

                //Make sure you traverse through children
                if (retDataObject.IsKindOfType("VolumeSet"))
                {
                    privateChildren =
                        (retDataObject as IHierarchicalDataObject).Children;
                    if (privateChildren != null)
                    {
                        privateChildNr = 0;
                    }
                }

                if (mfReferenceConversionNeeded)
                {
                    retDataObject = referenceConverter.ConvertMFReference2SFReference(retDataObject, true);
                }

                return retDataObject;
            }
        }

        /// <summary>
        /// Builds psReferenceMap from every state's Referenced Series Sequence. A series item with
        /// no image references files the state under the series UID; otherwise the state is filed
        /// under each referenced SOP UID. Example: state A referring to series S with no images,
        /// and state B referring to images I1 and I2, give S→[A], I1→[B] and I2→[B]. A state that
        /// refers to the same key twice is listed twice.
        /// </summary>
        private void GeneratePSReferenceMap()
        {
            if (presentationStateList != null)
            {
                Log.LogDebug(LogEvent.zennetoProcessor,
                             "*************** Start Populating PS reference MAP");
                for (int i = 0; i < presentationStateList.Count; i++)
                {
                    IDataObject[] refernceSeriesSq =
                        DAIUtil.GetDataObjectArrayValue((IDataObject)presentationStateList[i], Tags.ReferencedSeriesSequence);
                    Log.LogDebug(LogEvent.zennetoProcessor, "PS UID: " +
                        DAIUtil.GetStringValue((IDataObject)presentationStateList[i], Tags.SOPInstanceUID));                                
                    // A state without the sequence adds nothing to the map.
                    for (int j = 0; refernceSeriesSq != null && j < refernceSeriesSq.Length; j++)
                    {
                        string seriesUID =
                            DAIUtil.GetStringValue(refernceSeriesSq[j], Tags.SeriesInstanceUID);
                        Log.LogDebug(LogEvent.zennetoProcessor,
                                     "referenced Series :" + seriesUID);
                        IDataObject[] referencedImageSq =
                            DAIUtil.GetDataObjectArrayValue(refernceSeriesSq[j], Tags.ReferencedImageSequence);

                        if (referencedImageSq == null || referencedImageSq.Length == 0)
                        {
                            IList<IDataObject> psList = null;
                            if (!psReferenceMap.TryGetValue(seriesUID, out psList))
                            {
                                psList = new List<IDataObject>();
                            }
                            psList.Add((IDataObject)presentationStateList[i]);
                            psReferenceMap[seriesUID] = psList;
                        }
                        else
                        {
                            for (int k = 0; k < referencedImageSq.Length; k++)
                            {
                                string referencedSopUID =
                                    DAIUtil.GetStringValue(referencedImageSq[k], Tags.ReferencedSOPInstanceUID);
                                Log.LogDebug(LogEvent.zennetoProcessor,
                                             "referenced SOP UID :" + referencedSopUID);

                                IList<IDataObject> psList = null;
                                if (!psReferenceMap.TryGetValue(referencedSopUID, out psList))
                                {
                                    psList = new List<IDataObject>();
                                }
                                psList.Add((IDataObject)presentationStateList[i]);
                                psReferenceMap[referencedSopUID] = psList;
                            }
                        }
                    }
                }
                Log.LogDebug(LogEvent.zennetoProcessor,
                             "*************** Done Populating PS reference MAP");
            }
        }

        /// <summary>
        /// Returns the next state that refers to the current image, then those that refer to its
        /// series, using enumerators kept between calls. resendCurrentImage tells
        /// GetNextImageElement whether another state is still waiting for this image.
        /// </summary>
        private IDataObject GetReferingPS()
        {
            IDataObject referingPS = null;
            if (firstAccessToPS)
            {
                firstAccessToPS = false;
                GeneratePSReferenceMap();
            }

            // The image enumerator is rebuilt only when no resend is pending, so repeated calls
            // for the same image continue where the last call stopped.
            if ((psListReferringToImage == null || !resendCurrentImage) && imageSopInstanceUid != null)
            {
                IList<IDataObject> psList = null;
                if (psReferenceMap.TryGetValue(imageSopInstanceUid, out psList))
                {
                    psListReferringToImage = psList.GetEnumerator();
                    psListReferringToImage.MoveNext();
                }
            }
            // Current is taken first; MoveNext then decides whether the image must be sent again
            // for the next state.
            if (psListReferringToImage != null && psListReferringToImage.Current != null)
            {
                referingPS = psListReferringToImage.Current;
                if (psListReferringToImage.MoveNext())
                {
                    resendCurrentImage = true;
                }
                else
                {
                    resendCurrentImage = false;
                }
            }

            // Series-level states are reached only when no image-level state is pending or a
            // series enumerator is already open. Example: image X has image-level P1 and P2 and
            // series-level Q1. The calls return P1, P2 and then Q1, with resendCurrentImage true
            // after the first two and false after Q1.
            if (psListReferringToSeries != null || !resendCurrentImage)
            {
                if (psListReferringToSeries == null)
                {
                    IList<IDataObject> psList = null;
                    // Opening the series list already moves to its first entry and asks for a
                    // resend; that state is returned now only if no image-level state was taken on
                    // this call.
                    if (psReferenceMap.TryGetValue(imageSeriesUid, out psList))
                    {
                        psListReferringToSeries = psList.GetEnumerator();
                        if (psListReferringToSeries.MoveNext())
                        {
                            resendCurrentImage = true;
                        }
                        else
                        {
                            resendCurrentImage = false;
                        }
                    }
                }
                if (referingPS == null && psListReferringToSeries != null
                    && psListReferringToSeries.Current != null)
                {
                    referingPS = psListReferringToSeries.Current;
                    if (psListReferringToSeries.MoveNext())
                    {
                        resendCurrentImage = true;
                    }
                    else
                    {
                        resendCurrentImage = false;
                    }
                }
            }

            if (referingPS != null)
            {
                Log.LogDebug(LogEvent.zennetoProcessor,
                             "GetReferingPS: PS UID :" + DAIUtil.GetStringValue(referingPS, Tags.SOPInstanceUID) + "Image UID :" + imageSopInstanceUid + "Series UID:" +
                             imageSeriesUid);
            }
            else
            {
                Log.LogDebug(LogEvent.zennetoProcessor, "GetReferingPS: NO PS for Image UID :" + imageSopInstanceUid + "Series UID:" +
                             imageSeriesUid);
                //For frames without a referring PS, fall back to the first PS in the list
                if (currentImageElement != null && currentImageElement.IsKindOfType("Frame") && PresentationStateList.Count != 0)
                {
                    referingPS = (IDataObject)PresentationStateList[0];
                }
            }
            return referingPS;
        }

        /// <summary>
        /// Returns a state for the current image's SOP UID, or null. It first checks
        /// psReferenceMap, then scans the list from psIndex, stopping at the first state whose
        /// references match the image case-insensitively.
        /// </summary>
        private IDataObject GetPreferredPS()
        {
            bool isPreferred = false;
            IDataObject preferredPS = null;
            if (imageSopInstanceUid != null)
            {
                IList<IDataObject> psList = null;
                if (psReferenceMap.TryGetValue(imageSopInstanceUid, out psList))
                {
                    preferredPS = psList[0];
                }

                //Couldn't evaluate in one pass, redo it for the main list.
                if (preferredPS == null && presentationStateList != null)
                {
                    for (int i = psIndex; i < presentationStateList.Count; i++)
                    {
                        IDataObject[] referencedImageObjectArray =
                            PresentationStateUtilities.GetAllImageReferences((IDataObject)presentationStateList[i]);
                        foreach (IDataObject referencedImageObject in referencedImageObjectArray)
                        {
                            string referencedSopUid = DAIUtil.GetStringValue(referencedImageObject,
                                                                             Tags.ReferencedSOPInstanceUID);
                            if (String.Compare(imageSopInstanceUid, referencedSopUid, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                isPreferred = true;
                            }

                            // Only the first state seen for a SOP UID is recorded, so later map
                            // lookups return the earliest scanned state.
                            if (!psReferenceMap.TryGetValue(referencedSopUid, out psList))
                            {
                                psList = new List<IDataObject>();
                                psList.Add((IDataObject)presentationStateList[i]);
                                psReferenceMap[referencedSopUid] = psList;
                            }
                        }
                        // Scanned states are skipped on later calls. Example: with [A→I1, B→I2], a
                        // call for I2 scans A (I1→A, psIndex 1) and B (I2→B, psIndex 2) and
                        // returns B; a later call for I1 finds A in the map.
                        psIndex++;

                        if (isPreferred)
                        {
                            preferredPS = (IDataObject)presentationStateList[i];
                            break;
                        }
                    }
                }
            }
            return preferredPS;
        }

        /// <summary>
        /// Pops the next pending child: generated single-frame images first, then voxels of the
        /// current spectroscopy frame, then frames. After its last entry, each list is set to null
        /// and its counter to 0.
        /// </summary>
        private IDataObject PullNextFrameObject(ref bool lastFrame)
        {
            if (sfImageList != null && sfImageList.Count != 0)
            {
                IDataObject sfImage = (IDataObject) sfImageList[currentSFImageNr];
                currentSFImageNr++;
                if (currentSFImageNr == sfImageList.Count)
                {
                    sfImageList = null;
                    currentSFImageNr = 0;
                    // Unlike the last voxel, the last single-frame image sets lastFrame.
                    lastFrame = true;
                }
                return sfImage;
            }

            if (voxelList != null && voxelList.Count != 0)
            {
                IDataObject voxel = (IDataObject) voxelList[currentVoxelNr];
                currentVoxelNr++;
                if (currentVoxelNr == voxelList.Count)
                {
                    voxelList = null;
                    currentVoxelNr = 0;
                }
                return voxel;
            }

            if (frameList != null && frameList.Count != 0)
            {
                IDataObject frame = (IDataObject) frameList[currentFrameNr];

                // A spectroscopy frame queues its children as voxels; the frame is returned now
                // and its voxels on the next calls, ahead of the next frame.
                if (frame.IsKindOfType("SpectroscopyFrame"))
                {
                    if (frame is IHierarchicalDataObject)
                    {
                        voxelList = (frame as IHierarchicalDataObject).Children;
                    }

                    if (voxelList != null)
                    {
                        currentVoxelNr = 0;
                    }
                }

                currentFrameNr++;
                // The current PS is resent for every frame except the first one.
                resendCurrentPS = true;
                if (currentFrameNr == 1)
                {
                    resendCurrentPS = false;
                }
                if (currentFrameNr == frameList.Count)
                {
                    frameList = null;
                    currentFrameNr = 0;
                    lastFrame = true;
                }
                return frame;
            }

            return null;
        }

        /// <summary>
        /// Returns children of the current VolumeSet in order and drops the list after the last
        /// one.
        /// </summary>
        private IDataObject PullNextPrivateChild()
        {
            if (privateChildren != null && privateChildren.Count != 0)
            {
                IDataObject privateChild = (IDataObject) privateChildren[privateChildNr];
                privateChildNr++;
                if (privateChildNr == privateChildren.Count)
                {
                    privateChildren = null;
                    privateChildNr = 0;
                }

                return privateChild;
            }

            return null;
        }

        /// <summary>
        /// Queues the children of a pulled object and returns true when the caller should send its
        /// first child instead of the object itself.
        /// </summary>
        private bool PreparePullFrameObjects(IDataObject pulledDataObject)
        {
            if (pulledDataObject.HasAttribute((uint)Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataChannel.DataItemUID.ReferencedSFImageSequence))
            {
                // The multi-frame object's UID is read before expansion so the converter can map
                // its references onto the generated images.
                string mfSopInstanceUid = DAIUtil.GetStringValue(pulledDataObject, Tags.SOPInstanceUID);
                sfImageList = MultiFrameUtils.GenerateSFImages(pulledDataObject);
                if (sfImageList != null)
                {
                    currentSFImageNr = 0;
                    // The converter is created through the Broker on first need and reused for
                    // later objects.
                    if (referenceConverter == null)
                    {
                        referenceConverter =
                            (IReferenceConversion)Broker.CreateInstance("IReferenceConversion", "DEFAULT");
                    }
                    // The SOP class of the first generated image becomes the converter's target
                    // reference.
                    referenceConverter.SFReference =
                        DAIUtil.GetStringValue((IDataObject) sfImageList[0], DataSetTags.SOP_CLASS_UID);
                    referenceConverter.SetMappingForMFReference(sfImageList, mfSopInstanceUid);
                    mfReferenceConversionNeeded = true;
                    return true;
                }
            }
            else
            {
                if (MultiFrameUtils.IsMultiFrameImage(pulledDataObject)
                    || MultiFrameUtils.IsEnhancedSpectroscopy(pulledDataObject))
                {
                    if (pulledDataObject is IHierarchicalDataObject)
                    {
                        frameList = (pulledDataObject as IHierarchicalDataObject).Children;
                        if (frameList == null || frameList.Count == 0)
                        {
                            // Empty children on a persistent object trigger Load and a second read
                            // of the children.
                            if (pulledDataObject is IPersistentDataObject)
                            {
                                (pulledDataObject as IPersistentDataObject).Load();
                                frameList = (pulledDataObject as IHierarchicalDataObject).Children;
                            }
                        }
                    }

                    if (frameList != null)
                    {
                        currentFrameNr = 0;
                        // Enhanced spectroscopy returns false, so the object itself is sent first;
                        // the frameList now set makes the following calls pull its frames.
                        if (!MultiFrameUtils.IsEnhancedSpectroscopy(pulledDataObject))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
