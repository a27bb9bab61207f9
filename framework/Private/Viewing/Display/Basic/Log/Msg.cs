using System.Collections;
using System.Linq;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log
{
	public static class Msg
	{
		/// <summary>
		/// A log line "name=value": a text as it is, a list element by element, any other object by its identity.
		/// </summary>
		public static string Format(string name, object value)
		{
			string text = value as string;
			if (text == null && value is IEnumerable)
				text = "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(ObjectInfo.ToString)) + "]";
			return name + "=" + (text ?? ObjectInfo.ToString(value)) + "\n";
		}
	}
}
