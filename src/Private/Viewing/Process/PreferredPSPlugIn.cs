/*
 * Puts presentation states into a preferred order for a set of images. GetPreferredPSList reads
 * the label priority list and the most-recently-modified flag from the input parameters. When no
 * states were supplied and that flag is off, GetPSListFromSource queries the repository for states
 * in the first image's study that reference the first image's series. OrderPSList then groups the
 * states by content label in priority order, with unlisted labels last, and sorts each group
 * newest first by creation date and time. Initialize must supply the connection before a
 * repository query can run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    public class PreferredPSPlugIn : IPreferredPS, IConnectionPlugin, IDisposable
    {
        private const uint SeriesInstanceUidAttribute = Tags.SeriesInstanceUID;
        /// <summary>
        /// Tags read by OrderPSList for each state's creation timestamp; the date and time strings
        /// are joined before parsing.
        /// </summary>
        private const uint PresentationCreationDateAttribute = 7340162u;
        private const uint PresentationCreationTimeAttribute = 7340163u;

        private IList presentationStateList;
        private IList imagesList;
        private IDataObject inParamsData;
        private string[] psLabelArray;
        /// <summary>
        /// True when the input parameters ask for most-recently-modified order. It only suppresses
        /// the repository lookup; ordering by label and time still runs.
        /// </summary>
        private bool roidOrder = false;
        private IDataRepositoryConnection repConnection;


        #region IPreferredPS Members

        /// <summary>
        /// Only the connection is kept; the repository id, repository and context are ignored.
        /// GetPSListFromSource casts this connection to several query interfaces.
        /// </summary>
        public virtual void Initialize(string repositoryId, IDataRepository repository, IDataRepositoryConnection connection, string connectionContext)
        {
            repConnection = connection;
        }

        public void Consolidate()
        {

        }

        #endregion

        #region IDisposable Members

        public virtual void Dispose()
        {
        }


        #endregion

        #region IPreferredPS Members

        public virtual IList GetPreferredPSList(IList images, IList presentationStates, IDataObject inParamsObject)
        {
            // With no images there is nothing to match, so the caller's list is returned
            // unchanged, even when it is null.
            if (images == null || images.Count == 0)
            {
                return presentationStates;
            }

            presentationStateList = presentationStates;
            imagesList = images;
            inParamsData = inParamsObject;
            // The labels set the group order used by both the lookup filter and OrderPSList; an
            // earlier entry ranks higher.
            psLabelArray = DAIUtil.GetStringArrayValue(inParamsData, AttributeId.Private_Preferred_PS_Text);

            if (psLabelArray == null || psLabelArray.Length == 0)
            {
                // The default priority list, used when the parameters carry no labels, so
                // psLabelArray is non-empty from here on.
                psLabelArray = new string[] { "AS APPROVED", "AS DICTATED", "AS LAST SEEN", "AS ACQUIRED", "AS PRINTED", "UNKNOWN", "NEW AT IMPORT" };
            }

            string mostRecentlyModified = DAIUtil.GetStringValue(inParamsObject, AttributeId.Private_Transfer_PSMostRecentlyModified);

            // The flag matches "TRUE" in any letter case; a missing or empty value means false.
            roidOrder = !string.IsNullOrEmpty(mostRecentlyModified) && mostRecentlyModified.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase);

            IList sortedPSList = null;

            // The repository is searched only when no states were supplied and ROID order is off.
            // In ROID order a null list from the caller leads to a null result.
            if (!roidOrder)
            {
                if (presentationStateList == null || presentationStateList.Count == 0)
                {
                    presentationStateList = GetPSListFromSource();
                }
            }

            if (presentationStateList != null)
            {
                // Short circut logic
                if (presentationStateList.Count > 1)
                {
                    // Only two or more states are sorted; a single state is copied into a new
                    // list, so the result is never the caller's own list object.
                    sortedPSList = OrderPSList();
                }
                else
                {
                    sortedPSList = new ArrayList(presentationStateList);
                }
            }
            return sortedPSList;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the candidate list from the repository. The first image fixes the series and
        /// study, every presentation state in that study is fetched, and a state is kept only when
        /// its first referenced series matches and its label is one of the priority labels.
        /// </summary>
        private IList GetPSListFromSource()
        {
            IList referencedPSList = new ArrayList();
            // An Image's parent is its series; a Frame sits one level lower, so its grandparent is
            // the series.
            IHierarchicalDataObject imageItem = (IHierarchicalDataObject)imagesList[0];
            IHierarchicalDataObject seriesItem = null;
            if (imageItem.IsKindOfType("Image"))
            {
                seriesItem = imageItem.Parent;
            }
            else if (imageItem.IsKindOfType("Frame"))
            {
                IHierarchicalDataObject imageElement = imageItem.Parent;
                seriesItem = imageElement.Parent;
            }

            string seriesInstanceUid = DAIUtil.GetStringValue(seriesItem, SeriesInstanceUidAttribute);
            // Walks up the hierarchy from the first image until the study object is reached; the
            // study becomes the search domain.
            while (imageItem.IsKindOfType("Study") == false)
            {
                imageItem = imageItem.Parent;
            }
            IList studyInput = new ArrayList();
            studyInput.Add(imageItem);
            IDataQuery dataQuery = null;
            // The connection's own query factory is preferred; otherwise a default IDataQuery
            // comes from the Broker.
            if (repConnection is IDataQueryItemsFactory)
            {
                dataQuery = ((IDataQueryItemsFactory)repConnection).CreateDataQuery();
            }
            else
            {
                dataQuery = (IDataQuery)Broker.CreateInstance("IDataQuery", "DEFAULT");
            }
            IDataQueryExpressionFactory exprFactory = ((IGetDataQueryExpressionFactory)repConnection).DataQueryExpressionFactory;
            IDataQueryExpression expr = exprFactory.AlwaysTrue();
            dataQuery.ObjectType = "PresentationState";
            dataQuery.Expression = expr;

            // An always-true expression restricted to the study returns all of the study's
            // presentation states; a null result counts as zero.
            IList outParams = ((IDataQueryEvaluate)repConnection).EvaluateRestrictedDomain(dataQuery, studyInput);
            int numReturned = (outParams != null) ? outParams.Count : 0;
            for (int i = 0; i < numReturned; i++)
            {
                IDataObject presentationState = (IDataObject)outParams[i];
                IDataObject[] referencedSeries = DAIUtil.GetDataObjectArrayValue(presentationState, AttributeId.Private_ReferencedSeriesSequence);
                string referencedSeriesInstanceUid = DAIUtil.GetStringValue(referencedSeries[0], SeriesInstanceUidAttribute);
                // Series UIDs are compared ignoring case with the invariant culture; states for
                // other series are dropped.
                if (String.Compare(referencedSeriesInstanceUid, seriesInstanceUid, true, CultureInfo.InvariantCulture) == 0)
                {
                    if (psLabelArray != null && psLabelArray.Length > 0)
                    {
                        string label = DAIUtil.GetStringValue(presentationState, AttributeId.Private_ContentLabel);
                        // The loop stops at the first matching label, so each state is added at
                        // most once; a state whose label matches no entry is dropped.
                        for (int j = 0; j < psLabelArray.Length; j++)
                        {
                            if (String.Compare(label, psLabelArray[j], true, CultureInfo.InvariantCulture) == 0)
                            {
                                IPersistentDataObject persistentPS = presentationState as IPersistentDataObject;
                                if (persistentPS != null)
                                {
                                    // Loading the PS in memory as in activite {non Lazy} mode would have loaded it
                                    // This will ensure ROID order will be correct, which is required for this class
                                    persistentPS.Load();
                                    referencedPSList.Add(persistentPS);
                                    break;
                                }
                                referencedPSList.Add(presentationState);
                                break;
                            }
                        }
                    }
                    else
                    {
                        referencedPSList.Add(presentationState);
                    }
                }
            }
            return referencedPSList;
        }

        /// <summary>
        /// Groups the states by upper-cased label and concatenates the groups in priority order,
        /// with OTHERS last and each group newest first. Example: labels [AS APPROVED, AS LAST
        /// SEEN] and states A (as last seen, t=10), B (AS APPROVED, t=5), C (custom, t=20), D (AS
        /// APPROVED, t=8) give D, B, A, C.
        /// </summary>
        private IList OrderPSList()
        {
            HashMap sortedListByLabel = new HashMap();
            int index = 0;
            for (index = 0; index < psLabelArray.Length; index++)
            {
                try
                {
                    // Keys are upper-cased so that label matching ignores case; an
                    // ArgumentException from Add is ignored, so a label listed twice keeps the one
                    // entry already present.
                    sortedListByLabel.Add(psLabelArray[index].ToUpperInvariant(), null);
                }
                catch (ArgumentException)
                {
                    // Found a multiple label in Feature Set
                    // Do nothing, as all the label are added into the local hashmap
                }
            }

            // The catch-all group for labels not in the priority list; it is emitted after all
            // listed groups.
            sortedListByLabel.Add("OTHERS", null);

            SortedPSList sortedList = null;

            for (index = 0; index < presentationStateList.Count; index++)
            {
                string label = DAIUtil.GetStringValue((IDataObject)presentationStateList[index], AttributeId.Private_ContentLabel);
                label = label.ToUpperInvariant();
                if (!sortedListByLabel.ContainsKey(label))
                {
                    label = "OTHERS";
                }

                // Groups are created lazily, so a label with no states keeps a null entry and adds
                // nothing to the result.
                sortedList = (SortedPSList)sortedListByLabel[label];
                if (sortedList == null)
                {
                    sortedList = new SortedPSList();
                    sortedListByLabel[label] = sortedList;
                }

                string dateString = DAIUtil.GetStringValue((IDataObject)presentationStateList[index], PresentationCreationDateAttribute);
                string timeString = DAIUtil.GetStringValue((IDataObject)presentationStateList[index], PresentationCreationTimeAttribute);
                // If the date and time cannot be parsed, the state keeps key 0, which the
                // descending order places after any larger key in its group.
                long timeticks = 0;
                try
                {
                    DateTimeUtil dateTimeUtil =
                        new DateTimeUtil(dateString + timeString);
                    timeticks = dateTimeUtil.Time;
                }
                catch (Exception ex)
                {
                    Log.LogDebug(LogEvent.zennetoProcessor, "Unexpected exception while parsing DateTime" + dateString + timeString, ex);
                }
                sortedList.AddPSObject(timeticks, presentationStateList[index]);

            }

            ArrayList finalSortedList = new ArrayList(presentationStateList.Count);

            for (int i = 0; i < psLabelArray.Length; i++)
            {
                string label = psLabelArray[i].ToUpperInvariant();
                sortedList = (SortedPSList)sortedListByLabel[label];

                if (sortedList != null)
                {
                    finalSortedList.AddRange(sortedList.GetSortedList());
                    // Nulling the entry after it has been emitted keeps a label repeated in
                    // psLabelArray from adding its group twice.
                    sortedListByLabel[label] = null;
                }
            }

            sortedList = (SortedPSList)sortedListByLabel["OTHERS"];
            if (sortedList != null)
            {
                finalSortedList.AddRange(sortedList.GetSortedList());
            }

            return finalSortedList;
        }

        #endregion

        #region SortedPSList

        /// <summary>
        /// One label group: states keyed by creation time, with states that share a time kept
        /// together in arrival order.
        /// </summary>
        internal class SortedPSList
        {
            /// <summary>
            /// The reverse comparer makes the keys run from largest to smallest, so newer times
            /// come first.
            /// </summary>
            private SortedList<long, IList> sortedPSList = new SortedList<long, IList>(new ReverseLongComparer());
            private int noOfElement = 0;
            internal IList GetSortedList()
            {
                ArrayList sList = new ArrayList(noOfElement);

                IList<long> keys = sortedPSList.Keys;
                // Equal times keep the order in which they were added, because each key holds a
                // list appended to by AddPSObject.
                foreach (long key in keys)
                {
                    sList.AddRange(sortedPSList[key]);
                }
                return sList;
            }

            internal void AddPSObject(long datetime, Object psObject)
            {
                IList psList = null;

                if (!sortedPSList.ContainsKey(datetime))
                {
                    psList = new ArrayList();
                    sortedPSList[datetime] = psList;
                }
                else
                {
                    psList = sortedPSList[datetime];
                }

                psList.Add(psObject);
                noOfElement++;
            }
        }

        #endregion


        #region ReverseLongComparer

        internal class ReverseLongComparer : IComparer<long>
        {
            #region IComparer<long> Members

            /// <summary>
            /// Orders longs descending: a larger x sorts first. Example: keys 5, 9, 2 are
            /// enumerated as 9, 5, 2.
            /// </summary>
            public int Compare(long x, long y)
            {
                int retVal = 1;

                if (x == y)
                {
                    retVal = 0;
                }
                else if (x > y)
                {
                    retVal = -1;
                }

                return retVal;
            }
            #endregion
        }
        #endregion

    }
}
