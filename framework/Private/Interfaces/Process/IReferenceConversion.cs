using System.Collections;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Converts the image references of presentation states and SR documents between single-frame images and the
	/// multi-frame image made of them.
	/// </summary>
	public interface IReferenceConversion
	{
		/// <summary>the SOP class written into single-frame references; null is ignored</summary>
		string SFReference { set; }

		/// <summary>
		/// A copy of the object in which each multi-frame reference is replaced by references to the single-frame
		/// images of its frames; with validation, a reference that cannot be resolved fails.
		/// </summary>
		IDataObject ConvertMFReference2SFReference(IDataObject dataObject, bool validateReferenceSequence);

		/// <summary>
		/// Registers the single-frame images as the frames (by their frame number) of the multi-frame image.
		/// </summary>
		void SetMappingForMFReference(IList sfImageList, string mfSOPInstanceUID);

		/// <summary>forgets all mappings, of every patient</summary>
		void ClearHashMapping();

		/// <summary>the patient whose mappings are in use; another patient gets (or gets back) its own</summary>
		string ActivePatientID { set; }
	}
}
