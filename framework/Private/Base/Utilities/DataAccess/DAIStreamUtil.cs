using System;
using System.Linq;
using System.Text;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Writes data objects as text for the log.
	/// </summary>
	public static class DAIStreamUtil
	{
		/// <summary>
		/// The object's type and one line per attribute, "(gggg,eeee) values", the items of sequences indented below
		/// their attribute; "null" for no object.
		/// </summary>
		public static string StreamDataObject(IDataObject dataObject)
		{
			StringBuilder text = new StringBuilder();
			StreamDataObject(dataObject, "", text);
			return text.ToString();
		}

		private static void StreamDataObject(IDataObject dataObject, string indent, StringBuilder text)
		{
			if (dataObject == null)
			{
				text.Append(indent).Append("null").Append(Environment.NewLine);
				return;
			}
			text.Append(indent).Append(dataObject.Type).Append(Environment.NewLine);
			foreach (uint tag in dataObject.AttributeTags)
			{
				AttributeValue value = (AttributeValue)dataObject.GetAttributeValue(tag);
				DataObjectArray items = value as DataObjectArray;
				text.AppendFormat("{0}({1:X4},{2:X4}) ", indent, tag >> 16, tag & 0xFFFF);
				text.Append(items != null ? items.Capacity + " items" : String.Join("\\", value.Elements.Cast<object>().Take(16)));
				text.Append(Environment.NewLine);
				foreach (IDataObject item in items == null ? new IDataObject[0] : items.Values)
					StreamDataObject(item, indent + "\t", text);
			}
		}
	}
}
