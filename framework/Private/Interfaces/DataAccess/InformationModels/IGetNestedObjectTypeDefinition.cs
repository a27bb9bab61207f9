using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
	public interface IGetNestedObjectTypeDefinition
	{
		/// <summary>the definition of a nested object type (a sequence item or macro), null when it is not one</summary>
		IDataObjectTypeDefinition GetNestedObjectTypeDefinition(string objectType);
	}
}
