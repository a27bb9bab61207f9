// Stands in for the client of the repository server that pulls a selection for an export (the pull-from-leaf
// client of the transfer engine): it groups the selected objects (leaves) per kind and parent, streams each leaf
// the export processed with the objects above it not sent yet, and answers for the series the export did not pull.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;

namespace Zentevik.EvvaVex.Stubs.Repository
{
	/// <summary>
	/// Pulls a selection of objects of an in-memory repository.
	/// </summary>
	public class PullFromLeafClient : IPullFromLeafClient
	{
		private const uint ReferencedSeriesSequenceTag = 0x00081115u;

		private readonly InMemoryRepository repository;
		private IList leaves;
		private IList additionalLeaves = new ArrayList();
		private readonly Dictionary<string, int> sequenceNumbers = new Dictionary<string, int>();
		private readonly Queue<IDataObject> objectsOfLeaf = new Queue<IDataObject>();
		private IDataObject streamedLeaf;
		private string leafParentROID;
		private int lastSequenceNumber;

		/// <summary>the ROIDs of the subtrees the export reported pulled, in that order</summary>
		public readonly List<string> PulledSubTrees = new List<string>();

		/// <summary>the SOP Instance UIDs of the images the export reported pulled, per series ROID</summary>
		public readonly Dictionary<string, IList> PulledImages = new Dictionary<string, IList>();

		/// <summary>
		/// A client pulling the selected objects of the repository (images, frames, presentation states...).
		/// </summary>
		public PullFromLeafClient(InMemoryRepository theRepository, params IDataObject[] selection)
		{
			repository = theRepository;
			leaves = Group(selection);
		}

		/// <summary>
		/// Adds objects to the selection after the export was planned: they are the AdditionalLeaves.
		/// </summary>
		public void Select(params IDataObject[] selection)
		{
			additionalLeaves = Group(selection);
		}

		/// <summary>the objects in lists of one type and one parent, in the order of their first object</summary>
		private static IList Group(IDataObject[] selection)
		{
			IList groups = new ArrayList();
			foreach (var group in selection.GroupBy(leaf => ((IPersistentDataObject)((IHierarchicalDataObject)leaf).Parent).ROID + "/" + leaf.Type))
				groups.Add(new ArrayList(group.ToArray()));
			return groups;
		}

		public IList Leaves
		{
			get { return leaves; }
		}

		public IList AdditionalLeaves
		{
			get { return additionalLeaves; }
		}

		/// <summary>
		/// Each selected presentation state is selected for the series it references of which images or frames are
		/// selected.
		/// </summary>
		public IDictionary<string, IList<string>> SelectionProcessingMap
		{
			get
			{
				IDataObject[] selected = leaves.Cast<IList>().Concat(additionalLeaves.Cast<IList>()).SelectMany(group => group.Cast<IDataObject>()).ToArray();
				HashSet<string> selectedSeries = new HashSet<string>(selected.Where(leaf => !leaf.IsKindOfType("PresentationState"))
					.Select(FrameUtilities.GetSeriesInstanceUID));
				IDictionary<string, IList<string>> map = new Dictionary<string, IList<string>>();
				foreach (IDataObject presentationState in selected.Where(leaf => leaf.IsKindOfType("PresentationState")))
				{
					map[DAIUtil.GetStringValue(presentationState, DataSetTags.SOP_INSTANCE_UID)] =
						(DAIUtil.GetDataObjectArrayValue(presentationState, ReferencedSeriesSequenceTag) ?? new IDataObject[0])
						.Select(series => DAIUtil.GetStringValue(series, DataSetTags.SERIES_INSTANCE_UID)).Where(selectedSeries.Contains).ToList();
				}
				return map;
			}
		}

		public IRepositoryClient RepositoryClient
		{
			get { return repository; }
		}

		/// <summary>
		/// The objects above the leaf's parent (the object of parentROID, else its own parent) that were not sent
		/// yet, from the top, then the leaf, one a call, each numbered in the order sent; then null.
		/// </summary>
		public IDataObject PullObjectFromLeaf(IDataObject processedLeaf, string parentROID, ref int parentSequenceNumber)
		{
			if (!ReferenceEquals(processedLeaf, streamedLeaf))
			{
				streamedLeaf = processedLeaf;
				IHierarchicalDataObject parent = parentROID == null ? ((IHierarchicalDataObject)processedLeaf).Parent
					: repository.StoredObjects.FirstOrDefault(stored => stored.ROID == parentROID);
				leafParentROID = parentROID ?? (parent == null ? null : ((IPersistentDataObject)parent).ROID);
				List<IDataObject> above = new List<IDataObject>();
				for (; parent != null && !sequenceNumbers.ContainsKey(((IPersistentDataObject)parent).ROID); parent = parent.Parent)
					above.Insert(0, parent);
				above.ForEach(objectsOfLeaf.Enqueue);
				objectsOfLeaf.Enqueue(processedLeaf);
			}
			if (objectsOfLeaf.Count == 0)
			{
				streamedLeaf = null;
				return null;
			}
			IDataObject next = objectsOfLeaf.Dequeue();
			IPersistentDataObject nextParent = ((IHierarchicalDataObject)next).Parent as IPersistentDataObject;
			string nextParentROID = next == processedLeaf ? leafParentROID : nextParent == null ? null : nextParent.ROID;
			parentSequenceNumber = nextParentROID != null && sequenceNumbers.ContainsKey(nextParentROID) ? sequenceNumbers[nextParentROID] : -1;
			string roid = ((IPersistentDataObject)next).ROID;
			lastSequenceNumber++;
			if (roid != null)
				sequenceNumbers[roid] = lastSequenceNumber;
			return next;
		}

		public string SubTreePulled
		{
			set { PulledSubTrees.Add(value); }
		}

		public void SetImagesPulled(string seriesROID, IList pulledImageSOPInstanceUIDs)
		{
			PulledImages[seriesROID] = pulledImageSOPInstanceUIDs;
		}

		/// <summary>
		/// Lets go of the selection: the export holds the leaves in its tasks.
		/// </summary>
		public void ReleaseDataObjects()
		{
			leaves = new ArrayList();
			additionalLeaves = new ArrayList();
		}

		/// <summary>{SOP Class UID, SOP Instance UID} of each image of the repository's series of the UID</summary>
		public IList<string[]> GetImagesInfo(string seriesUID)
		{
			return GetPSInfoFromImages(seriesUID).Select(image => new[] { DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID),
				DAIUtil.GetStringValue(image, DataSetTags.SOP_INSTANCE_UID) }).ToList();
		}

		/// <summary>the images of the repository's series of the UID</summary>
		public IList<IDataObject> GetPSInfoFromImages(string seriesUID)
		{
			return repository.StoredObjects.Where(stored => stored.IsKindOfType("Series") && DAIUtil.GetStringValue(stored, DataSetTags.SERIES_INSTANCE_UID) == seriesUID)
				.SelectMany(series => series.StoredChildren).Where(image => image.IsKindOfType("Image")).Cast<IDataObject>().ToList();
		}
	}
}
