using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// A module of the data dictionary: a named group of attributes.
	/// </summary>
	public interface IDataModuleDefinition
	{
		/// <summary>the attributes of the module, each an IDataAttributeTypeDefinition</summary>
		IList AttributeTypeDefinitions { get; }
	}
}
