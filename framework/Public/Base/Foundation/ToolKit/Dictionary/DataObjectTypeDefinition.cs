using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	/// <summary>
	/// An object type of the data dictionary with its own attributes; the attributes of the type it is a kind of
	/// belong to it too.
	/// </summary>
	public class DataObjectTypeDefinition : IDataObjectTypeDefinition
	{
		private readonly HashSet<uint> tags;
		private readonly IDataObjectTypeDefinition baseDefinition;

		public DataObjectTypeDefinition(IEnumerable<uint> ownTags, IDataObjectTypeDefinition kindOfDefinition)
		{
			tags = new HashSet<uint>(ownTags);
			baseDefinition = kindOfDefinition;
		}

		public bool HasAttribute(uint tag)
		{
			return tags.Contains(tag) || (baseDefinition != null && baseDefinition.HasAttribute(tag));
		}
	}
}
