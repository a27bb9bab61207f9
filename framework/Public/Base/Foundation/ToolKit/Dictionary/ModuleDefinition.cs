/*
 * Wraps each given tag in an AttributeDefinition, in the order given, and keeps them in a list
 * that callers can only read.
 */
using System.Collections;
using System.Linq;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	/// <summary>
	/// A module of the dictionary: the attributes it groups.
	/// </summary>
	public class ModuleDefinition : IDataModuleDefinition
	{
		private readonly ArrayList attributeTypeDefinitions;

		public ModuleDefinition(uint[] tags)
		{
			attributeTypeDefinitions = new ArrayList(tags.Select(tag => new AttributeDefinition(tag)).ToArray());
		}

		public IList AttributeTypeDefinitions
		{
			// This is a read-only wrapper over the same list, so adding or removing through it
			// throws NotSupportedException.
			get { return ArrayList.ReadOnly(attributeTypeDefinitions); }
		}
	}
}
