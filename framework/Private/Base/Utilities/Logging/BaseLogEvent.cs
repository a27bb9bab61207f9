namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
	/// <summary>
	/// A log event: a number within the group (OID) of a cluster, and its name.
	/// </summary>
	public class BaseLogEvent
	{
		public int Oid { get; private set; }

		public int Number { get; private set; }

		public string Name { get; private set; }

		public BaseLogEvent Init(int oid, int number, string name)
		{
			Oid = oid;
			Number = number;
			Name = name;
			return this;
		}
	}
}
