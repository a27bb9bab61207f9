namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// An attribute as the data dictionary defines it.
	/// </summary>
	public interface IDataAttributeTypeDefinition
	{
		uint Tag { get; }
	}
}
