namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// The definitions of the attributes and object types of a data model.
	/// </summary>
	public interface IDataDictionary
	{
	}
}
