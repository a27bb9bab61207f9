/*
 * Chooses and drives the object that feeds presentation states, images and private elements to a
 * transfer. Init may first reorder the caller's presentation states through
 * PreferredPSPreProcessor. It then sets the active delegate to the ExternalPreProcessor, falling
 * back to the MIPPreProcessor when the external one declines or reports NotPresentException. The
 * properties and GetNextImageElement forward to whichever delegate is active and cache some
 * results between Init calls. When the external delegate runs out of images but still holds
 * unprocessed ones, GetNextImageElement moves them to the MIP delegate and switches to it, so Init
 * must be called before any read.
 */
using System.Collections;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    public class PreProcessor: IPreProcessor
    {
        /// <summary>
        /// The delegate that every read forwards to; Init sets it to the external or MIP
        /// pre-processor, and GetNextImageElement can later switch it from external to MIP.
        /// </summary>
        private IPreProcessor preProcessor;
        /// <summary>
        /// The concrete delegates are created on first need and then kept, so repeated Init calls
        /// reuse the same instances.
        /// </summary>
        private ExternalPreProcessor externalPreProcessor;
        private PreferredPSPreProcessor preferredPSPreProcessor;
        private MIPPreProcessor mipPreProcessor;
        /// <summary>
        /// Results cached from the delegate; each Init clears both.
        /// </summary>
        private IDataObject processedPresentationState;
        private IList processedPSList;
        /// <summary>
        /// Kept from Init so GetNextImageElement can initialise the MIP delegate later with the
        /// same settings and parameters.
        /// </summary>
        private ITransferSettings theTransferSettings;
        private IDataObject inParamsData;
        private IDataRepositoryConnection repConnection;
        private string repID;

        public PreProcessor(IDataRepositoryConnection connection, string repositoryID)
	    {
            repConnection = connection;
            repID = repositoryID;
	    }

        #region Public Methods

        public virtual bool Init(IList images, IList privateObjects, IList presentationStates, ITransferSettings transferSettings, IDataObject inParamsObject)
        {
            if (LogEvent.zennetoProcessor.isOn)
            {
                JLog.Info =
                    "init:\n"
                    + Msg.Format("images", images)
                    + Msg.Format("presentationState", Msg.Format("presentationStates", presentationStates))
                    + Msg.Format("transferSettings", transferSettings);
            }
            IList identifiedPSList = null;

            // A preferred-PS lookup runs when either flag is set; with both off, the caller's list
            // passes through unchanged.
            bool applyPreferredPS = transferSettings.ApplyPreferredPS;
            bool findPreferredPS = transferSettings.FindPreferredPS;
            inParamsData = inParamsObject;
            theTransferSettings = transferSettings;

            try
            {
                if (applyPreferredPS || findPreferredPS)
                {
                    // The lookup needs at least one image to locate the series and study, so an
                    // empty or null image list skips it.
                    if (images != null && images.Count > 0)
                    {
                        if (preferredPSPreProcessor == null)
                        {
                            preferredPSPreProcessor = new PreferredPSPreProcessor(repConnection, repID);
                        }
                        identifiedPSList = preferredPSPreProcessor.GetPreferredPsList(images, presentationStates, inParamsObject);
                    }
                    else
                    {
                        /*
                        * Do not search implicit Presentation State when no requested images are retrieved
                        */
                        identifiedPSList = presentationStates;
                    }
                }
                else
                {
                    identifiedPSList = presentationStates;
                }
            }
            catch (NotPresentException excp)
            {
                // If the lookup reports NotPresentException, the message is logged and the
                // caller's list is used as given, so a missing preferred-PS source does not stop
                // Init.
                if (LogEvent.zennetoProcessor.isOn)
                {
                    Log.LogInfo(LogEvent.zennetoProcessor, excp.Message, excp);
                }
                preProcessor = null;
                identifiedPSList = presentationStates;

            }

            preProcessor = null;
            processedPSList = null;
            processedPresentationState = null;

            // The external delegate is tried only when there is something to transfer. Example: a
            // null image list and an empty PS list skip it and go straight to the MIP delegate.
            if ((identifiedPSList != null && identifiedPSList.Count != 0) || 
                (images != null && images.Count != 0))
            {
                try
                {
                    if (externalPreProcessor == null)
                    {
                        externalPreProcessor = new ExternalPreProcessor(repConnection);
                    }
                    // A false return leaves preProcessor null. That sends control to the MIP
                    // fallback below, as a NotPresentException does.
                    if (externalPreProcessor.Init(images, privateObjects, identifiedPSList, transferSettings, inParamsObject))
                    {
                        preProcessor = externalPreProcessor;
                    }
                }
                catch (NotPresentException excp)
                {
                    if (LogEvent.zennetoProcessor.isOn)
                    {
                        Log.LogInfo(LogEvent.zennetoProcessor, excp.Message, excp);
                    }
                    preProcessor = null;

                }
            }
            // The MIP delegate is the last resort. If its Init also returns false, FailException
            // is thrown, so a true return means a delegate is in place.
            if (preProcessor == null)
            {
                if (mipPreProcessor == null)
                {
                    mipPreProcessor = new MIPPreProcessor();
                }

                if (mipPreProcessor.Init(images, privateObjects, identifiedPSList, transferSettings, inParamsObject))
                {
                    preProcessor = mipPreProcessor;
                }
                else
                {
                    throw new FailException("MIPPreProcessor initialization error");
                }
            }
            return true;
        }

         public virtual IList PresentationStateList
        {
             get
             {

                 // The list is fetched once and served from cache until the next Init; a null
                 // answer is asked for again on the next read.
                 if (processedPSList == null && preProcessor != null)
                 {
                     //Get Image presentation state value...add it to the existing presentationStateList
                     processedPSList = preProcessor.PresentationStateList;
                 }
                 return processedPSList;
             }
        }


         public virtual IDataObject PresentationState
         {
            get
            {

                // Unlike the list, the state is re-read from the delegate on every access; the
                // last value is returned when no delegate is set.
                if (preProcessor != null)
                {
                    processedPresentationState = preProcessor.PresentationState;
                }
                return processedPresentationState;
            }
        }


         public virtual IDataObject NextPrivateElement
         {
            get
            {
                IDataObject nextDataObject = null;
                if(preProcessor != null)
                {
                    nextDataObject = preProcessor.NextPrivateElement;
                }
                return nextDataObject;
            }
        }


         public virtual IDataObject GetNextImageElement(ref bool lastFrame)
        {
            IDataObject nextImageElement = null;

            if (preProcessor != null)
            {
                nextImageElement = preProcessor.GetNextImageElement(ref lastFrame);
            }
            // The hand-off happens only when the active external delegate returns no element and
            // still reports unprocessed images.
            if (nextImageElement == null && preProcessor == externalPreProcessor && 
                externalPreProcessor.UnprocessedImages != null && externalPreProcessor.UnprocessedImages.Count > 0)
            {
                /*
                 * Turn the attention to the unprocessed images
                 */
                if (mipPreProcessor == null)
                {
                    mipPreProcessor = new MIPPreProcessor();
                }
                // The copy keeps the images handed to the MIP delegate apart from the external
                // list that is cleared below.
                IList unprocessedImages = new ArrayList(externalPreProcessor.UnprocessedImages);
                if (mipPreProcessor.Init(unprocessedImages, null, preProcessor.PresentationStateList, 
                    theTransferSettings, inParamsData))
                {
                    // The first element from the new delegate is returned at once, so the caller
                    // sees no gap at the switch.
                    nextImageElement = mipPreProcessor.GetNextImageElement(ref lastFrame);
                    preProcessor = mipPreProcessor;
                    // Clearing the external list makes the hand-off happen once. If the MIP Init
                    // fails, nothing is cleared, null is returned, and the external delegate stays
                    // active.
                    externalPreProcessor.UnprocessedImages.Clear();
                }
            }
            return nextImageElement;
        }
        #endregion
    }
}
