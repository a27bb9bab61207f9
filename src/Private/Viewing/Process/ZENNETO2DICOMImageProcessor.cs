/*
 * Builds an ordered queue of ProcessingTask objects from the leaf groups an IPullFromLeafClient
 * offers, then streams DICOM objects out of that queue one at a time. Init sorts the leaves into
 * presentation states, three kinds of image groups, MPPS objects and private objects. It then
 * creates tasks, counts leaves and progress units, and orders the queue along the patient, study,
 * exam and series hierarchy recorded while sorting. PullObject takes leaves from the head task and
 * asks the client to pull each leaf's DICOM objects, working through the queue until it is empty.
 * When a task ends without skipped objects, subtrees with no queued work left are marked as
 * pulled. PullObject and AddAdditionalTasks need Init first, since they rely on the client,
 * settings and queue it sets.
 */
using System;

using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Zentevik.EvvaVex.Private.Interfaces.Config;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities;
using BootStrapping = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;

using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// Pull Image Image Model To DICOM Image Model is used to transfer Images of ZENNETO-MIP to DICOM
    /// </summary>
    public class ZENNETO2DICOMImageProcessor : IPIIM2DICOMProcessor, IInParamsConfiguration
    {
        /// <summary>
        /// True until the first object after Init has been returned; that object alone is tagged
        /// TOPMOST_OBJECT.
        /// </summary>
        private bool firstPull = true;

        /// <summary>
        /// Default constructor for ZENNETO2DICOMImageProcessor
        /// </summary>
        public ZENNETO2DICOMImageProcessor()
        {
            // Ordinal keys compare SOP Instance UIDs exactly, character by character.
            processedImagesToPSMap = new Dictionary<string, IDataObject>(StringComparer.Ordinal);
            uidList = new List<string>();

            // use faster lower accurate way to count numebr of tasks when psROIDRefMap.Count == leaves.Count
            getPreciseInformation = BootStrapping.Wall.RootGetBoolean("ZENNETO2DICOMImageProcessor", "getPreciseInformation", true);
        }

        #region IPIIM2DICOMProcessor Members

        /// <summary>
        /// Number of leaves to be pulled
        /// </summary>
        public virtual int NrOfLeaves
        {
            // Total leaves counted while tasks were built, including each presentation state once
            // when the destination supports states.
            get { return (nrLeaves); }
        }
        
        /// <summary>
        /// Progress unit count
        /// </summary>
        public virtual int ProgressUnitCount
        {
            // Progress units: frames, per-frame images, voxels or slices for multi-part objects,
            // one per other object, and one per counted presentation state.
            get { return (progressUnitCount); }
        }
                            
        /// <summary>
        /// Pull an object through the image processor
        /// </summary>
        /// <param name="parentSequenceNumber">parentSequenceNumber will be -1 when there is no further objects</param>
        /// <param name="transferControl">Transfer control, usually you would need it only
        /// if parentSequenceNumber is not -1</param>
        /// <param name="isOriginalObject"></param>
        /// <returns>DICOM data object</returns>        
        public virtual IDataObject PullObject(ref int parentSequenceNumber, ref int transferControl, ref bool isOriginalObject)
        {
            // A null current leaf means the previous leaf is used up or nothing has been pulled
            // yet, so the next leaf is taken from the task queue first.
            if ((processedLeafObject == null))
            {
                NextProcessedLeafObject();
                if (processedLeafObject == null)
                {
                    // If any task reported a skipped object, reaching the end fails the transfer
                    // instead of ending quietly.
                    if (objectsSkipped)
                    {
                        throw new FailException(TransferResource.InvalidObjectsSkipped);
                    }
                    // End of stream is signalled by sequence -1, END_OF_STREAM, a false original
                    // flag and a null return, all together.
                    parentSequenceNumber = -1;
                    transferControl = SystemConstants.END_OF_STREAM;
                    isOriginalObject = false;
                    return (null);
                }
            }

            // The client pulls one DICOM object from the current leaf under the parent ROID the
            // task gave for it, updating parentSequenceNumber through the reference.
            IDataObject dicomObject =
                    pullFromLeafClient.PullObjectFromLeaf(processedLeafObject, parentROID, ref parentSequenceNumber);
            // A null object means this leaf has nothing more; the leaf and its ROID are cleared
            // and the call recurses, which fetches the next leaf or ends the stream.
            if (dicomObject == null)
            {
                processedLeafObject = null;
                parentROID = null;
                return PullObject(ref parentSequenceNumber, ref transferControl, ref isOriginalObject);
            }

            // Only Init resets firstPull, so every later object, including those from later tasks,
            // is PART_OF_STREAM.
            if (firstPull)
            {
                transferControl = SystemConstants.TOPMOST_OBJECT;
            }
            else
            {
                transferControl = SystemConstants.PART_OF_STREAM;
            }
            firstPull = false;
            isOriginalObject = true;
            return (dicomObject);
        }

        #region Additional Methods
        /// <summary>
        /// Add tasks in the task list.
        /// </summary>
        public virtual void AddAdditionalTasks()
        {
            // Merges the client's AdditionalLeaves into the queue Init built. States are gathered
            // from all leaves so existing states can match new images, while only the new states
            // are tracked as unhandled. The task being pulled is no longer in taskList, so new
            // images for its series join another queued task or get their own. Counters keep
            // growing from their Init values.
            if (LogEvent.zennetoProcessor.isOn)
            {
                Log.LogInfo(LogEvent.zennetoProcessor, "Adding additional tasks to ZENNETO2DICOMImageProcessor");
            }

            IDictionary<string, IList<string>> psToSeriesOrImageSelection = null;
            IList allLeaves = pullFromLeafClient.Leaves;
            IList additionalLeaves = pullFromLeafClient.AdditionalLeaves;

            IList additionalPresentationStates = new ArrayList();
            IList normalImages = new ArrayList();
            IList completelyProcessedImages = new ArrayList();
            IList externalProcessedImages = new ArrayList();
            IList privateObjects = new ArrayList();
            IList<IList> mppsObjects = new List<IList>();

            // look for presentatation states in the means
            IList presentationStates = GetPresentationStates(allLeaves);
            // CategorizeLeaves also replaces the hierarchy maps with ones built from the
            // additional leaves only; the ordering at the end of this method does not read them.
            CategorizeLeaves(additionalLeaves, additionalPresentationStates, normalImages,
                completelyProcessedImages, externalProcessedImages, mppsObjects, privateObjects);

            IList<ProcessingTask> normalTasks = new List<ProcessingTask>();
            IList<ProcessingTask> completelyProcessingTasks = new List<ProcessingTask>();
            IList<ProcessingTask> externallyProcessingTasks = new List<ProcessingTask>();
            IList<ProcessingTask> psOnlyTasks = new List<ProcessingTask>();
            IList<ProcessingTask> pvtObjectTasks = new List<ProcessingTask>();
            // Splits the queued tasks by TaskType so new groups are merged only into tasks of the
            // same kind; these lists hold the same task objects as taskList, so changes show up in
            // the queue.
            CategorizeTasks(normalTasks, completelyProcessingTasks, externallyProcessingTasks,
                psOnlyTasks, pvtObjectTasks);

            // update selection map's content with applicable data
            psToSeriesOrImageSelection = pullFromLeafClient.SelectionProcessingMap;

            // Copy, so states matched to groups can be removed without touching the category list;
            // whatever remains becomes a presentation-state-only task.
            IList psNotHandled = new ArrayList(additionalPresentationStates);
            // The repair helper is built at most once per processor. Here it is needed only when
            // states are supported and there are new states or preferred states are to be applied.
            if (transferSettings.SupportsPresentationStates)
            {
                if (additionalPresentationStates.Count != 0 || transferSettings.ApplyPreferredPS)
                {
                    if (psRepair == null)
                    {
                        psRepair = new PresentationStateRepair(pullFromLeafClient);
                    }
                }
            }

            // Normal and externally processed groups pass false and completely processed groups
            // pass true as the completely-processed flag of any new task.
            UpdateOrCreateMixedTasks(normalTasks, normalImages, presentationStates, psToSeriesOrImageSelection, psNotHandled, mppsObjects, false);
            UpdateOrCreateMixedTasks(externallyProcessingTasks, externalProcessedImages, presentationStates, psToSeriesOrImageSelection, psNotHandled, mppsObjects, false);
            UpdateOrCreateMixedTasks(completelyProcessingTasks, completelyProcessedImages, presentationStates, psToSeriesOrImageSelection, psNotHandled, mppsObjects, true);
            
            // New states that no new image group used form one extra task. Private objects are
            // matched by private-objects parent ROID because leavesAreImages is false.
            AddPSOnlyTasks(taskList, psNotHandled, mppsObjects);
            UpdateOrCreateNonPSTasks(pvtObjectTasks, privateObjects, mppsObjects, false);

            // when all tasks are created,release data objects if they are stored in leaf popup 
            if (releaseObjectAfterInit)
            {
                pullFromLeafClient.ReleaseDataObjects();
            }

            // Non-hierarchical ordering keeps each series' tasks together in order of first
            // appearance.
            OrderTaskList(taskList, false);
            LogTaskList(taskList);

            if (LogEvent.zennetoProcessor.isOn)
            {
                Log.LogInfo(LogEvent.zennetoProcessor, "Additional tasks added to ZENNETO2DICOMImageProcessor");
            }
        }
		
		/// <summary>
        /// Initializes all the dependant objects.
        /// </summary>
        /// <param name="thePullFromLeafClient">
        /// This object provides services to access the data
        /// (Estimated number of leaves, actual leaves and other details)
        /// </param>
        /// <param name="theTransferSettings">Service that provides transfer setings.</param>
        public virtual void Init(IPullFromLeafClient thePullFromLeafClient, ITransferSettings theTransferSettings)
        {
            if (LogEvent.zennetoProcessor.isOn)
            {
                Log.LogInfo(LogEvent.zennetoProcessor, "Initializing ZENNETO2DICOMImageProcessor");
            }            
            // Resets client, settings, counters, queue and first-pull flag. uidList, the
            // presentation-state map, the helpers created on first use and objectsSkipped are
            // kept.
            pullFromLeafClient = thePullFromLeafClient;
            transferSettings = theTransferSettings;

            nrLeaves = 0;
            progressUnitCount = 0;

            // Copied from the settings; task creation reads the settings object directly.
            applyPreferredPS = transferSettings.ApplyPreferredPS;
            findPreferredPS = transferSettings.FindPreferredPS;
            
            // Building the tasks also fills NrOfLeaves and ProgressUnitCount, so the counters must
            // be zeroed before this call.
            taskList = CreateTaskList();
            // Clearing the current task makes the first pull start with the head of the new queue.
            processingTask = null;
            firstPull = true;
            if (LogEvent.zennetoProcessor.isOn)
            {
                Log.LogInfo(LogEvent.zennetoProcessor, "ZENNETO2DICOMImageProcessor Initialized");
            }
        }

        /// <summary>
        /// Gets associated presentation state
        /// </summary>
        /// <param name="dataObject"></param>
        /// <returns></returns>
        public virtual IDataObject GetAssociatedPresentationState(IDataObject dataObject)
        {
            // Looks up the state recorded for a pulled object with the same SOP Instance UID.
            // Returns null when the object has no UID or nothing was recorded.
            string sopInstanceUID = DAIUtil.GetStringValue(dataObject, SOP_INSTANCE_UID_TAG);
            if (sopInstanceUID == null) return null;
            if (processedImagesToPSMap.ContainsKey(sopInstanceUID))
            {
                return (processedImagesToPSMap[sopInstanceUID]);
            }
            return (null);
        }

        /// <summary>
        /// Sets and gets input params data
        /// </summary>
        public IDataObject InParamsData
        {
            get
            {
                // Each ProcessingTask is given the value held when it is created, so set this
                // before Init or AddAdditionalTasks for their tasks to receive it.
                return inParamsData;
            }
            set
            {
                inParamsData = value;
            }
        }

        #region Private Methods
        private void NextProcessedLeafObject()
        {
            // Finds the next leaf: asks the current task, starts the next queued task when there
            // is none, and passes over tasks that yield nothing. It ends with a null leaf only
            // when the queue is used up.
            processedLeafObject = null;
            parentROID = null;
            if (processingTask == null)
            {
                if (!InitializeNextProcessingTask()) return;
            }
            // The task returns the leaf and writes its parent ROID into the single slot of this
            // array.
            string[] relativeParentROID = new string[1];
            processedLeafObject = processingTask.PullObject(relativeParentROID);
            parentROID = relativeParentROID[0];
            if (processedLeafObject == null)
            {
                // A null leaf means the task is finished. A skip is remembered for the end of the
                // stream, and only a task that skipped nothing gets its subtrees marked as pulled.
                objectsSkipped |= processingTask.ObjectSkippedOnFailure;
                if (!  processingTask.ObjectSkippedOnFailure)
                {
                    // it means all images had pulled successfully.
                    AnnotateFinishedtask();
                }
                // Dropping the finished task and recursing starts the next queued task.
                processingTask = null;
                NextProcessedLeafObject();
                return;
            }
            // Records the task's state for this leaf before its DICOM objects are pulled.
            UpdateProcessedImagesToPSMap(processedLeafObject);
        }

        private bool InitializeNextProcessingTask()
        {
            // False here ends the stream.
            if (taskList == null || taskList.Count == 0) return false;
            // The preprocessor, frame converter and UID manager are created on first need and then
            // shared by every task of this processor, including tasks from later Init calls.
            if (preProcessor == null)
            {
                IRepositoryClient repositoryClient = pullFromLeafClient.RepositoryClient;
                preProcessor = new Zentevik.EvvaVex.Private.Viewing.Process.PreProcessor(
                    repositoryClient as IDataRepositoryConnection,
                    repositoryClient.RepositoryID);
            }
            if (frameConverter == null)
            {
                frameConverter = new FrameConverter();
            }
            if (uidManager == null)
            {
                uidManager = new Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.UIDManager(
                    UID_MANAGER_OPTIONS);
            }
            // Tasks are consumed from the head. Removing the head keeps taskList to tasks not yet
            // started, which AnnotateFinishedtask and AddAdditionalTasks rely on.
            processingTask = taskList[0];
            // remove it so that processingTask don't have further reference to it.
            taskList.RemoveAt(0);
            // Every task gets the same uidList instance held by this processor.
            processingTask.UidList = this.uidList;
            processingTask.RepositoryConnection = pullFromLeafClient.RepositoryClient.RepositoryConnection;
            // psRepair is null unless task creation needed it, and is passed on as is.
            processingTask.InitPull(preProcessor, uidManager, frameConverter, psRepair);
            return true;
        }

        private void AnnotateFinishedtask()
        {
            // Marks the finished task's subtrees as pulled on the client. Images or private
            // objects count as fully pulled only if no queued task has the same parent ROID; state
            // and MPPS parents are marked without that check. Example: a series split into tasks
            // T1 and T2 is not marked when T1 ends with T2 queued, but is marked when T2 ends.
            if (processingTask != null)
            {
                ICollection psROIDs = processingTask.PresentationStateParentROIDs;
                string imagesParentROID = processingTask.ImagesParentROID;
                string privateObjectsParentROID = processingTask.PrivateObjectsParentROID;
                IList<string> mppsROIDs = processingTask.MPPSParentROIDs;

                // it means all images had pulled successfully.
                bool handledAllPS = (psROIDs != null && psROIDs.Count > 0);
                // A null ROID means the task had no images or no private objects, so nothing of
                // that kind is marked.
                bool handledAllImages = (imagesParentROID != null);
                bool handledAllPrivateObjects = (privateObjectsParentROID != null);

                IEnumerator tasks = taskList.GetEnumerator();
                while (tasks.MoveNext())
                {
                    ProcessingTask task = (ProcessingTask) tasks.Current;
                    // A queued task with the same ROID still has objects of that series to pull,
                    // so marking is withheld.
                    int compareResult = string.CompareOrdinal(imagesParentROID, task.ImagesParentROID);
                    if (handledAllImages && compareResult == 0)
                    {
                        handledAllImages = false;
                    }
                    compareResult = string.CompareOrdinal(privateObjectsParentROID, task.PrivateObjectsParentROID);
                    if (handledAllPrivateObjects && compareResult == 0)
                    {
                        handledAllPrivateObjects = false;
                    }
                }

                if (handledAllPS)
                {
                    IEnumerator ps = psROIDs.GetEnumerator();
                    while (ps != null && ps.MoveNext())
                    {
                        pullFromLeafClient.SubTreePulled = ((string) ps.Current);
                    }
                }
                if (handledAllImages)
                {
                    pullFromLeafClient.SubTreePulled = imagesParentROID;
                    // The task's GetImagesPulled value is handed to the client with the series
                    // ROID.
                    pullFromLeafClient.SetImagesPulled(imagesParentROID, processingTask.GetImagesPulled);
                }
                if (handledAllPrivateObjects)
                {
                    pullFromLeafClient.SubTreePulled = privateObjectsParentROID;
                }
                // Null or empty MPPS ROIDs are passed over.
                if (mppsROIDs != null && mppsROIDs.Count > 0)
                {
                    foreach (string mppsROID in mppsROIDs)
                    {
                        if (!string.IsNullOrEmpty(mppsROID))
                        {
                            pullFromLeafClient.SubTreePulled = mppsROID;
                        }
                    }
                }
            }
        }

        private IList<ProcessingTask> CreateTaskList()
        {
            IDictionary<string, IList<string>> psToSeriesOrImageSelection = null;
            // Builds the queue from all leaves. The overload below creates the tasks; this method
            // then releases leaf objects if configured and orders the queue by the hierarchy
            // CategorizeLeaves recorded.
            IList allLeaves = pullFromLeafClient.Leaves;

            IList presentationStates = new System.Collections.ArrayList();
            IList normalImages = new System.Collections.ArrayList();
            IList externalProcessedImages = new System.Collections.ArrayList();
            IList completelyProcessedImages = new System.Collections.ArrayList();
            IList privateObjects = new System.Collections.ArrayList();
            IList<IList> mppsObjects = new List<IList>();
            CategorizeLeaves(allLeaves, presentationStates, normalImages,
                completelyProcessedImages, externalProcessedImages, mppsObjects, privateObjects);

            psToSeriesOrImageSelection = pullFromLeafClient.SelectionProcessingMap;
            
            IList<ProcessingTask> taskList = CreateTaskList(psToSeriesOrImageSelection,
                presentationStates, normalImages, externalProcessedImages, completelyProcessedImages, privateObjects, mppsObjects);

            // when all tasks are created,release data objects if they are stored in leaf popup 
            if (releaseObjectAfterInit)
            {
                pullFromLeafClient.ReleaseDataObjects();
            }

            OrderTaskList(taskList, true);
            LogTaskList(taskList);
            return taskList;
        }

        private IList<string> GetChildROIDList(Dictionary<string, IList<string>> currentList, string parentROID)
        {
            // Returns the child list for a parent ROID, first storing an empty list when the
            // parent is new, so callers can append directly.
            IList<string> children = null;
            if (!currentList.TryGetValue(parentROID, out children))
            {
                children = new List<string>();
                currentList[parentROID] = children;
            }
            return (children);
        }

        private void OrderTaskList(IList<ProcessingTask> taskList, bool hierarchalReOrdering)
        {
            // There can be multiple tasks with same series ROID ...
            // Because of Image count / Data Size we divide the series
            // into multiple tasks. Aim of this method is to keep tasks
            // of same series together.

            IDictionary<string, IList<ProcessingTask>> tasksPerSeriesROID =
                new Dictionary<string, IList<ProcessingTask>>(StringComparer.Ordinal);

            // Regroups by series. Tasks with a known images or private-objects parent ROID are
            // lifted out and appended grouped by that ROID. Tasks with neither stay at the front
            // in their original order. marker holds the indices of lifted tasks.
            IEnumerator<ProcessingTask> tasks = taskList.GetEnumerator();
            string parentROID = null;

            // keep tasks in seriesROID-Indexed Map
            IList marker = new ArrayList();
            IList<string> seriesROIDList = new List<string>();
            int index = 0;
            while (tasks.MoveNext())
            {
                ProcessingTask task = tasks.Current;
                // The image parent ROID takes precedence; the private-objects parent ROID is the
                // fallback key.
                parentROID = task.ImagesParentROID;
                if (parentROID == null)
                    parentROID = task.PrivateObjectsParentROID;
                if (parentROID != null)
                {
                    IList<ProcessingTask> relatedTasks = null;
                    // keep tasks of it in order.
                    if (!tasksPerSeriesROID.TryGetValue(parentROID, out relatedTasks))
                    {
                        relatedTasks = new List<ProcessingTask>(10);
                        tasksPerSeriesROID[parentROID] = relatedTasks;
                        // Without hierarchy, series order is the order in which each ROID is first
                        // met.
                        if (!hierarchalReOrdering)
                        {
                            seriesROIDList.Add(parentROID);
                        }
                    }
                    relatedTasks.Add(task);
                    marker.Add(index);
                }
                index++;
            }

            // remove all tasks which are put in seriesROIDIndexedMap Map
            int counter;
            int reference;
            // Indices are removed from highest to lowest so earlier ones stay valid. Example:
            // [A(s1), P(no ROID), B(s2), C(s1)] gives marker [0, 2, 3]. Removing 3, 2 and 0 leaves
            // [P], and the non-hierarchical pass then yields [P, A, C, B].
            if (marker.Count > 0)
            {
                counter = marker.Count - 1;
                reference = (int)marker[counter];
                while (reference >= 0 && counter >= 0)
                {
                    taskList.RemoveAt(reference);
                    counter--;
                    if (counter >= 0) reference = (int)marker[counter];
                }
            }

            // Walks patients, studies, exams and series in the order PopulateHierarchy first saw
            // them, appending each series' tasks in their original relative order. Tasks come back
            // only for series ROIDs reachable through these maps.
            if (hierarchalReOrdering)
            {
                // keep tasks of same series together
                IEnumerator<string> pIter = patientRoidList.GetEnumerator();
                while (pIter.MoveNext())
                {
                    IList<string> studyROIDList = 
                        patientToStudyROIDMap[pIter.Current];
                    for (int sIdx = 0; sIdx < studyROIDList.Count; sIdx++)
                    {
                        IList<string> examROIDList =
                            studyToExamROIDMap[studyROIDList[sIdx]];
                        for (int eIdx = 0; eIdx < examROIDList.Count; eIdx++)
                        {
                            IList<string> examSeriesROIDList =
                                    examToSeriesROIDMap[examROIDList[eIdx]];
                            for (int seriesIdx = 0; seriesIdx < examSeriesROIDList.Count; seriesIdx++)
                            {
                                IList<ProcessingTask> relatedTasks = null;
                                if (tasksPerSeriesROID.TryGetValue(
                                    examSeriesROIDList[seriesIdx], out relatedTasks) && relatedTasks != null)
                                {
                                    for (int i = 0; i < relatedTasks.Count; i++)
                                    {
                                        taskList.Add(relatedTasks[i]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                IEnumerator<string> pIter = seriesROIDList.GetEnumerator();
                while (pIter.MoveNext())
                {
                    IList<ProcessingTask> relatedTasks = tasksPerSeriesROID[pIter.Current];
                    foreach (ProcessingTask task in relatedTasks)
                    {
                        taskList.Add(task);
                    }
                }
            }
        }

        private IList<ProcessingTask> CreateTaskList(IDictionary<string, IList<string>> psToSeriesOrImageSelection,
            IList presentationStates,
            IList normalImages, IList externalProcessedImages, IList completelyProcessedImages, IList privateObjects, IList<IList> mppsObjects)
        {
            // psNotHandled starts as a copy of all states and loses each state the first time a
            // group claims it.
            IList<ProcessingTask> taskList = new List<ProcessingTask>();
            IList psNotHandled = null;
            if (presentationStates != null && presentationStates.Count > 0)
            {
                psNotHandled = new ArrayList(presentationStates);
            }

            // Unlike AddAdditionalTasks, the repair helper is also created when preferred states
            // only have to be found.
            if (transferSettings.SupportsPresentationStates)
            {
                if (presentationStates.Count != 0 || transferSettings.ApplyPreferredPS || transferSettings.FindPreferredPS)
                {
                    if (psRepair == null)
                    {
                        psRepair = new PresentationStateRepair(pullFromLeafClient);
                    }
                }
            }

            // Tasks are appended normal, completely processed (flag true), externally processed,
            // presentation-state-only, then private; OrderTaskList keeps this relative order
            // within each series.
            AddTasks(psToSeriesOrImageSelection, taskList, presentationStates,
                normalImages, psNotHandled, mppsObjects, false);
            AddTasks(psToSeriesOrImageSelection, taskList, presentationStates,
                completelyProcessedImages, psNotHandled, mppsObjects, true);
            AddTasks(psToSeriesOrImageSelection, taskList, presentationStates,
                externalProcessedImages, psNotHandled, mppsObjects,false);
            AddPSOnlyTasks(taskList, psNotHandled, mppsObjects);
            AddPrivateObjTask(taskList, privateObjects, mppsObjects);
            return taskList;
        }
		
        private void AddTasks(IDictionary<string, IList<string>> psToSeriesOrImageSelection,
            IList<ProcessingTask> taskList,
            IList presentationStates, IList images, IList notHandledPresentationStates, IList<IList> mppsObjects, bool isCompletelyProcessed)
        {
            // Each element of images is one leaf group, and each non-empty group becomes exactly
            // one task.
            if (images.Count == 0) return;

            IEnumerator imagesEnumerator = images.GetEnumerator();
            while (imagesEnumerator.MoveNext())
            {
                // grouped frames
                IList imageList = (IList)imagesEnumerator.Current;
                AddTasksOnPSReferencesBasis(psToSeriesOrImageSelection,
                    taskList, presentationStates, imageList, notHandledPresentationStates, mppsObjects, null, isCompletelyProcessed);
            }
        }

        private void AddTasksOnPSReferencesBasis(IDictionary<string, IList<string>> psToSeriesOrImageSelection,
            IList<ProcessingTask> taskList, IList presentationStates,
            IList leafList, IList notHandledPresentationStates, IList<IList> mppsObjects,
            IDictionary imageReferences, bool isCompletelyProcessed)
        {
            // Creates one task for a leaf group, attaches every state that refers to the group's
            // series, then counts the group's leaves and progress units.
            if (leafList == null || leafList.Count == 0)
                return;

            // With no states and no references, the group becomes a task without states.
            if ((presentationStates == null || presentationStates.Count == 0) && 
                (imageReferences == null || imageReferences.Count == 0))
            {
                AddTaskPerUniqueParent(taskList, null,
                    leafList, mppsObjects, true, isCompletelyProcessed);
                //Do not count presentation states details
                CountNumberOfLeafObjects(leafList, null);
                return;
            }
            if (imageReferences == null)
            {
                imageReferences = new Hashtable();
            }

            // The series is the parent of an image, or the grandparent of a frame, whose parent is
            // its frame group. Only the first leaf is inspected, so the group is treated as one
            // series.
            IDataObject leaf = (IDataObject)leafList[0];
            IHierarchicalDataObject seriesObject = null;
            if (leaf.IsKindOfType(FRAME_TYPE))
            {
                IHierarchicalDataObject frameGroupObject =
                    ((IHierarchicalDataObject)leaf).Parent;
                seriesObject = frameGroupObject.Parent;
            }
            else
            {
                seriesObject = ((IHierarchicalDataObject)leaf).Parent;
            }
            string seriesUID = DAIUtil.GetStringValue(seriesObject, SERIES_INSTANCE_UID_TAG);

            IEnumerator psEnumerator = presentationStates.GetEnumerator();
            
            IList psRelatedToSeries = new ArrayList();
            IDictionary<string, GenericSet<int>>[] psImageReferences = 
                new IDictionary<string, GenericSet<int>>[1];

            // Every state is tested against this series. A state already claimed by another group
            // can still be attached here.
            while (psEnumerator.MoveNext())
            {
                IDataObject presentationState = (IDataObject)psEnumerator.Current;
                if (PsRefersSeries(psToSeriesOrImageSelection, presentationState,
                    seriesUID, leaf, psImageReferences))
                {
                    // A state is counted, as one leaf and one progress unit, only the first time a
                    // group claims it and only when states are supported.
                    if (notHandledPresentationStates.Contains(presentationState))
                    {
                        notHandledPresentationStates.Remove(presentationState);
                        if (transferSettings.SupportsPresentationStates)
                        {
                            nrLeaves++;
                            progressUnitCount++;
                        }
                    }
                    psRelatedToSeries.Add(presentationState);
                }
            }

            IList newLeafList;
            // A writable group is copied so the task holds its own list; a read-only group is used
            // as is.
            if (leafList.IsReadOnly)
            {
                newLeafList = leafList;
            }
            else
            {
                newLeafList = new ArrayList(leafList);
            }
            // The leaves are counted without references, so every object in the group is costed.
            AddTaskPerUniqueParent(taskList, psRelatedToSeries,
                newLeafList, mppsObjects, true, isCompletelyProcessed);
            //Do not count presentation states details
            CountNumberOfLeafObjects(leafList, null);
        }

        private static bool PsRefersSeries(
            IDictionary<string, IList<string>> psToSeriesOrImageSelection,
            IDataObject presentationState,
            string seriesUID, IDataObject imageElement,
            IDictionary<string, GenericSet<int>>[] psImageReferences)
        {
            // True only when the selection map lists the state against this series UID or the
            // image's SOP Instance UID, and the state's own references include the series. The
            // series' references are then placed in psImageReferences[0]. With a null map, or a
            // state missing from it, the result is false.
            if (presentationState == null)
            {
                return (false);
            }
            bool seriesIsSelectedBySelector = false;
            if (psToSeriesOrImageSelection != null)
            {
                string psSopInstanceUID = DAIUtil.GetStringValue(presentationState, SOP_INSTANCE_UID_TAG);
                IList<string> seriesOrImageSelectionList = null;
                psToSeriesOrImageSelection.TryGetValue(psSopInstanceUID, out seriesOrImageSelectionList);
                if (seriesOrImageSelectionList != null)
                {
                    if (seriesOrImageSelectionList.Contains(seriesUID))
                    {
                        seriesIsSelectedBySelector = true;
                    }
                    else
                    {
                        // check selection by the frame-group
                        string imageSOPInstanceUID =
                            FrameUtilities.GetSOPInstanceUID(imageElement);
                        seriesIsSelectedBySelector =
                            seriesOrImageSelectionList.Contains(imageSOPInstanceUID);
                    }
                }
            }

            if (seriesIsSelectedBySelector)
            {
                // The references map is rebuilt from the state on every call and looked up by
                // series UID.
                IDictionary<string, IDictionary<string, GenericSet<int>>> psToSeriesOrImageMap =
                    PresentationStateUtilities.BuildPSReferencesMap(
                        presentationState, false);
                IDictionary<string, GenericSet<int>> imageReferences = null;
                if (psToSeriesOrImageMap.TryGetValue(seriesUID, out imageReferences))
                {
                    psImageReferences[0] = imageReferences;
                    return true;
                }
            }
            return (false);
        }

        private void AddPSOnlyTasks(IList<ProcessingTask> taskList, IList notHandledPresentationStates, IList<IList> mppsObjects)
        {
            // Puts every state no image group claimed into a single task, adding one leaf and one
            // progress unit per state. Nothing is queued when states are unsupported or none
            // remain.
            if (!transferSettings.SupportsPresentationStates)
            {
                return;
            }
            if (notHandledPresentationStates == null ||
                notHandledPresentationStates.Count == 0)
            {
                return;
            }
            // Built with no images and with the completely-processed flag false.
            ProcessingTask task = new ProcessingTask(notHandledPresentationStates, null, mppsObjects, false, transferSettings, inParamsData);
            taskList.Add(task);
            nrLeaves += notHandledPresentationStates.Count;
            progressUnitCount += notHandledPresentationStates.Count;
        }

        private void AddPrivateObjTask(IList<ProcessingTask> taskList, IList leaves, IList<IList> mppsObjects)
        {
            // Each non-empty private-object group gets its own task and is counted; empty groups
            // are passed over.
            IEnumerator psEnumerator = leaves.GetEnumerator();
            while (psEnumerator.MoveNext())
            {
                IList objects = (IList)psEnumerator.Current;
                if (objects == null || objects.Count == 0)
                {
                    continue;
                }
                ProcessingTask task = new ProcessingTask(objects, mppsObjects, transferSettings, inParamsData);
                taskList.Add(task);
                //for Leaves For Meta:
                CountNumberOfLeafObjects(objects, null);
            }
        }

        private void AddTaskPerUniqueParent(IList<ProcessingTask> taskList, IList presentationStates,
            IList leaves, IList<IList> mppsObjects, bool leavesAreImages, bool isCompletelyProcessed)
        {
            // Queues one task holding the whole leaf list and the given states; callers count the
            // leaves themselves.
            if (leaves == null || leaves.Count == 0)
            {
                return;
            }
            ProcessingTask task = null;
            task = new ProcessingTask(presentationStates, leaves, mppsObjects, isCompletelyProcessed, transferSettings, inParamsData);
            taskList.Add(task);
            // leaves are counted somewhere else
        }

        private int CountNumberOfLeafObjects(IList leafList, IDictionary psImageReferences)
        {
            // Adds the group's leaf count to nrLeaves and its units to progressUnitCount, and
            // returns the leaf count. A frame group counts as one leaf with one unit per frame.
            // Other groups count one leaf per object, costed by CountNumberOfFramesOrSFImages.
            // With references, only objects whose SOP Instance UID is referenced are counted.
            int underTaskLeaves = 0;
            if (leafList == null || leafList.Count == 0)
            {
                return (underTaskLeaves);
            }

            IDataObject leafObject = (IDataObject)leafList[0];
            if (leafObject.IsKindOfType(FRAME_TYPE))
            {
                if (psImageReferences != null)
                {
                    string sopInstanceUID = FrameUtilities.GetSOPInstanceUID(leafObject);
                    if (psImageReferences.Contains(sopInstanceUID))
                    {
                        underTaskLeaves++;
                        progressUnitCount += leafList.Count;
                    }
                }
                else
                {
                    underTaskLeaves++;
                    progressUnitCount += leafList.Count;
                }
            }
            else
            {
                if (psImageReferences != null)
                {
                    /* trusted count of ps will be faster: */
                    if ((psImageReferences.Count == leafList.Count) && (getPreciseInformation == false))
                    {
                        // Fast estimate when precise counting is off and the reference count
                        // equals the group size: every object is taken as referenced and costed
                        // like the first one.
                        int nrOfPSes = psImageReferences.Count;
                        underTaskLeaves = underTaskLeaves + nrOfPSes;
                        CountNumberOfFramesOrSFImages(leafObject, nrOfPSes);
                    }
                    else /* try finer method of counting withe the psselectimages: */
                    {
                        // Precise path: each referenced object is costed on its own.
                        IEnumerator imageEnumerator = leafList.GetEnumerator();
                        while (imageEnumerator.MoveNext())
                        {
                            IDataObject imageObject = (IDataObject)imageEnumerator.Current;
                            string sopInstanceUID = DAIUtil.GetStringValue(imageObject, SOP_INSTANCE_UID_TAG);
                            if (psImageReferences.Contains(sopInstanceUID))
                            {
                                underTaskLeaves++;
                                CountNumberOfFramesOrSFImages(imageObject, 1);
                            }
                        }
                    }
                }
                else
                {
                    underTaskLeaves += leafList.Count;
                    
                    // Only the first object is checked. Precise mode costs each image, while the
                    // estimate multiplies the first image's cost by the group size. Example:
                    // images of 10, 20 and 30 frames give 60 units precisely but 30 estimated.
                    if (leafObject.HasAttribute(PER_FRAME_SEQUENCE_TAG) ||
                        MultiFrameUtils.IsMultiFrameImage(leafObject))
                    {
                        if (getPreciseInformation)
                        {
                            IEnumerator images = leafList.GetEnumerator();
                            while (images.MoveNext())
                            {
                                IDataObject image = (IDataObject)images.Current;
                                CountNumberOfFramesOrSFImages(image, 1);
                            }
                        }
                        else
                        {
                            CountNumberOfFramesOrSFImages(leafObject, leafList.Count);
                        }
                    }
                    else
                    {
                        // Other objects are all costed like the first; for example, 5 plain images
                        // add 5 units.
                        CountNumberOfFramesOrSFImages(leafObject, leafList.Count);
                    }
                    
                }
            }
            nrLeaves += underTaskLeaves;
            return (underTaskLeaves);
        }

        private void CountNumberOfFramesOrSFImages(IDataObject leafObject, int nrOfImages)
        {
            // Adds units for nrOfImages objects costed like leafObject, using per-frame images,
            // frames, voxels or volume slices per object, checked in that order. When that number
            // is 0, each object costs one unit. Example: 4 images of 12 frames add 48; 4 plain
            // images add 4.
            int nrOfTasksPerImage = 0;
            if (leafObject.HasAttribute(PER_FRAME_SEQUENCE_TAG))
            {
                nrOfTasksPerImage = MultiFrameUtils.GetNrOfSFImages(
                    (IHierarchicalDataObject)leafObject, true);
            }
            else if (MultiFrameUtils.IsMultiFrameImage(leafObject))
            {
                nrOfTasksPerImage = (MultiFrameUtils.GetNrOfFrames(leafObject, true));    
            }
            else if (leafObject.IsKindOfType(ENHANCED_SPECTROSCOPY_TYPE))
            {
                nrOfTasksPerImage = (MultiFrameUtils.GetNrOfVoxels(leafObject));    
            }
            else if (leafObject.IsKindOfType(VOLUME_SET_TYPE))
            {
                // A volume set that is a hierarchical object is costed by its children; otherwise
                // its slice-count attribute is read.
                IHierarchicalDataObject volumeSet = leafObject as IHierarchicalDataObject;
                if (volumeSet != null)
                {
                    nrOfTasksPerImage = volumeSet.NumberOfChildren;
                }
                else if (leafObject.HasAttribute(NR_OF_VOLUME_SLICES_TAG))
                {
                    nrOfTasksPerImage = DAIUtil.GetIntegerValue(leafObject, DAIDictionaryUtil.PIIMDICOMDictionary,
                        NR_OF_VOLUME_SLICES_TAG);
                }
            }
            if (nrOfTasksPerImage == 0)
            {
                progressUnitCount += nrOfImages;
            }
            else
            {
                progressUnitCount += nrOfImages * nrOfTasksPerImage;
            }
        }

        private void LogTaskList(IList<ProcessingTask> taskList)
        {
            // The listing is built only when the processor's log event is on.
            if (LogEvent.zennetoProcessor.isOn)
            {
                StringBuilder buffer = new StringBuilder();
                buffer.Append("ZENNETO2DICOMImageProcessor task list:");
                buffer.Append(SystemConstants.eol);
                IEnumerator<ProcessingTask> taskEnumerator = taskList.GetEnumerator();
                while (taskEnumerator.MoveNext())
                {
                    ProcessingTask task = taskEnumerator.Current;
                    task.PrintToBuffer(buffer);
                }
                Log.LogInfo(LogEvent.zennetoProcessor, buffer.ToString());
            }
        }

        private void PopulateHierarchy(IPersistentDataObject series)
        {
            // Records series, exam, study and patient links by ROID in first-seen order, which
            // hierarchical ordering follows. If a series is already known, its ancestors are too,
            // so the walk stops early; the same holds one level up at each step.
            IPersistentDataObject exam = (IPersistentDataObject)((IHierarchicalDataObject)series).Parent;

            IList<string> seriesROIDs = GetChildROIDList(examToSeriesROIDMap, exam.ROID);
            if (!seriesROIDs.Contains(series.ROID))
            {
                seriesROIDs.Add(series.ROID);

                IPersistentDataObject study = (IPersistentDataObject)((IHierarchicalDataObject)exam).Parent;
    
                IList<string> examROIDs = GetChildROIDList(studyToExamROIDMap, study.ROID);
                if (!examROIDs.Contains(exam.ROID))
                {
                    examROIDs.Add(exam.ROID);
    
                    IPersistentDataObject patient = (IPersistentDataObject)((IHierarchicalDataObject)study).Parent;
    
                    IList<string> studyROIDs = GetChildROIDList(patientToStudyROIDMap, patient.ROID);
                    if (!studyROIDs.Contains(study.ROID))
                    {
                        studyROIDs.Add(study.ROID);
                        if (!patientRoidList.Contains(patient.ROID))
                        {
                            patientRoidList.Add(patient.ROID);
                        }
                    }
                }
            }
        }

        private void CategorizeLeaves(IList leavesList, IList presentationStates, IList normalImages,
                IList completelyProcessedImages, IList externalProcessedImages, IList<IList> mppsObjects, IList privateObjects)
        {
            // Resets the hierarchy maps, then records the hierarchy for every group, states and
            // MPPS included. Groups are sorted by the type of their first object. The settings
            // decide per image: completely processed first, else externally processed, else
            // normal.
            if (leavesList == null) return;
            IEnumerator leavesIterator = leavesList.GetEnumerator();
            patientToStudyROIDMap = new Dictionary<string, IList<string>>();
            studyToExamROIDMap = new Dictionary<string, IList<string>>();
            examToSeriesROIDMap = new Dictionary<string, IList<string>>();
            patientRoidList = new List<string>();
            while (leavesIterator.MoveNext())
            {
                IList imageList = (IList)leavesIterator.Current;
                // Only the first object of a group decides its category and series.
                IDataObject image = (IDataObject)imageList[0];

                IHierarchicalDataObject seriesObject = ((IHierarchicalDataObject)image).Parent;
                if (image.IsKindOfType(FRAME_TYPE))
                {
                    seriesObject = seriesObject.Parent;
                }
                PopulateHierarchy((IPersistentDataObject)seriesObject);

                
                if (image.IsKindOfType(PRESENTATION_STATE_TYPE))
                {
                    for (int imageCount = 0; imageCount < imageList.Count; imageCount++)
                    {
                        IDataObject presentationState = (IDataObject) imageList[imageCount];
                        // Each state is added once, as a writable copy, skipping later repeats in
                        // the group and states already in the list.
                        if (!presentationStates.Contains(presentationState) && imageList.IndexOf(presentationState) == imageCount)
                        {
                            presentationStates.Add(CreateModifyablePresentationState(presentationState));
                        }
                    } 
                }
                else if (image.IsKindOfType(IMAGE_TYPE)
                    || image.IsKindOfType(FRAME_TYPE) || 
                    image.IsKindOfType(ENHANCED_SPECTROSCOPY_TYPE))
                {
                    if (transferSettings.GetConvertToProcessedImage(image))
                    {
                        completelyProcessedImages.Add(imageList);
                    }
                    else if (transferSettings.GetExternalProcessedImage(image))
                    {
                        externalProcessedImages.Add(imageList);
                    }
                    else
                    {
                        normalImages.Add(imageList);
                    }
                }
                else if (image.IsKindOfType(MPPS_TYPE))
                {
                    // MPPS groups become no task of their own; the list is handed to every task
                    // created from these leaves.
                    mppsObjects.Add(imageList);
                }
                else
                {
                    // Any other type counts as a private object.
                    privateObjects.Add(imageList);
                }
            } 
        }

        private IList GetPresentationStates(IList leavesList)
        {
            // Collects writable copies of every state in all state groups, repeats included.
            // Returns null rather than an empty list when there are none.
            if (leavesList == null || leavesList.Count == 0)
                return null;
            IList presentationStates = null;
            IEnumerator leavesIterator = leavesList.GetEnumerator();
            while (leavesIterator.MoveNext())
            {
                IList imageList = (IList)leavesIterator.Current;
                if (imageList.Count <= 0) continue;
                IDataObject image = (IDataObject)imageList[0];
                if (image.IsKindOfType(PRESENTATION_STATE_TYPE))
                {
                    if (presentationStates == null) 
                    { 
                        presentationStates = new ArrayList(); 
                    }
                    for (int imageCount = 0; imageCount < imageList.Count; imageCount++)
                    {
                        IDataObject presentationState = (IDataObject)imageList[imageCount];
                            presentationStates.Add(CreateModifyablePresentationState(presentationState));
                    }
                }
                
            }
            return presentationStates;
        }

        private IDataObject CreateModifyablePresentationState(IDataObject presentationState)
        {
            // A state without write access is replaced by a modifiable copy. The copy is given the
            // original's series as parent, so series lookups through Parent keep working.
            if (!(presentationState is IDataObjectWriteAccess))
            {
                IHierarchicalDataObject seriesObject = ((IHierarchicalDataObject)presentationState).Parent;
                presentationState = DataItemsFactoryUtil.GetModifyableDataObject(presentationState, null, null);
                ((IHierarchicalDataObjectModify)presentationState).Parent = seriesObject;
            }
            return presentationState;
        }

        private void CategorizeTasks(IList<ProcessingTask> normalTasks, IList<ProcessingTask> completelyProcessingTasks,
                IList<ProcessingTask> externallyProcessingTasks, IList<ProcessingTask> psOnlyTasks, IList<ProcessingTask> pvtObjectTasks)
        {
            // A task whose TaskType matches none of the five constants lands in none of the lists.
            IEnumerator tasks = taskList.GetEnumerator();
            while (tasks.MoveNext())
            {
                ProcessingTask task = (ProcessingTask) tasks.Current;
                int type = task.TaskType;
                if (type == NORMAL_TASK)
                {
                    normalTasks.Add(task);
                }
                else if (type == COMPLETELY_PROCESSED_TASK)
                {
                    completelyProcessingTasks.Add(task);
                }
                else if (type == EXTERNALLY_PROCESSED_TASK)
                {
                    externallyProcessingTasks.Add(task);
                }
                else if (type == PS_ONLY_TASK)
                {
                    psOnlyTasks.Add(task);
                }
                else if (type == PVTOBJECT_ONLY_TASK)
                {
                    pvtObjectTasks.Add(task);
                }
            }
        }

        private void UpdateOrCreateMixedTasks(IList<ProcessingTask> taskListForUpdate, IList images,
            IList presentationStates, IDictionary<string, IList<string>> psToSeriesOrImageSelection,
            IList pendingPresentationStates, IList<IList> mppsObjects, bool isCompletelyProcessed)
        {
            // For each new group, looks for queued tasks of the same series ROID and SOP class
            // whose first state refers to the group, and adds the group to every such task. Groups
            // matching no task get a new task through AddTasksOnPSReferencesBasis. Tasks without
            // states never match, since PsRefersSeries is false for a null state.
            if (images == null || images.Count == 0)
            {
                return;
            }

            IList unUsedPSList = null;
            if (presentationStates != null)
            {
                // A state matched to an existing task is removed from this copy, so a new task for
                // a later group does not attach it again.
                unUsedPSList = new ArrayList(presentationStates);
            }

            IEnumerator imagesEnumerator = images.GetEnumerator();
            while (imagesEnumerator.MoveNext())
            {
                IList imageList = (IList)imagesEnumerator.Current;
                IDataObject image = (IDataObject)imageList[0];

                string seriesROID = GetLeafSeriesROID(image);
                string sopClassUID = FrameUtilities.GetSOPClassUID(image);
                string seriesUID = FrameUtilities.GetSeriesInstanceUID(image);

                IDictionary psImageReferences = new Hashtable();
                bool imagesAdded = false;
                for (int taskIndex = 0; taskIndex < taskListForUpdate.Count; taskIndex++)
                {
                    ProcessingTask task = taskListForUpdate[taskIndex];
                    string taskParentRoid = task.ImagesParentROID;
                    string taskSOPClassUID = task.LeavesSOPClassUID;
                    if (!seriesROID.Equals(taskParentRoid) || !sopClassUID.Equals(taskSOPClassUID))
                    {
                        // this task is not relevant be sure to look at right leaf info
                        continue;
                    }
                    IList psList = task.PresentationStateList;
                    // Only the task's first state is tested.
                    IDataObject psToCheck = (psList != null && psList.Count > 0) ? (IDataObject)psList[0] : null;
                    IDictionary<string, GenericSet<int>>[] psImageRefs = new IDictionary<string, GenericSet<int>>[1];
                    if (PsRefersSeries(psToSeriesOrImageSelection, psToCheck, seriesUID, image, psImageRefs))
                    {
                        task.AddImages(imageList);
                        imagesAdded = true;
                        IEnumerator<KeyValuePair<string, GenericSet<int>>> psUidImageRefs =
                            psImageRefs[0].GetEnumerator();
                        while (psUidImageRefs.MoveNext())
                        {
                            // References of matching states are merged by key; a later state
                            // overwrites an earlier one for the same key.
                            psImageReferences[psUidImageRefs.Current.Key] = psUidImageRefs.Current.Value;
                        }
                        // remove it so that it is not used again...
                        unUsedPSList.Remove(psToCheck); 
                    }
                }
                // A group added to an existing task is only counted; no new task is made.
                if (imagesAdded)
                {
                    // the images are pulled by the tasks they were added to
                    CountNumberOfLeafObjects(imageList, null);
                    continue;
                }
                // New tasks go to the main queue, not to the category list, so later groups in
                // this call cannot join them.
                AddTasksOnPSReferencesBasis(psToSeriesOrImageSelection,
                    taskList, unUsedPSList, imageList, pendingPresentationStates, mppsObjects, psImageReferences, isCompletelyProcessed);
            }
        }

        private void UpdateOrCreateNonPSTasks(IList<ProcessingTask> taskListForUpdate, IList leavesList, IList<IList> mppsObjects, bool leavesAreImages)
        {
            // Adds each group to the first queued task with the same parent ROID and SOP class,
            // using the private-objects ROID when leavesAreImages is false. Each group no task
            // took gets a new task. Every group is counted once either way.
            IList remainingLeavesList = new ArrayList(leavesList);
            IEnumerator leavesEnumerator = leavesList.GetEnumerator();
            while (leavesEnumerator.MoveNext())
            {
                IList leaves = (IList)leavesEnumerator.Current;
                IDataObject topMostLeaf = (IDataObject)leaves[0];
                string seriesROID = GetLeafSeriesROID(topMostLeaf);
                string sopClassUID = FrameUtilities.GetSOPClassUID(topMostLeaf);

                for (int taskIndex = 0; taskIndex < taskListForUpdate.Count; taskIndex++)
                {
                    ProcessingTask task = taskListForUpdate[taskIndex];
                    string imagesParentROID = (leavesAreImages) ? task.ImagesParentROID : task.PrivateObjectsParentROID;
                    string leavesSopClass = task.LeavesSOPClassUID;
                    if (seriesROID.Equals(imagesParentROID) &&
                        sopClassUID.Equals(leavesSopClass))
                    {
                        if (leavesAreImages)
                        {
                            task.AddImages(leaves);     // leavesAreImages = true;
                        }
                        else
                        {
                            task.AddPrivateObjects(leaves); // leavesAreImages = false;
                        }

                        //leaves Count for Meta:
                        CountNumberOfLeafObjects(leaves, null);
                        // A claimed group leaves the remaining list, and the break keeps it to one
                        // task.
                        remainingLeavesList.Remove(leaves);
                        break;
                    }
                }
            }

            // Each unclaimed group gets its own task on the main queue.
            IEnumerator remaingLeavesEnumerator = remainingLeavesList.GetEnumerator();
            while (remaingLeavesEnumerator.MoveNext())
            {
                IList nonRelatedLeaves = (IList)remaingLeavesEnumerator.Current;
                // keep it in task list
                AddTaskPerUniqueParent(taskList, null, nonRelatedLeaves, mppsObjects, leavesAreImages, false);
                
                //leaves Count for Meta:
                CountNumberOfLeafObjects(nonRelatedLeaves, null);
            }
        }

        private string GetLeafSeriesROID(IDataObject selectedLeaf)
        {
            IHierarchicalDataObject parent;
            // An image's series is its parent; a frame's series is its grandparent.
            if (selectedLeaf.IsKindOfType(FRAME_TYPE))
            {
                IHierarchicalDataObject frameGroup = ((IHierarchicalDataObject)selectedLeaf).Parent;
                parent = frameGroup.Parent;
            }
            else
            {
                parent = ((IHierarchicalDataObject)selectedLeaf).Parent;
            }
            string seriesROID = ((IPersistentDataObject)parent).ROID;
            return (seriesROID);
        }

        private void UpdateProcessedImagesToPSMap(IDataObject pulledObject)
        {
            // Only while states are unsupported is the task's state remembered per pulled leaf,
            // keyed by SOP Instance UID; a later leaf with the same UID overwrites the entry.
            if (!transferSettings.SupportsPresentationStates)
            {
                string sopInstanceUID = DAIUtil.GetStringValue(pulledObject, SOP_INSTANCE_UID_TAG);
                if (sopInstanceUID != null)
                {
                    processedImagesToPSMap[sopInstanceUID] = processingTask.PresentationState;
                }
            }
        }

        #endregion

	#endregion
        #endregion



        #region Member Variables

        /// <summary>
        /// Tags are packed as 32-bit group and element values; the first two are the standard SOP
        /// Instance UID and Series Instance UID.
        /// </summary>
        private const uint SOP_INSTANCE_UID_TAG = 0x00080018u;
        private const uint SERIES_INSTANCE_UID_TAG = 0x0020000Eu;
        private const uint PER_FRAME_SEQUENCE_TAG = 0x10011011u;
        private const uint NR_OF_VOLUME_SLICES_TAG = 0x200170ABu;

        /// <summary>
        /// Type names passed to IsKindOfType to classify leaves.
        /// </summary>
        private const string FRAME_TYPE = "Frame";
        private const string IMAGE_TYPE = "Image";
        private const string PRESENTATION_STATE_TYPE = "PresentationState";
        private const string ENHANCED_SPECTROSCOPY_TYPE = "EnhancedSpectroscopy";
        private const string VOLUME_SET_TYPE = "VolumeSet";
        private const string MPPS_TYPE = "MPPS";

        /// <summary>
        /// Values compared with ProcessingTask.TaskType in CategorizeTasks.
        /// </summary>
        private const int NORMAL_TASK = 0;
        private const int COMPLETELY_PROCESSED_TASK = 1;
        private const int EXTERNALLY_PROCESSED_TASK = 2;
        private const int PS_ONLY_TASK = 3;
        private const int PVTOBJECT_ONLY_TASK = 4;

        /// <summary>
        /// Passed unchanged to the UIDManager constructor.
        /// </summary>
        private const int UID_MANAGER_OPTIONS = 3;

        /// <summary>
        /// Set by Init and read by the pulling and task-building members.
        /// </summary>
        private IPullFromLeafClient pullFromLeafClient;
        private ITransferSettings transferSettings;

        /// <summary>
        /// Queue of tasks not yet started; the head is removed when it becomes processingTask.
        /// </summary>
        private IList<ProcessingTask> taskList = null;
        /// <summary>
        /// Task being pulled from; null between tasks.
        /// </summary>
        private ProcessingTask processingTask = null;
        /// <summary>
        /// Leaf whose objects are being pulled, paired with the parent ROID the task gave for it.
        /// </summary>
        private IDataObject processedLeafObject = null;
        private string parentROID = null;
        /// <summary>
        /// Running totals built while creating tasks: Init zeroes them, AddAdditionalTasks adds to
        /// them, and pulling leaves them unchanged.
        /// </summary>
        private int nrLeaves = 0;
        private int progressUnitCount = 0;

        /// <summary>
        /// Helpers created on first need and reused for all tasks.
        /// </summary>
        private IPreProcessor preProcessor = null;
        private UIDManager uidManager = null;
        private FrameConverter frameConverter = null;
        private PresentationStateRepair psRepair = null;
        /// <summary>
        /// Maps SOP Instance UID to presentation state with ordinal keys; filled only while states
        /// are unsupported.
        /// </summary>
        private IDictionary<string, IDataObject> processedImagesToPSMap;

        // information to arrange lists for hierarchical transfer.
        private Dictionary<string, IList<string>> patientToStudyROIDMap = null;
        /// <summary>
        /// Hierarchy maps rebuilt by CategorizeLeaves; each child list keeps first-seen order.
        /// </summary>
        private Dictionary<string, IList<string>> studyToExamROIDMap = null;
        private Dictionary<string, IList<string>> examToSeriesROIDMap = null;
        /// <summary>
        /// Patients in first-seen order; the starting point of hierarchical ordering.
        /// </summary>
        private IList<string> patientRoidList = null;
        /// <summary>
        /// Read once from configuration when the type is initialized, defaulting to false. When
        /// true, the client releases its data objects after tasks are built.
        /// </summary>
        internal static bool releaseObjectAfterInit = BootStrapping.Wall.RootGetBoolean("releaseObjectAfterInit", false);

        /// <summary>
        /// One list given to every task; created by the constructor and not cleared by Init.
        /// </summary>
        private IList<string> uidList = null;

        #region Transfer Settings

        /// <summary>
        /// Copied from the transfer settings by Init.
        /// </summary>
        private bool applyPreferredPS = false;
        private bool findPreferredPS = false;
        /// <summary>
        /// faster estimation by counting PS for applying PS to frame objects or to 
        /// count enhanced objects , volume sets 
        /// </summary>
        private bool getPreciseInformation;
        /// <summary>
        /// Passed to each new ProcessingTask.
        /// </summary>
        private IDataObject inParamsData;
        /// <summary>
        /// Sticky flag: once any finished task reports a skipped object, the end of the stream
        /// throws FailException.
        /// </summary>
        private bool objectsSkipped;

    #endregion
    #endregion
    }
}
