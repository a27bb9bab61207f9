namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// The definition of an object type: the attributes that belong to it.
	/// </summary>
	public interface IDataObjectTypeDefinition
	{
		/// <summary>true when the attribute belongs to the type or to a type it is a kind of</summary>
		bool HasAttribute(uint tag);
	}
}
