/*
 * Runs external image-processing plugins over a set of images and presentation states and hands
 * the results back one element at a time. Init picks a plugin type from the transfer settings by
 * the first element's type and SOP class, turns read-only inputs into writable ones and sets the
 * plugin up through whichever of five processor interfaces it implements. Callers then call
 * GetNextImageElement repeatedly. It returns single images, or splits multi-frame images into
 * frames with a one-frame lookahead. The PresentationState, PresentationStateList,
 * NextPrivateElement and UnprocessedImages properties report the side results. When a processor
 * that takes only one presentation state is given several, it is rebuilt for each following state
 * once the current one runs dry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.Wrapper;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// This class is responsible for the initial preprocessing of the images.
    /// It calls all the external plugins and returns the finished image objects.
    /// </summary>
    public class ExternalPreProcessor : IPreProcessor
    {
        /// <summary>
        /// Read with GetStringValue from a frame's parent image or from a plain image, and looked
        /// up as a key in imageReferences to decide whether the presentation state references that
        /// image.
        /// </summary>
        private const uint SOPInstanceUIDTag = 0x00080018;
        /// <summary>
        /// Passed with the element type and SOP class UID to transferSettings.GetStringValue; the
        /// resulting string is the plugin type name given to Factory.CreateInstance, and null means
        /// no plugin, so Init returns false.
        /// </summary>
        private const uint ExternalImageProcessorTag = 0x30011052;
        /// <summary>
        /// Boolean setting looked up the same way as the plugin name; when true, the plugin
        /// instance is stored in cachedPlugins under its name and reused by later creations in this
        /// object.
        /// </summary>
        private const uint CacheExternalImageProcessorTag = 0x30011489;

        /// <summary>
        /// Presentation states reported to the caller: filled by the PresentationState getter for
        /// single-state processors, or copied once from the plugin by the PresentationStateList
        /// getter for list processors.
        /// </summary>
        private IList presentationStateList;
        private IList inputPSList;        
        /// <summary>
        /// Index into inputPSList of the presentation state the current processor was built for;
        /// Init sets it to 0 and ReInitProcessor advances it.
        /// </summary>
        private int psIndex;
        private IList inputImages;        
        /// <summary>
        /// Set when a processor that takes one presentation state was given more than one; only
        /// then does an exhausted processor get rebuilt for the next state.
        /// </summary>
        private bool reInitRequired;
        private IDataObject resultPresentationState;
        /// <summary>
        /// Lookahead presentation state that belongs to nextFrame; GetNextFrame(out bool) moves it
        /// into resultPresentationState when that frame is returned.
        /// </summary>
        private IDataObject nextPresentationState;
        /// <summary>
        /// Plugin instance held as object; every use probes its interfaces with as/is, so the order
        /// of those checks decides which interface wins when a plugin implements several.
        /// </summary>
        private object currentProcessor;
		/// <summary>
		/// Set from the first element by PrepareProcessor(object, ...); chooses the multi-frame or
		/// single-frame branch in GetNextImageElement and in the PresentationState getter for
		/// processors that are not PS-list processors.
		/// </summary>
		private bool isMultiFrame;
		/// <summary>
		/// True while the frames of currentMultiFrameImage are being returned one per call; cleared
		/// when the last frame is reported.
		/// </summary>
		private bool pullingFrames;
		/// <summary>
		/// Parent of the frames being pulled: used by CreateHierarchicalFrame for frames without a
		/// parent, and returned whole when the plugin yields no frame.
		/// </summary>
		private IDataObject currentMultiFrameImage;
		/// <summary>
		/// Private elements handed out by NextPrivateElement; a writable list is emptied as it is
		/// read.
		/// </summary>
		private IList privateObjects;                
        private ITransferSettings transferSettings;
        /// <summary>
        /// Read position in privateObjects; it only advances for read-only lists, because writable
        /// lists shrink instead.
        /// </summary>
        private int privateObjectIndex;
        /// <summary>
        /// References of the presentation state for the series of the first image, keyed by SOP
        /// instance UID; when null while a presentation state is given, the filters accept every
        /// image as if no state were given.
        /// </summary>
        private IDictionary<string, GenericSet<int>> imageReferences;
        private IDataObject inParamsData;
        /// <summary>
        /// Images accepted for some presentation state so far; the UnprocessedImages getter
        /// subtracts them.
        /// </summary>
        private IList processedImages;
        /// <summary>
        /// Plain images rejected by a presentation state's references, each kept once.
        /// </summary>
        private IList unprocessedImages;
        /// <summary>
        /// Used only by GetModifiableDataObject, which needs it to be an IRepositoryClient to
        /// convert read-only objects.
        /// </summary>
        private IDataRepositoryConnection repConnection;
        /// <summary>
        /// Frame fetched ahead of the one being returned; a null value after a fetch is what marks
        /// the returned frame as the last.
        /// </summary>
        private IDataObject nextFrame;

        // progs or system properties 
        private static bool deepCopyNever = Wall.RootGetBoolean("deepCopyNever", false);
        /// <summary>
        /// Read once when the type loads. deepCopyAlways makes ValidateAndRepair copy every object,
        /// while deepCopyNever stops the copy that IDotnetWrapper objects otherwise get.
        /// </summary>
        private static bool deepCopyAlways = Wall.RootGetBoolean("deepCopyAlways", false);

        /// <summary>
        /// Plugin instances keyed by type name, filled only when the caching setting is on; they
        /// live as long as this preprocessor.
        /// </summary>
        private Hashtable cachedPlugins = new Hashtable(5);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="repCon"></param>
        public ExternalPreProcessor(IDataRepositoryConnection repCon)
        {
            repConnection = repCon;
        }

        /// <summary>
        /// Initialization
        /// </summary>
        /// <param name="theImagesElements">image elements</param>
        /// <param name="thePrivateObjects">private elements</param>
        /// <param name="thePresentationStates">presentation states</param>
        /// <param name="theTransferSettings">transfersettings with processing information</param>
        /// <param name="inParamsObject">input parameters dataobject</param>
        /// <returns>success flag</returns>
	    public bool Init(IList theImagesElements, IList thePrivateObjects, IList thePresentationStates, 
                         ITransferSettings theTransferSettings, IDataObject inParamsObject)
	    {
	        // Both values are stored before the null check; a null transferSettings ends Init at
	        // once, because plugin lookup and processor setup read it.
	        transferSettings = theTransferSettings;
	        inParamsData = inParamsObject;

            if (transferSettings == null)
                return false;
            
            if (LogEvent.zennetoProcessor.isOn)
            {
                JLog.Info = "init:\n"
                    + Msg.Format("ImagesElements", theImagesElements)
                    + Msg.Format("PresentationStates", thePresentationStates)
                    + Msg.Format("TransferSettings", theTransferSettings);
            }

            // Kept by reference, so a writable list passed in is emptied by NextPrivateElement.
            privateObjects = thePrivateObjects;

            // Per-run lists and the presentation state index are reset so that results from an
            // earlier Init are not mixed into this one.
            presentationStateList = new ArrayList();
            inputImages = theImagesElements;
            unprocessedImages = new ArrayList();
            processedImages = new ArrayList();
            inputPSList = thePresentationStates;
            psIndex = 0;
            reInitRequired = false;
	        resultPresentationState = null;

            // May replace inputImages and inputPSList with writable copies; ReInitProcessor later
            // reads those fields, so it works on the same copies.
            currentProcessor = PrepareProcessor(inputImages, inputPSList);

            // False when no plugin is configured for the first element, or when no presentation
            // state references any of the images.
            return currentProcessor != null;
	    }

        /// <summary>
        /// Gets the next image element
        /// </summary>
        /// <param name="lastFrame">parameter to indicate the last frame</param>
        /// <returns>next image element</returns>
        public IDataObject GetNextImageElement(ref bool lastFrame)
	    {
	        if (LogEvent.zennetoProcessor.isOn)
	        {
                JLog.Info = "GetNextImageElement";
            }
            
            // Cleared on each call so that the PresentationState getter asks the plugin again for
            // this element; PS-list processors set it below instead.
            resultPresentationState = null;
            lastFrame = false;
            // Init failed or a rebuild ran out of presentation states: nothing more to return.
            if (currentProcessor == null)
                return null;

            IDataObject result = null;
            // PS-list processors return each image together with its own presentation state, so
            // they take neither the re-init nor the single-frame branches.
            IProcessImagesWithPSList imagesWithPSProcessor = currentProcessor as IProcessImagesWithPSList;
            if (imagesWithPSProcessor != null)
            {
                IDataObject presentationState = null;
                // Still inside a multi-frame image: return its next frame and leave frame mode
                // after the last one.
                if (pullingFrames)
                {
                    //pull frame
                    result = GetNextFrame(out lastFrame);
                    if (lastFrame)
                        pullingFrames = false;
                }
                else
                {
                    //pull full image
                    result = ValidateAndRepair(imagesWithPSProcessor.GetNextImage(ref presentationState));
                    // A multi-frame image is split: the first frame is returned now and the rest
                    // on later calls. Example with 3 frames: call 1 gives frame 1 and lastFrame
                    // false, call 3 gives frame 3 and lastFrame true, and call 4 asks the plugin
                    // for the next image.
                    if (FrameUtilities.IsMultiFrameImage(result))
                    {
                        pullingFrames = true;
                        currentMultiFrameImage = result;
                        result = GetNextFrame(out lastFrame);
                        // If the plugin yields no frame, the whole image is returned instead.
                        if (result == null)
                            result = currentMultiFrameImage;
                        if (lastFrame)
                            pullingFrames = false;
                    }
                    // For the element returned here, the image's state replaces any frame state
                    // that GetNextFrame stored; later frames keep the plugin's per-frame state.
                    resultPresentationState = presentationState;
                }
            }
            else
            {
                // Single-frame path: one image per call until the plugin returns null.
                if (!isMultiFrame)
                {
                    IProcessSFImage sfImageProcessor = currentProcessor as IProcessSFImage;
                    if (sfImageProcessor != null)
                    {
                        // For IProcessSFImage, a NotPresentException means no more images and is
                        // turned into null; the list variant is called without this handling.
                        try
                        {
                            result = ValidateAndRepair(sfImageProcessor.GetNextSFImage());
                        }
                        catch(NotPresentException)
                        {
                            result = null;
                        }
                    }
                    else
                    {
                        // Direct cast: a processor that implements neither single-frame interface
                        // throws InvalidCastException here.
                        IProcessSFImageList sfImageListProcessor = (IProcessSFImageList) currentProcessor;
                        result = ValidateAndRepair(sfImageListProcessor.GetNextSFImage());
                    }
                }
                else
                {
                    // Multi-frame path for processors that take one presentation state: frames of
                    // the current image, then the next image.
                    if (pullingFrames)
                    {
                        //pull the frames
                        result = GetNextFrame(out lastFrame);
                    }
                    else
                    {
                        //pull the full image
                        IProcessMFImage mfImageProcessor = currentProcessor as IProcessMFImage;
                        if (mfImageProcessor != null)
                        {
                            try
                            {
                                // A NotPresentException means the plugin has no further
                                // multi-frame image; the call ends with null and lastFrame true.
                                currentMultiFrameImage = ValidateAndRepair(mfImageProcessor.GetNextMFImage());
                            }
                            catch (NotPresentException)
                            {
                                currentMultiFrameImage = null;
                                result = null;
                                lastFrame = true;
                            }
                        }
                        else
                        {
                            IProcessMFImageList mfImageListProcessor = currentProcessor as IProcessMFImageList;
                            if (mfImageListProcessor != null)
                            {
                                currentMultiFrameImage = ValidateAndRepair(mfImageListProcessor.GetNextMFImage());
                            }
                        }
                        // A new multi-frame image switches to frame mode, with the first frame
                        // returned now, as in the PS-list branch.
                        if (currentMultiFrameImage != null)
                        {
                            pullingFrames = true;
                            result = GetNextFrame(out lastFrame);
                            if (result == null)
                                result = currentMultiFrameImage; //Note: ImageA is not yet supported in MF -> fails in renderimage (only SF images)
                        }
                        else
                            result = null;
                    }

                    // Leaving frame mode after the last frame makes the next call fetch a new
                    // multi-frame image.
                    if (lastFrame)
                        pullingFrames = false;
                }
                // The current processor is exhausted and more presentation states remain: build
                // one for the next state and recurse. With three states, draining the first moves
                // to index 1, then index 2, and the recursion stops once ReInitProcessor returns
                // false.
                if (result == null && reInitRequired)
                {
                    if (ReInitProcessor())
                        result = GetNextImageElement(ref lastFrame);
                }
            }
            return result;
	    }

        /// <summary>
        /// Gets the single presentation state
        /// </summary>
        public IDataObject PresentationState
        {
            get
            {
                if (LogEvent.zennetoProcessor.isOn)
                {
                    JLog.Info = "Get PresentationState";
                }
                // Only single-state processors are asked here, and only when no state is known for
                // the current element. The result is appended to presentationStateList even when
                // null; because the field then stays null, each later read asks and appends again.
                if (resultPresentationState == null && !(currentProcessor is IProcessImagesWithPSList))
                {
                    if (isMultiFrame)
                    {
                        IProcessMFImage mfImageProcessor = currentProcessor as IProcessMFImage;
                        if (mfImageProcessor != null)
                            resultPresentationState = ValidateAndRepair(mfImageProcessor.MFPresentationState);
                        else
                        {
                            IProcessMFImageList mfImageListProcessor = currentProcessor as IProcessMFImageList;
                            if (mfImageListProcessor != null)
                                resultPresentationState = ValidateAndRepair(mfImageListProcessor.MFPresentationState);
                        }
                    }
                    else
                    {
                        IProcessSFImage sfImageProcessor = currentProcessor as IProcessSFImage;
                        if (sfImageProcessor != null)
                            resultPresentationState = ValidateAndRepair(sfImageProcessor.SFPresentationState);
                        else
                        {
                            IProcessSFImageList sfImageListProcessor = currentProcessor as IProcessSFImageList;
                            if (sfImageListProcessor != null)
                                resultPresentationState = ValidateAndRepair(sfImageListProcessor.SFPresentationState);
                        }
                    }
                    // One entry is added per element for which the state is read, so the list
                    // follows the order in which the elements were read.
                    presentationStateList.Add(resultPresentationState);
                }

                return resultPresentationState;
            }
        }

        /// <summary>
        /// Gets the multiple presentation state
        /// </summary>
        public IList PresentationStateList
        {
            get
            {
                IProcessImagesWithPSList imagesWithPsList = currentProcessor as IProcessImagesWithPSList;
                // The plugin's list is copied only while the collected list is empty, so the first
                // read fills it and later reads return the same list.
                if (imagesWithPsList != null && presentationStateList.Count == 0)
                {
                    IList<IDataObject> psList = imagesWithPsList.PresentationStateList;
                    // A null list from the plugin leaves the result empty.
                    for (int i = 0; psList != null && i < psList.Count; i++)
                    {
                        presentationStateList.Add(psList[i]);
                    }
                }
                return presentationStateList;
            }
        }


        /// <summary>
        /// Gets the next private element
        /// </summary>
        public IDataObject NextPrivateElement
        {
            get
            {
                // Once exhausted, the list reference is dropped and the index reset, so every
                // further read returns null until the next Init.
                if (privateObjects == null || privateObjects.Count == privateObjectIndex)
                {
                    privateObjects = null;
                    privateObjectIndex = 0;
                    return null;
                }

                IDataObject nextPrivateElement;
                // Make sure we don't remove an element from a read-only list
                if (privateObjects.IsReadOnly)
                {
                    nextPrivateElement = (IDataObject)privateObjects[privateObjectIndex++];
                }
                else
                {
                    nextPrivateElement = (IDataObject)privateObjects[privateObjectIndex];
                    privateObjects.RemoveAt(privateObjectIndex);
                }
                
                return nextPrivateElement;
            }
        }

        /// <summary>
        /// Gets unprocessed images
        /// </summary>
        public IList UnprocessedImages
        {
            get
            {
                // Images rejected by one presentation state but accepted by a later one are
                // dropped here, so only images that no state accepted are returned.
                if (unprocessedImages.Count > 0)
                {
                    foreach (IDataObject imageElem in processedImages)
                    {
                        unprocessedImages.Remove(imageElem);
                    }
                }

                return unprocessedImages;
            }
        }

        /// <summary>
        /// Creates the specific processor depending on the image and ps.
        /// </summary>
        /// <param name="imageElements">image elements</param>
        /// <param name="psList">presentation states</param>
        /// <returns>process object</returns>
        private object PrepareProcessor(IList imageElements, IList psList)
        {
            // The plugin is chosen from the first image, or from the first presentation state when
            // there are no images.
            object processor = CreateExternalPreProcessor(imageElements, psList);
            // No plugin configured: Init returns false.
            if (processor == null)
                return null;
            //convert read-only images and PSs to modifiable ones
            bool imagesModifiable = false;
            // Only the first image is checked; when it is writable, neither the images nor the
            // presentation states are converted.
            if (imageElements != null && imageElements.Count > 0)
                imagesModifiable = imageElements[0] is IDataObjectWriteAccess;
            // Conversion writes new lists into the fields as well, so later rebuilds use the
            // converted objects; null inputs become empty lists.
            if (!imagesModifiable)
            {
                inputImages = new ArrayList();
                if (imageElements != null)
                {
                    for (int i=0; i<imageElements.Count; i++)
                    {
                        inputImages.Add(GetModifiableDataObject(imageElements[i] as IDataObject));
                    }
                }
                imageElements = inputImages;

                inputPSList = new ArrayList();
                if (psList != null)
                {
                    for (int i = 0; i < psList.Count; i++)
                    {
                        inputPSList.Add(GetModifiableDataObject(psList[i] as IDataObject));
                    }
                }
                psList = inputPSList;
            }

            // A PS-list processor receives all states and images at once; empty lists are passed
            // as null.
            IProcessImagesWithPSList imagesWithPSProcessor = processor as IProcessImagesWithPSList;
            if (imagesWithPSProcessor != null)
            {
                IList<IDataObject> convPsList = null;
                if (psList != null && psList.Count > 0)
                {
                    convPsList = new List<IDataObject>(psList.Count);
                    for (int i=0; i<psList.Count; i++)
                        convPsList.Add((IDataObject) psList[i]);
                }
                IList<IDataObject> convImageElements = null;
                if (imageElements != null && imageElements.Count > 0)
                {
                    convImageElements = new List<IDataObject>(imageElements.Count);
                    for (int i = 0; i < imageElements.Count; i++)
                        convImageElements.Add((IDataObject)imageElements[i]);
                }

                IDataObject firstImage = null;
                if (imageElements != null && imageElements.Count > 0)
                    firstImage = (IDataObject) imageElements[0];
                // When the inputs are frames, the parent image of the first frame is passed as an
                // extra argument.
                if (firstImage != null && firstImage.IsFrame())
                {
                    IDataObject image = firstImage.FindImage();
                    imagesWithPSProcessor.InitProcessor(convPsList, convImageElements, image, transferSettings.ExternalProcessorCookie);
                }
                else
                    imagesWithPSProcessor.InitProcessor(convPsList, convImageElements, transferSettings.ExternalProcessorCookie);
                processor = imagesWithPSProcessor;
            }
            else
            {
                // Other processors receive only the first presentation state; the others are used
                // one at a time by ReInitProcessor.
                IDataObject presentationState = null;
                if (psList != null && psList.Count > 0)
                {
                    presentationState = (IDataObject) psList[0];
                    // With more than one state, exhausting this processor later triggers a rebuild
                    // for the next one.
                    reInitRequired = psList.Count > 1;
                }
                processor = PrepareProcessor(processor, imageElements, presentationState);
            }

            return processor;
        }

        /// <summary>
        /// Prepares the processor for rendering/initializes the processor.
        /// </summary>
        /// <param name="processor">the created processor</param>
        /// <param name="imageElements">list of image elements</param>
        /// <param name="presentationState">presentation state</param>
        private object PrepareProcessor(object processor, IList imageElements, IDataObject presentationState)
        {
            // A new processor starts outside frame mode.
            pullingFrames = false;
            // The cookie from the transfer settings is passed unchanged to every processor
            // initialization.
            IDataObject cookie = transferSettings.ExternalProcessorCookie;

            // Multi-frame handling is decided from the first element's parent image alone.
            isMultiFrame = RequiresMultiFrameProcessing(imageElements);

            if (isMultiFrame)
            {
                if (processor != null)
                {
                    IProcessMFImage mfImageProcessor = processor as IProcessMFImage;
                    if (mfImageProcessor != null)
                    {
                        // Builds the reference map for the first element's series before
                        // filtering, since GetReferencedImages and GetFramesOfReferencedImages
                        // read imageReferences.
                        string seriesUID = GetSeriesInstanceUID(imageElements);
                        BuildPSReferencesMapForSeries(seriesUID, presentationState);

                        //fetch the imagesList
                        IDataObject[] imagesList = GetReferencedImages(imageElements, presentationState);

                        // Error handling: Found invalid/mismatching PS references!
                        if (imagesList == null || imagesList.Length == 0)
                        {
                            // No image matches this presentation state: try the next one.
                            // ReInitProcessor stores the new processor in currentProcessor itself,
                            // so that value is returned; otherwise null is returned.
                            if (reInitRequired)
                                if (ReInitProcessor())
                                    return currentProcessor;

                            return null;
                        }

                        //fetch the framesList
                        IDataObject[] framesList = GetFramesOfReferencedImages(imageElements, presentationState);
                        
                        //init mf processor
                        mfImageProcessor.InitMFProcessor(presentationState, imagesList, framesList, cookie);
                    }
                    else
                    {
                        IProcessMFImageList mfImageListProcessor = processor as IProcessMFImageList;
                        if (mfImageListProcessor != null)
                        {
                            // The list variant gets unfiltered input: frames are replaced by their
                            // parent image, and a frame list is passed only when the inputs are
                            // frames.
                            IList imageList = GetImagesList(imageElements);
                            IList framesList = GetFramesList(imageElements);
                            mfImageListProcessor.InitMFProcessor(presentationState, imageList, framesList, cookie);

                        }
                        else
                        {
                            // Only a warning is logged; the processor is still returned without
                            // being initialized.
                            Log.LogWarning(LogEvent.processing, "Invalid interface for MF processor: " + processor.GetType());
                        }
                    }
                }
            }
            else
            {
                if (processor != null)
                {
                    IProcessSFImage sfImageProcessor = processor as IProcessSFImage;
                    if (sfImageProcessor != null)
                    {
                        // Same series map and reference filtering as the multi-frame branch, but
                        // without a frame list.
                        string seriesUID = GetSeriesInstanceUID(imageElements);
                        BuildPSReferencesMapForSeries(seriesUID, presentationState);

                        IDataObject[] imagesList = GetReferencedImages(imageElements, presentationState);

                        // Error handling: Found invalid/mismatching PS references!
                        if (imagesList == null || imagesList.Length == 0)
                        {
                            if (reInitRequired)
                                if (ReInitProcessor())
                                    return currentProcessor;

                            return null;
                        }
                        // The processor only receives the images accepted by the presentation
                        // state.
                        sfImageProcessor.InitSFProcessor(presentationState, imagesList, cookie);
                    }
                    else
                    {
                        IProcessSFImageList sfImageListProcessor = processor as IProcessSFImageList;
                        if (sfImageListProcessor != null)
                        {
                            // The single-frame list variant receives the image elements
                            // unfiltered.
                            sfImageListProcessor.InitSFProcessor(presentationState, imageElements, cookie);
                        }
                        else
                        {
                            Log.LogWarning(LogEvent.processing, "Invalid interface for SF processor: " + processor.GetType());
                        }
                    }
                }
            }
            return processor;
        }

        /// <summary>
        /// Re-initailize the processor with another presentation state
        /// </summary>
        /// <returns>true if success</returns>
        private bool ReInitProcessor()
        {
            // The index moves before the check, so each call tries exactly the next state, and
            // once past the end every call returns false.
            psIndex++;
            if (psIndex < inputPSList.Count)
            {
                // With caching on, this can be the same plugin instance as before, initialized
                // again for the new state.
                object processor = CreateExternalPreProcessor(inputImages, (IDataObject) inputPSList[psIndex]);
                // If this state references no image, PrepareProcessor recurses into further
                // states; if none matches it returns null, currentProcessor becomes null, and the
                // caller's recursive GetNextImageElement then returns null.
                processor = PrepareProcessor(processor, inputImages, (IDataObject) inputPSList[psIndex]);
                currentProcessor = processor;
                // Cleared so that the PresentationState getter asks the new processor.
                resultPresentationState = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the next frame
        /// </summary>
        /// <param name="lastFrame">True if the frame is the last one</param>
        /// <returns>next frame</returns>
        private IDataObject GetNextFrame(out bool lastFrame)
        {
            if (LogEvent.zennetoProcessor.isOn)
            {
                JLog.Info = "GetNextFrame";
            }
            IDataObject result = null;
            // Keeps one frame fetched ahead so that the last frame can be flagged on the call that
            // returns it. Frames A, B: call 1 returns A and fetches B (lastFrame false); call 2
            // returns B and fetches null (lastFrame true). If the plugin has no frames, the call
            // returns null with lastFrame true.
            if (nextFrame != null)
            {
                result = nextFrame;
                // The returned frame takes the state fetched with it; nextPresentationState is
                // then overwritten by the state of the lookahead frame.
                resultPresentationState = nextPresentationState;
                nextFrame = GetNextFrame(out nextPresentationState);
            }
            else
            {
                result = GetNextFrame(out nextPresentationState);
                resultPresentationState = nextPresentationState;
                if (result != null)
                    nextFrame = GetNextFrame(out nextPresentationState);
            }

            if (result != null)
            {
                // A frame that has no parent image is attached to currentMultiFrameImage, so
                // callers always get a frame linked to its image.
                IDataObject multiFrameImage = result.FindImage();
                if (multiFrameImage == null)
                {
                    result = result.CreateHierarchicalFrame(currentMultiFrameImage);
                }
            }
           
            lastFrame = nextFrame == null;
            return result;
        }

        /// <summary>
        /// Gets the next frame
        /// </summary>
        /// <param name="presentationState">if there is no ps -> return null</param>
        /// <returns>next frame dataobject</returns>
        private IDataObject GetNextFrame(out IDataObject presentationState)
        {
            IDataObject result = null;
            presentationState = null;

            // The checks run in the order MF, PS-list, MF-list. Only the PS-list processor reports
            // a state; the others leave it null, and single-frame processors yield null.
            IProcessMFImage mfImageProcessor = currentProcessor as IProcessMFImage;
            if (mfImageProcessor != null)
            {
                try
                {
                    // NotPresentException from IProcessMFImage means no more frames.
                    result = ValidateAndRepair(mfImageProcessor.GetNextFrame());
                }
                catch(NotPresentException)
                {
                    result = null;
                }
            }
            else
            {
                IProcessImagesWithPSList imagesWithPSProcessor = currentProcessor as IProcessImagesWithPSList;
                if (imagesWithPSProcessor != null)
                {
                    IDataObject ps;
                    result = ValidateAndRepair(imagesWithPSProcessor.GetNextFrame(out ps));
                    presentationState = ps;
                }
                else
                {
                    IProcessMFImageList mfImageListProcessor = currentProcessor as IProcessMFImageList;
                    if (mfImageListProcessor != null)
                    {
                        result = ValidateAndRepair(mfImageListProcessor.GetNextFrame());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Create the extarnal pre processor
        /// </summary>
        /// <param name="imageElements">image elements</param>
        /// <param name="psList">list of presentation states</param>
        /// <returns>created extarnal processor</returns>
        private object CreateExternalPreProcessor(IList imageElements, IList psList)
        {
            // Only the first presentation state takes part in choosing the plugin.
            IDataObject presentationState = null;
            if (psList != null && psList.Count > 0)
                presentationState = (IDataObject) psList[0];
            return CreateExternalPreProcessor(imageElements, presentationState);
        }

        /// <summary>
        /// Create the extarnal pre processor
        /// </summary>
        /// <param name="imageElements">image elements</param>
        /// <param name="presentationState">presentation state</param>
        /// <returns>created extarnal processor</returns>
        private object CreateExternalPreProcessor(IList imageElements, IDataObject presentationState)
        {
            object processor = null;

            // The first image element, or else the presentation state, decides the plugin. The SOP
            // class UID comes from that element, while the type comes from the object FindImage
            // returns, which for a frame is its parent image.
            IDataObject dataElem = imageElements != null && imageElements.Count > 0 ? (IDataObject)imageElements[0] : presentationState;
            if (dataElem != null)
            {
                string sopClassUID = dataElem.GetSOPClassUID();
                dataElem = dataElem.FindImage();
                string extProcName = transferSettings.GetStringValue(dataElem.Type, sopClassUID, ExternalImageProcessorTag);
                bool cacheExtProcessor = transferSettings.GetBooleanValue(dataElem.Type, sopClassUID, CacheExternalImageProcessorTag);
                
                // No configured name leaves processor null; the caller treats that as having no
                // plugin.
                if (extProcName != null)
                {
                    try
                    {
                        // A cached instance is reused as is, so the same object is initialized
                        // again for each run or presentation state.
                        if (cacheExtProcessor)
                        {
                            processor = cachedPlugins[extProcName];
                            if( LogEvent.processing.isOn && processor != null)
                            {
                                Log.LogInfo(LogEvent.processing, "Using cached ImageProcessor for: " + extProcName);
                            }
                        }
                        if (processor == null)
                        {
                            // Any failure while looking up or creating the plugin is rethrown as
                            // FailException carrying the plugin name.
                            processor = Factory.CreateInstance(extProcName);
                            if (cacheExtProcessor)
                            {
                                cachedPlugins[extProcName] = processor;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new FailException("Error Creating External Image Processor: " + extProcName, e);
                    }
                }
            }

            if (LogEvent.zennetoProcessor.isOn)
            {
                JLog.Info = "created:" + Utils.Id(processor);
            }
            // Plugins that implement IContextData get the input parameters when given; on a cached
            // instance this replaces the previous context.
            IContextData contextData = processor as IContextData;
            if (inParamsData != null && contextData != null)
            {
                contextData.ContextData = inParamsData;
            }

            return processor;
        }

	    /// <summary>
        /// Check if we need to process multiframe images
        /// </summary>
        /// <param name="imageElements">list of image elements</param>
        /// <returns>true of we are dealing with multiframe images</returns>
        private bool RequiresMultiFrameProcessing(IList imageElements)
        {
            // Empty or null input counts as single-frame.
            if (imageElements == null || imageElements.Count == 0)
                return false;
           
			IDataObject imgElem = ((IDataObject)imageElements[0]).FindImage();
            if (FrameUtilities.IsMultiFrameImage(imgElem))
                return true;

            return false;
        }

        /// <summary>
        /// The series of the first element stands for the whole list; returns null when the list is
        /// empty.
        /// </summary>
        private string GetSeriesInstanceUID(IList imageElements)
        {
            if (imageElements == null || imageElements.Count == 0)
                return null;

            IDataObject imageElement = (IDataObject) imageElements[0];
            return imageElement.GetSeriesInstanceUID();
        }

        // converts frames to images list (GetReferencedImages())
        private IList GetImagesList(IList imageElements)
        {
            // If the first element is a frame, the list becomes a one-item list holding its parent
            // image; otherwise the input list is returned unchanged.
            if (imageElements == null || imageElements.Count == 0)
                return null;
            IDataObject imageElement = (IDataObject) imageElements[0];
            if (imageElement.IsFrame())
            {
                IList convertedList = new ArrayList();
                IDataObject image = imageElement.FindImage();
                convertedList.Add(image);
                return convertedList;
            }
            else
                return imageElements;
        }

        // build PS ref map for given series
        private void BuildPSReferencesMapForSeries(string seriesUID, IDataObject presentationState)
        {
            // Without a presentation state, or when no map is built, imageReferences keeps its
            // previous value. TryGetValue sets it to null when the series has no entry.
            if (presentationState != null)
            {            
                IDictionary<string, IDictionary<string, GenericSet<int>>> psReferencesMap = 
                    PresentationStateUtilities.BuildPSReferencesMap(presentationState, true);
                if (psReferencesMap != null)
                {
                    psReferencesMap.TryGetValue(seriesUID, out imageReferences);
                }
            }
        }

        // returns the frames list, if the elements are frames (GetFramesOfReferencedImages())
        private IList GetFramesList(IList imageElements)
        {
            // Passes the list through only when its first element is a frame; otherwise null.
            if (imageElements == null || imageElements.Count == 0)
                return null;
            IDataObject imageElement = (IDataObject) imageElements[0];
            if (imageElement.IsFrame())
                return imageElements;
            else
                return null;
        }

        // now currently only supports ONE single series of images!
        private IDataObject[] GetReferencedImages(IList imageElements, IDataObject presentationState)
        {
            if (imageElements == null || imageElements.Count == 0)
                return null;
            // The result keeps the input order and also records which images were accepted and
            // which were rejected.
            IEnumerator e = imageElements.GetEnumerator();
            ArrayList orderedReferencedImages = new ArrayList();
            
            while (e.MoveNext())
            {
                IDataObject imageElement = e.Current as IDataObject;
                // Frame inputs yield at most one image: the first frame whose parent is accepted
                // adds that parent, and the loop stops.
                if (imageElement.IsFrame())
                {
                    IDataObject image = imageElement.FindImage();
                    string sopInstanceUID = image.GetStringValue(SOPInstanceUIDTag);
                    // An image is accepted when there is no state, when the state has no
                    // references for the series, or when its SOP instance UID is referenced.
                    if (presentationState == null || (presentationState != null && imageReferences == null) || imageReferences.ContainsKey(sopInstanceUID))
                    {
                        orderedReferencedImages.Add(image);
                        UpdateImageCache(image);
                        break;
                    }
                }
                else
                {
                    // A plain image with no filtering in effect is accepted and marked processed.
                    if (presentationState == null || (presentationState != null && imageReferences == null))
                    {
                        orderedReferencedImages.Add(imageElement);
                        UpdateImageCache(imageElement);
                        continue;
                    }
                    string sopInstanceUID = imageElement.GetStringValue(SOPInstanceUIDTag);
                    if (imageReferences.ContainsKey(sopInstanceUID))
                    {
                        orderedReferencedImages.Add(imageElement);
                        UpdateImageCache(imageElement);
                        continue;
                    }

                    //Add unprocessed image to the list
                    if (!unprocessedImages.Contains(imageElement))
                    {
                        unprocessedImages.Add(imageElement);
                    }
                }
            }
            // An empty array, not null, when nothing is accepted; the callers treat both as no
            // match.
            IDataObject[] result = new IDataObject[orderedReferencedImages.Count];
            orderedReferencedImages.CopyTo(result);
            return result;
        }

        /// <summary>
        /// Check if the passed object supports write access, if not a IStorableObject
        /// is created
        /// </summary>
        /// <param name="dataObject">The data object which should be converted to a modifiable object</param>
        /// <returns>A data object with write access, or null</returns>
        private IDataObject GetModifiableDataObject(IDataObject dataObject)
        {
            // Null stays null, and writable objects are returned unchanged.
            if (dataObject == null)
            {
                return null;
            } 
            else if (dataObject is IDataObjectWriteAccess)
            {
                return dataObject;
            }
            else
            {
                // Read-only objects are added to the repository cache as storable objects; an
                // object that is already IStorableObject is returned as it is, by cast.
                IRepositoryClient repClient = repConnection as IRepositoryClient;
                IStorableObject converted = null;
                if (repClient != null)
                {
                    if (!(dataObject is IStorableObject))
                    {
                        converted = repClient.RepositoryCache.AddStorableObject(dataObject);
                    }
                    else
                    {
                        converted = (IStorableObject)dataObject;
                        Log.LogDebug(LogEvent.zennetoProcessor, "DataObject supports IStorableObject");
                    }
                }
                else
                {
                    // Without IRepositoryClient the object is returned unconverted, so it can
                    // still be read-only.
                    Log.LogWarning(LogEvent.zennetoProcessor, "RepConnection does not support IRepositoryClient");
                    return dataObject;
                }

                return converted;
            }
        }

        private void UpdateImageCache(IDataObject imageElement)
        {
            // Each image is listed as processed once and removed from the unprocessed list, since
            // a later state may accept an image an earlier one rejected.
            if (!processedImages.Contains(imageElement))
            {
                processedImages.Add(imageElement);
            }
            unprocessedImages.Remove(imageElement);
        }

        //new method for getting frames related to actual referenced images
        private IDataObject[] GetFramesOfReferencedImages(IList imageElements, IDataObject presentationState)
        {
            // Returns null for empty input; callers get null, not an empty array, when nothing is
            // found.
            if (imageElements == null || imageElements.Count == 0)
                return null;

            ArrayList getFramesForTheseImages = new ArrayList();

            // currently this variable is necessary since there can be images
            // with references in this list, which otherwise would cause problems
            // when being ignored (for the sake of frames)
            bool psRefsInSeriesFound = false;

            IEnumerator e = imageElements.GetEnumerator();
            while (e.MoveNext())
            {
                IDataObject imageElement = e.Current as IDataObject;
                // Stops at the first element that is not a frame, so a list of plain images yields
                // null.
                if (!imageElement.IsFrame())
                    break;
 
                // After the first referenced frame, every later frame is taken as well. Frames F1
                // (unreferenced), F2 (referenced), F3 (unreferenced) give [F2, F3].
                if( presentationState == null ||
                    (presentationState != null && imageReferences == null) ||
                    psRefsInSeriesFound )
                {
                    getFramesForTheseImages.Add( imageElement );  // add reference image frames
                    continue;
                }                

                // Unlike GetReferencedImages, which reads the parent image's tag, this reads the
                // UID of the frame element itself.
                string sopInstanceUID = imageElement.GetSOPInstanceUID();
                if( imageReferences.ContainsKey( sopInstanceUID ) )
                {
                    psRefsInSeriesFound = true;
                    getFramesForTheseImages.Add( imageElement );  // add reference image frames
                    continue;
                }                
            }
            // Null when no frame qualified.
            IDataObject[] result = null;
            if (getFramesForTheseImages.Count > 0)
            {
                result = new IDataObject[getFramesForTheseImages.Count];
                getFramesForTheseImages.CopyTo(result);
            }
           
            return result;
        }

        /// <summary>
        /// Validates and repairs the object to detect remote data objects (read-only!)
        /// </summary>
        /// <param name="dataObject">Data-object concerned</param>
        /// <returns>Valid local data object</returns>
        private IDataObject ValidateAndRepair(IDataObject dataObject)
        {
            bool supportsDirectWrite = false;

            if (dataObject == null)
                return null;

            // Truth table: deepCopyAlways copies every object; otherwise IDotnetWrapper objects
            // are copied unless deepCopyNever is set, and all other objects are not copied.
            if (dataObject is IDotnetWrapper)
                supportsDirectWrite = true;
            bool copyData = deepCopyAlways || (supportsDirectWrite && ! deepCopyNever);
            if( copyData )
            {
                dataObject = DataItemsFactoryUtil.CopyDataObjectViaReadAccess(dataObject, null, 
                        null);
            }
            // After any copy, a persistent object whose ROID is null is copied once more through
            // CopyDataObject; objects with a ROID are returned as they are.
            bool repairInteraction = (dataObject is IPersistentDataObject) && 
                (((IPersistentDataObject)dataObject).ROID == null);
            if( repairInteraction )
                dataObject = DataItemsFactoryUtil.CopyDataObject(dataObject);
            return dataObject;
        }
    }
}
