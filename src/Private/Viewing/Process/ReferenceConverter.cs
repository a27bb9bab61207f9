/*
 * Rewrites the image references inside SR, KOS and presentation state data objects between SF and
 * MF form, in both directions. Callers first fill lookup tables: SF instance UID to MF instance
 * UID, MF instance UID to a frame-number-to-SF-UID table, MF instance UID to SOP class, and per-SF
 * frame numbers. The conversion methods then walk the known sequence tags of an object, recurse
 * into nested items, and rebuild each reference sequence from those tables. Most tables are
 * static, so every instance shares them, and they can be swapped as a set per patient through
 * ActivePatientID and CacheHashMapping. The two per-SF frame tables are instance fields, and
 * patient switching leaves them in place.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using System;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// Converter of SF references to MF references and vice versa
    /// </summary>
    public class ReferenceConverter : IReferenceConversion
    {
        /// <summary>
        /// The two SF frame tables are created per instance, and the SF reference class gets its
        /// default value here; the MF class UID has its own static default.
        /// </summary>
        public ReferenceConverter()
        {
            sfImage2FrameNumberMapping = new System.Collections.Hashtable();
            sfFrame2MFFrameMapping = new System.Collections.Hashtable();
            // SFReference can replace this value later; it is written into each SF reference item
            // that ConvertMFReferenceSequence2SF creates.
            sfRefSOPClassUID = "1.2.840.10008.5.1.4.1.1.4";
        }
        #region IReferenceConversion Members
        /// <summary>
        /// set Reference for SF  
        /// </summary>
        public string SFReference
        {
            set
            {
                // A null value is ignored, so the UID already in use is kept.
                if (value != null)
                {
                    sfRefSOPClassUID = value;
                }
            }
        }
        /// <summary>
        /// set Reference for MF  
        /// </summary>
        public string MFReference
        {
            set
            {
                // A null value is ignored. mfRefSOPClassUID is static, so a non-null value here
                // changes the MF class for every instance, not just this one.
                if (value != null)
                {
                    mfRefSOPClassUID = value;
                }
            }
        }
        /// <summary>
        /// ConvertSFReference2MFReference: Convert SF  to MF Reference
        /// </summary>
        /// <param name="dataObject">To be converted SF Reference</param>
        /// <param name="storeSettings">Transfer settings</param>
        /// <param name="dataDictionary">DataDictionary for SOP type mapping</param>
        /// <param name="sourceConnection">connection to source database</param>
        /// <param name="referencesConverted">out boolean parameter to set if reference is converted</param>
        /// <returns>Converted SF to MF</returns>
        public virtual IDataObject ConvertSFReference2MFReference(IDataObject dataObject, IDataObject storeSettings,
            IDataDictionary dataDictionary, IDataRepositoryConnection sourceConnection, out bool referencesConverted)
        {
            // Set to false first so that it has a defined value on every return path, including
            // the early ones.
            referencesConverted = false;
            if (dataObject == null)
            {
                return dataObject;
            }
            if (LogEvent.referenceConverter.isOn)
            {
                Log.LogInfo(LogEvent.referenceConverter, "Starting conversion of " + dataObject.Type + " dataObject from SF to MF.");
            }
            // TransferSettings and the SOP type mapping are only needed in the SF to MF direction,
            // where they decide which references may be converted.
            TransferSettings transferSettings = new TransferSettings(storeSettings);
            // The data dictionary must also implement ISopTypeMapping. Otherwise this cast throws
            // InvalidCastException before any attribute is touched.
            ISopTypeMapping sopTypeMapping = (ISopTypeMapping)dataDictionary;
            // Only these four composite types are handled as SR-like objects. Their references are
            // found by recursing through the single tag listed in srDocumentTags.
            if (dataObject.IsKindOfType("BSRComposite")
                || dataObject.IsKindOfType("CSRComposite")
                || dataObject.IsKindOfType("ESRComposite")
                || dataObject.IsKindOfType("KOSDComposite"))
            {
                // The object is changed in place. referencesConverted becomes true when any pass
                // finds its reference sequence present, even if every item in it was retained
                // unchanged.
                for (int idx = 0; idx < srDocumentTags.Length; idx++)
                {
                    if (ConvertSRSequenceAttribute(srDocumentTags[idx], dataObject, transferSettings,
                        sopTypeMapping, sourceConnection, true, false))
                    {
                        referencesConverted = true;
                    }
                }
            }
            else if (dataObject.IsKindOfType("PSComposite")
                || IsPrivatePSComposite(dataObject))
            {
                // Each of the ten presentation state tags is tried in turn. Tags that are absent
                // on the object are skipped inside ConvertPSSequenceAttribute.
                for (int idx = 0; idx < presentationStateTags.Length; idx++)
                {
                    if (ConvertPSSequenceAttribute(presentationStateTags[idx], dataObject,
                        transferSettings, sopTypeMapping, sourceConnection, true, false))
                    {
                        referencesConverted = true;
                    }
                }
            }
            else
            {
                // Any other type is returned unchanged, and referencesConverted stays false.
                if (LogEvent.referenceConverter.isOn)
                {
                    Log.LogInfo(LogEvent.referenceConverter, "Reference conversion can not be done for " + dataObject.Type + " dataObject from SF to MF.");
                }
                return dataObject;
            }
            if (LogEvent.referenceConverter.isOn)
            {
                Log.LogInfo(LogEvent.referenceConverter, "Completed conversion of " + dataObject.Type + " dataObject from SF to MF.");
            }
            return dataObject;
        }
        /// <summary>
        /// ConvertMFReference2SFReference: Convert MF  to SF Reference
        /// </summary>
        /// <param name="dataObject">To be converted MF Reference</param>
        /// <param name="validateReferenceSequence">reference validation for active patient</param>
        /// <returns>Converted MF to SF</returns>
        public virtual IDataObject ConvertMFReference2SFReference(IDataObject dataObject, bool validateReferenceSequence)
        {
            // A null input is returned as it is, before any logging.
            if (dataObject == null)
            {
                return dataObject;
            }
            if (LogEvent.referenceConverter.isOn)
            {
                Log.LogInfo(LogEvent.referenceConverter, "Starting conversion of " + dataObject.Type + " dataObject from MF to SF.");
            }
            // In this direction, SR and KOS documents are matched by their document type names
            // rather than the composite names used for SF to MF.
            if (dataObject.IsKindOfType("SRDocument")
                || dataObject.IsKindOfType("KOSDocument"))
            {
                // The sequences are rewritten on the object returned by CopyDataObject, and that
                // object is returned, so the caller must use the return value. The boolean results
                // of the conversion passes are not used here.
                dataObject = DataItemsFactoryUtil.CopyDataObject(dataObject, null, null);
                for (int idx = 0; idx < srDocumentTags.Length; idx++)
                {
                    // The transfer settings, type mapping and connection are passed as null. The
                    // MF to SF branch of the helpers never reads them.
                    ConvertSRSequenceAttribute(srDocumentTags[idx], dataObject, null, null, null, false, validateReferenceSequence);
                }
            }
            else if (dataObject.IsKindOfType("PresentationState"))
            {
                // Presentation states get the same handling as SR documents: copy first, then try
                // each presentation state tag.
                dataObject = DataItemsFactoryUtil.CopyDataObject(dataObject, null, null);
                for (int idx = 0; idx < presentationStateTags.Length; idx++)
                {
                    ConvertPSSequenceAttribute(presentationStateTags[idx], dataObject, null, null, null, false, validateReferenceSequence);
                }
            }

            // Objects of other types skip both branches and are returned as passed in.
            if (LogEvent.referenceConverter.isOn)
            {
                Log.LogInfo(LogEvent.referenceConverter, "Completed conversion of " + dataObject.Type + " from MF to SF.");
            }

            return dataObject;
        }
        /// <summary>
        /// SetMappingForSFReference: sets the hash mapping for SF to MF mapping
        /// </summary>
        /// <param name="sfImage">To be converted SF Reference</param>
        public virtual void SetMappingForSFReference(IDataObject sfImage)
        {
            // Records the single frame number that this SF image stands for, keyed by its SOP
            // instance UID. ConvertSFReferenceSequence2MF checks this table before the per-frame
            // table.
            string sfImageSOPInstanceUID = DAIUtil.GetStringValue(sfImage, ZennetoDictionaries.SOPInstanceUID);
            IDataAttributeValue atValue = DAIUtil.GetAttributeValue(sfImage, 0x2001107Cu);
            // The attribute is cast to IUInt32 with no null check, so the SF image must carry it.
            int sfFrameNum = (int)((IUInt32)atValue).Value;
            // A later call for the same UID overwrites the earlier frame number.
            sfImage2FrameNumberMapping[sfImageSOPInstanceUID] = sfFrameNum;
        }
        /// <summary>
        /// SetMappingForSFFrameReference: sets the hash mapping for SF to MF frame mapping
        /// </summary>
        /// <param name="sfImage">To be converted SF Reference</param>
        public virtual void SetMappingForSFFrameReference(IDataObject sfImage)
        {
            // Builds, for a multi-frame SF image, a table from the 1-based position of each item
            // in the 0x1001100E array to the frame number stored in that item.
            string sfImageSOPInstanceUID = DAIUtil.GetStringValue(sfImage, ZennetoDictionaries.SOPInstanceUID);
            IDataObjectArray sfFrames = (IDataObjectArray)sfImage.GetAttributeValue(0x1001100Eu);
            int numOfSFFrames = sfFrames.NrOfElements;
            System.Collections.IDictionary sfframeHashByNum = new System.Collections.Hashtable();
            // Positions start at 1 because referenced frame lists are read as 1-based indices. For
            // example, items holding 7, 8 and 9 give {1:7, 2:8, 3:9}.
            for (int idx = 1; idx <= numOfSFFrames; idx++)
            {
                IDataObject sfFrameItem = sfFrames.get_Element(idx - 1);
                IDataAttributeValue atValue = DAIUtil.GetAttributeValue(sfFrameItem, 0x2001107Cu);
                int frameNumber = (int)((IUInt32)atValue).Value;
                sfframeHashByNum[idx] = frameNumber;
            }
            // Stored per SF UID. ConvertSFReferenceSequence2MF only consults this table when the
            // UID has no entry in sfImage2FrameNumberMapping.
            sfFrame2MFFrameMapping[sfImageSOPInstanceUID] = sfframeHashByNum;
        }
        /// <summary>
        /// GetSOPInstanceUIDMappingForSFReference: get mapping for SF to MF reference
        /// </summary>
        /// <param name="sfSOPInstanceUID">To be converted SF Reference</param>
        /// <returns>SOP Instance UID of converted SF</returns>
        public string GetSOPInstanceUIDMappingForSFReference(string sfSOPInstanceUID)
        {
            // Returns null when no MF UID was recorded for this SF UID. Hashtable throws on a null
            // key, so the argument must not be null.
            return (string)sfImage2MFImageMapping[sfSOPInstanceUID];
        }
        /// <summary>
        /// GetNewSopInstanceUIDForOldSopInstance: gets new sop instance referenced
        /// </summary>
        /// <param name="oldSopInstance">Old SOP Instance</param>
        /// <returns> list of New Sop Instance List </returns>
        public System.Collections.IList GetNewSopInstanceUIDForOldSopInstance(string oldSopInstance)
        {
            // Returns every new UID added for the old one, in the order they were added, or null
            // when none was added.
            return (System.Collections.IList)old2NewSopInstanceMapping[oldSopInstance];
        }
        /// <summary>
        /// GetmfSOPInstance2mfSOPClassMapping: gets the SOP Class for given SOP Instance
        /// </summary>
        /// <param name="mfSOPInstanceUID">MF SOP Instance</param>
        /// <returns>SOP Class value for the given MF SOP Instance</returns>
        public string GetmfSOPInstance2mfSOPClassMapping(string mfSOPInstanceUID)
        {
            // Returns null for an unknown MF UID; otherwise it gives the class stored by the first
            // call that recorded this UID.
            return (string)mfSOPInstance2SOPClassMapping[mfSOPInstanceUID];
        }
        /// <summary>
        /// GetNewSOPInstance2NewSOPClassMapping: gets the SOP Class for given new Instance
        /// </summary>
        /// <param name="newSOPInstanceUID">new SOP Instance</param>
        /// <returns>SOP Class value for the given new SOP Instance</returns>
        public string GetNewSOPInstance2NewSOPClassMapping(string newSOPInstanceUID)
        {
            // Returns null when no class was recorded for the new UID.
            return (string)newSOPInstance2SOPClassMapping[newSOPInstanceUID];
        }
        /// <summary>
        /// To clear the hashtables of mapping references to be used on concurrent patient loading scenarios
        /// </summary>
        public void ClearHashMapping()
        {
            // The static tables are replaced with new empty ones, so every instance sees the
            // reset.
            sfImage2MFImageMapping = new System.Collections.Hashtable();
            mfSOPInstance2SOPClassMapping = new System.Collections.Hashtable();
            mfImage2HashMapping = new System.Collections.Hashtable();
            // The per-patient cache is emptied too, so a later patient switch cannot restore
            // tables saved before this call. activePatientID is left as it was, and so are this
            // instance's two SF frame tables.
            patID2MapCache.Clear();
            newSOPInstance2SOPClassMapping = new System.Collections.Hashtable();
            old2NewSopInstanceMapping = new System.Collections.Hashtable();
        }
        /// <summary>
        /// to cache the existing referenceConvertor mapping to a cache indexed by active patientID.
        /// </summary>
        /// <param name="pid">patientID to setup new refConverter context</param>
        public void CacheHashMapping(string pid)
        {
            // Parks the static tables under the current patient ID, then makes the tables for pid
            // the current ones, creating empty tables when pid has none yet.
            if (patID2MapCache == null)
                patID2MapCache = new System.Collections.Hashtable();

            HashCache hashCache = null;

            // With no active patient there is nothing to save, and the tables in use are simply
            // replaced or left as they are.
            if (activePatientID != null)
            {
                hashCache = patID2MapCache[activePatientID] as HashCache;
                // A patient already in the cache is not written again. Tables restored from the
                // cache are the same objects as the cached ones, so entries added since then are
                // already included.
                if (hashCache == null)
                {
                    hashCache =new HashCache();

                    hashCache.hcSfImage2MFImageMapping = sfImage2MFImageMapping;
                    hashCache.hcMfSOPInstance2SOPClassMapping = mfSOPInstance2SOPClassMapping;
                    hashCache.hcMfImage2HashMapping = mfImage2HashMapping;
                    hashCache.hcOld2NewSopInstanceMapping = old2NewSopInstanceMapping;
                    hashCache.hcNewSOPInstance2SOPClassMapping = newSOPInstance2SOPClassMapping;

                    patID2MapCache[activePatientID] = hashCache;
                }
            }

            // With a null pid, only the save step above runs, and the current tables stay in use.
            if (pid != null)
            {
                hashCache = patID2MapCache[pid] as HashCache;
                // Example: active "P1" switching to a new "P2" stores P1's five tables, then
                // starts five empty ones for P2. Switching back to "P1" finds P2 already cached
                // and restores P1's saved tables.
                if (hashCache == null)
                {
                    hashCache = new HashCache();

                    sfImage2MFImageMapping = new System.Collections.Hashtable();
                    mfSOPInstance2SOPClassMapping = new System.Collections.Hashtable();
                    mfImage2HashMapping = new System.Collections.Hashtable();
                    old2NewSopInstanceMapping = new System.Collections.Hashtable();
                    newSOPInstance2SOPClassMapping = new System.Collections.Hashtable();

                    // The new HashCache is registered before its fields are set. This works
                    // because it holds references to the same table objects that are now current.
                    patID2MapCache[pid] = hashCache;

                    hashCache.hcSfImage2MFImageMapping = sfImage2MFImageMapping;
                    hashCache.hcMfSOPInstance2SOPClassMapping = mfSOPInstance2SOPClassMapping;
                    hashCache.hcMfImage2HashMapping = mfImage2HashMapping;
                    hashCache.hcOld2NewSopInstanceMapping = old2NewSopInstanceMapping;
                    hashCache.hcNewSOPInstance2SOPClassMapping = newSOPInstance2SOPClassMapping;

                }
                else
                {
                    // A returning patient gets back the exact table objects saved for it,
                    // including any entries added while it was active.
                    sfImage2MFImageMapping = hashCache.hcSfImage2MFImageMapping;
                    mfSOPInstance2SOPClassMapping = hashCache.hcMfSOPInstance2SOPClassMapping;
                    mfImage2HashMapping = hashCache.hcMfImage2HashMapping;
                    old2NewSopInstanceMapping = hashCache.hcOld2NewSopInstanceMapping;
                    newSOPInstance2SOPClassMapping = hashCache.hcNewSOPInstance2SOPClassMapping;
                }
            }
        }
        /// <summary>
        /// Holds references to the five static tables that belong to one patient, so they can be
        /// swapped out and restored as a set.
        /// </summary>
        class HashCache
        {
            internal System.Collections.IDictionary hcSfImage2MFImageMapping;
            internal System.Collections.IDictionary hcMfSOPInstance2SOPClassMapping;
            internal System.Collections.IDictionary hcMfImage2HashMapping;
            internal System.Collections.IDictionary hcOld2NewSopInstanceMapping;
            internal System.Collections.IDictionary hcNewSOPInstance2SOPClassMapping;
        }

        /// <summary>
        /// Only the setter exists. It is locked so that a patient switch cannot interleave with
        /// SetMappingForMFReference, which takes the same lock.
        /// </summary>
        public string ActivePatientID
        {
            set
            {
                lock (lockObject)
                {
                    // Tables are switched only when a previous patient exists and the new ID
                    // differs, ignoring case. The first assignment after start-up keeps the
                    // current tables, and they are saved under that ID on the next switch.
                    // Assigning null saves the active patient's tables and keeps them in use.
                    if (activePatientID != null && string.Compare(activePatientID, value, true,
                        System.Globalization.CultureInfo.InvariantCulture) != 0)
                        CacheHashMapping(value);
                    activePatientID = value;
                }
            }
        }

        /// <summary>
        /// SetSOPInstanceUIDMappingForSFReference: sets the sop instance ID for the given SF and MF
        /// </summary>
        /// <param name="sfSOPInstanceUID">Old SF SOP Instance UID</param>
        /// <param name="mfSOPInstanceUID">New MF SOP Instance UID</param>
        public void SetSOPInstanceUIDMappingForSFReference(string sfSOPInstanceUID, string mfSOPInstanceUID)
        {
            // The first MF UID recorded for an SF UID wins. Later calls for the same SF UID are
            // ignored.
            if (!sfImage2MFImageMapping.Contains(sfSOPInstanceUID))
            {
                sfImage2MFImageMapping.Add(sfSOPInstanceUID, mfSOPInstanceUID);
            }
        }
        /// <summary>
        /// SetOld2NewSopInstanceMapping: sets the sop instance ID for the given old and new instances
        /// </summary>
        /// <param name="oldSOPInstanceUID">Old SOP Instance UID</param>
        /// <param name="newSOPInstanceUID">New SOP Instance UID</param>
        public void SetOld2NewSopInstanceMapping(string oldSOPInstanceUID, string newSOPInstanceUID)
        {
            // One old UID can map to several new UIDs. The list is created on first use and
            // appended to, so adding the same pair twice stores it twice.
            System.Collections.IList newSOPInstanceUIDs = (System.Collections.ArrayList)old2NewSopInstanceMapping[oldSOPInstanceUID];
            if (newSOPInstanceUIDs == null)
            {
                // The same list object stays stored under the old UID, so callers of
                // GetNewSopInstanceUIDForOldSopInstance see later additions.
                newSOPInstanceUIDs = new System.Collections.ArrayList(10);
            }

            newSOPInstanceUIDs.Add(newSOPInstanceUID);

            old2NewSopInstanceMapping[oldSOPInstanceUID] = newSOPInstanceUIDs;
        }
        /// <summary>
        /// SetmfSOPInstance2mfSOPClassMapping: sets the sop instance with MF sop instance
        /// </summary>
        /// <param name="mfSOPInstanceUID">MF SOP Instance UID</param>
        /// <param name="mfSOPClassUID">MF SOP classs UID</param>
        public void SetmfSOPInstance2mfSOPClassMapping(string mfSOPInstanceUID, string mfSOPClassUID)
        {
            // As with the SF to MF map, the first class stored for an MF UID is kept.
            if (!mfSOPInstance2SOPClassMapping.Contains(mfSOPInstanceUID))
            {
                mfSOPInstance2SOPClassMapping.Add(mfSOPInstanceUID, mfSOPClassUID);
            }
        }
        /// <summary>
        /// SetNewSOPInstance2NewSOPClassMapping: sets the sop instance with new sop instance
        /// </summary>
        /// <param name="newSOPInstanceUID">new SOP Instance UID</param>
        /// <param name="newSOPClassUID">new SOP classs UID</param>
        public void SetNewSOPInstance2NewSOPClassMapping(string newSOPInstanceUID, string newSOPClassUID)
        {
            if (!newSOPInstance2SOPClassMapping.Contains(newSOPInstanceUID))
            {
                newSOPInstance2SOPClassMapping.Add(newSOPInstanceUID, newSOPClassUID);
            }
        }
        /// <summary>
        /// Sets the SF sop instance to the corresponding MF image sop instance
        /// </summary>
        /// <param name="sfImageList">list of To be converted SF Reference</param>
        /// <param name="mfSOPInstanceUID">MF SOP Instance UID</param>
        public virtual void SetMappingForMFReference(System.Collections.IList sfImageList, string mfSOPInstanceUID)
        {
            // Calls the single-image overload for each list entry, so every entry must be an
            // IDataObject carrying a frame number attribute.
            for (int idx = 0; idx < sfImageList.Count; idx++)
            {
                IDataObject sfImage = (IDataObject)sfImageList[idx];
                SetMappingForMFReference(sfImage, mfSOPInstanceUID);
            }
        }
        /// <summary>
        /// Sets the SF sop instance to the corresponding MF image sop instance
        /// </summary>
        /// <param name="sfImage">To be converted SF Reference</param>
        /// <param name="mfSOPInstanceUID">MF SOP Instance UID</param>
        public virtual void SetMappingForMFReference(IDataObject sfImage, string mfSOPInstanceUID)
        {
            // Builds the reverse map that ConvertMFReferenceSequence2SF reads: for each MF
            // instance, a table from frame number to the SF instance UID for that frame.
            lock (lockObject)
            {
                System.Collections.IDictionary referenceHash = (System.Collections.IDictionary)mfImage2HashMapping[mfSOPInstanceUID];
                if (referenceHash == null)
                {
                    referenceHash = new System.Collections.Hashtable();
                }
                // The frame number comes from the same attribute that SetMappingForSFReference
                // reads, with no null check.
                IDataAttributeValue atValue = DAIUtil.GetAttributeValue(sfImage, 0x2001107Cu);
                int sfFrameNum = (int)((IUInt32)atValue).Value;
                String sfSOPInstanceUID = DAIUtil.GetStringValue(sfImage, ZennetoDictionaries.SOPInstanceUID);
                // Example: SF images X on frame 1 and Y on frame 2, both passed with MF UID M,
                // give {M: {1:X, 2:Y}}. A repeated frame number overwrites the SF UID stored
                // earlier.
                referenceHash[sfFrameNum] = sfSOPInstanceUID;
                mfImage2HashMapping[mfSOPInstanceUID] = referenceHash;
                // Records the current static MF class for M, but only the first time M is seen.
                // The non-empty class table is what lets ConvertMFReferenceSequence2SF run at all.
                SetmfSOPInstance2mfSOPClassMapping(mfSOPInstanceUID, mfRefSOPClassUID);
            }
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// True when the object's SOP class UID matches this fixed string, ignoring case. Such
        /// objects are converted like PSComposite objects.
        /// </summary>
        private bool IsPrivatePSComposite(IDataObject dataObject)
        {
            String sopClassUID = DAIUtil.GetStringValue(dataObject, ZennetoDictionaries.SOPClassUID);
            return (String.Compare(sopClassUID, "1.3.46.670589.2.2.1.1",
                                true, System.Globalization.CultureInfo.InvariantCulture) == 0);
        }
        /// <summary>
        /// Converts the 0x81199 reference sequence inside each item of the given sequence, in the
        /// direction set by fromSF2MF. It first recurses into each item's own 0x40A730 sequence, so
        /// references at any depth of the nested tree are handled.
        /// </summary>
        private bool ConvertSRSequenceAttribute(uint sqAttributeTag, IDataObject dataObject,
                TransferSettings transferSettings, ISopTypeMapping sopTypeMapping,
                IDataRepositoryConnection sourceConnection, bool fromSF2MF, bool validateReferenceSequence)
        {
            bool referenceConverted = false;
            // A missing sequence ends this level and returns false, which also ends the recursion.
            IDataObjectArray sqAttribute = (IDataObjectArray)DAIUtil.GetAttributeValue(dataObject, sqAttributeTag);
            if (sqAttribute != null)
            {
                int numvalues = sqAttribute.NrOfElements;
                bool convertReferenceSequence = false;
                for (int idx = 0; idx < numvalues; idx++)
                {
                    IDataObject sqItem = sqAttribute.get_Element(idx);
                    // The nested pass runs before this item's own references. Its result only
                    // affects the return value, never the later steps.
                    if (ConvertSRSequenceAttribute(0x40A730, sqItem, transferSettings, sopTypeMapping,
                                        sourceConnection, fromSF2MF, validateReferenceSequence))
                    {
                        referenceConverted = true;
                    }

                    if (fromSF2MF)
                    {
                        convertReferenceSequence = ConvertSFReferenceSequence2MF(0x81199, sqItem,
                                transferSettings, sopTypeMapping, sourceConnection);
                    }
                    else
                    {
                        convertReferenceSequence = ConvertMFReferenceSequence2SF(0x81199, sqItem, validateReferenceSequence);
                    }

                    // The result is true if any nested level or any item had a reference sequence
                    // present.
                    if (convertReferenceSequence)
                    {
                        referenceConverted = true;
                    }
                }
            }
            return referenceConverted;
        }

        /// <summary>
        /// Same walk as ConvertSRSequenceAttribute but without recursion. Each item of the given
        /// sequence may carry one or two image reference sequences, depending on which tag it came
        /// from.
        /// </summary>
        private bool ConvertPSSequenceAttribute(uint sqAttributeTag, IDataObject dataObject,
            TransferSettings transferSettings, ISopTypeMapping sopTypeMapping,
            IDataRepositoryConnection sourceConnection, bool fromSF2MF, bool validateReferenceSequence)
        {
            bool referenceConverted = false;
            IDataObjectArray sqAttribute = (IDataObjectArray)DAIUtil.GetAttributeValue(dataObject, sqAttributeTag);
            if (sqAttribute != null)
            {
                // The list of reference tags depends only on the outer tag, so it is worked out
                // once, before the items are visited.
                uint[] imageRefSequenceTags = GetImageRefSequenceTagsForPS(sqAttributeTag);
                int numvalues = sqAttribute.NrOfElements;
                bool convertReferenceSequence = false;
                for (int idx = 0; idx < numvalues; idx++)
                {
                    IDataObject sqItem = sqAttribute.get_Element(idx);
                    for (int inner = 0; inner < imageRefSequenceTags.Length; inner++)
                    {
                        if (fromSF2MF)
                        {
                            convertReferenceSequence = ConvertSFReferenceSequence2MF(imageRefSequenceTags[inner],
                                                        sqItem, transferSettings, sopTypeMapping, sourceConnection);
                        }
                        else
                        {
                            convertReferenceSequence = ConvertMFReferenceSequence2SF(imageRefSequenceTags[inner],
                                                        sqItem, validateReferenceSequence);
                        }
                        if (convertReferenceSequence)
                        {
                            referenceConverted = true;
                        }
                    }
                }
            }
            return referenceConverted;
        }

        /// <summary>
        /// Items under 0x2001106F are searched for both the referenced image and the referenced
        /// volume sequence; every other tag uses only the referenced image sequence.
        /// </summary>
        private uint[] GetImageRefSequenceTagsForPS(uint sqAttributeTag)
        {
            uint[] imageRefSequenceTags = null;
            if (sqAttributeTag == 0x2001106F)
            {
                imageRefSequenceTags = new uint[2] { ZennetoDictionaries.ReferencedImageSequence, ZennetoDictionaries.ReferencedVolumeSequence };
            }
            else
            {
                imageRefSequenceTags = new uint[1] { ZennetoDictionaries.ReferencedImageSequence };
            }
            return imageRefSequenceTags;
        }

        /// <summary>
        /// Replaces the SF references in one reference sequence with references to MF images,
        /// merging the frames of all SF images that map to the same MF image. References that
        /// cannot or may not be converted are kept as they are. Returns true whenever the sequence
        /// is present, even if nothing changed.
        /// </summary>
        private bool ConvertSFReferenceSequence2MF(uint referenceSequenceTag, IDataObject dataObject,
            TransferSettings transferSettings, ISopTypeMapping sopTypeMapping, IDataRepositoryConnection sourceConnection)
        {
            bool referenceConverted = false;
            IDataObjectArray referenceSeq = (IDataObjectArray)DAIUtil.GetAttributeValue(dataObject, referenceSequenceTag);
            if (referenceSeq != null)
            {
                // Collects, per MF UID, the MF frame numbers gathered from every SF reference that
                // maps to it.
                System.Collections.IDictionary mfImage2SFImageRefSeqMapping = new System.Collections.Hashtable();
                System.Collections.IList retainedReferenceVector = new System.Collections.ArrayList();
                int numVal = referenceSeq.NrOfElements;
                for (int idx = 0; idx < numVal; idx++)
                {
                    IDataObject sfImageRef = referenceSeq.get_Element(idx);
                    string sfSOPClassUID = DAIUtil.GetStringValue(sfImageRef, 0x81150);// Not all DataObjects will have Ref SOp Class UID
                    // The SOP class is turned into a data object type, and transferSettings is
                    // asked for the 0x3001108A value for that type and class. A null answer keeps
                    // the reference unchanged.
                    string dataObjectType = sopTypeMapping.SopClassUIDToDataObjectType(sfSOPClassUID);
                    string allowedToReference = transferSettings.GetStringValue(dataObjectType,
                        sfSOPClassUID, 0x3001108A);
                    if (allowedToReference == null)
                    {
                        retainedReferenceVector.Add(sfImageRef);
                        continue;
                    }
                    string sfSopInsUID = DAIUtil.GetStringValue(sfImageRef, ZennetoDictionaries.ReferencedSopInstanceUID);
                    // An allowed reference without an instance UID is a hard error, and the whole
                    // conversion stops with FailException.
                    if (sfSopInsUID == null)
                    {
                        string errorMsg = "Illegal dataObject " + dataObject.Type + " to be converted";
                        Log.LogNonRecoverableError(LogEvent.referenceConverter, errorMsg);
                        throw new FailException(errorMsg);
                    }
                    string mfImageUID = (string)sfImage2MFImageMapping[sfSopInsUID];
                    System.Collections.ArrayList mfFrameNumbers = new System.Collections.ArrayList();
                    // A single-frame SF image maps to exactly one MF frame. Multi-frame SF images
                    // are translated through their per-frame table instead.
                    if (sfImage2FrameNumberMapping[sfSopInsUID] != null)
                    {
                        mfFrameNumbers.Add((int)sfImage2FrameNumberMapping[sfSopInsUID]);
                    }
                    else if (sfFrame2MFFrameMapping[sfSopInsUID] != null)
                    {
                        // When the reference lists frames in 0x81160, each listed SF frame index
                        // is translated through the table. Example: a reference to frames 1 and 3
                        // with table {1:7, 2:8, 3:9} yields MF frames 7 and 9.
                        int[] frameNumArray = DAIUtil.GetInt32ArrayValue(sfImageRef,
                            0x81160);
                        System.Collections.IDictionary frameNumSFToMF =
                                    (System.Collections.IDictionary)sfFrame2MFFrameMapping[sfSopInsUID];
                        if (frameNumArray != null)
                        {
                            for (int i = 0; i < frameNumArray.Length; i++)
                            {
                                mfFrameNumbers.Add(frameNumSFToMF[frameNumArray[i]]);
                            }
                        }
                        else
                        {
                            // With no frame list, the whole SF image is meant, so every position
                            // from 1 to the table size is translated in order.
                            for (int i = 1; i <= frameNumSFToMF.Count; i++)
                            {
                                mfFrameNumbers.Add(frameNumSFToMF[i]);
                            }
                        }
                    }
                    // A reference is kept unchanged when its SF UID has no MF image or yields no
                    // frames.
                    if ((mfImageUID == null) || (mfFrameNumbers.Count <= 0))
                    {
                        retainedReferenceVector.Add(sfImageRef);
                        continue;
                    }
                    System.Collections.IList mfImageFrameNumbers = (System.Collections.IList)mfImage2SFImageRefSeqMapping[mfImageUID];
                    if (mfImageFrameNumbers == null)
                    {
                        mfImageFrameNumbers = new System.Collections.ArrayList();
                    }
                    // Frames from several SF references to the same MF image accumulate in one
                    // list. Example: SF images A and B, on MF frames 2 and 1 of image M, give
                    // M:[2, 1].
                    for (int fNumIdx = 0; fNumIdx < mfFrameNumbers.Count; fNumIdx++)
                    {
                        mfImageFrameNumbers.Add(mfFrameNumbers[fNumIdx]);
                    }
                    mfImage2SFImageRefSeqMapping[mfImageUID] = mfImageFrameNumbers;
                }
                // If nothing is either converted or retained, the sequence tag is removed from the
                // object rather than left empty.
                if (mfImage2SFImageRefSeqMapping.Count > 0 || retainedReferenceVector.Count > 0)
                {
                    IDataObjectArray imageRefSequence = PrepareMFReferenceSequence(mfImage2SFImageRefSeqMapping,
                                                            retainedReferenceVector, dataObject, referenceSequenceTag);
                    ((IDataObjectAttributeModify)dataObject).SetAttributeValue(referenceSequenceTag,
                                20, 17, imageRefSequence);
                }
                else
                {
                    ((IDataObjectWriteAccess)dataObject).RemoveTag(referenceSequenceTag);
                }
                referenceConverted = true;
            }
            return referenceConverted;
        }

        /// <summary>
        /// Builds the new reference sequence from the object's current items. Retained items pass
        /// through unchanged, and converted items are rewritten in place to point at their MF
        /// image. Items that match neither group are dropped, so the result can be shorter than the
        /// input.
        /// </summary>
        private IDataObjectArray PrepareMFReferenceSequence(System.Collections.IDictionary mfImage2ImageRefSeqMapping,
                                    System.Collections.IList retainedReferenceVector, IDataObject dataObject,
                                    uint referenceSequenceTag)
        {
            bool validateFrameReference = true;
            System.Collections.IList imageRefAL = new System.Collections.ArrayList();
            // Only the 0x81199 sequence skips frame validation. That changes how several SF
            // references to one MF image are merged below.
            if (referenceSequenceTag == 0x81199)//Encapsulated doc can't have frame reference
            {
                validateFrameReference = false;
            }
            IDataObject[] refSeq = DAIUtil.GetDataObjectArrayValue(dataObject, referenceSequenceTag);
            int numRefSeq = 0;
            // A null array while the attribute exists gives an empty result. A missing attribute
            // throws NotPresentException instead.
            if (refSeq == null)
            {
                if (!dataObject.HasAttribute(referenceSequenceTag))
                {
                    throw new NotPresentException("NotPresent: " + Tag.ToString(referenceSequenceTag));
                }
            }
            else
            {
                numRefSeq = refSeq.Length;
            }
            System.Collections.IList usedImageList = new System.Collections.ArrayList();
            for (int refIdx = 0; refIdx < numRefSeq; refIdx++)
            {
                IDataObject imageRefSeqItem = refSeq[refIdx];
                string sfSopInsUID = DAIUtil.GetStringValue(imageRefSeqItem, ZennetoDictionaries.ReferencedSopInstanceUID);
                bool retain = true;
                // An item is retained when its instance UID matches, ignoring case, a UID in the
                // retained list. Retained items are added unchanged, in their original order.
                for (int retainIdx = 0; retainIdx < retainedReferenceVector.Count; retainIdx++)
                {
                    string retainedRefSopInsUID = DAIUtil.GetStringValue((IDataObject)retainedReferenceVector[retainIdx], ZennetoDictionaries.ReferencedSopInstanceUID);
                    if (string.Compare(sfSopInsUID, retainedRefSopInsUID,
                        true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        retain = false;
                        imageRefAL.Add(imageRefSeqItem);
                        break;
                    }
                }
                if (retain)
                {
                    // An item whose SF UID has no MF UID is dropped here.
                    // ConvertSFReferenceSequence2MF keeps such references in the retained list, so
                    // they are normally caught by the check above.
                    string mfSopInsUID = (string)sfImage2MFImageMapping[sfSopInsUID];
                    if (mfSopInsUID != null)
                    {
                        System.Collections.IEnumerator mfImageHashIterator =
                                mfImage2ImageRefSeqMapping.Keys.GetEnumerator();
                        // The MF UID is matched against the collected MF images ignoring case, and
                        // the first match ends this loop.
                        while (mfImageHashIterator.MoveNext())
                        {
                            String mfImage = (String)mfImageHashIterator.Current;
                            if (mfImage != null)
                            {
                                if (string.Compare(mfSopInsUID, mfImage,
                                    true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                                {
                                    // With frame validation on, only the first SF reference to an
                                    // MF image is rewritten, and later ones are dropped. Example:
                                    // A, B and C on frames 3, 1 and 2 of M give one item for M
                                    // with frames [1, 2, 3].
                                    if (usedImageList.Contains(mfSopInsUID))
                                    {
                                        if (validateFrameReference)
                                        {
                                            break;
                                        }
                                    }
                                    // With validation off (0x81199), each SF reference that has a
                                    // single-frame entry keeps its own frame instead. For example,
                                    // A and B above become two items for M, with frames [3] and
                                    // [1].
                                    if (validateFrameReference || sfImage2FrameNumberMapping[sfSopInsUID] == null)
                                    {
                                        usedImageList.Add(mfImage);
                                        System.Collections.IList frameNumberList =
                                            (System.Collections.ArrayList)mfImage2ImageRefSeqMapping[mfImage];
                                        int frameNumberListCount = frameNumberList.Count;
                                        int[] frameNumbers = new int[frameNumberListCount];
                                        for (int idx = 0; idx < frameNumberListCount; idx++)
                                        {
                                            frameNumbers[idx] = (int)frameNumberList[idx];
                                        }
                                        // Frame numbers are written in ascending order, whatever
                                        // order the SF references came in.
                                        System.Array.Sort(frameNumbers);
                                        ((IDataObjectWriteAccess)imageRefSeqItem).
                                                        SetInt32(0x81160, 6, 9, frameNumbers);
                                    }
                                    else
                                    {
                                        // This branch is only reached when frame validation is off
                                        // and the SF image has a single-frame entry, so the cast
                                        // from the table is safe.
                                        int frameNumber = (int)(sfImage2FrameNumberMapping[sfSopInsUID]);
                                        int[] frameNumbers = { frameNumber };
                                        ((IDataObjectWriteAccess)imageRefSeqItem).
                                                        SetInt32(0x81160, 6, 9, frameNumbers);
                                    }
                                    // The item's instance UID and its 0x81150 class UID are both
                                    // replaced. The class comes from the MF class table and is
                                    // null if that MF UID was never recorded there.
                                    String[] uidStr = { mfImage };
                                    ((IDataObjectWriteAccess)imageRefSeqItem).SetString(ZennetoDictionaries.ReferencedSopInstanceUID, 15, 21, uidStr);
                                    String[] classStr = { (string)mfSOPInstance2SOPClassMapping[mfImage] };
                                    ((IDataObjectWriteAccess)imageRefSeqItem).SetString(0x81150, 15, 21, classStr);
                                    imageRefAL.Add(imageRefSeqItem);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            int numImages = imageRefAL.Count;
            // The output array is created through the shared DICOM broker and filled in order:
            // retained and rewritten items appear in their original relative order.
            IDataObjectArray outImageRefSeq = DataItemsFactoryUtil.CreateIDataObjectArray(dicomContext);
            outImageRefSeq.Init(numImages);
            for (int idx = 0; idx < numImages; idx++)
            {
                outImageRefSeq.set_Element(idx, (IDataObject)imageRefAL[idx]);
            }
            return outImageRefSeq;
        }

        /// <summary>
        /// The shared DICOM broker is used to create the new sequence arrays and reference items.
        /// </summary>
        private static readonly Broker dicomContext = Broker.GetBroker("DICOM");
        /// <summary>
        /// These are the presentation state tags visited in both directions. Only 0x2001106F is
        /// treated differently, in GetImageRefSequenceTagsForPS.
        /// </summary>
        private static readonly uint[] presentationStateTags = new uint[10]{
                                                                            ZennetoDictionaries.ReferencedSeriesSequence,
                                                                            0x70005A,
                                                                            0x700001,
                                                                            ZennetoDictionaries.PresentationLUTVOILUT,
                                                                            0x20011069,
                                                                            0x2001106B,
                                                                            0x20011079,
                                                                            0x2001106F,
                                                                            ZennetoDictionaries.PresentationLUTModalityLUT,
                                                                            0x2001106A};

        /// <summary>
        /// The only SR tag visited at the top level, and also the tag that
        /// ConvertSRSequenceAttribute recurses into.
        /// </summary>
        private static readonly uint[] srDocumentTags = new uint[1] { 0x40A730 };


        /// <summary>
        /// Static and shared by all instances, this maps SF instance UIDs to MF instance UIDs. It
        /// is swapped per patient by CacheHashMapping and replaced by ClearHashMapping.
        /// </summary>
        private static System.Collections.IDictionary sfImage2MFImageMapping = new System.Collections.Hashtable();
        private static System.Collections.IDictionary old2NewSopInstanceMapping = new System.Collections.Hashtable();
        private static System.Collections.IDictionary mfSOPInstance2SOPClassMapping = new System.Collections.Hashtable();
        private static System.Collections.IDictionary newSOPInstance2SOPClassMapping = new System.Collections.Hashtable();
        /// <summary>
        /// These two instance tables are filled by SetMappingForSFReference and
        /// SetMappingForSFFrameReference. They are never cleared or cached per patient, and the
        /// single-frame table takes priority when both hold the same UID.
        /// </summary>
        private System.Collections.IDictionary sfImage2FrameNumberMapping;
        private System.Collections.IDictionary sfFrame2MFFrameMapping;
        /// <summary>
        /// mapping between  MF Instance & (frame_number to sf sop instance)
        /// </summary>
        private static System.Collections.IDictionary mfImage2HashMapping = new System.Collections.Hashtable();
        /// <summary>
        /// Per instance, this is the class UID written into SF reference items created when
        /// converting MF references back to SF.
        /// </summary>
        private string sfRefSOPClassUID;
        /// <summary>
        /// Static, so a value set through MFReference on any instance applies to all instances. It
        /// is used both to tag MF images and to recognise MF references.
        /// </summary>
        private static string mfRefSOPClassUID = "1.2.840.10008.5.1.4.1.1.4.1";

        /// <summary>
        /// The patient whose tables are currently loaded, compared ignoring case in the setter. It
        /// is null until the first assignment.
        /// </summary>
        private static string activePatientID = null;
        /// <summary>
        /// The only lock object. It is used by the ActivePatientID setter and
        /// SetMappingForMFReference; the other methods run without it.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Maps a patient ID (case-sensitive key) to the HashCache holding that patient's tables.
        /// </summary>
        private static System.Collections.IDictionary patID2MapCache = new System.Collections.Hashtable();
 
        /// <summary>
        /// Expands each MF reference into one reference per SF image, using the frame numbers in
        /// the reference or every frame of the MF image. Other references are kept as they are. The
        /// sequence is replaced only if the result holds at least one item.
        /// </summary>
        private bool ConvertMFReferenceSequence2SF(uint referenceSequenceTag, IDataObject dataObject, bool validateReferenceSequence)
        {
            bool referenceConverted = false;
            IDataObject[] refSeq = DAIUtil.GetDataObjectArrayValue(dataObject, referenceSequenceTag);
            // ignore if not present or if the mfSOPInstance2SOPClassMapping is empty (for old data objects rememebered in the context connection in Source.
            //Ref Conversion is done thru old mapping since the Cache is not present)
            if ((refSeq == null) || (mfSOPInstance2SOPClassMapping.Count == 0))
            {
                return false;
            }

            // Keyed by instance UID, so two items with the same UID, converted or kept, end up as
            // a single item.
            System.Collections.IDictionary referenceHash = new System.Collections.Hashtable();
            int numRef = refSeq.Length;
            for (int refIdx = 0; refIdx < numRef; refIdx++)
            {
                IDataObject imageRefSeqItem = refSeq[refIdx];
                string sopClassInSequenceItem = DAIUtil.GetStringValue(imageRefSeqItem, 0x81150);
                string sfSOPInstance = null;
                // Items whose class is not the current MF class are carried over unchanged.
                if (!mfRefSOPClassUID.Equals(sopClassInSequenceItem))
                {
                    sfSOPInstance = DAIUtil.GetStringValue(imageRefSeqItem, ZennetoDictionaries.ReferencedSopInstanceUID);
                    referenceHash[sfSOPInstance] = imageRefSeqItem;
                    continue;
                }
                string mfSOPInstance = DAIUtil.GetStringValue(imageRefSeqItem, ZennetoDictionaries.ReferencedSopInstanceUID);
                if (mfSOPInstance == null)
                {
                    string errorMsg = "Illegal dataObject " + dataObject.Type;
                    Log.LogNonRecoverableError(LogEvent.referenceConverter, errorMsg);
                    throw new FailException(errorMsg);
                }
                // An MF reference whose UID is missing from the class table is not added to
                // referenceHash, so it disappears from the rewritten sequence.
                if (mfSOPInstance2SOPClassMapping.Contains(mfSOPInstance))
                {
                    System.Collections.IDictionary sfImageByFrameNumber = (System.Collections.IDictionary)mfImage2HashMapping[mfSOPInstance];
                    // An MF image with no frame-to-SF table is kept as an MF reference, unless
                    // validation is requested, in which case FailException is thrown.
                    if (sfImageByFrameNumber == null)
                    {
                        if (validateReferenceSequence)
                        {
                            string validateMsg = "Reference to MF SOP class " + mfRefSOPClassUID + " is still present and can not be resolved. validation fails";
                            Log.LogNonRecoverableError(LogEvent.referenceConverter, validateMsg);
                            throw new FailException(validateMsg);
                        }
                        referenceHash[mfSOPInstance] = imageRefSeqItem;
                        continue;
                    }
                    IInt32Array frameArrayValue = (IInt32Array)DAIUtil.GetAttributeValue(imageRefSeqItem, 0x81160);
                    int numVal = 0;
                    System.Collections.IEnumerator iter = null;
                    if (frameArrayValue != null)
                    {
                        numVal = frameArrayValue.NrOfElements;
                        // A frame list that is present but empty is treated as an error rather
                        // than as "all frames".
                        if (numVal == 0)
                        {
                            string failMessage = "Can not convert dataObject - " + dataObject.Type + " Suitable Frame Reference not found for SOP " + mfSOPInstance;
                            Log.LogNonRecoverableError(LogEvent.referenceConverter, failMessage);
                            throw new FailException(failMessage);
                        }
                    }
                    else
                    {
                        // Without a frame list, every frame known for this MF image is expanded,
                        // in the Hashtable's key order.
                        iter = sfImageByFrameNumber.Keys.GetEnumerator();
                    }
                    // One loop serves both sources: it indexes the frame list when present, and
                    // otherwise steps through the enumerator until MoveNext returns false.
                    for (int idx = 0; (frameArrayValue != null && idx < numVal) || (iter != null && iter.MoveNext()); idx++)
                    {
                        int frameNumber;
                        if (frameArrayValue != null)
                        {
                            frameNumber = frameArrayValue.get_Element(idx);
                        }
                        else
                        {
                            frameNumber = (int)iter.Current;
                        }
                        // Example: table {1:X, 2:Y} and frame list [2] give one new item pointing
                        // at Y. A frame not in the table throws FailException.
                        string refSFSopIns = (string)sfImageByFrameNumber[frameNumber];
                        if (refSFSopIns == null)
                        {
                            string failMessage = "Incorrect Frame Reference in dataObject " + dataObject.Type;
                            Log.LogNonRecoverableError(LogEvent.referenceConverter, failMessage);
                            throw new FailException(failMessage);
                        }
                        IDataObjectWriteAccess sfImageRefItem = (IDataObjectWriteAccess)DataItemsFactoryUtil.CreateIDataObject(dicomContext);
                        // The new item takes its type from the MF item, but only its class UID and
                        // instance UID are set.
                        sfImageRefItem.Init(imageRefSeqItem.Type);
                        String[] cuidStr = { sfRefSOPClassUID };
                        sfImageRefItem.SetString(0x81150, 15, 21, cuidStr);
                        String[] uidStr = { refSFSopIns };
                        sfImageRefItem.SetString(ZennetoDictionaries.ReferencedSopInstanceUID, 15, 21, uidStr);
                        referenceHash[refSFSopIns] = sfImageRefItem;
                    }
                }
            }
            // When every item was dropped, the sequence is left untouched and the method returns
            // false.
            if (referenceHash.Count > 0)
            {
                referenceConverted = true;
                IDataObject[] newRefSeqVector = PrepareSFReferenceSequence(referenceHash);
                ((IDataObjectWriteAccess)dataObject).SetDataObject(referenceSequenceTag,
                                                        20, 17, newRefSeqVector);
            }
            return referenceConverted;
        }

        /// <summary>
        /// Copies the collected items into an array. Their order follows Hashtable enumeration, not
        /// the order of the original sequence.
        /// </summary>
        private IDataObject[] PrepareSFReferenceSequence(System.Collections.IDictionary referenceHash)
        {
            IDataObject[] refSeq = new IDataObject[referenceHash.Count];
            int arrIdx = 0;
            System.Collections.IEnumerator iter = referenceHash.Values.GetEnumerator();
            while (iter.MoveNext())
            {
                refSeq[arrIdx++] = (IDataObject)iter.Current;
            }
            return refSeq;
        }
        #endregion
    }
}
