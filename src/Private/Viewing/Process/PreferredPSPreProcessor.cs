/*
 * Finds the preferred presentation states for a set of images by delegating to a configured
 * IPreferredPS plug-in. The plug-in is created once per instance from the system configuration,
 * initialised with the repository connection, and its configured labels are passed on through the
 * input parameters when the caller gave none. When the plug-in returns more states than were
 * supplied, the extra states it found are stamped with their parent's ROID so that the transfer
 * can refer back to them.
 */
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;


namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    public class PreferredPSPreProcessor
    {
        private IList presentationStateList;
        private IList imageElements;
        private IPreferredPS currentPlugIn;
        private IDataObject inParamsData;
        private IDataRepositoryConnection repConnection;
        private string repID;
        private string[] psLabelArray;

        /// <summary>
        /// A repository-client wrapper is unwrapped to its underlying connection, and that
        /// connection is the one given to the plug-in.
        /// </summary>
        public PreferredPSPreProcessor(IDataRepositoryConnection connection, string repositoryID)
        {
            IRepositoryClient repClient = connection as IRepositoryClient;
            if (repClient != null)
            {
                repConnection = repClient.RepositoryConnection;
            }
            else
            {
                repConnection = connection;
            }
            repID = repositoryID;
        }

        #region Public Methods

        public virtual IList GetPreferredPsList(IList images, IList presentationStates, IDataObject inParamsObject)
        {
            inParamsData = inParamsObject;
            imageElements = images;

            if (LogEvent.zennetoProcessor.isOn)
            {
                JLog.Info =
                    "init:\n"
                    + Msg.Format("ImagesElements", images)
                    + Msg.Format("PresentationState List", presentationStates);
            }
            presentationStateList = presentationStates;

            // The plug-in is created on the first call only; if no plug-in is configured, this
            // stays null and the method returns null.
            if (currentPlugIn == null)
            {
                currentPlugIn = CreatePreferredPSPlugin();
            }

            IList preferredPSList = null;

            if (currentPlugIn != null)
            {
                // Labels passed in by the caller take precedence; the configured labels are copied
                // in only when the parameters lack them.
                if (!inParamsData.HasAttribute(AttributeId.Private_Preferred_PS_Text))
                {
                    if (psLabelArray != null)
                        DAIUtil.SetStringArrayValue(inParamsData, AttributeId.Private_Preferred_PS_Text, psLabelArray);
                }
                
                preferredPSList = currentPlugIn.GetPreferredPSList(imageElements, presentationStateList, inParamsData);
                /* PresentationState ROIDs except images are be ordered now.Make sure that sorted list is copied
                 * back to the collection used by transfer
                 */
                if (preferredPSList != null)
                {
                    // Stamping runs only when the plug-in added states. Example: 0 states in and 2
                    // out stamps both; 2 in and 2 out leaves the list as returned.
                    if (presentationStateList == null || (presentationStateList != null && presentationStateList.Count < preferredPSList.Count))
                    {
                        for (int count = 0; count < preferredPSList.Count; count++)
                        {
                            IHierarchicalDataObject psObject = (IHierarchicalDataObject)preferredPSList[count];
                            // Only states lacking the referenced attribute are changed; each must
                            // have a parent, whose ROID is written and whose absence raises
                            // FailException.
                            if (psObject != null && !psObject.HasAttribute(AttributeId.Private_ReferencedAttribute))
                            {
                                IHierarchicalDataObject parent = psObject.Parent;
                                if (parent == null)
                                {
                                    throw new FailException("psObject parent == null");
                                }
                                // The state is made writable first, and the list slot is replaced
                                // because the writable object can be a different instance.
                                psObject = (IHierarchicalDataObject)GetModifyableDataObject(psObject);
                                DAIUtil.SetDataROIDValue(psObject, AttributeId.Private_ReferencedAttribute, ((IPersistentDataObject)parent).ROID);
                                preferredPSList[count] = psObject;
                            }
                        }
                    }
                }
            }
            return preferredPSList;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Reads the plug-in class name from the system configuration and creates it through the
        /// Factory. It returns null when there is no configuration entry or no name, and throws
        /// FailException when creation or initialisation fails.
        /// </summary>
        private IPreferredPS CreatePreferredPSPlugin()
        {
            IPreferredPS plugIn = null;
            ConfigurationAccessLayer confLayer = Factory.ConfigurationAccessLayer;
            IDataObject preferredPSConfig = (IDataObject)confLayer.GetSystemAttribute(AttributeId.Private_Preferred_PS_Plugin, false);
            if (preferredPSConfig != null)
            {
                string plugInName = DAIUtil.GetStringValue(preferredPSConfig, AttributeId.Private_Preferred_PS_PlugInName);
                if (plugInName != null)
                {
                    try
                    {
                        plugIn = (IPreferredPS)Factory.CreateInstance(plugInName);
                        IConnectionPlugin connectionPlugIn = plugIn as IConnectionPlugin;
                        if (connectionPlugIn != null)
                        {
                            // The plug-in receives the repository id and connection only; the
                            // repository and context arguments are null.
                            connectionPlugIn.Initialize(repID, null, repConnection, null);
                        }
                        else
                        {
                            string message = plugInName + " does not provide IConnectionPlugin";
                            Log.LogNonRecoverableError(LogEvent.processing, message);
                            throw new FailException(message);
                        }
                        // The configured labels are stored only after the plug-in has been created
                        // and initialised.
                        psLabelArray = DAIUtil.GetStringArrayValue(preferredPSConfig, AttributeId.Private_Preferred_PS_Text);
                    }
                    catch (Exception exception)
                    {
                        // Every failure here, including the FailException raised above, is wrapped
                        // in a new FailException that names the plug-in.
                        throw new FailException("Error Creating Preferred PS plugin: " + plugInName, exception);

                    }
                }
            }
            if (LogEvent.zennetoProcessor.isOn)
            {
                JLog.Info = "created:" + Utils.Id(plugIn);
            }
            return plugIn;
        }

        /// <summary>
        /// Returns a writable version of the given data object.
        /// </summary>
        /// <param name="dataObject">Object to be copied</param>
        /// <returns>Returns the writable data object</returns>
        private IDataObject GetModifyableDataObject(IDataObject dataObject)
        {
            if (dataObject == null)
                return null;
            else if (dataObject is IDataObjectWriteAccess)
                return dataObject;
            else if (dataObject is IStorableObject)
            {
                ((IStorableObject)dataObject).ForceCopyNow();
                return dataObject;
            }
            else
            {
                return DataItemsFactoryUtil.GetModifyableDataObject(dataObject, null, null);
            }
        }

        #endregion


    }
}
