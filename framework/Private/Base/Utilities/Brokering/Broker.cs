using System;
using System.Collections.Generic;
using System.Xml;

using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
	/// <summary>
	/// Hands out the product's objects for a named context. What a name stands for in a context is read once from
	/// the broker table (BrokerTable.xml, shipped in the library): each entry maps a name and a context to the full
	/// name of a class, of which every request gets a new instance.
	/// </summary>
	public class Broker
	{
		private static readonly Dictionary<string, Broker> brokers = new Dictionary<string, Broker>();
		private static Dictionary<string, string> classNames;

		private readonly string context;

		private Broker(string theContext)
		{
			context = theContext;
		}

		/// <summary>
		/// The broker of the context, made on first use.
		/// </summary>
		public static Broker GetBroker(string context)
		{
			lock (brokers)
			{
				Broker broker;
				if (!brokers.TryGetValue(context, out broker))
				{
					broker = new Broker(context);
					brokers[context] = broker;
				}
				return broker;
			}
		}

		/// <summary>
		/// A new instance of what the name stands for in the context.
		/// </summary>
		public static object CreateInstance(string name, string context)
		{
			return GetBroker(context).CreateInstance(name);
		}

		/// <summary>
		/// A new instance of what the name stands for in this broker's context; FailException when the broker table
		/// has no entry for it.
		/// </summary>
		public object CreateInstance(string name)
		{
			string className = GetClassName(name, context);
			if (className == null)
				throw new FailException("the broker table has no class for " + name + " in context " + context);
			return Factory.CreateInstance(className);
		}

		/// <summary>
		/// The full name of the class the name stands for in the context, null when the broker table has none.
		/// </summary>
		internal static string GetClassName(string name, string context)
		{
			string className;
			return ClassNames.TryGetValue(context + "/" + name, out className) ? className : null;
		}

		private static Dictionary<string, string> ClassNames
		{
			get
			{
				lock (brokers)
				{
					if (classNames == null)
					{
						Dictionary<string, string> table = new Dictionary<string, string>();
						XmlDocument document = new XmlDocument();
						using (var xml = typeof(Broker).Assembly.GetManifestResourceStream("BrokerTable.xml"))
							document.Load(xml);
						foreach (XmlElement entry in document.DocumentElement.GetElementsByTagName("Entry"))
							table[entry.GetAttribute("context") + "/" + entry.GetAttribute("name")] = entry.GetAttribute("class");
						classNames = table;
					}
					return classNames;
				}
			}
		}
	}
}
