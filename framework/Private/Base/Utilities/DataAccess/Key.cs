using System.Globalization;
using System.Threading;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// The key of a data object made in this process, to stand for its ROID until it is stored: its type, its SOP
	/// Instance UID and a number of its own.
	/// </summary>
	public class Key
	{
		private static int lastNumber;

		private readonly string key;

		public Key(IDataObject dataObject)
		{
			key = dataObject.Type + ":" + DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_INSTANCE_UID) + ":"
				+ Interlocked.Increment(ref lastNumber).ToString(CultureInfo.InvariantCulture);
		}

		public override string ToString()
		{
			return key;
		}
	}
}
