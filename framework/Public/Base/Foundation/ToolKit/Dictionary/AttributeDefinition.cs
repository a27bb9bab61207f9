using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	public class AttributeDefinition : IDataAttributeDefinition
	{
		public AttributeDefinition(uint tag)
		{
			Tag = tag;
		}

		public uint Tag { get; private set; }
	}
}
