namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// Maps DICOM SOP classes to the object types of the data model.
	/// </summary>
	public interface ISopTypeMapping
	{
		/// <summary>the object type of the SOP class, null for an unknown or null SOP Class UID</summary>
		string SopClassUIDToDataObjectType(string sopClassUID);
	}
}
