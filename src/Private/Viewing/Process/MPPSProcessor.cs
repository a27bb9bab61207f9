/*
 * Copies selected performed procedure step attributes from MPPS objects onto composite objects,
 * and does work only when the connection's configuration names a DB repository. Init resolves an
 * MPPS for each supplied image, presentation state and private object, keyed by SOP instance UID
 * or by series UID. It looks first in the MPPS lists passed in, then in a per-exam repository
 * query whose results are cached. FindAndApplyMPPSAttributesToComposite later reads those
 * mappings, copies the listed tags that the composite lacks and records the ROID of the MPPS's
 * parent. Init must run first, and all mappings, caches and collected ROIDs persist for the
 * instance's lifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Zentevik.EvvaVex.Public.Foundation.ToolKit;

using Zentevik.EvvaVex.Private.Base.Configuration;
using Zentevik.EvvaVex.Private.Base.Services;
using Zentevik.EvvaVex.Private.Base.Services.Enumerations;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;


namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// No member clears the dictionaries or lists, so mappings and no-MPPS flags from one Init call
    /// remain in effect for later calls on the same instance.
    /// </summary>
    public class MPPSProcessor
    {
        /// <summary>
        /// Used for the DB check and for repository queries, where it is cast to
        /// IGetDataQueryExpressionFactory and IDataQueryEvaluate.
        /// </summary>
        private IDataRepositoryConnection repConnection;
        private IList imageList;
        private IList psList;

        /// <summary>
        /// Series UID to resolved MPPS, filled by UpdateMPPSMapping;
        /// FindAndApplyMPPSAttributesToComposite consults it only when the SOP instance lookup
        /// misses.
        /// </summary>
        private Dictionary<string, IDataObject> series2MPPSMapping;
        /// <summary>
        /// SOP instance UID to resolved MPPS. An entry may hold an MPPS that the repository lookup
        /// matched through the series UID rather than the SOP UID.
        /// </summary>
        private Dictionary<string, IDataObject> sopInstance2MPPSMapping;

        /// <summary>
        /// Built from repository query results. The first MPPS seen for a UID is kept and later
        /// ones are ignored.
        /// </summary>
        private Dictionary<string, IDataObject> cacheSeriesUIDToMPPSObjects;
        private Dictionary<string, IDataObject> cacheSOPUIDToMPPSObjects;

        /// <summary>
        /// Repository query results per exam ROID, compared case-insensitively, so each exam with a
        /// ROID is queried at most once per instance.
        /// </summary>
        private Dictionary<string, IList> examRoidToMPPSList;
        /// <summary>
        /// SOP instance and series UIDs share this list. A UID listed here is never looked up
        /// again, which avoids repeated repository queries for objects without an MPPS.
        /// </summary>
        private IList<String> uidsForWhichThereIsNoMPPS;

        /// <summary>
        /// Set once in the constructor. When false, no collection is created, Init and
        /// FindAndApplyMPPSAttributesToComposite do nothing, and MPPSParentPPSSeriesROIDs returns
        /// null.
        /// </summary>
        private bool isDBRepositoryConnection;
        /// <summary>
        /// A tag is copied only when the MPPS has it and the composite does not, so values already
        /// on the composite are never overwritten.
        /// </summary>
        private IList<uint> mppsTagsToBeCopied = new List<uint>() { 0x00400253u, // Performed Procedure Step ID
                                                            0x00400244u, // Performed Procedure Step Start Date
                                                            0x00400245u, // Performed Procedure Step Start Time
                                                            0x00400254u, // Performed Procedure Step Description
                                                            0x00400260u, // Performed Protocol Code Sequence
                                                            0x00400280u}; // Comments on the Performed Procedure Step

        /// <summary>
        /// ROIDs of the parents of MPPS objects used by FindAndApplyMPPSAttributesToComposite,
        /// stored without duplicates.
        /// </summary>
        private IList<string> mppsParentPPSSeriesROIDs;
        /// <summary>
        /// The connection counts as DB only if it implements IConfiguration and its configuration
        /// data yields RepositoryType.DB. Any other connection leaves every collection null.
        /// </summary>
        public MPPSProcessor(IDataRepositoryConnection repositoryConnection)
        {
            repConnection = repositoryConnection;
            isDBRepositoryConnection = false;
            IConfiguration config = (repConnection as IConfiguration);
            if (config != null && RepositoryUtil.GetRepositoryTypeFromConfig(config.ConfigurationData) == RepositoryType.DB)
            {
                isDBRepositoryConnection = true;
            }

            if (isDBRepositoryConnection)
            {
                series2MPPSMapping = new Dictionary<string, IDataObject>();
                sopInstance2MPPSMapping = new Dictionary<string, IDataObject>();

                cacheSeriesUIDToMPPSObjects = new Dictionary<string, IDataObject>();
                cacheSOPUIDToMPPSObjects = new Dictionary<string, IDataObject>();

                examRoidToMPPSList = new Dictionary<string, IList>(StringComparer.OrdinalIgnoreCase);
                uidsForWhichThereIsNoMPPS = new List<string>();
                mppsParentPPSSeriesROIDs = new List<string>();
            }
        }

        #region Public Methods
        /// <summary>
        /// Indexes the supplied MPPS lists before anything else, so objects that are not yet
        /// persisted can still be matched. It then maps images, presentation states and private
        /// objects in that order, and skips null or empty lists. The temporary indexes are
        /// discarded afterwards, and only resolved matches go into the instance mappings. A
        /// FailException from GetUIDToMPPSLists stops Init before any object is mapped.
        /// </summary>
        public void Init(IList imageList, IList presentationStateList, IList privateObjects, IList<IList> mppsObjects)
        {
            if (isDBRepositoryConnection)
            {
                this.imageList = imageList;
                this.psList = presentationStateList;

                Dictionary<string, IDataObject> seriesUIDToMPPSList;
                Dictionary<string, IDataObject> sopUIDToMPPSList;
                GetUIDToMPPSLists(mppsObjects, out seriesUIDToMPPSList, out sopUIDToMPPSList);
                if (imageList != null && imageList.Count > 0)
                {
                    // Each element is cast to IDataObject by the foreach, so an element of another
                    // type throws InvalidCastException.
                    foreach (IDataObject imageObject in imageList)
                    {
                        UpdateMPPSMapping(imageObject, seriesUIDToMPPSList, sopUIDToMPPSList);
                    }
                }
                if (presentationStateList != null && presentationStateList.Count > 0)
                {
                    foreach (IDataObject psObject in presentationStateList)
                    {
                        UpdateMPPSMapping(psObject, seriesUIDToMPPSList, sopUIDToMPPSList);
                    }
                }
                if (privateObjects != null && privateObjects.Count > 0)
                {
                    foreach (IDataObject psObject in privateObjects)
                    {
                        UpdateMPPSMapping(psObject, seriesUIDToMPPSList, sopUIDToMPPSList);
                    }
                }
            }
        }

        /// <summary>
        /// The composite's own SOP instance UID is tried first. The caller's seriesUID is used only
        /// when that lookup finds nothing, for example when the SOP UID is empty or was never
        /// mapped. Unlike UpdateMPPSMapping, this never queries the repository and only reads what
        /// Init resolved.
        /// </summary>
        public void FindAndApplyMPPSAttributesToComposite(IDataObject composite, string seriesUID)
        {
            if (isDBRepositoryConnection && composite != null)
            {
                string sopInstanceUid = GetSOPInstanceUIDForObject(composite);

                IDataObject mppsDataObject = null;
                if (!string.IsNullOrEmpty(sopInstanceUid))
                {
                    sopInstance2MPPSMapping.TryGetValue(sopInstanceUid, out mppsDataObject);
                }

                if (mppsDataObject == null && !string.IsNullOrEmpty(seriesUID))
                {
                    series2MPPSMapping.TryGetValue(seriesUID, out mppsDataObject);
                }

                if (mppsDataObject != null)
                {
                    // Only a hierarchical MPPS with a parent adds a ROID. Tags are copied whether
                    // or not this applies.
                    IHierarchicalDataObject hierarchicalMpps = mppsDataObject as IHierarchicalDataObject;
                    if (hierarchicalMpps != null && hierarchicalMpps.Parent != null)
                    {
                        IDataObject ppsSeries = hierarchicalMpps.Parent;
                        string ppsSeriesROID = ((IPersistentDataObject)ppsSeries).ROID;
                        if (!mppsParentPPSSeriesROIDs.Contains(ppsSeriesROID))
                            mppsParentPPSSeriesROIDs.Add(ppsSeriesROID);

                    }
                    foreach (uint tagToBeCopied in mppsTagsToBeCopied)
                    {
                        // Because present tags are skipped, a second call on the same composite
                        // copies nothing new.
                        if (mppsDataObject.HasAttribute(tagToBeCopied) && !composite.HasAttribute(tagToBeCopied))
                        {
                            DataItemsFactoryUtil.CopyAttribute(mppsDataObject as IDataObjectReadAccess, composite as IDataObjectWriteAccess, tagToBeCopied);
                        }
                    }
                }
            }
        }

        #region Public Properties

        /// <summary>
        /// Returns the live list the class keeps appending to, not a copy, or null when the
        /// connection is not DB.
        /// </summary>
        public IList<String> MPPSParentPPSSeriesROIDs
        {
            get
            {
                IList<string> parentsOfCopiedMPPSSeriesROIDs = null;

                if (isDBRepositoryConnection)
                {
                    parentsOfCopiedMPPSSeriesROIDs = mppsParentPPSSeriesROIDs;
                }

                return parentsOfCopiedMPPSSeriesROIDs;
            }
        }
        #endregion
        #endregion  //Public Methods


        #region Private Methods

        #region Mapping Handling Methods
        /// <summary>
        /// This method get the MPPS which is corresponding to incoming object. This method is 
        /// responsible for updating the internal state of the object. The incoming object is the 
        /// latest available and has a higher scope SeriesUIDToMPPSLists & SOPUIDToMPPSLists are needed
        /// because the object may not have been persisted to database yet at this time(only temporary
        /// MPPS list will be available).
        /// </summary>
        private void UpdateMPPSMapping(IDataObject incomingObject, Dictionary<string, IDataObject> incomingSeriesUIDToMPPSList, Dictionary<string, IDataObject> incomingSOPUIDToMPPSList)
        {
            // Both UIDs come from the object found by FindTagInHierarchy for the tag, starting at
            // the incoming object.
            string seriesInstanceUID = GetSeriesInstanceUIDForObject(incomingObject);
            string sopInstanceUID = GetSOPInstanceUIDForObject(incomingObject);
            IDataObject mppsObject = null;
            // The SOP step runs only when both UIDs are present, neither is flagged as having no
            // MPPS, and the SOP has no mapping yet. The TryGetValue placed last both tests and
            // loads an existing mapping into mppsObject, so an already mapped SOP leaves
            // mppsObject set and the series step is skipped.
            if (!string.IsNullOrEmpty(sopInstanceUID) &&
                                !uidsForWhichThereIsNoMPPS.Contains(sopInstanceUID) &&
                                            !string.IsNullOrEmpty(seriesInstanceUID) &&
                                                    !uidsForWhichThereIsNoMPPS.Contains(seriesInstanceUID) &&
                                              !sopInstance2MPPSMapping.TryGetValue(sopInstanceUID, out mppsObject))
            {
                // The caller-supplied index wins over the repository, because it may hold MPPS
                // objects that are not stored yet.
                if (!incomingSOPUIDToMPPSList.TryGetValue(sopInstanceUID, out mppsObject))
                {
                    // The repository lookup also checks the series cache, so the SOP mapping may
                    // receive an MPPS found by series UID. If the exam has no MPPS at all, this
                    // call also flags both UIDs.
                    mppsObject = GetMPPSObjectFromRepository(incomingObject, seriesInstanceUID, sopInstanceUID);
                    if (mppsObject != null)
                    {
                        sopInstance2MPPSMapping.Add(sopInstanceUID, mppsObject);
                    }
                    else
                    {
                        // Flags the SOP UID so that later objects with the same UID skip the
                        // repository.
                        if (!uidsForWhichThereIsNoMPPS.Contains(sopInstanceUID))
                            uidsForWhichThereIsNoMPPS.Add(sopInstanceUID);
                    }
                }
                else
                {
                    sopInstance2MPPSMapping.Add(sopInstanceUID, mppsObject);
                }
            }

            // Runs when the SOP step found nothing or was skipped. For example, if an image's SOP
            // UID is referenced by no MPPS but its series UID is in the supplied index, the SOP
            // step returns null and this step maps the series. The TryGetValue again loads any
            // existing series mapping.
            if (mppsObject == null &&
                                !string.IsNullOrEmpty(seriesInstanceUID) &&
                                                !uidsForWhichThereIsNoMPPS.Contains(seriesInstanceUID) &&
                                                    !series2MPPSMapping.TryGetValue(seriesInstanceUID, out mppsObject))
            {

                if (!incomingSeriesUIDToMPPSList.TryGetValue(seriesInstanceUID, out mppsObject))
                {
                    // On a second call the exam's results are already cached, so this makes no new
                    // query and only rechecks the caches.
                    mppsObject = GetMPPSObjectFromRepository(incomingObject, seriesInstanceUID, sopInstanceUID);
                    if (mppsObject != null)
                    {
                        series2MPPSMapping.Add(seriesInstanceUID, mppsObject);
                    }
                    else
                    {
                        if (!uidsForWhichThereIsNoMPPS.Contains(seriesInstanceUID))
                            uidsForWhichThereIsNoMPPS.Add(seriesInstanceUID);
                    }
                }
                else
                {
                    series2MPPSMapping.Add(seriesInstanceUID, mppsObject);
                }
            }
        }


        #region MPPS Retrieval Methods
        /// <summary>
        /// Flattens the nested MPPS lists into two indexes. For a series UID, the first MPPS is
        /// kept, unless a later MPPS references that series but no SOP instances, in which case the
        /// later one replaces it with a warning. For example, A refers to series S with image I1
        /// and B refers to S with no instances: if A comes first, S maps to B; if B comes first, S
        /// stays B. A SOP UID referenced twice throws FailException.
        /// </summary>
        private void GetUIDToMPPSLists(IList<IList> mppsObjects, out Dictionary<string, IDataObject> seriesUIDToMPPSList, out Dictionary<string, IDataObject> sopUIDToMPPSList)
        {
            seriesUIDToMPPSList = new Dictionary<string, IDataObject>();
            sopUIDToMPPSList = new Dictionary<string, IDataObject>();
            if (mppsObjects != null && mppsObjects.Count > 0)
            {
                foreach (IList allMppsObjectsOfImageManager in mppsObjects)
                {

                    foreach (IDataObject mppsObject in allMppsObjectsOfImageManager)
                    {
                        IList<string> referencedSeriesUIDs = null;
                        IList<string> referencedSOPInstanceUIDs = null;
                        GetReferencedSeriesAndSOPInstanceUIDForMPPS(mppsObject, out referencedSeriesUIDs, out referencedSOPInstanceUIDs);
                        foreach (string referencedSeriesUID in referencedSeriesUIDs)
                        {
                            if (!seriesUIDToMPPSList.ContainsKey(referencedSeriesUID))
                            {
                                seriesUIDToMPPSList.Add(referencedSeriesUID, mppsObject);
                            }
                            else
                            {
                                if (referencedSOPInstanceUIDs.Count == 0)//PPPs (derived from MPPS) may not contain SopClassUid
                                {
                                    Log.LogWarning(LogEvent.mppsProcessor, "Inconsistent data. Multiple MPPS referring to same series.");
                                    seriesUIDToMPPSList[referencedSeriesUID] = mppsObject;
                                }
                            }
                        }
                        foreach (string referencedSOPInstanceUID in referencedSOPInstanceUIDs)
                        {
                            if (!sopUIDToMPPSList.ContainsKey(referencedSOPInstanceUID))
                            {
                                sopUIDToMPPSList.Add(referencedSOPInstanceUID, mppsObject);
                            }
                            else
                            {
                                throw new FailException("Inconsistent data. Multiple MPPS referring to same SOP instance.");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks each item of the Performed Series Sequence. From each item it collects the series
        /// UID and the SOP UIDs of the referenced image and non-image sequences, skipping empty and
        /// repeated values. Both output lists are always created and are empty when the MPPS holds
        /// no references.
        /// </summary>
        private void GetReferencedSeriesAndSOPInstanceUIDForMPPS(IDataObject mppsObject, out IList<string> referencedSeriesUIDs, out IList<string> referencedSOPInstanceUIDs)
        {
            referencedSeriesUIDs = new List<string>();
            referencedSOPInstanceUIDs = new List<string>();

            IDataObject[] performedSeriesSequences = DAIUtil.GetDataObjectArrayValue(mppsObject, 0x00400340u); // Performed Series Sequence
            if (performedSeriesSequences != null && performedSeriesSequences.Length > 0)
            {
                foreach (IDataObject performedSeriesSequenceObj in performedSeriesSequences)
                {
                    string seriesUID = DAIUtil.GetStringValue(performedSeriesSequenceObj, ElementIndex.SeriesInstanceUID);
                    if (!string.IsNullOrEmpty(seriesUID) && !referencedSeriesUIDs.Contains(seriesUID))
                        referencedSeriesUIDs.Add(seriesUID);

                    IDataObject[] referencedImageSequence = DAIUtil.GetDataObjectArrayValue(performedSeriesSequenceObj, ElementIndex.ReferencedImageSequence);
                    if (referencedImageSequence != null && referencedImageSequence.Length > 0)
                    {
                        foreach (IDataObject referencedImageSequenceObject in referencedImageSequence)
                        {
                            string sopInstanceUID = DAIUtil.GetStringValue(referencedImageSequenceObject, ElementIndex.ReferencedSOPInstanceUID);
                            if (!string.IsNullOrEmpty(sopInstanceUID) && !referencedSOPInstanceUIDs.Contains(sopInstanceUID))
                                referencedSOPInstanceUIDs.Add(sopInstanceUID);
                        }
                    }

                    IDataObject[] referencedNonImageSequence = DAIUtil.GetDataObjectArrayValue(performedSeriesSequenceObj, 0x00400220u); // Referenced Non-Image Composite SOP Instance Sequence
                    if (referencedNonImageSequence != null && referencedNonImageSequence.Length > 0)
                    {
                        foreach (IDataObject referencedNonImageSequenceObject in referencedNonImageSequence)
                        {
                            string sopInstanceUID = DAIUtil.GetStringValue(referencedNonImageSequenceObject, ElementIndex.ReferencedSOPInstanceUID);
                            if (!string.IsNullOrEmpty(sopInstanceUID) && !referencedSOPInstanceUIDs.Contains(sopInstanceUID))
                                referencedSOPInstanceUIDs.Add(sopInstanceUID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The value is read from whatever object FindTagInHierarchy returns for the SOP Instance
        /// UID tag, starting at leafObject.
        /// </summary>
        private string GetSOPInstanceUIDForObject(IDataObject leafObject)
        {
            IDataObject leafObjectForSopInstanceUidTag = DAIUtil.FindTagInHierarchy(leafObject, ElementIndex.SOPInstanceUID);
            string sopInstanceUID = DAIUtil.GetStringValue(leafObjectForSopInstanceUidTag, ElementIndex.SOPInstanceUID);
            return sopInstanceUID;
        }

        private string GetSeriesInstanceUIDForObject(IDataObject leafObject)
        {
            IDataObject leafObjectForSeriesInstanceUidTag = DAIUtil.FindTagInHierarchy(leafObject, ElementIndex.SeriesInstanceUID);
            string seriesInstanceUID = DAIUtil.GetStringValue(leafObjectForSeriesInstanceUidTag, ElementIndex.SeriesInstanceUID);
            return seriesInstanceUID;
        }

        /// <summary>
        /// Tries three tiers: the SOP cache, the series cache, and then a query for every MPPS in
        /// the incoming object's examination. All query results go into the caches with
        /// first-one-wins, and the caches are then checked again in the same SOP-then-series order.
        /// Returns null when every tier misses.
        /// </summary>
        private IDataObject GetMPPSObjectFromRepository(IDataObject incomingObject, string seriesInstanceUID, string sopInstanceUID)
        {
            IDataObject mppsObject = null;

            // The Count check skips the lookup while the caches are still empty, before any exam
            // has been queried.
            if (!string.IsNullOrEmpty(sopInstanceUID) && cacheSOPUIDToMPPSObjects != null && cacheSOPUIDToMPPSObjects.Count > 0)
            {
                cacheSOPUIDToMPPSObjects.TryGetValue(sopInstanceUID, out mppsObject);
            }

            if (mppsObject == null && !string.IsNullOrEmpty(seriesInstanceUID) && cacheSeriesUIDToMPPSObjects != null && cacheSeriesUIDToMPPSObjects.Count > 0)
            {
                cacheSeriesUIDToMPPSObjects.TryGetValue(seriesInstanceUID, out mppsObject);
            }

            if (mppsObject == null)
            {
                IHierarchicalDataObject parentExam = incomingObject as IHierarchicalDataObject;
                // Climbs the parent chain until it reaches the node whose kind is Examination.
                while (!parentExam.IsKindOfType("Examination"))
                {
                    parentExam = parentExam.Parent;
                }

                IList mppsObjectsOfExam = null;
                string examROID = ((IPersistentDataObject)parentExam).ROID;

                if (!string.IsNullOrEmpty(examROID))
                {
                    // A cached exam result list skips the query but is still walked below. Walking
                    // it again adds nothing, because existing cache keys are left alone.
                    if (!examRoidToMPPSList.TryGetValue(examROID, out mppsObjectsOfExam))
                    {
                        IList examDomain = new ArrayList();
                        examDomain.Add(parentExam);

                        IDataQuery queryForMPPSsInPresentExam;
                        // The query object comes from the connection when it can build one,
                        // otherwise from the Broker's DEFAULT IDataQuery.
                        if (repConnection is IDataQueryItemsFactory)
                        {
                            queryForMPPSsInPresentExam = (repConnection as IDataQueryItemsFactory).CreateDataQuery();
                        }
                        else
                        {
                            queryForMPPSsInPresentExam = (IDataQuery)Broker.CreateInstance("IDataQuery", "DEFAULT");
                        }
                        IDataQueryExpressionFactory dataQueryExpressionFactoryFlatDB = (repConnection as IGetDataQueryExpressionFactory).DataQueryExpressionFactory;
                        // An always-true expression with ObjectType MPPS, evaluated against a
                        // domain that holds only this exam, returns every MPPS of that exam.
                        IDataQueryExpression alwaysTrueExpression = dataQueryExpressionFactoryFlatDB.AlwaysTrue();
                        queryForMPPSsInPresentExam.ObjectType = "MPPS";
                        queryForMPPSsInPresentExam.Expression = alwaysTrueExpression;

                        mppsObjectsOfExam = ((IDataQueryEvaluate)repConnection).EvaluateRestrictedDomain(queryForMPPSsInPresentExam, examDomain);
                        examRoidToMPPSList.Add(examROID, mppsObjectsOfExam);
                    }
                }
                else
                {
                    // Without a ROID no query is made and mppsObjectsOfExam stays null. nrOfMpps
                    // is then zero, so both UIDs are flagged below.
                    Log.LogWarning(LogEvent.mppsProcessor, "Parent examination of MPPS does not have ROID.");
                }

                int nrOfMpps = (mppsObjectsOfExam != null) ? mppsObjectsOfExam.Count : 0;
                for (int i = 0; i < nrOfMpps; i++)
                {
                    IDataObject mppsObjInDB = (IDataObject)mppsObjectsOfExam[i];
                    IList<string> referencedSeriesUIDs = null;
                    IList<string> referencedSOPInstanceUIDs = null;
                    GetReferencedSeriesAndSOPInstanceUIDForMPPS(mppsObjInDB, out referencedSeriesUIDs, out referencedSOPInstanceUIDs);
                    IDataObject cachedMppsObject;
                    foreach (string referencedSOPInstanceUID in referencedSOPInstanceUIDs)
                    {
                        // Lookups for a UID that several MPPS objects reference return whichever
                        // was cached first, across exams as well.
                        if (!cacheSOPUIDToMPPSObjects.TryGetValue(referencedSOPInstanceUID, out cachedMppsObject))
                        {
                            cacheSOPUIDToMPPSObjects.Add(referencedSOPInstanceUID, mppsObjInDB);
                        }
                    }
                    foreach (string referencedSeriesUID in referencedSeriesUIDs)
                    {
                        if (!cacheSeriesUIDToMPPSObjects.TryGetValue(referencedSeriesUID, out cachedMppsObject))
                        {
                            cacheSeriesUIDToMPPSObjects.Add(referencedSeriesUID, mppsObjInDB);
                        }
                    }
                }

                // An exam without any MPPS flags both UIDs, so UpdateMPPSMapping skips them from
                // then on. An exam that has MPPS objects which do not reference these UIDs flags
                // nothing here, and the caller flags them instead.
                if (nrOfMpps == 0)
                {
                    if (!uidsForWhichThereIsNoMPPS.Contains(sopInstanceUID))
                        uidsForWhichThereIsNoMPPS.Add(sopInstanceUID);

                    if (!uidsForWhichThereIsNoMPPS.Contains(seriesInstanceUID))
                        uidsForWhichThereIsNoMPPS.Add(seriesInstanceUID);
                }

                // First try the SOPInstance mapping, if not found try the SeriesInstance mapping.
                if (!string.IsNullOrEmpty(sopInstanceUID))
                {
                    cacheSOPUIDToMPPSObjects.TryGetValue(sopInstanceUID, out mppsObject);
                }

                if (mppsObject == null && !string.IsNullOrEmpty(seriesInstanceUID))
                {
                    cacheSeriesUIDToMPPSObjects.TryGetValue(seriesInstanceUID, out mppsObject);
                }
            }
            // Null here means no tier matched, and the caller records the UID in
            // uidsForWhichThereIsNoMPPS.
            return mppsObject;
        }

        #endregion  //MPPS Retrieval Methods
        #endregion  //Mapping Handling Methods

        #endregion  //Private Methods
    }
}
