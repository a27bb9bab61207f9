using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	public static class DICOMMerger
	{
		/// <summary>
		/// Merges an incoming attribute into the existing one of the same tag: the items of two sequences are
		/// joined, existing ones first. Null when the two do not merge, so that the incoming attribute is taken.
		/// </summary>
		public static IDataAttribute Merge(IDataAttribute existing, IDataAttribute incoming)
		{
			DataAttribute existingAttribute = (DataAttribute)existing;
			DataObjectArray existingItems = existingAttribute.Value as DataObjectArray;
			DataObjectArray incomingItems = ((DataAttribute)incoming).Value as DataObjectArray;
			if (existingItems == null || incomingItems == null)
				return null;
			return new DataAttribute(existingAttribute.Tag, existingAttribute.ValueKind, existingAttribute.Vr,
				new DataObjectArray(existingItems.Values.Concat(incomingItems.Values).ToArray()));
		}
	}
}
