/*
 * An attribute definition here carries only its tag.
 */
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	public interface IDataAttributeDefinition
	{
		uint Tag { get; }
	}
}
