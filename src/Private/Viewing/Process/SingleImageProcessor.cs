/*
 * Runs one image or one frame through an image processor obtained from the broker, but only when
 * the settings or the presentation state call for processing, and returns the processed image.
 * Init must supply the transfer settings before any ProcessImage call, because both overloads
 * build their processor inputs from them. The three-argument overload keeps state between calls.
 * It remembers the last multiframe and presentation state UIDs so that consecutive frames can
 * share one processor presentation state object. It also leaves the remaining presentation state
 * in processedPresentationState, which is read back through PresentationState.
 */
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using System.Text;
using Zentevik.EvvaVex.Private.Viewing.Display.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/*
	 * SingleImageProcessor class provides the interface to the processing of single image.
	 * It creates and initializes an image processor that would do the deident
	 * processing and burn in image overlays if any.
	 * The input for the image processing are
	 * used the presentation state to create the control object.
	 */ 
	public class SingleImageProcessor : ISingleImageProcessor	
	{
		private ITransferSettings transferSettings;

		/// <summary>
		/// Reset to null at the start of each ProcessImage call. Only the three-argument overload
		/// with a non-null presentation state sets it, so after any other call PresentationState
		/// returns null.
		/// </summary>
		private IDataObject        processedPresentationState;
		/// <summary>
		/// Kept across calls so that frames of one multiframe can reuse it; it is rebuilt whenever
		/// newPSInstance is true.
		/// </summary>
		private ProcessorPresentationStateObject processorInputPS;
		/// <summary>
		/// mfImageSOPUID and psSOPUID form the cache key of the last frame's multiframe and
		/// presentation state, and psHasFrameRef is the cached answer for that pair.
		/// </summary>
		private string mfImageSOPUID;
		private string psSOPUID;
		private bool psHasFrameRef;

		public virtual void Init(ITransferSettings theTransferSettings)
		{
			this.transferSettings   = theTransferSettings;
		}

		public virtual IDataObject PresentationState
		{
			get
			{
				return this.processedPresentationState;
			}
		}

		public virtual IDataObject ProcessImage(IDataObject imageElement)
		{
			if(imageElement == null) {
				return null;
			}
			processedPresentationState = null;
			// With no presentation state, the processor PS object is built from the image alone
			// with a null series UID.
			ProcessorPresentationStateObject newProcessorPS = ProcessorPresentationStateObject.GetProcessorPSObject(transferSettings, null, imageElement, null);			
			IImageProcessor imgProcessor = GetImageProcessor(imageElement, newProcessorPS);

			// Nothing to process, so the input object itself is returned.
			if (imgProcessor == null) {
				return imageElement;
			}

			IDataObject outputImage       = imgProcessor.Image;
			IDataObject outputPresentationState = imgProcessor.PresentationState;
			if (outputPresentationState != null) {
				//  Transfer the optional color parameters from the output presentation state into the output image. 
				if (outputPresentationState.HasAttribute(0x20011065u))       {	
					DAIUpdateUtil.MoveDataAttribute(0x20011065u, outputPresentationState, outputImage);
				}
			}
			return outputImage;
		}

		public virtual IDataObject ProcessImage(IDataObject presentationState, IDataObject imageElement, string imageSeriesUID)
		{
			if(imageElement == null) {
				return null;
			}

			processedPresentationState = null;
			//Multiframe images shall be decomposed into seperate images
			if (imageElement.HasAttribute(DataSetTags.NUM_OF_FRAMES) && LogEvent.singleProcessorDetails.isOn) {
				Log.LogInfo(LogEvent.singleProcessorDetails, "Multiframe images should be decomposed into separate frames");				
			}			
			

			// If there is no presentation state we continue processing
			// This is usual to deid an image and then burn an overlay
			if (presentationState == null) {
				processedPresentationState = null;
				return ProcessImage(imageElement);
			}

			IDataObject frame = FrameUtilities.FindImage(imageElement);
			
			string uid = null;
			try
			{
				// The series UID read from the image found for this element replaces the caller's
				// imageSeriesUID when present. If reading it throws, the exception is logged and
				// the caller's value is kept.
				uid			= DAIUtil.GetStringValue(frame, DataSetTags.SERIES_INSTANCE_UID);
				if(uid != null) imageSeriesUID = uid;
			}
			catch(Exception e)
			{
				if (LogEvent.singleProcessorDetails.isOn) {
					Log.LogInfo(LogEvent.singleProcessorDetails, "Exception while obtaining optional modified SeriesUID", e);
				}
			}
				
			bool newPSInstance = true;

			IDataObject imageForPS = imageElement;

			// For a frame, whether the presentation state has explicit frame references is
			// evaluated once per pair of multiframe SOP UID and presentation state UID. Without
			// frame references, the processor PS object is built against the image found for the
			// frame and reused for later frames of the same pair; with them, it is rebuilt for
			// every frame. Example: frames 1 to 3 of one multiframe, with a state lacking frame
			// references, build it on frame 1 and reuse it on frames 2 and 3.
			if (FrameUtilities.IsFrame(imageElement)) {
				string imageSOPUID = FrameUtilities.GetSOPInstanceUID(imageElement);

				string psUID = DAIUtil.GetStringValue(presentationState, DataSetTags.SOP_INSTANCE_UID);
				bool newMultiframeOrPS = false;
				// A null cached UID means no frame has been seen yet, which forces the re-check.
				if (mfImageSOPUID == null || !mfImageSOPUID.Equals(imageSOPUID) || 
					                       (psSOPUID == null || !psSOPUID.Equals(psUID))) {
					PresentationCodec psCodec = new PresentationCodec(presentationState);
					psHasFrameRef = psCodec.HasExplicitFrameReferences();
					mfImageSOPUID = imageSOPUID;
					psSOPUID      = psUID;
					newMultiframeOrPS = true;
				}

				if (!psHasFrameRef) {
					imageForPS = FrameUtilities.FindImage(imageElement);
					newPSInstance = newMultiframeOrPS;
				}
			}

			// Non-frame images always get a fresh processor PS object.
			if (newPSInstance) {
				processorInputPS = ProcessorPresentationStateObject.GetProcessorPSObject(transferSettings, presentationState, imageForPS, imageSeriesUID);
			}
			// The remaining presentation state is taken before processing, so it is what
			// PresentationState returns whether or not a processor is created.
			IDataObject remainingPS = processorInputPS.RemainingPresentationState;
			IImageProcessor imgProcessor = GetImageProcessor(imageElement, processorInputPS);

			if (imgProcessor == null) {
				processedPresentationState = remainingPS;
				return imageElement;
			}
			IDataObject outputImage       = imgProcessor.Image;
			IDataObject outputPresentationState = imgProcessor.PresentationState;
			//  Transfer the optional color parameters into the remaining presentation state. 
			if (outputPresentationState != null) {
				if (outputPresentationState.HasAttribute(0x20011065u)) {	
					DAIUpdateUtil.MoveDataAttribute(0x20011065u, 
						outputPresentationState, remainingPS);
				}
			}
			processedPresentationState = remainingPS;
			// The whole output objects are streamed into one log entry, and only when detail
			// logging is on.
			if (LogEvent.singleProcessorDetails.isOn) {
				StringBuilder outputStr = new StringBuilder();
				this.StreamObject("SingleImageProcessor output presentation state:",
					processedPresentationState, outputStr);
				this.StreamObject("SingleImageProcessor output image object:",
					outputImage, outputStr);
				Log.LogInfo(LogEvent.singleProcessorDetails, outputStr.ToString());
			}
			return outputImage;
		}

		private IImageProcessor GetImageProcessor(IDataObject imageElement,
			ProcessorPresentationStateObject processorPSObject)
		{
			// The control object is built from the settings, the image and the PS object, and
			// IsProcessingRequired then tests it as an IDataObject.
			ProcessorControlObject processorControl = new ProcessorControlObject(transferSettings, imageElement, processorPSObject);

			if (!IsProcessingRequired(processorControl, processorPSObject)) {
				if (LogEvent.singleProcessorDetails.isOn) {
					Log.LogInfo(LogEvent.singleProcessorDetails, "Processing NOT Needed");
				}
				return null;
			}
			if (LogEvent.singleProcessorDetails.isOn) {
				StringBuilder buffer = new StringBuilder();
				this.StreamObject("SingleImageProcessor input control object:",
					processorControl, buffer);			
				this.StreamObject("SingleImageProcessor input presentation state object:",
					processorPSObject, buffer);			
				this.StreamObject("SingleImageProcessor input image object:",
					imageElement, buffer);
				Log.LogInfo(LogEvent.singleProcessorDetails, buffer.ToString());
			}

			// A new DEFAULT image processor is created for each image that needs processing and is
			// initialised with the same three inputs; the callers then read its Image and
			// PresentationState.
			IImageProcessor imageProcessor = (IImageProcessor)Broker.CreateInstance("IImageProcessor", "DEFAULT");
			imageProcessor.Init(imageElement, processorPSObject, processorControl);
			return imageProcessor;
		}

		private bool IsProcessingRequired(IDataObject processorControlObject,
			IDataObject processorPSObject)
		{        
			// The && chain groups only the control-object tests, so a presentation state with
			// presentation tags requires processing even when the control object is null or empty.
			// Otherwise, the control object must be non-empty and carry at least one of the ten
			// listed tags.
			return
				(processorControlObject != null) &&
				(processorControlObject.NumberOfAttributes > 0) &&
				(
				processorControlObject.HasAttribute(0x00280010u) ||
				processorControlObject.HasAttribute(0x00280011u) ||
				processorControlObject.HasAttribute(0x00280101u) ||
				processorControlObject.HasAttribute(0x00280100u) ||  
				processorControlObject.HasAttribute(0x00280102u) ||
				processorControlObject.HasAttribute(0x00280103u) ||   
				processorControlObject.HasAttribute(0x00280004u) ||
				processorControlObject.HasAttribute(0x00280006u) ||
				processorControlObject.HasAttribute(0x00280002u) ||
				processorControlObject.HasAttribute(0x00280034u)) ||
				PresentationStateUtilities.HasPresentationTags(processorPSObject);
		}

		/// <summary>
		/// Appends a line break, the title, another line break and the streamed object, so several
		/// calls build one multi-section log text.
		/// </summary>
		private void StreamObject(string title, IDataObject dataObject, StringBuilder buffer)
		{
			buffer.Append(SystemConstants.eol);
			buffer.Append(title);
			buffer.Append(SystemConstants.eol);
			buffer.Append(DAIStreamUtil.StreamDataObject(dataObject));
		}
	} // End of Class SingleImageProcessor
} // End of namespace Zentevik.EvvaVex.Private.Viewing.Process
