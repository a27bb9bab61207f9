using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using PublicDataItemUID = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataChannel.DataItemUID;
using PrivateDataItemUID = Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataChannel.DataItemUID;
using FrameworkInterfaces = Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using DAIUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataChannel;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// Passes objects from the source on in three phases. First come the source's own objects. Next
	/// come the frames split from a multi-frame image (sfImageList), each returned before the
	/// source is pulled again. Last come generated presentation state series, emitted after the
	/// source ends, stops, or asks for a retry.
	/// </summary>
	public sealed class DICOM2ZENNETOImageProcessor:IDICOM2ZENNETOProcessor, Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.ISetUsageContext
	{
		#region Fields
		private IDataSourceConnection                       	sourceConnection         = null;
		private IDataDictionary                             	targetDataDictionary     = null;
		private IDataObject                                     targetConfigData 		 = null;
		private ITransferSettings								transferSettings         = null;
		private IDictionary                                 	seriesUIDToPSSeries      = null;
		private PSSeries                                        psSeries                 = null;
		private bool                                        	stopPullFromSource       = false;
		private bool                                        	pullGeneratedObjects     = false;
		private IEnumerator                                 	generatedObjects    	 = null;
		/// <summary>
		/// The number of the last object handed out, counted from 1 in pull order. Generated
		/// objects continue the count and use it to name their parents.
		/// </summary>
		private int                                             sequenceNumber           = 0;
		private int                                             parentSequenceNumber     = 0;
		/// <summary>
		/// A non-null sfImageList always holds frames not yet returned; it is set back to null once
		/// the last one has gone.
		/// </summary>
		private int												currentSFImageNr  		= 0;	//	Current index in SFImageList
		private IList											sfImageList				= null;		//	Cached list of SFimages
		internal IReferenceConversion                           referenceConverter       = null;

		private readonly string sopClassXa = "1.2.840.10008.5.1.4.1.1.12.1";
		private readonly string sopClassRf = "1.2.840.10008.5.1.4.1.1.12.2";
		#endregion

		#region Methods
		/// <summary>
		/// Must be called before any series is pulled, because PSSeries copies the series through
		/// targetDataDictionary.
		/// </summary>
		public void SetACPImportContext(IDataDictionary theTargetDataDictionary, IDataObject theTargetConfigData)
		{
			targetDataDictionary = theTargetDataDictionary;
			targetConfigData = theTargetConfigData;
		}

		public void Init(IDataSourceConnection theSourceConnection, ITransferSettings theTransferSettings)
		{
			sourceConnection           = theSourceConnection;
			transferSettings           = theTransferSettings;
			seriesUIDToPSSeries        = new Hashtable();
			psSeries                   = null;
			stopPullFromSource         = false;
			pullGeneratedObjects       = false;
			generatedObjects           = null;
			sequenceNumber             = 0;
			parentSequenceNumber       = 0;
			// Each transfer gets a new converter, so MF-to-SF mappings from an earlier transfer do
			// not carry over.
			referenceConverter=(IReferenceConversion)Broker.CreateInstance("IReferenceConversion", "DEFAULT");
		}

		//	theTransferControl values
		//	0 = ok,
		//	1 = ok, but no further object will be pulled until this object is pulled, so that size information of this object can
		//		be stored before anything else. This value should be returned for the last object belonging to a parent object.
		//		For example, the image objects are the last objects belonging to a series - thus image objects should return this
		//		setting if that series has been completely pulled.
		//	2 = not ok, try pulling again after other objects have been exported.
		//isOriginalObject: originalpatien  t: true generatedparentid: false
		public IDataObject PullObject(ref int theParentSequenceNumber, ref int theTransferControl, ref bool isOriginalObject)
		{
			try
			{
				isOriginalObject = false;

				// While generated objects remain, the source is not asked. PullGeneratedObject
				// clears the flag once they run out.
				if (pullGeneratedObjects)
				{
					return PullGeneratedObject(ref theParentSequenceNumber, ref theTransferControl, ref isOriginalObject);
				}

				// Reached after StopPullFromSource once the generated objects are used up. From
				// then on every call returns null with control 2 and clears the counters and
				// mappings.
				if (stopPullFromSource)
				{
					theParentSequenceNumber = -1;
					parentSequenceNumber = -1;
					theTransferControl      = 2;
					if (referenceConverter != null)
					{
						referenceConverter.ClearHashMapping();
					}
					sequenceNumber          = 0;
					seriesUIDToPSSeries.Clear();
					return null;
				}

				isOriginalObject = true;
				IDataObject pulledDataObject = null;
				//	if not empty check to see if we have SR/KOS/PS to read
				if (sfImageList != null)
				{
					// A frame takes the parent number of its multi-frame image, which was stored
					// when that image was pulled.
					pulledDataObject = PullFrameObject();
					theTransferControl = 1;
					theParentSequenceNumber = parentSequenceNumber; // no check because PullFrameObject returns null when list is empty
				}
				else
				{
					pulledDataObject = sourceConnection.PullObject(ref theParentSequenceNumber, ref theTransferControl);
					// Stored so that frames returned later from sfImageList get the same parent.
					parentSequenceNumber = theParentSequenceNumber;
				}
				
				//	if the pulled object is null we may read a fieldList PS
				if(pulledDataObject==null)
				{
					// The end of the source switches to the generated presentation state series.
					FillGeneratedObjects();
					return PullGeneratedObject(ref theParentSequenceNumber, ref theTransferControl, ref isOriginalObject);
				}
				
				if (pulledDataObject.IsKindOfType("Patient"))
				{
						// Set before any of the patient's images arrive, so that reference
						// mappings are made under that patient.
						referenceConverter.ActivePatientID = DAIUtil.GetStringValue(pulledDataObject, (uint)PublicDataItemUID.PatientID);
				}
	
				// Counts only objects from the source and from sfImageList; FillGeneratedObjects
				// takes this count as its starting point.
				sequenceNumber++;
				
				// Only the DICOM2000 path handles presentation states, SR and KOS documents; the
				// DICOM99 path returns them unconverted.
				if (transferSettings.SupportsPresentationStates)
				{
					return ProcessDICOM2000Object(pulledDataObject, ref theParentSequenceNumber, 
						ref theTransferControl, ref isOriginalObject);
				}
				return ProcessDICOM99Object(pulledDataObject, ref theParentSequenceNumber, 
						ref theTransferControl, ref isOriginalObject);
			}
			catch(AbsorbedException ex)
			{
				// These three exceptions pass through unwrapped so callers can still tell them
				// apart. Anything else is logged and rethrown as a SystemException carrying the
				// original's text.
				throw ex;
			}
			catch(VerificationException ex)
			{
				throw ex;
			}
			catch(FailException ex)
			{
				throw ex;
			}
			catch(Exception ex)
			{
				if(LogEvent.zennetoProcessor.isOn)
				{
					Log.LogStackTrace(LogEvent.zennetoProcessor, ex);
				}
				throw new SystemException(ex.ToString());
			}
		}

		/// <summary>
		/// The next calls return the generated objects, then null with control 2 from then on.
		/// Since sourceConnection is null, the source is never pulled again.
		/// </summary>
		public void StopPullFromSource()
		{
			stopPullFromSource = true;
			FillGeneratedObjects();
			sourceConnection = null;
		}

		/// <summary>
		/// Processes DICOM2000 object.
		/// </summary>
		/// <param name="pulledDataObject">Pulled data object.</param>
		/// <param name="theParentSequenceNumber">Parent sequence number.</param>
		/// <param name="theTransferControl">transfer control passed to ACP</param>
		/// <param name="isOriginalObject">Object indicator.</param>
		/// <returns>sucessfully processed object</returns>
		private IDataObject ProcessDICOM2000Object(IDataObject pulledDataObject, ref int theParentSequenceNumber, 
			ref int theTransferControl, ref bool isOriginalObject)
		{  
			//	state variables for what we have
			IDataObject presentationState=null;
			// Decided before PreparePullFrameObjects may replace a multi-frame image with its
			// first frame.
			bool isImage = IsImage(pulledDataObject);
			bool isPrivatePS = true;
			
			// A frame already taken from sfImageList is not split again.
			if(sfImageList==null)
			{
			   pulledDataObject = PreparePullFrameObjects(pulledDataObject);
			}

			//	Extract the PS if we have an image
			if (isImage)
			{
				presentationState = ExtractPS(pulledDataObject, out isPrivatePS);
			}
			// For a frame, each presentation state of the current series that is marked "NEW AT
			// IMPORT" (any case) has CopyVoiLut and CopyModalityLut applied with the frame.
			if(pulledDataObject.IsKindOfType("Frame") 
				&& psSeries!=null && psSeries.HasPresentationState() )
			{
				IList<IDataObject> presStates = psSeries.presentationStates;
				foreach(IDataObject presState in presStates)
				{
					string imageSequencePath = DAIUtil.GetStringValue(presState, (uint)PublicDataItemUID.ImageSequencePresentationStateReferenceSequence);
					if(!string.IsNullOrEmpty(imageSequencePath) &&
						string.Compare("NEW AT IMPORT",imageSequencePath, true, CultureInfo.InvariantCulture) == 0)
					{
						PresentationStateUtilities.CopyVoiLut(pulledDataObject, presState);
						PresentationStateUtilities.CopyModalityLut(pulledDataObject, presState);
					}
				}
			}

			//make the image modifyable
			pulledDataObject=GetModifyableDataObject(pulledDataObject);
			if(isImage)
			{
				// Mode 8 here and 6 in the DICOM99 path; it is passed on to
				// AttributeConverter.Init.
				ProcessDICOMImage(pulledDataObject, presentationState, isPrivatePS, 8);
			}
			else if(IsPresentationState(pulledDataObject)
					|| IsSRDocument(pulledDataObject)
					|| IsKOSDocument(pulledDataObject) )
			{
				// Specialized presentation states are passed on without conversion.
				if(IsPresentationState(pulledDataObject) &&
					!PresentationStateUtilities.IsSpecialized(pulledDataObject))
				{
					AttributeConverter ac = new AttributeConverter();
					ac.Init(8, transferSettings);
					ac.ConvertPresentationState(pulledDataObject);
				}

				// References to multi-frame images are rewritten to the frames that replace them
				// in the export.
				pulledDataObject = referenceConverter.ConvertMFReference2SFReference(pulledDataObject, true);
			}
			else if(IsSeries(pulledDataObject))
				CreateNewPSSeries(pulledDataObject, ref theParentSequenceNumber, ref theTransferControl);

			// A source asking to retry (control 2) ends the source phase for now. The generated
			// objects are emitted next, and this object goes out with control 1. The source is
			// pulled again after the generated objects run out.
			if (theTransferControl == 2)
			{
				FillGeneratedObjects();
				theTransferControl = 1;
			}
			return pulledDataObject;
		}

		/// <summary>
		/// Processes DICOM99 object.
		/// </summary>
		/// <param name="pulledDataObject">Pulled data object.</param>
		/// <param name="theParentSequenceNumber">Parent sequence number.</param>
		/// <param name="theTransferControl">transfer control passed to ACP</param>
		/// <param name="isOriginalObject">Object indicator.</param>
		/// <returns>sucessfully processed object</returns>
		private IDataObject ProcessDICOM99Object(IDataObject pulledDataObject, ref int theParentSequenceNumber, 
			ref int theTransferControl, ref bool isOriginalObject)
		{
			if(IsSeries(pulledDataObject))
			{
				// The series becomes the current psSeries, which later images of this series need
				// for ExtractPS and GenerateDefaultPS. The series is returned as pulled.
				CreateNewPSSeries(pulledDataObject, ref theParentSequenceNumber, ref theTransferControl);
				return pulledDataObject;
			}

			bool isImage = IsImage(pulledDataObject);

			//	Get the frames as SFimages
			if(sfImageList==null)
			{
			   pulledDataObject = PreparePullFrameObjects(pulledDataObject);
			}
			
			if(!isImage)
			{
				pulledDataObject=GetModifyableDataObject(pulledDataObject);
				if (theTransferControl == 2)
				{
					FillGeneratedObjects();
					theTransferControl = 1;
				}
				return pulledDataObject;
			}
	
			IDataObject retvalObject = null;
			bool isPrivatePS;
			// ExtractPS runs before the modifiable copy is made, because GetDICOMPrivatePS strips
			// the private sequence from the pulled image itself.
			IDataObject presentationState = ExtractPS(pulledDataObject, out isPrivatePS);
			pulledDataObject = GetModifyableDataObject(pulledDataObject);
			retvalObject     = ProcessDICOMImage(pulledDataObject, presentationState, isPrivatePS, 6);

			if (theTransferControl == 2)
			{
				FillGeneratedObjects();
				theTransferControl = 1;
			}

			return retvalObject;
		}

		/// <summary>
		/// Helper function to extract presentation state.
		/// </summary>
		/// <param name="pulledDataObject">Pulled data object.</param>
		/// <param name="isPrivatePS">Indicator to check is the presentation state private.</param>
		/// <returns>Presentation state object.</returns>
		private IDataObject ExtractPS(IDataObject pulledDataObject, out bool isPrivatePS)
		{
			// isPrivatePS stays true only when a private presentation state was found.
			IDataObject presentationState = GetDICOMPrivatePS(pulledDataObject);
			isPrivatePS = true;
			
			//	for multiframe images use per series settings defined in the settings file.
			bool createPSPerSeries = false;
			
			//	If there is no private PS
			//	Get the default presentation state     
			if (presentationState == null)
			{
				isPrivatePS       = false;
				
				// This may be null (for example for a non-monochrome image), and
				// AddPresentationState then ignores it.
				presentationState = GenerateDefaultPS(pulledDataObject);
				if( (presentationState!=null) && MultiFrameUtils.IsMultiFrameImage(pulledDataObject))
				{
					createPSPerSeries = IsCreatePSPerSeries(pulledDataObject);
				}
			}
			
			//	If either private, singleframe or create per image we put the data into the current
			//	series otherwise, join it into a PS for the entire series.
			if((MultiFrameUtils.IsMultiFrameImage(pulledDataObject) && !createPSPerSeries) ||  (transferSettings.ProcessingTask == TransferSettings.ProcessingTaskEnum.FromDicomObject  && pulledDataObject.HasAttribute((uint)PublicDataItemUID.GraphicLayerSequence)))
			{
				// psSeries must have been set by the image's series, which is pulled before it. A
				// multi-frame image (unless the per-series setting applies) or a FromDicomObject
				// image with graphic layers keeps its own presentation state; all others are
				// joined into one per series.
				psSeries.AddPresentationState(presentationState, false);       //no joining: false
			}
			else
			{
				psSeries.AddPresentationState(presentationState, true);         //joining : true
			}
			return presentationState;
		}
  
		/// <summary>
		/// Create new presentation state series.
		/// </summary>
		/// <param name="pulledSeries">Pulled data object.</param>
		/// <param name="theParentSequenceNumber">Parent sequence number.</param>
		/// <param name="theTransferControl">transfer control passed to ACP</param>
		private void CreateNewPSSeries(IDataObject pulledSeries, ref int theParentSequenceNumber, ref int theTransferControl)
		{
			pulledSeries        = GetModifyableDataObject(pulledSeries);
			string seriesUID   = DAIUtil.GetStringValue(pulledSeries, (uint)PublicDataItemUID.SeriesInstanceUID);
			
			// Keyed by the original series UID, so a series pulled again reuses its PSSeries and
			// its presentation states stay together.
			psSeries = (PSSeries) seriesUIDToPSSeries[seriesUID];
			if (psSeries == null)
			{
				psSeries = new PSSeries(this, seriesUID, pulledSeries, theParentSequenceNumber);
				seriesUIDToPSSeries[seriesUID] = psSeries;
			}
			
			if (theTransferControl == 2)
			{
				FillGeneratedObjects();
				theTransferControl = 1;
			}
		}
  
		/// <summary>
		/// Creates a modifiable data object if the pulled data object was not modififiable.
		/// </summary>
		/// <param name="dataObject">Pulled data object.</param>
		/// <returns>Modifiable data object.</returns>
		private IDataObject GetModifyableDataObject(IDataObject dataObject)
		{
			if (dataObject == null)
			{
				return null;
			}
			
			// A storable object is copied in place and keeps its reference. Any other object is
			// replaced, so callers must always use the returned object.
			if (dataObject is Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IStorableObject)
			{
				((Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IStorableObject)dataObject).ForceCopyNow();
				return dataObject;
			}
			
			return DataItemsFactoryUtil.GetModifyableDataObject(dataObject, null, null);
		}

		/// <summary>
		/// Fills generated objects if necessary.
		/// </summary>
		private void FillGeneratedObjects()
		{
			//	Create the list of generated objects, but remove
			//	all presentation state series that does not contain any
			//	presnetation state.
			IList           idsToRemove              = new ArrayList();
			// Keys are gathered first and removed afterwards, because a Hashtable cannot be
			// changed while it is being enumerated.
			IDictionaryEnumerator psSeriesEnumerator = seriesUIDToPSSeries.GetEnumerator();
			while (psSeriesEnumerator.MoveNext())
			{
				PSSeries    psSeries = (PSSeries) psSeriesEnumerator.Value;
				if (psSeries != null && !psSeries.HasPresentationState())
				{
					idsToRemove.Add(psSeriesEnumerator.Key);
				}
			}
			foreach (object id in idsToRemove)
			{
				seriesUIDToPSSeries.Remove(id);
			}
			
			generatedObjects    = seriesUIDToPSSeries.Values.GetEnumerator();
			// From here sequenceNumber is the number the next generated object will get. For
			// example, if the last source object was 5, the first generated series becomes 6.
			sequenceNumber      = sequenceNumber + 1;
			// With no current series, PullGeneratedObject starts at the first one.
			psSeries            = null;
			pullGeneratedObjects = true;
		}

		/// <summary>
		/// Pulls generated object.
		/// </summary>
		/// <param name="theParentSequenceNumber">Parent sequence number.</param>
		/// <param name="theTransferControl">transfer control passed to ACP</param>
		/// <param name="isOriginalObject">Object indicator.</param>
		/// <returns>Pulled object.</returns>
		private IDataObject PullGeneratedObject(ref int theParentSequenceNumber, ref int theTransferControl, ref bool isOriginalObject)
		{
			isOriginalObject = false;
			
			// When no generated phase has been prepared, the call behaves as the end of all
			// series.
			if (generatedObjects == null)
			{
				theParentSequenceNumber = -1;
				theTransferControl      = 2;
				sequenceNumber          = 0;
				seriesUIDToPSSeries.Clear();
				pullGeneratedObjects    = false;
				return null;
			}
			
			if (psSeries == null)
			{
				// After the last series, the generated phase ends with null and control 2. The
				// next call goes back to the source, or to the stop state.
				if (!generatedObjects.MoveNext())
				{
					theParentSequenceNumber = -1;
					theTransferControl      = 2;
					sequenceNumber          = 0;
					seriesUIDToPSSeries.Clear();
					generatedObjects        = null;
					pullGeneratedObjects    = false;
					return null;
				}
				psSeries = (PSSeries) generatedObjects.Current;
			}
			
			IDataObject dataObject = null;
			if (psSeries != null && psSeries.HasPresentationState())
			{
				// Each series yields its series object first, then the joined presentation state,
				// then the others one by one.
				dataObject = psSeries.PullObject(sequenceNumber, ref theParentSequenceNumber);
			}

			if (dataObject == null)
			{
				psSeries = null;
				// An exhausted series is dropped, and the recursion moves on to the next one, one
				// level per series.
				return PullGeneratedObject(ref theParentSequenceNumber, ref theTransferControl, ref isOriginalObject);
			}
			else
			{
				sequenceNumber          = sequenceNumber + 1;
				// Generated objects always go out with control 1.
				theTransferControl      = 1;
				return dataObject;
			}
		}

		/// <summary>
		/// Helper function to get the DICOM private presentation state.
		/// </summary>
		/// <param name="dataObject">Pulled data object.</param>
		/// <returns>DICOM private presentation state object.</returns>
		private IDataObject GetDICOMPrivatePS(IDataObject dataObject)
		{
			IDataObject[] psArray = DAIUtil.GetDataObjectArrayValue(dataObject, (uint)PrivateDataItemUID.DICOMPrivatePresentationStateSequence);
			if (psArray == null)
			{
				return null;
			}
			((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess)dataObject).RemoveTag((uint)PrivateDataItemUID.DICOMPrivatePresentationStateSequence);
			// By this point the sequence has been removed from the image, even when it holds no
			// items.
			int  arrayLength = psArray.Length;
			if (arrayLength <= 0)
			{
				return null;
			}
			
			// Only the first item is used; any further items are dropped with the sequence.
			IDataObject psObject = psArray[0];
			psObject = GetModifyableDataObject(psObject);
			((FrameworkInterfaces.IPkgDataObject)psObject).Type = "PresentationState";
			return psObject;
		}

		/// <summary>
		/// Procesesses DICOM image.
		/// </summary>
		/// <param name="image">Image that processes.</param>
		/// <param name="presentationState">Presentation state.</param>
		/// <param name="isPrivatePS">Indicator is presentation state private.</param>
		/// <param name="mode">Conversion log level.</param>
		/// <returns>Processed image.</returns>
		private IDataObject ProcessDICOMImage(IDataObject image, IDataObject presentationState, 
			bool isPrivatePS, int mode)
		{
			SingleImageProcessor imageProcessor = new SingleImageProcessor();
			imageProcessor.Init(transferSettings);

			// ProcessImage may return another object, and every later step works on the returned
			// one.
			image = imageProcessor.ProcessImage(image);
			
			if (!isPrivatePS)
			{
				//add the PS as child of the image.
				if(presentationState!=null)
				{
					AttributeConverter attributeConverter = new AttributeConverter();
					attributeConverter.Init(mode, transferSettings);
					attributeConverter.Convert(presentationState, image);
				}
			}
			else
			{
				// The private presentation state is converted first, and the VOI is then
				// recalculated on the image.
				ConvertPrivatePresentationState(presentationState, image);
				new LutConverter(image, image).RecalculateVoi();
			}
   
			string sopClassUID		= DAIUtil.GetStringValue(image, (uint)PublicDataItemUID.ImageSOPClassUID);
			if(string.CompareOrdinal(sopClassUID, sopClassXa) == 0 || string.CompareOrdinal(sopClassUID, sopClassRf) == 0)	
			{
				image = GetModifyableDataObject(image);								//	fixes problems with MONOCHROME1
				new LutConverter(image, image, transferSettings).FromDICOMXRayImage();	//	if there are no specialized tags
			}

			//	Let's remove the dirty flag for the initial image, as it may be written to an output source
			if (image != null && (image.HasAttribute((uint)PrivateDataItemUID.DirtyFlag)))
				((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess)image).RemoveTag((uint)PrivateDataItemUID.DirtyFlag);
			return image;   
		}

		/// <summary>
		/// Converts the private presentation state to general presentation state.
		/// </summary>
		/// <param name="presentationState">Presentation state object.</param>
		/// <param name="image">Image object.</param>
		private void ConvertPrivatePresentationState(IDataObject presentationState, IDataObject image)
		{
			//	Get the array of ReferencedSOPInstanceUID elements
			IDataObjectArray referencedImages = (IDataObjectArray)DAIUtil.GetAttributeValue(presentationState, (uint)PublicDataItemUID.ReferencedImageSequence);
			// Used as a set of frame numbers; the values are placeholders.
			IDictionary  referencedFrameNumbers = new Hashtable();
			if (referencedImages != null)
			{
				int     arrayLength         = referencedImages.Capacity;
				IDataObject[] referencedArray     = referencedImages.GetElementsRange(0, arrayLength - 1);
				for (int i = 0; i < arrayLength; i++)
				{
					if (referencedArray[i].HasAttribute((uint)PrivateDataItemUID.ReferencedFrameNumber))
					{
						int frameNr = DAIUtil.GetInt32Value(referencedArray[i], (uint)PrivateDataItemUID.ReferencedFrameNumber);
						referencedFrameNumbers[frameNr] = new object();
						// The private frame number is removed from each reference, and the changed
						// items are written back below.
						DAIUpdateUtil.RemoveDataAttribute(referencedArray[i], (uint)PrivateDataItemUID.ReferencedFrameNumber);
					}
				}
				
				DataItemsFactoryUtil.SetIDataObjectArray((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess)presentationState, (uint)PublicDataItemUID.ReferencedImageSequence, referencedArray);
			}

			//	Get the array of Graphic layers for the presentation state
			IDataObjectArray layerElements       = (IDataObjectArray) DAIUtil.GetAttributeValue(image, (uint)PublicDataItemUID.GraphicLayerSequence);
			if (layerElements != null)
			{
				// The graphic layers move from the image to the presentation state. Layers whose
				// GraphicLayerOrder equals a referenced frame number are dropped. If none remain,
				// the presentation state gets no layer sequence.
				DAIUpdateUtil.RemoveDataAttribute(image, (uint)PublicDataItemUID.GraphicLayerSequence);
				List<IDataObject> graphicLayers = new List<IDataObject>();
				for (int i = 0; i < layerElements.Capacity; i++)
				{
					IDataObject graphicLayer = layerElements.get_Element(i);
					int       frameNr        = DAIUtil.GetInt32Value(graphicLayer, (uint)PublicDataItemUID.GraphicLayerOrder);
					if (!referencedFrameNumbers.Contains(frameNr))
					{
						graphicLayers.Add(graphicLayer);
					}
				}
				if (graphicLayers.Count > 0)
				{
					((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess)presentationState).SetDataObject((uint)PublicDataItemUID.GraphicLayerSequence, ValueMultiplicity.ValueMultiplicityMany, DataItemType.DataObject, graphicLayers.ToArray());
				}
			}

            // SLW items are removed from both objects before the final conversion.
            PresentationStateUtilities.RemoveSLWItems(image);
            PresentationStateUtilities.RemoveSLWItems(presentationState);

			AttributeConverter converter = new AttributeConverter();
			converter.Init(8, transferSettings);
			converter.ConvertPresentationState(presentationState);
		}
		
		/// <summary>
		/// Determines whether the object is a series.
		/// </summary>
		/// <param name="dataObject">Data object.</param>
		/// <returns>true if series; otherwise false.</returns>
		private bool IsSeries(IDataObject dataObject)
		{
			if (dataObject == null)
			{
				return false;
			}
			
			return dataObject.IsKindOfType("Series");
		}
 		 
		/// <summary>
		/// Determines whether the object is an image.
		/// </summary>
		/// <param name="dataObject">Data object.</param>
		/// <returns>true if image; otherwise false.</returns>
		private bool IsImage(IDataObject dataObject)
		{
			if (dataObject == null)
			{
				return false;
			}
			
			return dataObject.IsKindOfType("Image");
		}

		/// <summary>
		/// Determines whether the object is a presentation state.
		/// </summary>
		/// <param name="dataObject">Data object.</param>
		/// <returns>true if presentation state; otherwise false.</returns>
		private bool IsPresentationState(IDataObject dataObject)
		{
			if (dataObject == null)
			{
				return false;
			}
			
			return dataObject.IsKindOfType("PresentationState");
		}
 		
		/// <summary>
		/// Determines whether the object is a SR document.
		/// </summary>
		/// <param name="dataObject">Data object.</param>
		/// <returns>true if SR document; otherwise false.</returns>
		private bool IsSRDocument(IDataObject dataObject)
		{
			if (dataObject == null)
			{
				return false;
			}
			
			return dataObject.IsKindOfType("SRDocument");
		}
 
		/// <summary>
		/// Determines is object KOS document.
		/// </summary>
		/// <param name="dataObject">Data object.</param>
		/// <returns>true if KOS document; otherwise false.</returns>
		private bool IsKOSDocument(IDataObject dataObject)
		{
			if (dataObject == null)
			{
				return false;
			}
			
			return dataObject.IsKindOfType("KOSDocument");
		}

		/// <summary>
		/// Gets the next SFImage from the cached list.
		/// </summary>
		/// <returns>The next PanImage</returns>
		/// <remarks>If the list is empty return null.</remarks>
		private IDataObject PullFrameObject()
		{
			if (sfImageList != null && sfImageList.Count > 0)
			{
				//	Grab the next object
				IDataObject pulledDataObject = (IDataObject) sfImageList[currentSFImageNr];
			
				//	Increment the index
				currentSFImageNr++;

				//	If out of range clean up
				if (currentSFImageNr == sfImageList.Count)
				{
					// The list is cleared after its last frame, so the next pull goes back to the
					// source.
					sfImageList = null;
					currentSFImageNr = 0;
				}
				return pulledDataObject;
			}
			return null;
		}

		/// <summary>
		/// Prepare the frames for pulling the PanImages.
		/// </summary>
		/// <param name="pulledDataObject">The pulled data object</param>
		/// <returns>pulledDataObject when not multiframe, null or modified dataset when
		///			Multiframe</returns>
		/// <remarks>When multiframe image is present a list (sfImageList) will
		///			be created with PanImages. The original multiframe image is 
		///			destroyed.</remarks>
		private IDataObject PreparePullFrameObjects(IDataObject pulledDataObject)
		{
			//	The image supports ReferencedSFimage sequence - MF and SF
			if (pulledDataObject != null
			 && pulledDataObject.HasAttribute((uint)PublicDataItemUID.ReferencedSFImageSequence) )
			{
				//	SFImages are per patient
                string pulledSOPInstanceUID = DAIUtil.GetStringValue(pulledDataObject, (uint) PrivateDataItemUID.SOPInstanceUID);
				
				// The first frame is returned at once in place of the multi-frame image; the rest
				// follow through PullFrameObject. If GenerateSFImages returns null, the
				// multi-frame image is returned unchanged.
				sfImageList = MultiFrameUtils.GenerateSFImages(pulledDataObject);

				if (sfImageList != null)
				{
					IDataObject originalSFImage = (IDataObject)sfImageList[0];
					if (IsImage(originalSFImage))
					{
						string sopClassUID = DAIUtil.GetStringValue(originalSFImage, (uint)PublicDataItemUID.ImageSOPClassUID);
						// The first frame's SOP class becomes the class used for the rewritten
						// references.
						referenceConverter.SFReference = sopClassUID;
					}

					// currentSFImageNr is 0 here, because a list is only built when none is in
					// progress.
					IDataObject pulledSFImage = (IDataObject)sfImageList[currentSFImageNr];
					//	Increment the index
					currentSFImageNr++;

					// Maps the multi-frame image's SOP Instance UID to its frames, so
					// ConvertMFReference2SFReference can rewrite later references to it.
					referenceConverter.SetMappingForMFReference(sfImageList,
						pulledSOPInstanceUID);

					//	If out of range clean up
					if (sfImageList.Count == 1)
					{
						// With a single frame, nothing is left to pull from the list.
						sfImageList = null;
						currentSFImageNr = 0;
					}

					pulledSFImage = GetModifyableDataObject(pulledSFImage);

					return pulledSFImage;
				}
			}
			// or could be SeriesUidsIssue for PACS and no need to destroy the old one because duplicates come from the same array
			else if (pulledDataObject is Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IStorableObject
					&& MultiFrameUtils.IsMultiFrameImage(pulledDataObject))
			{
				IList childKeys = ((Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IStorableObject)pulledDataObject).ChildKeys;
				if (childKeys != null)
				{
					// An empty key list is set to null. Otherwise NumberOfFrames is made to match
					// the child count: for example, 10 declared frames with 8 keys becomes 8.
					if (childKeys.Count == 0)
					{
						((Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IStorableObject)pulledDataObject).ChildKeys = null;
					}
					else
					{
						int numberOfFrames = DAIUtil.GetInt32Value(pulledDataObject, (uint)PrivateDataItemUID.NumberOfFrames);
						if ( numberOfFrames != childKeys.Count)
						{
							pulledDataObject = GetModifyableDataObject(pulledDataObject);
							((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess)pulledDataObject).SetInt32((uint)PrivateDataItemUID.NumberOfFrames, ValueMultiplicity.ValueMultiplicityOne, DataItemType.Int32, new int[] { childKeys.Count});
						}				
					}
				}
			}

			return pulledDataObject;
		}

		/// <summary>
		/// Generates default presentation state.
		/// </summary>
		/// <param name="pulledDataObject">Pulled data object.</param>
		/// <returns>Default presentation state.</returns>
		private IDataObject GenerateDefaultPS(IDataObject pulledDataObject)
		{
			IDataObject presentationState = null;
			// A missing setting (null) counts as "TRUE"; otherwise only the exact text "TRUE"
			// does.
			string psOption = transferSettings.GetStringValue(null, null,(uint)BaseSettingsFields.PASTPresentationState);
			bool isDefaultPS = false;

			uint photometricInterpretationUID=(uint)PublicDataItemUID.PhotometricInterpretation;
			string photometricInterpretation="";
			if(pulledDataObject.HasAttribute(photometricInterpretationUID))
				photometricInterpretation = DAIUtil.GetStringValue(pulledDataObject, photometricInterpretationUID);
			// Only MONOCHROME1 and MONOCHROME2 images get a default presentation state.
			if ((string.CompareOrdinal(photometricInterpretation, "MONOCHROME1") == 0) ||
				(string.CompareOrdinal(photometricInterpretation, "MONOCHROME2") == 0))
			{
				isDefaultPS = (psOption == null || string.CompareOrdinal(psOption, "TRUE") == 0);
			}
			
			if (isDefaultPS)
			{
				// Needs the current psSeries, which is set when the image's series is pulled.
				presentationState = PresentationStateUtilities.CreateEmptyPresentationState(pulledDataObject, psSeries.PSParent, psSeries.OrigSeriesUID, null, null);
			}
			return presentationState;
		}
		
		private bool IsCreatePSPerSeries(IDataObject pulledDataObject)
		{
			bool isCreatePSPerSeries = false;
			int numberOfFrames = DAIUtil.GetInt32Value(pulledDataObject, (uint)PrivateDataItemUID.NumberOfFrames);
			// Only an image whose NumberOfFrames is 1 consults the per-type and per-SOP-class
			// setting; all others give false.
			if (numberOfFrames == 1)
			{
				string sopClassUID=DAIUtil.GetStringValue(pulledDataObject, (uint)PublicDataItemUID.ImageSOPClassUID);
				string createPSPerSeries = transferSettings.GetStringValue(pulledDataObject.Type, sopClassUID, 
					(uint)BaseSettingsFields.PASTCreatePresentationStatePerSeries);
				isCreatePSPerSeries      = createPSPerSeries != null && string.CompareOrdinal(createPSPerSeries, "TRUE") == 0;
			}
			return isCreatePSPerSeries;
		}
		#endregion
		
		#region PSSeries
		/// <summary>
		/// Collects the presentation states of one original series under a new PR series (new
		/// SeriesInstanceUID, Modality "PR"). The new series is emitted first and its presentation
		/// states after it.
		/// </summary>
		private class PSSeries
		{
			#region Fields
			internal string            origSeriesUID;
			internal IDataObject       psParent;
			/// <summary>
			/// The parent number of the original series, so the new series is placed under the same
			/// parent.
			/// </summary>
			internal int               parentSequenceNumber;
			/// <summary>
			/// This series' own number, recorded on its first pull. Its presentation states name it
			/// as their parent.
			/// </summary>
			internal int               sequenceNumber;
			internal IList<IDataObject> presentationStatesToJoin;
			internal IList<IDataObject> presentationStates;
			internal bool              firstPull = true;
			#endregion
			
			#region Constructor
			internal PSSeries(DICOM2ZENNETOImageProcessor enclosingInstance, string theOrigSeriesUID, IDataObject theOrigSeries, int theParentSequenceNumber)
			{
				InitBlock(enclosingInstance);
				firstPull            = true;
				origSeriesUID        = theOrigSeriesUID;
				parentSequenceNumber = theParentSequenceNumber;

				// Copied as "GeneralSeries" through the target dictionary set by
				// SetACPImportContext.
				psParent             = DataItemsFactoryUtil.CopyDataObjectViaDictionary(theOrigSeries, "GeneralSeries", enclosingInstance.targetDataDictionary, null);
				
				Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess psParentAccess= (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess)psParent;
				DataItemsFactoryUtil.SetIString(psParentAccess, (uint)PublicDataItemUID.SeriesInstanceUID, DicomUIDGenerator.DicomUID);
				DataItemsFactoryUtil.SetIString(psParentAccess, (uint)PublicDataItemUID.Modality, "PR");
				DataItemsFactoryUtil.SetIString(psParentAccess, (uint)PublicDataItemUID.Type, "Series");
				presentationStatesToJoin = new List<IDataObject>();
				presentationStates       = new List<IDataObject>();
			}
			#endregion
			
			#region Properties
			internal string OrigSeriesUID
			{
				get
				{
					return origSeriesUID;
				}
				
			}
			internal IDataObject PSParent
			{
				get
				{
					return psParent;
				}
				
			}
			#endregion
			
			#region Methods
			internal void AddPresentationState(IDataObject presentationState, bool join)
			{
				if (presentationState == null)
				{
					return ;
				}
				if (join)
				{
					presentationStatesToJoin.Add(presentationState);
				}
				else
				{
					presentationStates.Add(presentationState);
				}
			}
			
			internal bool HasPresentationState()
			{
				// The null checks are needed because PullObject sets presentationStatesToJoin to
				// null once it has joined them.
				return (presentationStatesToJoin != null && presentationStatesToJoin.Count > 0) || (presentationStates != null && presentationStates.Count > 0);
			}
			
			internal IDataObject PullObject(int theSequenceNumber, ref int theParentSequenceNumber)
			{
				// psParent is handed out once and then released.
				if (firstPull)
				{
					theParentSequenceNumber = parentSequenceNumber;
					sequenceNumber       = theSequenceNumber;
					firstPull            = false;
					IDataObject returnValue      = psParent;
					psParent             = null;
					return returnValue;
				}
				else if (presentationStatesToJoin != null && presentationStatesToJoin.Count > 0)
				{
					// All joinable presentation states are merged into a single object, and this
					// branch runs only once.
					IDataObject psToReturn = PresentationStateUtilities.JoinPresentationStates(presentationStatesToJoin);
					theParentSequenceNumber       = sequenceNumber;
					presentationStatesToJoin      = null;
					psToReturn             = enclosingInstance.referenceConverter.ConvertMFReference2SFReference(psToReturn, true);
					return psToReturn;
				}
				else if (presentationStates != null && presentationStates.Count > 0)
				{
					// Taken in the order they were added.
					IDataObject psToReturn = presentationStates[0];
					presentationStates.RemoveAt(0);
					theParentSequenceNumber = sequenceNumber;
					psToReturn              = enclosingInstance.referenceConverter.ConvertMFReference2SFReference(psToReturn, true);
					return psToReturn;
				}
				// Null tells PullGeneratedObject that this series is finished.
				return null;
			}
			#endregion

			private void InitBlock(DICOM2ZENNETOImageProcessor enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
			}
			
			private DICOM2ZENNETOImageProcessor enclosingInstance;
		}
		#endregion
	}
}
