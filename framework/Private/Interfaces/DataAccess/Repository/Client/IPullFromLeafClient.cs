using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client
{
	/// <summary>
	/// The client that pulls a selection from the repository for an export.
	/// </summary>
	public interface IPullFromLeafClient
	{
		/// <summary>
		/// The images of a series that was not pulled: one {SOP Class UID, SOP Instance UID} pair per image;
		/// null or empty when the repository knows none.
		/// </summary>
		IList<string[]> GetImagesInfo(string seriesUID);

		/// <summary>
		/// The image headers (SOP Class and Instance UIDs and the attributes of their modality and VOI LUTs)
		/// of the images of a series that was not pulled.
		/// </summary>
		IList<IDataObject> GetPSInfoFromImages(string seriesUID);

		/// <summary>the selected objects (leaves): lists of the leaves of one kind and one parent, none empty</summary>
		IList Leaves { get; }

		/// <summary>the leaves selected after the export was planned, grouped as Leaves</summary>
		IList AdditionalLeaves { get; }

		/// <summary>
		/// For each selected presentation state (by SOP Instance UID): the Series Instance UIDs and image SOP
		/// Instance UIDs it was selected for.
		/// </summary>
		IDictionary<string, IList<string>> SelectionProcessingMap { get; }

		/// <summary>the client of the repository the leaves come from</summary>
		IRepositoryClient RepositoryClient { get; }

		/// <summary>
		/// The next object of the stream for the processed leaf: first the objects above it (up to the patient) not
		/// sent yet, then the leaf itself, then null. The leaf goes below the object of parentROID when given, else
		/// below its own parent; parentSequenceNumber is the stream number of the object it goes below.
		/// </summary>
		IDataObject PullObjectFromLeaf(IDataObject processedLeaf, string parentROID, ref int parentSequenceNumber);

		/// <summary>reports that everything below the object of the ROID was sent</summary>
		string SubTreePulled { set; }

		/// <summary>reports the images (their SOP Instance UIDs) sent from the series of the ROID</summary>
		void SetImagesPulled(string seriesROID, IList pulledImageSOPInstanceUIDs);

		/// <summary>lets go of the data objects of the leaves held for the planning</summary>
		void ReleaseDataObjects();
	}
}
