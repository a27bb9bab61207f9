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

		/// <summary>makes the object a deep copy of the source: its type and all its attributes</summary>
		void InitFrom(IDataObject source);

		/// <summary>true when the type is objectType or, by the data dictionary, a kind of it</summary>
		bool IsKindOfType(string objectType);

		bool HasAttribute(uint tag);

		/// <summary>the attribute, or null when absent</summary>
		IDataAttribute GetAttribute(uint tag);

		/// <summary>the attribute's value, or null when absent</summary>
		IDataAttributeValue GetAttributeValue(uint tag);

		double[] GetDouble(uint tag);

		/// <summary>removes the attribute; does nothing when it is absent</summary>
		void RemoveTag(uint tag);

		/// <summary>sets the strings with the VR given</summary>
		void SetString(uint tag, DICOMVR vr, string[] values);

		/// <summary>sets the sequence items with the VR given (SQ); obTypeVR is OBTypeVR.OT for a sequence</summary>
		void SetDataObject(uint tag, DICOMVR vr, uint obTypeVR, IDataObject[] values);
	}
}
