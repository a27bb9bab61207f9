using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	/// <summary>
	/// An attribute of a module of the dictionary.
	/// </summary>
	public class AttributeTypeDefinition : IDataAttributeTypeDefinition
	{
		public AttributeTypeDefinition(uint tag)
		{
			Tag = tag;
		}

		public uint Tag { get; private set; }
	}
}
