using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	/// <summary>
	/// An attribute of an object type or of a module of the dictionary.
	/// </summary>
	public class AttributeDefinition : IDataAttributeDefinition, IDataAttributeTypeDefinition
	{
		public AttributeDefinition(uint tag)
		{
			Tag = tag;
		}

		public uint Tag { get; private set; }
	}
}
