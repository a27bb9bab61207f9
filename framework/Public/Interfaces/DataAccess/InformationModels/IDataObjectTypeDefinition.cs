using System.Collections.Generic;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
	public interface IDataObjectTypeDefinition
	{
		/// <summary>the attributes an object of the type holds</summary>
		IEnumerable<IDataAttributeDefinition> AttributeDefinitions { get; }
	}
}
