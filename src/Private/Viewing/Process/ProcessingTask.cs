/*
 * Exports one batch of objects one at a time through PullObject. The batch is either images with
 * their presentation states (first constructor) or private objects (second constructor). InitPull
 * does the setup: it writes each presentation state's parent-series ROID into the state, picks a
 * processing mode from the first object, and initializes the preprocessor, single-image processor,
 * attribute converter and MPPS processor. RepositoryConnection must be set before InitPull,
 * because InitProcessors passes it to the MPPS processor. PullObject returns private objects or
 * processed images until none remain, then switches to split presentation states, and writes the
 * parent ROID for each result into parentROID[0].
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// Calls to PullObject share state held in fields: multiframe assembly (frameBuffer,
	/// multiFrameParent, presentationJoiner, framesToSend), the presentation-state queues, and the
	/// ROID bookkeeping. Each call therefore continues where the previous one stopped.
	/// </summary>
	public class ProcessingTask {
		/// <summary>
		/// Task for images and presentation states. The task type starts as processing and is then
		/// narrowed further down: pulling when there are no images, output to file when completely
		/// processed, and output to archive when the settings mark the first image as externally
		/// processed.
		/// </summary>
		public ProcessingTask(IList thePresentationStates, IList theImages, IList<IList> mppsObjects, bool completelyProcessed, ITransferSettings theTransferSettings, IDataObject inParamsObject){
			mode = TransferSettings.STANDARD_VALUE;
			inParamsData = inParamsObject;
			uidList = new List<string>();
			frameNumberList = new ArrayList();		
            taskType = THE_TASK_IS_PROCESSING;
			// Defaults to true when the root configuration has no entry. When it is false, the
			// multiframe frame count is overwritten rather than checked (see
			// NextProcessedImageElement).
			checkFrameCountDicomExport = Wall.RootGetBoolean(nameof(ProcessingTask), "checkFrameCountDicomExport", true);
			if (LogEvent.zennetoProcessor.isOn) {
				JLog.Info = "init:\n"
					+ Msg.Format("presentationState", string.Concat(new object[]{
						thePresentationStates, Msg.Format("images", theImages), Msg.Format("completelyProcessed", completelyProcessed), Msg.Format("transferSettings", theTransferSettings)}));
			}
            this.transferSettings = theTransferSettings;
			PresentationStateList = thePresentationStates;
			Images = theImages;
			mppsObjectsList = mppsObjects;
			imagesForAnnotation = new ArrayList();

			// Each writable image gets its own SOP Instance UID stamped under
			// RECON_UNIQUE_PROCESS_ID. NextProcessedImageElement reads this stamp back and
			// rewrites it onto converted copies, so the source UID survives conversion.
			if (theImages != null) {
				for (int i = 0; i < theImages.Count; i++) {
					string sopInstanceUID = DAIUtil.GetStringValue((IDataObject)theImages[i], DicomConstant.SOPINSTANCEUID);
					if (theImages[i] is IDataObjectWriteAccess) {
						((IDataObjectWriteAccess)theImages[i]).SetString(PrivateDicomConstant.RECON_UNIQUE_PROCESS_ID, 15, 0x03, new string[]{sopInstanceUID});
                    }
					// A UID already in the list is not added again, so imagesForAnnotation holds
					// the distinct UIDs in the order they were first seen.
					if (!imagesForAnnotation.Contains(sopInstanceUID)) {
						imagesForAnnotation.Add(sopInstanceUID);
					}
				}
			}
			isCompletelyProcessed = completelyProcessed;
			isProcessingRequired = isCompletelyProcessed || (images !=null || (presentationStateList != null && presentationStateList.Count != 0));
			// applyPreferredPS makes GetNextProcessedImageElement apply the presentation state
			// whatever the mode is.
			applyPreferredPS = transferSettings.ApplyPreferredPS;
			findPreferredPS = transferSettings.FindPreferredPS;
			psSOPvsParentROID = new HashMap();

			// Example: images == null gives THE_TASK_IS_PULLING, which InitPull turns into
			// isPullingPresentationStates = true. PullObject then goes straight to presentation
			// states.
			if (theImages == null) {
				taskType = THE_TASK_IS_PULLING;
			} else if (completelyProcessed) {
				taskType = THE_TASK_OUTPUT_TO_FILE;
			} else if (theTransferSettings.GetExternalProcessedImage((IDataObject)(theImages[0]))) { 
				taskType = THE_TASK_OUTPUT_TO_ARCHIVE;
			}

			if (transferSettings != null) {
				string combineMRRescaling = transferSettings.GetStringValue(Constants.MR_IMAGE_TYPE, SOPClassConstant.MR_IMAGE_STORAGE, PrivateProcessingConstant.COMBINE_MR_RESCALING);
				// The comparison is ordinal and case-sensitive, so "true" does not match when the
				// constant is "TRUE". The value is also forced to false whenever single-frame to
				// multiframe conversion is required.
				this.combineMRRescaling = !transferSettings.SF2MFConversionRequired && combineMRRescaling != null && String.CompareOrdinal(combineMRRescaling, EvvaVexStringConstants.TRUE) == 0;
				string skipValue = transferSettings.GetStringValue(null, null, PrivateProcessingConstant.SKIP_OBJECTS_ON_FAILURE);
				// skipObjectsOnFailure keeps its field default of true unless the setting is
				// non-empty. Any non-empty value other than TRUE (compared ignoring case) turns it
				// off; for example "no" gives false.
				if (!string.IsNullOrEmpty(skipValue)) {
					skipObjectsOnFailure = string.Compare(EvvaVexStringConstants.TRUE, skipValue, true, System.Globalization.CultureInfo.InvariantCulture) == 0;
				}
			}

		}

		/// <summary>
		/// Task for private objects. The image list, presentation-state list, imagesForAnnotation,
		/// frameNumberList and uidList stay null. With isProcessingRequired false, PullObject reads
		/// only from NextPrivateElement before it falls back to presentation states.
		/// </summary>
		public ProcessingTask(IList thePrivateObjects, IList<IList> mppsObjects, ITransferSettings theTransferSettings, IDataObject inParamsObject){
			mode = TransferSettings.STANDARD_VALUE;
			inParamsData = inParamsObject;
			mppsObjectsList = mppsObjects;
			taskType = THE_TASK_IS_OBJECTS;
			transferSettings = theTransferSettings;
			isProcessingRequired = false;

			if (LogEvent.zennetoProcessor.isOn) {
				JLog.Info = "init:\n" + Msg.Format("privateObjects", thePrivateObjects);
			}

			PrivateObjects = thePrivateObjects;
		}

		/// <summary>
		/// The order of steps matters. AddParentROIDToPS runs before the preprocessor sees the
		/// list, so every state carries PARENT_SERIES_ROOT. InitializeProcessingMode runs before
		/// InitProcessors, because the attribute converter is initialized with mode. In a pulling
		/// task, PullObject starts directly with presentation states.
		/// </summary>
		public virtual void InitPull(IPreProcessor processor, UIDManager aUidManager, FrameConverter aFrameConverter, PresentationStateRepair thePSRepair) {
			uidManager = aUidManager;
			frameConverter = aFrameConverter;
			preProcessor = processor;
			singleImageProcessor = null;
			isPullingPresentationStates = TaskType == THE_TASK_IS_PULLING;
			splitPresentationStates = null;
			if (thePSRepair != null) {
				psRepair = thePSRepair;
				// The repair helper shares this task's UID manager, so UIDs reassigned here can be
				// looked up when references are repaired.
				psRepair.UIDManager = uidManager;
			}
			psUtil = new PresentationStateUtilities();
			psSeriesROIDs = new Hashtable();
			AddParentROIDToPS();
            InitializeProcessingMode();
			try {
				InitProcessors();
			} catch (Exception x) {
				if (LogEvent.zennetoProcessor.isOn) {
					Log.LogStackTrace(LogEvent.zennetoProcessor, x);
				}
				Log.LogNonRecoverableError(LogEvent.zennetoProcessor, x.Message);
				if (x is SystemException) {
					throw (SystemException)x;
				} else {
					throw new FailException(x.ToString(), x);
				}
			}
		}

		/// <summary>
		/// Keys are added in PullObject as each presentation state's parent ROID is handed out; the
		/// values are null. Before InitPull the backing table is null.
		/// </summary>
		public virtual ICollection PresentationStateParentROIDs {
			get {
				return psSeriesROIDs.Keys;
			}
		}
		public virtual string ImagesParentROID {
			get {
				return imagesParentROID;
			}
		}
		public virtual string PrivateObjectsParentROID {
			get {
				return privateObjectsSeriesROID;
			}
		}
		public virtual string LeavesSOPClassUID {
			get {
				return leavesSOPClassUID;
			}
		}
		/// <summary>
		/// Null until InitPull has created the MPPS processor.
		/// </summary>
		public virtual IList<string> MPPSParentROIDs {
			get {			
				return mppsProcessor?.MPPSParentPPSSeriesROIDs;
			}
		}
		/// <summary>
		/// Set when a pull fails with skipObjectsOnFailure on, or when a frame-count mismatch is
		/// skipped. This class never clears it.
		/// </summary>
		public virtual bool ObjectSkippedOnFailure {
			get {
				return objectSkipped;
			}
		}

		internal IDataObject PresentationState { 		
			get { 
				return presentationState; 			
			}			
			set {
				presentationState = value;			
			}		
		}		
		internal IList PresentationStateList { 		
			get { 
				return presentationStateList; 			
			}
			set {
				presentationStateList = value;			
			}		
		}

		/// <summary>
		/// Stores each state's series ROID in the state itself as PARENT_SERIES_ROOT.
		/// NextPreferredPresentationState and GetNextProcessedImageElement later move that value
		/// into psSOPvsParentROID and remove the attribute. Items must be hierarchical, and their
		/// parents must be persistent. A state with no parent aborts with FailException.
		/// </summary>
		private void AddParentROIDToPS() {
			if (presentationStateList != null && presentationStateList.Count > 0) {
				int size = presentationStateList.Count;
				for (int i = 0; i < size; i++) {
					IHierarchicalDataObject psObject = (IHierarchicalDataObject)(presentationStateList[i]);
					IHierarchicalDataObject psSeriesObject = psObject.Parent;
					if (psSeriesObject == null) {
						throw new FailException("psObject parent == null");
					}
					DAIUtil.SetDataROIDValue(psObject, PrivateDicomConstant.PARENT_SERIES_ROOT, ((IPersistentDataObject)psSeriesObject).ROID);
				}
			}
		}
		/// <summary>
		/// Only the first element is inspected, so it decides the ROIDs for the whole list. For a
		/// frame, the frame's parent gives leavesSOPClassUID and framesParentROID, and that
		/// parent's own parent gives imagesParentROID and imagesSeriesUID. An EnhancedSpectroscopy
		/// object uses its own ROID as framesParentROID.
		/// </summary>
		private IList Images { 		
			set {				
				images = value;
				if (images == null || images.Count == 0){
					imagesParentROID = null;
					framesParentROID = null;
					imagesSeriesUID = null;
					return;
				}

				IHierarchicalDataObject image = (IHierarchicalDataObject)(images[0]);
				IHierarchicalDataObject imageParent = null;
				if (image.IsKindOfType("EnhancedSpectroscopy")) {
					framesParentROID = ((IPersistentDataObject) image).ROID;
				}
				if (image.IsKindOfType("Frame")) {
					IHierarchicalDataObject frameParent = image.Parent;
					if (frameParent == null) {
						throw new FailException("frame parent == null");
					}
					leavesSOPClassUID = DAIUtil.GetStringValue(frameParent, DicomConstant.SOPCLASSUID);
					framesParentROID = ((IPersistentDataObject) frameParent).ROID;
					imageParent = frameParent.Parent;
					isFrameLevelSelection = true;
				} else {
					leavesSOPClassUID = DAIUtil.GetStringValue(image, DicomConstant.SOPCLASSUID);
					imageParent = image.Parent;
				}

				if (imageParent == null) {
					throw new FailException("image parent == null");
				}

				imagesParentROID = ((IPersistentDataObject) imageParent).ROID;
				imagesSeriesUID = DAIUtil.GetStringValue(imageParent, DicomConstant.SERIESINSTANCEUID);
			}		
		}	

		/// <summary>
		/// Returns the distinct SOP Instance UIDs collected in the constructor, whether or not they
		/// have been pulled yet.
		/// </summary>
		public IList GetImagesPulled{
			get{
				return imagesForAnnotation;
			}
		}

		/// <summary>
		/// As in the Images setter, only the first element is read. If the series lacks a Series
		/// Instance UID, privateObjectsSeriesUID stays null. PullObject then skips repair caching,
		/// and the MPPS lookup gets null.
		/// </summary>
		private IList PrivateObjects { 		
			set {				
				privateObjects = value;		
				if (privateObjects == null || privateObjects.Count == 0){
					privateObjectsSeriesROID = null;
					return;
				}

				IHierarchicalDataObject privateObject = (IHierarchicalDataObject) (privateObjects[0]);
				leavesSOPClassUID = DAIUtil.GetStringValue(privateObject, DicomConstant.SOPCLASSUID);

				IHierarchicalDataObject privateObjectSeriesObject = privateObject.Parent;
				if (privateObjectSeriesObject == null) {
					throw new FailException("privateObject parent == null");
				}
				privateObjectsSeriesROID = ((IPersistentDataObject) privateObjectSeriesObject).ROID;
                
				if (privateObjectSeriesObject.HasAttribute(DicomConstant.SERIESINSTANCEUID)) {
					privateObjectsSeriesUID = DAIUtil.GetStringValue(privateObjectSeriesObject, DicomConstant.SERIESINSTANCEUID);
				} else {
					if (LogEvent.zennetoProcessor.isOn) {
						Log.LogInfo(LogEvent.zennetoProcessor, 
						          "Private Object does not have Series Parent, private object series uid not known");
					}
				}
			}		
		}

		bool ProcessingRequired{
			get{
				return isProcessingRequired;
			}
		}

		/// <summary>
		/// Queued frames are returned first, oldest first, without the MPPS step at the end.
		/// Example: a 3-frame multiframe image returns the parent on one call, then one frame on
		/// each of the next 3 calls. After the last frame, frameNumberList is reset for the next
		/// image. Otherwise one new element is fetched and handled by mode.
		/// </summary>
		IDataObject NextProcessedImageElement {
			get {
				if (framesToSend != null && framesToSend.Count != 0) {
					IDataObject frameToSend = (IDataObject) (framesToSend[0]);
					framesToSend.RemoveAt(0);
					if (framesToSend.Count == 0) {
						framesToSend = null;
						frameNumberList = new ArrayList();
					}
					return frameToSend;
				}

				// Single-element arrays serve as out parameters for the remaining presentation
				// state and the frame information.
				IDataObject[] remainingPS = new IDataObject[1];
				FrameInfo[] frameInfo = new FrameInfo[1];
				IDataObject image = GetNextProcessedImageElement(remainingPS, frameInfo);
				if (image != null) {
					remainingPS[0] = GetModifyableDataObject(remainingPS[0]);
					// Hard-copy style modes. A frame becomes a standalone image, is copied, and
					// gets its process ID stamp back. It is converted to secondary capture unless
					// the mode is HARD_COPY_MODE_Without_Data_Load, and it gets a new UID. It
					// returns without attribute conversion or MPPS.
					if (mode == TransferSettings.HARD_COPY_MODE || mode == TransferSettings.ANYTHING_GO_MODE_Without_Data_Load ||
                        (mode == TransferSettings.HARD_COPY_MODE_Without_Data_Load && remainingPS[0] != null)) {
						String uniqueID = DAIUtil.GetStringValue(image, PrivateDicomConstant.RECON_UNIQUE_PROCESS_ID);
						if (FrameUtilities.IsFrame(image)) {
							image = FrameUtilities.ConvertFrameToImage(image);
						}
						image = GetModifyableDataObject(image);
						if (uniqueID != null) {
							((IDataObjectWriteAccess)image).SetString(PrivateDicomConstant.RECON_UNIQUE_PROCESS_ID, 15, 0x03, new string[]{uniqueID});
						}
						if (mode != TransferSettings.HARD_COPY_MODE_Without_Data_Load) {
							new SecondaryCaptureConverter(image).ToDICOM99SecCaptureImage();
						}
						uidManager.AssignInstanceUID(image);
						return image;
					} else if (mode == TransferSettings.NO_CONVERTION_MODE) {
						String mfImageSOPInstanceUID = null;
						if (mode == TransferSettings.NO_CONVERTION_MODE) {
							IDataObject mfImage = null;
							if (MultiFrameUtils.IsMultiFrameImage(image)) {
								mfImage = image;
							}else if (FrameUtilities.IsFrame(image)) {
								mfImage = FrameUtilities.FindImage(image);
							}
							if (mfImage != null) {
								mfImageSOPInstanceUID = DAIUtil.GetStringValue(mfImage, DicomConstant.SOPINSTANCEUID);
							}
						}
						string uniqueID = DAIUtil.GetStringValue(image, PrivateDicomConstant.RECON_UNIQUE_PROCESS_ID);
						if (uniqueID != null) {
							((IDataObjectWriteAccess)image).SetString(PrivateDicomConstant.RECON_UNIQUE_PROCESS_ID, 15, 0x03, new string[]{uniqueID});
						}
						if (multiFormatConverter == null) {
							multiFormatConverter = new MultiFormatConverter(inParamsData);
						}
						image = multiFormatConverter.ToProcessedImage(image, remainingPS[0]);
						if (mfImageSOPInstanceUID != null) {
							((IDataObjectWriteAccess)image).SetString(0x40071003u, 15, 0x15, new string[]{mfImageSOPInstanceUID});
						}
						uidManager.AssignInstanceUID(image);
						return image;
					}
					
					// In the needsXLInfo modes an image keeps its UID unless a lossy UID change is
					// required. transformImage is true only when a non-empty presentation state
					// remains and the mode is standard or without data load.
					bool needsXLInfo = mode == TransferSettings.SUPERCOMPOSE || mode == TransferSettings.SUPERCOMPOSE_WITHOUT_SIZE_CHANGE || mode == TransferSettings.SKIP_CONVERSION;
					bool transformImage = (remainingPS[0] != null) && (remainingPS[0].NumberOfAttributes > 0) && (mode == TransferSettings.STANDARD_VALUE || mode == TransferSettings.Without_Data_Load);
					// Frame path. multiFrameParent is null only at the first frame of a new
					// multiframe image. When the frame is transformed, a fresh persistent parent
					// is built from the original, so the frames must be re-parented later.
					// Otherwise a modifiable copy of the original keeps its ROID.
					if (frameInfo[0] != null) {		
						if (multiFrameParent == null) {
							frameBuffer = new ArrayList();
							framesParentROID = null;
							if (transformImage) {
								isOriginalMultiFrameParent = false;
								multiFrameParent = DataItemsFactoryUtil.CreateIPersistentDataObject(pmsDicomContext);
								multiFrameParent.InitFrom(frameInfo[0].frameParent);
							} else {
								isOriginalMultiFrameParent = true;
								if (frameInfo[0].frameParent is IPersistentDataObject) {
									framesParentROID = ((IPersistentDataObject) (frameInfo[0].frameParent)).ROID;
								}
								multiFrameParent = GetModifyablePersistentDataObject(frameInfo[0].frameParent, true);
							}

							// A parent without a ROID gets one generated from its Key, so frames
							// and PullObject have a parent ROID to refer to.
							if (framesParentROID == null){
								framesParentROID = new Key(multiFrameParent).ToString();
								if (!SetROID(multiFrameParent, framesParentROID)) {
									Log.LogNonRecoverableError(LogEvent.zennetoProcessor, "Cannot set the roid of a new multiframe image");
								}
							}
							hasExplicitFrameReferences = HasExplicitFrameReferences(presentationState);
						}
						// The first frame's presentation state starts the joiner. Later frames'
						// states are merged in only when the state references frames explicitly.
						if (transformImage || mustApplyPS) {
							if (presentationJoiner == null) {
								presentationJoiner = new PresentationCodec(remainingPS[0]);
							} else if (hasExplicitFrameReferences) {
								presentationJoiner.Join(remainingPS[0]);
							}
						}
						IDataObject frame;
						if (!FrameUtilities.IsFrame(image)) {
							frame = FrameUtilities.ConvertImageToFrame(image, frameInfo[0].frameNumber);
						} else {
							frame = image;
						}
						frameBuffer.Add(frame);
						// The remaining frames are pulled synchronously until the preprocessor
						// flags the last one. Example: frames 1 to 4 give one call here followed
						// by three GetNextProcessedFrame calls.
						while (!frameInfo[0].lastFrame) {
							frameInfo = new FrameInfo[1];
							frame = GetNextProcessedFrame(frameInfo);
							frameBuffer.Add(frame);
						}
						bool xrayMFImageWith1Frame = isXRAYMFImageWith1Frame(multiFrameParent, frameNumberList);
						if (multiFrameParent != null && multiFrameParent.HasAttribute(PrivateDicomConstant.REVERSE_MODALITY_LUT_SEQUENCE)) {
							isReverseModalityLUT = true;
						}
						// From here, frame holds the joined presentation state, not a frame. Its
						// UID is assigned with the parent, and it is converted against the parent.
						if ((transformImage || mustApplyPS) && presentationJoiner != null) {
							presentationJoiner.Squeeze();
							frame = presentationJoiner.DataObject;
							//this if case prevents the joiner from getting a new uid if we do not export lossy
							String sopClassUID = DAIUtil.GetStringValue(multiFrameParent, DicomConstant.SOPCLASSUID);
							if (transferSettings.UIDChangeForLossyRequired(sopClassUID)){
								uidManager.AssignInstanceUIDAlways(multiFrameParent, new IDataObject[]{frame});
							}else{
								uidManager.AssignInstanceUID(multiFrameParent, new IDataObject[]{frame});
							}
							uidManager.AssignInstanceUID(frame);
							// FrameSelectionProcessImage returns null when the joined state no
							// longer applies after frame selection, and the null check below then
							// skips the conversion.
							if (xrayMFImageWith1Frame || isFrameLevelSelection) {
								frame = FrameSelectionProcessImage(multiFrameParent, frame, frameNumberList, xrayMFImageWith1Frame);
							}
							if (frame != null) {
								attributeConverter.Convert(frame, multiFrameParent);
							}
							presentationJoiner = null;
						} else {
							if (xrayMFImageWith1Frame || isFrameLevelSelection) {
								FrameSelectionProcessImage(multiFrameParent, null, frameNumberList, xrayMFImageWith1Frame);
							} else if (!needsXLInfo) {
								uidManager.AssignInstanceUID(multiFrameParent);
							}
							ChangeSOPUIDForLossy(multiFrameParent, remainingPS);
						}
						ZENNETOCodec multiFrameImageCodec = new ZENNETOCodec(multiFrameParent);
						// Example: selecting 5 of 20 frames sets NumberOfFrames to 5. When exactly
						// one frame is selected, the stored count is left as it is.
						if (isFrameLevelSelection || !checkFrameCountDicomExport) {
							//The number of frames changes with frame level selections, so it is updated here and not checked
							//This is skipped for xray images with only one frame, since this is a special xray image type and these would not have correct numberOfFrames attribute set
							if (frameNumberList.Count != 1 && !xrayMFImageWith1Frame) {
								multiFrameImageCodec.NumberOfFrames = frameBuffer.Count;
							}
						} else {
							// sanity check on the number of frames
							// consistency check on the DICOM_NUMBER_OF_FRAMES attribute versus the actual number of frames
							int nrOfFrames = MultiFrameUtils.GetNrOfFrames(multiFrameParent, true);
							// A mismatch either skips the object (returns null and sets
							// objectSkipped) or throws, depending on skipObjectsOnFailure.
							if (nrOfFrames != frameBuffer.Count) {
								String messageLogger = "DICOM_NUMBER_OF_FRAMES attribute not consistent with the actual number of frames";
								Log.LogNonRecoverableError(LogEvent.zennetoProcessor, messageLogger);
								if (skipObjectsOnFailure) {
									image = null;
									objectSkipped = true;
									return image;
								}else {
									throw new FailException(messageLogger);
								}
							}
						}
						// Frames are copied and attached to the newly built parent, so they
						// reference it rather than the original. Frames of the original parent are
						// queued unchanged.
						if (!isOriginalMultiFrameParent) {
							framesToSend = new ArrayList(frameBuffer.Count);
							for (int i = 0; i < frameBuffer.Count; i++) {
								IDataObject nextFrame = (IDataObject) (frameBuffer[i]);
								if (nextFrame is IHierarchicalDataObject) {
									nextFrame = DataItemsFactoryUtil.CopyDataObject(nextFrame, null);
								} else {
									nextFrame = GetModifyablePersistentDataObject(nextFrame, false);	
								}
								((IHierarchicalDataObjectModify)nextFrame).Parent = (IHierarchicalDataObject) multiFrameParent;
								framesToSend.Add(nextFrame);
							}
						} else {
							framesToSend = frameBuffer;
						}
						// Clearing these fields makes the next frame start a new multiframe image.
						// The parent is returned now, and its frames follow on later calls.
						frameBuffer = null;
						image = multiFrameParent;
						multiFrameParent = null;
					} else {
						// A standalone image is copied. With a presentation state applied, the
						// image and the state get UIDs together, and the state then gets its own
						// UID.
						image = DataItemsFactoryUtil.CopyDataObjectViaReadAccess(image, null);
						if (image.HasAttribute(PrivateDicomConstant.REVERSE_MODALITY_LUT_SEQUENCE)) {
							isReverseModalityLUT = true;
						}
						if (transformImage) {
							String sopClassUID = DAIUtil.GetStringValue(image, DicomConstant.SOPCLASSUID);
							if (transferSettings.UIDChangeForLossyRequired(sopClassUID)){
								uidManager.AssignInstanceUIDAlways(image, remainingPS);
							}else{
								uidManager.AssignInstanceUID(image, remainingPS);
							}
							uidManager.AssignInstanceUID(remainingPS[0]);
						} else if (!needsXLInfo) {
							uidManager.AssignInstanceUID(image);
						} else {
							ChangeSOPUIDForLossy(image, remainingPS);
						}
					}
					// A remaining non-empty presentation state is folded into the image's
					// attributes. Otherwise a LutConverter is run on the image instead.
					if (remainingPS[0] != null && remainingPS[0].NumberOfAttributes > 0) {
						attributeConverter.Convert(remainingPS[0], image);
					} else {
						LutConverter lutConverter = new LutConverter(remainingPS[0], image, transferSettings);
						lutConverter.ToDICOM99Image();
					}
				}
				// Also reached with null when the preprocessor has no more images.
				mppsProcessor.FindAndApplyMPPSAttributesToComposite(image, imagesSeriesUID);
				return image;
			}
		}
		
		/// <summary>
		/// Fetches a further frame of the multiframe image currently being assembled. The joiner
		/// rules match NextProcessedImageElement, but the mode and UID handling are not repeated.
		/// The callee refreshes frameInfo[0], and the caller stops looping at lastFrame.
		/// </summary>
		private IDataObject GetNextProcessedFrame(FrameInfo[] frameInfo) {
			IDataObject[] remainingPS = new IDataObject[1];
			IDataObject image = GetNextProcessedImageElement(remainingPS, frameInfo);
			bool transformImage = (remainingPS[0] != null) && (remainingPS[0].NumberOfAttributes > 0) && (mode == TransferSettings.STANDARD_VALUE || mode == TransferSettings.Without_Data_Load);
			if (transformImage || mustApplyPS) {
				if (presentationJoiner == null) {
					presentationJoiner = new PresentationCodec(remainingPS[0]);
				} else if (hasExplicitFrameReferences){
					presentationJoiner.Join(remainingPS[0]);
				}
			}
			IDataObject frame;
			if (!FrameUtilities.IsFrame(image)) {
				frame = FrameUtilities.ConvertImageToFrame(image, frameInfo[0].frameNumber);
			} else {
				frame = image;
			}
			return frame;
		}

		/// <summary>
		/// Returns null when completely processed or when the settings do not support presentation
		/// states. When the split queue is empty, it takes the next preferred state. States already
		/// in uidList, or hidden by frame selection, are passed over by calling itself again, so
		/// the recursion depth equals the number of states skipped in a row. Each split part is
		/// shallow-copied, converted and given a new UID. Its parent ROID is published through
		/// currentPSParentROID.
		/// </summary>
		private IDataObject NextProcessedPresentationState {
			get{
				if (isCompletelyProcessed || !transferSettings.SupportsPresentationStates) {
					return null;
				}

				string psSeriesUID = null;
				if (splitPresentationStates == null || splitPresentationStates.Count == 0) {
					IDataObject psForSplitting = null;
					if (preProcessPSList == null){
						preProcessPSList = preProcessor.PresentationStateList;
					}
					psForSplitting = NextPreferredPresentationState;
					if (psForSplitting == null) {
						return null;
					}
					if (psForSplitting is IHierarchicalDataObject) {
						IDataObject psSeriesObject = ((IHierarchicalDataObject) psForSplitting).Parent;
						if (psSeriesObject != null){
							psSeriesUID = DAIUtil.GetStringValue(psSeriesObject, DicomConstant.SERIESINSTANCEUID);
						}
					}
					String psSOPInstanceUID = DAIUtil.GetStringValue(psForSplitting, DicomConstant.SOPINSTANCEUID);
					if (uidList != null && uidList.Contains(psSOPInstanceUID)) {
						return NextProcessedPresentationState;
					}
					// Instance UIDs already changed by frame selection are swapped in before
					// repair and splitting, so references point to the exported objects.
					frameConverter.ReplaceInstanceUIDs(psForSplitting);
					IDataObject splitPS = psForSplitting;
					if (psForSplitting != null) {
						Log.LogDebug(LogEvent.zennetoProcessor, "preProcessed PS:" + DAIUtil.GetStringValue(psForSplitting, DicomConstant.SOPINSTANCEUID));

					}
					if (psRepair != null) {
						splitPS = psRepair.Repair(psForSplitting, null);
					}

					if (!FrameSelectionProcessPS(splitPS)) {
						return NextProcessedPresentationState;
					}
					if (uidList != null) {
						uidList.Add(psSOPInstanceUID);
					}	
					String inUID = DAIUtil.GetStringValue(psForSplitting, DicomConstant.SOPINSTANCEUID);
					splitPSParentROID = (String)((Hashtable)psSOPvsParentROID)[inUID];

					// Example: a specialized state in SUPERCOMPOSE_WITHOUT_SIZE_CHANGE mode yields
					// a queue with that single state. Any other state is split by
					// PresentationStateUtilities.
					if (mode == TransferSettings.SUPERCOMPOSE_WITHOUT_SIZE_CHANGE && PresentationStateUtilities.IsSpecialized(splitPS)) {
						// Can not split the presentation state if it is specialized. Keep as is.
						splitPresentationStates = new List<IDataObject>();
						splitPresentationStates.Add(splitPS);
					} else {
						splitPresentationStates = psUtil.SplitPresentationState(splitPS, null);
					}
				}
				IDataObject splitPresentationState = NextSplitPresentationState;				
				if (splitPresentationState == null) {
					return null;
				}
				
				splitPresentationState = DataItemsFactoryUtil.ShallowCopyDataObject(splitPresentationState, null);
				attributeConverter.ConvertPresentationState(splitPresentationState);
				uidManager.AssignInstanceUID(splitPresentationState);
				currentPSParentROID = splitPSParentROID;
				Log.LogDebug(LogEvent.zennetoProcessor, "PS being returned: " + DAIUtil.GetStringValue(splitPresentationState, DicomConstant.SOPINSTANCEUID));
				mppsProcessor.FindAndApplyMPPSAttributesToComposite(splitPresentationState, psSeriesUID);
				return splitPresentationState;
			}			
		}

		/// <summary>
		/// Removes and returns the head of the split queue; null when the queue is empty.
		/// </summary>
		public virtual IDataObject NextSplitPresentationState {
			get {
				if (splitPresentationStates == null || splitPresentationStates.Count == 0){
					return null;
				}
				IDataObject next = splitPresentationStates[0];	
				splitPresentationStates.RemoveAt(0);
				return next;
			}			
		}

		/// <summary>
		/// Takes the preferred states in order, first to last. The first time a SOP Instance UID is
		/// seen, its PARENT_SERIES_ROOT is moved into psSOPvsParentROID and removed from the
		/// object. Later duplicates keep the first ROID.
		/// </summary>
		public virtual IDataObject NextPreferredPresentationState {
			get {
				if (preProcessPSList == null || preProcessPSList.Count == 0) {
					return null;
				}
				IDataObject next = (IDataObject) (preProcessPSList[0]);
				preProcessPSList.RemoveAt(0);

				if (next != null) {	
					String key = DAIUtil.GetStringValue(next,DicomConstant.SOPINSTANCEUID);
					if (!psSOPvsParentROID.ContainsKey(key)) {
						// this psSOPvsParentROID is used in this class to keep track 
						// of which series the presentation states belongs to.
						String parentDataROID = DAIUtil.GetDataROIDValue(next, PrivateDicomConstant.PARENT_SERIES_ROOT);
						DAIUpdateUtil.RemoveDataAttribute(next, PrivateDicomConstant.PARENT_SERIES_ROOT);
						psSOPvsParentROID.Add(key, parentDataROID);
					}
				}
				return next;
			}			
		}

		internal virtual IDataRepositoryConnection RepositoryConnection{
			set{
				repositoryConnection = value;
			}
		}
		public virtual IList<string> UidList { 		
			set{
				uidList = value;		
			} 		
		} 
		internal virtual int TaskType {
			get {
				return taskType;
			}
		}

		/// <summary>
		/// The mode comes from the first object of the first non-empty list, checked in the order
		/// images, presentation states, private objects. Example: no images and two states take the
		/// mode from the first state. If all three are empty, it throws.
		/// </summary>
		void InitializeProcessingMode() {
			if (images != null && images.Count != 0) {
				mode = transferSettings.GetProcessingMode((IDataObject)(images[0]));
			} else if (presentationStateList != null && presentationStateList.Count != 0) {
				mode = transferSettings.GetProcessingMode((IDataObject)(presentationStateList[0]));
			} else if (privateObjects != null && privateObjects.Count != 0) {
				mode = transferSettings.GetProcessingMode((IDataObject)(privateObjects[0]));
			} else {
				throw new FailException("Illegal initialized task: no objects set");
			}
		}

		/// <summary>
		/// The MPPS attributes are applied against the private objects' series UID.
		/// </summary>
		private IDataObject NextPrivateElement{
			get{
				IDataObject result = preProcessor.NextPrivateElement;
				mppsProcessor.FindAndApplyMPPSAttributesToComposite(result, privateObjectsSeriesUID);
				return result;
			}
		}

		/// <summary>
		/// parentROID is a one-element out array. Example of private objects: object A with ROID r1
		/// goes to the series ROID and records r1. A following volume definition then gets
		/// parentROID r1.
		/// </summary>
		public virtual IDataObject PullObject(string[] parentROID) {
			IDataObject result = null;
			bool skip = false;
			try {
				if (!ProcessingRequired) {
					result = NextPrivateElement;
					if (result == null) {
						return null;
					}
					if (result.IsKindOfType(SOPType.VOLUME_DEFINITION)) {
						parentROID[0] = volumeSetROID;
					} else {
						parentROID[0] = privateObjectsSeriesROID;
						volumeSetROID = ((IPersistentDataObject) result).ROID;
					}

					if (psRepair != null && privateObjectsSeriesUID != null) {
						psRepair.CacheUIDsforRepair(result, privateObjectsSeriesUID);
					}
					
				} else if (!isPullingPresentationStates) {
					// Reset for each pull; it is set inside when the image carries a reverse
					// modality LUT sequence. Such images are left out of repair caching.
					isReverseModalityLUT = false;
					result = NextProcessedImageElement;
					
					if (result != null) {
						// Parent routing. An enhanced spectroscopy object becomes the parent of
						// the spectroscopy frames that follow. Each frame goes under
						// framesParentROID and records its own ROID for later voxels. Any other
						// image goes under imagesParentROID.
						if (result.IsKindOfType(SOPType.ENHANCED_SPECTROSCOPY)) {
							if (result is IPersistentDataObject) {
								framesParentROID = ((IPersistentDataObject) result).ROID;
							}
						} else if (result.IsKindOfType(SOPType.VOXEL)) {
							parentROID[0] = voxelsParentROID;
						} else if (FrameUtilities.IsFrame(result) || result.IsKindOfType(SOPType.SPECTROSCOPY_FRAME)) {
							if (result is IPersistentDataObject) {
								voxelsParentROID = ((IPersistentDataObject) result).ROID;
							}
							parentROID[0] = framesParentROID;
							if (result is IPersistentDataObject) {
								voxelsParentROID = ((IPersistentDataObject) result).ROID;
							}
						} else {
							if (result != null && psRepair != null && imagesSeriesUID != null && !isReverseModalityLUT) {
								psRepair.CacheUIDsforRepair(result, imagesSeriesUID);
								psRepair.CacheImageLUTs(result);
							}
							parentROID[0] = imagesParentROID;
						}
					}
				}

				// Frames are never skipped here. A skipped object becomes null and so drops
				// through to presentation states.
				if (result != null && !FrameUtilities.IsFrame(result)) {
					String sopClassUID = DAIUtil.GetStringValue(result, DicomConstant.SOPCLASSUID);
					skip = transferSettings.GetBooleanValue(result.Type, sopClassUID, TransferSettings.SKIP_OBJECT);
					if (skip) {
						if (LogEvent.zennetoProcessor.IsOn) {
							Log.LogInfo(LogEvent.zennetoProcessor, "Not exported object of type:" + result.Type);
						}
						result = null;
					}
				}

				//As soon as TransferSettings.SKIP_OBJECT is True,that class
				// is not exported. Also it will prevent returning of PS if CT
				// SKIP_OBJECT if set to TRUE. 
				if (result == null) {
					// The flag is never cleared. From here on, an image task only returns
					// presentation states; a private-object task does not check it.
					isPullingPresentationStates = true;
					result = NextProcessedPresentationState;
					parentROID[0] = currentPSParentROID;
					if (!string.IsNullOrEmpty(currentPSParentROID)) {
                        //The purpose of this line is for deletion only.
						psSeriesROIDs[currentPSParentROID] = null;
					}
				}

				// Null means nothing is left, so the converter is disposed.
				if (result == null) {
					Cleanup();
				}
			} catch(VerificationException){
				throw;
			} catch(AbsorbedException){
				throw;
			} catch (Exception x){
				// Any other failure sets objectSkipped. It is rethrown after cleanup, or wrapped
				// as an image secondary-capture failure, unless skipObjectsOnFailure is set; in
				// that case it is logged and the call returns null.
				result = null;
				objectSkipped = true;
				if ( x is SystemException) {
					if (!skipObjectsOnFailure) {
						Cleanup();
						throw;
					} else {
						Log.LogInfo(LogEvent.processing, "Error occured in pulling object. But skipping, as skipObjectsOnFailure is set to true.", x);
					}
				}else if (!skipObjectsOnFailure) {
					Cleanup();
					throw new FailException("Error processing image, aborting import", x, FailException.IMAGE_SECONDARY_CAPTURE);
				} else {
					Log.LogInfo(LogEvent.processing, "Error occured in pulling object. But skipping, as skipObjectsOnFailure is set to true.", x);
				}
			}
			return result;
		}

		//This function checks whether we are dealing with xray only with 1 frame
        internal virtual bool isXRAYMFImageWith1Frame(IDataObject multiFrameParent, IList frameNumberList) {
				// Returns true only when exactly one frame is selected and the parent's SOP Class
				// UID ordinally equals one of the two literals.
				if (frameNumberList.Count == 1) {
					string MFImageToBeTreatedWith1Frame = "1.2.840.10008.5.1.4.1.1.12.1";
					string MFImageToBeTreatedWithAnyNoOfFrames = "1.2.840.10008.5.1.4.1.1.12.2";
					String multiframeParentClassUID = DAIUtil.GetStringValue(multiFrameParent,DicomConstant.SOPCLASSUID);
					if (String.CompareOrdinal(multiframeParentClassUID, MFImageToBeTreatedWith1Frame) == 0 || String.CompareOrdinal(multiframeParentClassUID, MFImageToBeTreatedWithAnyNoOfFrames) == 0) {
						return true;
					}
				}
				return false;
		}

		/// <summary>
		/// False for a null presentation state.
		/// </summary>
		private bool HasExplicitFrameReferences(IDataObject presentationState){
			if (presentationState != null){
			  PresentationCodec presentationCodec = new PresentationCodec(presentationState);
				return presentationCodec.HasExplicitFrameReferences();
			}
			return false;
		}

		/// <summary>
		/// The preprocessor must be supplied to InitPull, otherwise this throws. The MPPS processor
		/// receives repositoryConnection as it stands at this point.
		/// </summary>
		private void InitProcessors() {
			if (preProcessor == null) {
				Log.LogNonRecoverableError(LogEvent.zennetoProcessor,
				                         "preProcessor instance is not available");
				throw new FailException("preProcessor instance is not available");
			}
			preProcessor.Init(images, privateObjects, presentationStateList, transferSettings, inParamsData);
			singleImageProcessor = new SingleImageProcessor();
			singleImageProcessor.Init(transferSettings);
			attributeConverter = new AttributeConverter();
			attributeConverter.Init(mode, transferSettings);
			mppsProcessor = new MPPSProcessor(repositoryConnection);
			mppsProcessor.Init(images, presentationStateList, privateObjects, mppsObjectsList);
		}

		/// <summary>
		/// Returns false when the object does not allow setting a ROID; callers only log this.
		/// </summary>
		private bool SetROID(IDataObject dataObject, String roid) {
			if (dataObject is IPersistentDataObjectInit){
				((IPersistentDataObjectInit)dataObject).ROID = roid;
				return true;
			}
			return false;
		}

		private bool MayCreateNewSOPUID(IDataObject dataObject){
			return !transferSettings.GetExternalProcessedImage(dataObject);
		}

		/// <summary>
		/// Does nothing unless the settings require a UID change for this SOP class. The old UID is
		/// cached with the repair helper, so presentation states that referenced it can be
		/// rewritten.
		/// </summary>
		private void ChangeSOPUIDForLossy(IDataObject leaf, IDataObject [] remainingPS) {
			String sopClassUID = DAIUtil.GetStringValue(leaf, DicomConstant.SOPCLASSUID);
			if (transferSettings.UIDChangeForLossyRequired(sopClassUID)){
				String oldSOPInstanceUID = DAIUtil.GetStringValue(leaf, DicomConstant.SOPINSTANCEUID);
				uidManager.AssignInstanceUIDAlways(leaf, remainingPS);
				if (psRepair != null) {
					psRepair.CacheUIDsforRepair(leaf, imagesSeriesUID, oldSOPInstanceUID);
				}
			}
		}

		/// <summary>
		/// Fetches one element from the preprocessor along with its last-frame flag. It records the
		/// preprocessor's current presentation state, and moves that state's PARENT_SERIES_ROOT
		/// into psSOPvsParentROID, keeping the first value per UID. The attribute is then stripped
		/// on every call. No element returns null with the state still handed back through
		/// remainingPS.
		/// </summary>
		private IDataObject GetNextProcessedImageElement (IDataObject [] remainingPS, FrameInfo[] frameInfo) {
			IDataObject leaf = null;
			bool isLastFrame = false;
			IDataObject presImg = preProcessor.GetNextImageElement(ref isLastFrame);
			// this psSOPvsParentROID is used in this class to keep track 
			// of which series the presentation states belongs to.
			IDataObject ps = preProcessor.PresentationState;
			presentationState = ps;

			//Addded null check since we found the previous implementation to crash while the image was updated 
			//by a preferred PS when there is a mismatch between the CT Image and the PS
			if (ps != null) {
				String key = DAIUtil.GetStringValue(ps,DicomConstant.SOPINSTANCEUID);
				if (!psSOPvsParentROID.ContainsKey(key)){
					String parentDataROID = DAIUtil.GetDataROIDValue(ps, PrivateDicomConstant.PARENT_SERIES_ROOT);
					psSOPvsParentROID.Add(key, parentDataROID);
				}
        // Importing inconsistent PS from another software version causes a crash. 
        // The problem is that this ps has an explicit PARENT_SERIES_ROOT, which
        // it should not have. The explicit parent is removed here if found.
        DAIUpdateUtil.RemoveDataAttribute(ps, PrivateDicomConstant.PARENT_SERIES_ROOT);
      }

			if (presImg == null) {
				remainingPS[0] = ps;
				return null;
			}
			
			//if hard copy mode the image should be written to the file and returned, no presentation state handling needed
			if (mode == TransferSettings.HARD_COPY_MODE) {
				leaf = presImg;
				remainingPS[0] = ps;
				return leaf;
			}
			
			// The overlay planes and voilut's are applied by default in Standard Mode. They are not applied 
			// in no convertion mode or xperanto
			mustApplyPS = applyPreferredPS || (mode == TransferSettings.STANDARD_VALUE) ||
				(mode == TransferSettings.ANYTHING_GO_MODE_Without_Data_Load) ||
				(mode == TransferSettings.HARD_COPY_MODE_Without_Data_Load) ;
			if (ps != null && mustApplyPS) {
				if (presImg == null) {
					return null;
				}
				hasExplicitFrameReferences = HasExplicitFrameReferences(ps);
				leaf = singleImageProcessor.ProcessImage(ps, presImg, imagesSeriesUID);
				remainingPS[0] = singleImageProcessor.PresentationState;
			} else {
				// Without applying the state, the image is processed alone. In the two
				// without-data-load modes, a state's VOI LUT is burned into every frame and the
				// overlays are removed. A state always present goes through
				// TransformationConverter.
				leaf = singleImageProcessor.ProcessImage(presImg);
				// remove the overlay and voilut's of the external image if present even when not required
				// apply the vv in case of no data load and hard copy mode , before removing
				if (ps != null && leaf !=null) {
					leaf = GetModifyableDataObject(leaf);
					if ((mode == TransferSettings.HARD_COPY_MODE_Without_Data_Load && ps.HasAttribute(DicomConstant.VOILUTSEQUENCE1)) ||
						(mode == TransferSettings.ANYTHING_GO_MODE_Without_Data_Load && ps.HasAttribute(DicomConstant.VOILUTSEQUENCE1))) {
						TransformationConverter.ApplyVOILUTSequenceAllFrames(leaf, ps, true);
						TransformationConverter.RemoveOverlays ( leaf);
					} 
					
					new TransformationConverter(ps, leaf).ToDICOM2000Image();
				}				
				remainingPS[0] = null;
			}

			// Frame information is filled only when the preprocessor returned a frame. The frame
			// number is appended to frameNumberList for each processed frame.
			if (leaf != null) {
				if (FrameUtilities.IsFrame(presImg)) {
					frameInfo[0] = new FrameInfo();
					frameInfo[0].frameParent = FrameUtilities.FindImage(presImg);
					frameInfo[0].lastFrame = isLastFrame;
					frameInfo[0].frameNumber = new ZENNETOCodec(presImg).FrameNumber;
				}
				if (FrameUtilities.IsFrame(leaf)){
					frameNumberList.Add(frameInfo[0].frameNumber);
				}
			}
			return leaf;
		}

		/// <summary>
		/// Non-initializable objects are rebuilt as new persistent objects. They keep the source
		/// ROID when retainOriginalROID is set and the source is persistent; otherwise they get a
		/// Key-based ROID.
		/// </summary>
		private IDataObject GetModifyablePersistentDataObject(IDataObject dataObject, bool retainOriginalROID) {
			dataObject = GetModifyableDataObject(dataObject);
			if (dataObject == null) {
				return null;
			}
			if (!(dataObject is IPersistentDataObjectInit)) {
				IDataObject newDataObject = DataItemsFactoryUtil.CreateIPersistentDataObject(pmsDicomContext);
				newDataObject.InitFrom(dataObject);
				string roid;
				if (retainOriginalROID && dataObject is IPersistentDataObject) {
					roid = ((IPersistentDataObject) dataObject).ROID;
				} else {
					roid = new Key(dataObject).ToString();
				}

				if (!SetROID(newDataObject, roid)) {
					Log.LogNonRecoverableError(LogEvent.zennetoProcessor, "Cannot set the roid of the dataObject");
				}
				dataObject = newDataObject;
			}
			return dataObject;
		}

		/// <summary>
		/// A storable object is forced to copy now and is returned as the same reference. Other
		/// objects go through DataItemsFactoryUtil.
		/// </summary>
		private IDataObject GetModifyableDataObject(IDataObject dataObject) {
			if (dataObject == null) {
				return null;
			}
			if (dataObject is IStorableObject) {
				((IStorableObject)dataObject).ForceCopyNow();
				return dataObject;
			} else {
				return DataItemsFactoryUtil.GetModifyableDataObject(dataObject);
			}
		}

		/// <summary>
		/// Only states with an SSF reference are changed. They return false when
		/// UpdateImageReferences fails, which makes callers drop the state. A shown state loses its
		/// mask and gets a new UID, except in archive tasks.
		/// </summary>
		private bool FrameSelectionProcessPS(IDataObject presentationState) {
			bool isShown = true;
			if (frameConverter.HasSSFReference(presentationState)) {
				if (frameConverter.UpdateImageReferences(presentationState)) {
					frameConverter.RemoveMask(presentationState);
					if (taskType != THE_TASK_OUTPUT_TO_ARCHIVE) {
						try {
							uidManager.AssignInstanceUIDAlways(presentationState, null);
						} catch (System.IO.IOException e) {
							string message = "Error changing instance UID " + e.ToString();
							Log.LogNonRecoverableError(LogEvent.zennetoProcessor, message, e);
							throw;
						}
					}
				}else {
					isShown = false;
				}
			}
			return isShown;
		}

		/// <summary>
		/// The parent gets a new UID, except in archive tasks and for a single-frame X-ray parent
		/// whose NumberOfFrames is 1. The old-to-new pair is registered so presentation-state
		/// references can be rewritten. The frame numbers are stored under the final UID. Returns
		/// the state, or null when it no longer applies.
		/// </summary>
		IDataObject FrameSelectionProcessImage (IDataObject multiframeParent,  IDataObject presentationState, IList frameNumberList, bool xrayMFImageWith1Frame) {
			string oldInstanceUID = null;
			string newInstanceUID = null;
			int numFramesMultiframeImage = DAIUtil.GetInt32Value(multiframeParent, DicomConstant.NUMBEROFFRAMES);
			if (taskType != THE_TASK_OUTPUT_TO_ARCHIVE){
				if(!xrayMFImageWith1Frame || (numFramesMultiframeImage != 1)){
					oldInstanceUID = GetInstanceUID(multiframeParent);
				try {
					uidManager.AssignInstanceUIDAlways(multiframeParent, null);
				} catch (System.IO.IOException e) {
					string message = "error changing instance uid " + e.ToString();
					Log.LogNonRecoverableError(LogEvent.zennetoProcessor, message, e);
					throw;
				}
				newInstanceUID = GetInstanceUID(multiframeParent);
					frameConverter.RegisterUIDs(oldInstanceUID, newInstanceUID);
				}
				else{
					newInstanceUID = GetInstanceUID(multiframeParent);
				}
			}else{
				newInstanceUID = GetInstanceUID(multiframeParent);
			}
			frameConverter.SetFrameNumbers(newInstanceUID, frameNumberList);
			try {
				frameConverter.FrameSelectionConversion(multiframeParent, xrayMFImageWith1Frame, isFrameLevelSelection);
				if (presentationState != null) {
					frameConverter.ReplaceInstanceUIDs(presentationState);
					if (!FrameSelectionProcessPS(presentationState)) {
						presentationState = null;
					}
				}
            } catch(SystemException e) {
				Log.LogNonRecoverableError(LogEvent.zennetoProcessor, e.ToString(), e);
                throw;
            }

			return presentationState;
		}

		/// <summary>
		/// Prefers the current presentation state over the list. An image whose SOP Instance UID is
		/// empty or the text "null" is printed as a frame using another tag's value.
		/// </summary>
		protected internal virtual void PrintToBuffer(StringBuilder logBuffer) {
			logBuffer.Append("Task :");
			logBuffer.Append(SystemConstants.eol);
			logBuffer.Append("   PresentationState: ");

			if (presentationState != null) {
				logBuffer.Append(DAIUtil.GetStringRepresentationOfValue(presentationState, DicomConstant.SOPINSTANCEUID));
			} else if (presentationStateList != null && presentationStateList.Count != 0) {
				IEnumerator iterator = presentationStateList.GetEnumerator();
				while (iterator.MoveNext()) {
					IDataObject ps = (IDataObject) (iterator.Current);
					logBuffer.Append(DAIUtil.GetStringRepresentationOfValue(ps, DicomConstant.SOPINSTANCEUID));
					logBuffer.Append(" ");
				}
			} else  {
				logBuffer.Append("[No presentation state]");
			}
			
			logBuffer.Append(SystemConstants.eol);
			
			if (images == null || images.Count == 0) {
				logBuffer.Append("   Images: [No images]");
			} else {
				logBuffer.Append("   Images: ");
				IEnumerator iterator = images.GetEnumerator();
				while (iterator.MoveNext()) {
					IDataObject image = (IDataObject) (iterator.Current);
					String uid = DAIUtil.GetStringRepresentationOfValue(image, DicomConstant.SOPINSTANCEUID);
					if (string.IsNullOrEmpty(uid) || 
					    string.Compare(uid, "null", StringComparison.InvariantCultureIgnoreCase) == 0) {
						logBuffer.Append(" Frame:");
						uid = DAIUtil.GetStringRepresentationOfValue(image, 0x2001107Cu);
					}
					logBuffer.Append(uid);
					logBuffer.Append(" ");
				}
			}
			
			logBuffer.Append(SystemConstants.eol);
			
			if (privateObjects == null || privateObjects.Count == 0) {
				logBuffer.Append("   Private Objects: [No Private Objects]");
			} else {
				logBuffer.Append("   Private Objects: ");
				IEnumerator iterator = privateObjects.GetEnumerator();
				while (iterator.MoveNext()) {
					IDataObject privateObject = (IDataObject) (iterator.Current);
					logBuffer.Append(DAIUtil.GetStringRepresentationOfValue(privateObject, DicomConstant.SOPINSTANCEUID));
					logBuffer.Append(" ");
				}
			}
			
			logBuffer.Append(SystemConstants.eol);
		}
		
		private string GetInstanceUID(IDataObject multiFrameParent) {
			return DAIUtil.GetStringValue(multiFrameParent, DicomConstant.SOPINSTANCEUID);
		}	

		/// <summary>
		/// Appends only when the task already has an image list. The Images setter does not run
		/// again, so the parent ROIDs keep their first values.
		/// </summary>
		internal virtual void AddImages(IList imagesList) {
			if (images != null && imagesList != null) {
				IEnumerator iterator = imagesList.GetEnumerator();
				while (iterator.MoveNext()) {
					images.Add(iterator.Current);
				}
			}
		}
	
		/// <summary>
		/// Appends only when the task already has a private-object list; the series ROID is not
		/// recomputed.
		/// </summary>
		internal virtual void AddPrivateObjects(IList privateObjectList) {
			if (privateObjects != null && privateObjectList != null) {
				IEnumerator iterator = privateObjectList.GetEnumerator();
				while (iterator.MoveNext()) {
					privateObjects.Add(iterator.Current);
				}
			}
		}

		/// <summary>
		/// Only the multi-format converter is disposed; the field keeps its reference.
		/// </summary>
		private void Cleanup() {
			if (multiFormatConverter != null) {
				multiFormatConverter.Dispose();
			}
		}

        /// <summary>
        /// Task kinds are chosen in the constructors. Only the archive kind changes UID handling in
        /// frame selection.
        /// </summary>
        private const int THE_TASK_IS_PROCESSING = 0;
        private const int THE_TASK_OUTPUT_TO_FILE = 1;
        private const int THE_TASK_OUTPUT_TO_ARCHIVE = 2;
        private const int THE_TASK_IS_PULLING = 3;
        private const int THE_TASK_IS_OBJECTS = 4;

        private IDataObject presentationState;
        private IList presentationStateList;
        /// <summary>
        /// Preferred presentation states taken from the preprocessor, consumed head first.
        /// </summary>
        private IList preProcessPSList;
        private string currentPSParentROID;
        private IDictionary psSeriesROIDs;
        private IList images;
        private IList imagesForAnnotation;
        private string imagesParentROID;
        private string framesParentROID;
        private string voxelsParentROID;
        private string imagesSeriesUID;
        private IList privateObjects;
        private string privateObjectsSeriesROID;
        private string privateObjectsSeriesUID;
        private string volumeSetROID;
        private string leavesSOPClassUID;
        private bool isCompletelyProcessed;
        private bool isPullingPresentationStates;
        private bool isFrameLevelSelection;
        /// <summary>
        /// Default used when the settings leave the skip option empty.
        /// </summary>
        private bool skipObjectsOnFailure = true;
        /// <summary>
        /// False while frames are being attached to a newly built parent.
        /// </summary>
        private bool isOriginalMultiFrameParent = true;
        private ITransferSettings transferSettings;
        private IList<IDataObject> splitPresentationStates;
        private string splitPSParentROID;
        private IPreProcessor preProcessor;
        private SingleImageProcessor singleImageProcessor;
        private AttributeConverter attributeConverter;
        private int mode;
        private IList<string> uidList;
		private UIDManager uidManager;
		private FrameConverter frameConverter;
		private PresentationStateRepair psRepair;
		private IList frameNumberList;
		private int taskType;
		private bool mustApplyPS;
        private MultiFormatConverter multiFormatConverter;
        private bool combineMRRescaling;
        private bool applyPreferredPS;
        private bool findPreferredPS;
        private bool checkFrameCountDicomExport;
        private IDataObject inParamsData;
        private PresentationStateUtilities psUtil;
        private bool isReverseModalityLUT;
        private bool isProcessingRequired;
        /// <summary>
        /// Maps a presentation state's SOP Instance UID to its parent series ROID.
        /// </summary>
        private HashMap psSOPvsParentROID;
        private bool objectSkipped;
        private IList<IList> mppsObjectsList;
        private IDataRepositoryConnection repositoryConnection;
        private MPPSProcessor mppsProcessor;
        /// <summary>
        /// Frames collected for the multiframe image currently being assembled.
        /// </summary>
        private IList frameBuffer;
        /// <summary>
        /// Frames waiting to be returned after their parent.
        /// </summary>
        private IList framesToSend;
        /// <summary>
        /// Parent being assembled; null between multiframe images.
        /// </summary>
        private IDataObject multiFrameParent;
        /// <summary>
        /// Joined presentation state across the frames of one multiframe image.
        /// </summary>
        private PresentationCodec presentationJoiner;
        private bool hasExplicitFrameReferences;
        private static readonly Broker pmsDicomContext = Broker.GetBroker(BrokerConstants.PMS_DICOM);

        /// <summary>
        /// Frame number is -1 until set from the frame's codec.
        /// </summary>
        private class FrameInfo
		{
			internal IDataObject frameParent;
			internal bool lastFrame;
			internal int frameNumber = -1;
		}
	}
}
