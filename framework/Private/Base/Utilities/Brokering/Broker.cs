using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
	/// <summary>
	/// Hands out the product's objects for a named context.
	/// </summary>
	public class Broker
	{
		private static readonly Dictionary<string, Broker> brokers = new Dictionary<string, Broker>();

		/// <summary>the name of the context the broker serves</summary>
		public string Context { get; private set; }

		/// <summary>
		/// The broker of the named context, made on first use; the same broker for each later call.
		/// </summary>
		public static Broker GetBroker(string context)
		{
			lock (brokers)
			{
				Broker broker;
				if (!brokers.TryGetValue(context, out broker))
				{
					broker = new Broker { Context = context };
					brokers[context] = broker;
				}
				return broker;
			}
		}
	}
}
