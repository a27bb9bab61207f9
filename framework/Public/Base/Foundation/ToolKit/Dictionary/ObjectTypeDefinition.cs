using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	/// <summary>
	/// An object type of the dictionary with the attributes it holds.
	/// </summary>
	public class ObjectTypeDefinition : IDataObjectTypeDefinition
	{
		private readonly List<IDataAttributeDefinition> attributeDefinitions = new List<IDataAttributeDefinition>();

		public ObjectTypeDefinition(bool isNested)
		{
			IsNested = isNested;
		}

		/// <summary>true for a sequence-item or macro type, false for a top-level type</summary>
		public bool IsNested { get; private set; }

		public IEnumerable<IDataAttributeDefinition> AttributeDefinitions
		{
			get { return attributeDefinitions; }
		}

		internal void Add(IDataAttributeDefinition attributeDefinition)
		{
			attributeDefinitions.Add(attributeDefinition);
		}
	}
}
