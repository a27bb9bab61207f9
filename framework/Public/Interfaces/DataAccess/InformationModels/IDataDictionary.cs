namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// The definitions of the attributes and object types of a data model.
	/// </summary>
	public interface IDataDictionary
	{
		/// <summary>the definition of a top-level object type, null when it is not one</summary>
		IDataObjectTypeDefinition GetObjectTypeDefinition(string objectType);
	}
}
