namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// A typed set of attributes, each addressed by its DICOM (or private) tag.
	/// </summary>
	public interface IDataObject
	{
		/// <summary>the object type, e.g. "MRImage" or "PresentationState"</summary>
		string Type { get; }

		int NumberOfAttributes { get; }

		/// <summary>the tags present, as a new array: safe to remove tags while looping over it</summary>
		uint[] AttributeTags { get; }

		void Init(string objectType);

		bool IsKindOfType(string objectType);

		bool HasAttribute(uint tag);
	}
}
