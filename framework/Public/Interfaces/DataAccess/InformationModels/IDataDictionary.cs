namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// A data dictionary: what the object types are made of.
	/// </summary>
	public interface IDataDictionary
	{
		/// <summary>the definition of the object type, null when the dictionary does not know it</summary>
		IDataObjectTypeDefinition GetObjectTypeDefinition(string objectType);
	}
}
