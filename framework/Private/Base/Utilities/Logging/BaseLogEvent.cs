using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
	/// <summary>
	/// A log event: a number within the group (OID) of a cluster, and its name. An event is off unless the boot
	/// settings switch it on in their section "LogEvents".
	/// </summary>
	public class BaseLogEvent
	{
		public int Oid { get; private set; }

		public int Number { get; private set; }

		public string Name { get; private set; }

		/// <summary>true when the event is switched on</summary>
		public bool isOn { get; private set; }

		public bool IsOn
		{
			get { return isOn; }
		}

		public BaseLogEvent Init(int oid, int number, string name)
		{
			Oid = oid;
			Number = number;
			Name = name;
			isOn = Wall.RootGetBoolean("LogEvents", name, false);
			return this;
		}

		public override string ToString()
		{
			return Oid + "." + Number + " " + Name;
		}
	}
}
