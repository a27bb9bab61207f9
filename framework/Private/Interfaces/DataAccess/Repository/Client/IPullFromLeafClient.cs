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
	}
}
