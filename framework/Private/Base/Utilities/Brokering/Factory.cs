using System;
using System.Linq;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
	/// <summary>
	/// Makes objects of classes known by their configured name.
	/// </summary>
	public static class Factory
	{
		private static readonly ConfigurationAccessLayer configurationAccessLayer = new ConfigurationAccessLayer();

		/// <summary>
		/// The system configuration.
		/// </summary>
		public static ConfigurationAccessLayer ConfigurationAccessLayer
		{
			get { return configurationAccessLayer; }
		}

		/// <summary>
		/// A new instance, made with the constructor without arguments, of the class with the name: a full class
		/// name, searched in the loaded assemblies, or an assembly-qualified one, or a name the broker table gives a
		/// class for in the context DEFAULT. FailException when no class has it.
		/// </summary>
		public static object CreateInstance(string className)
		{
			// Type.GetType alone finds only assembly-qualified names and types of the calling
			// assembly or mscorlib; for any other name, every loaded assembly is searched and the
			// first match wins.
			Func<string, Type> find = name => Type.GetType(name)
				?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name)).FirstOrDefault(found => found != null);
			Type type = find(className);
			// The broker table is consulted only when the name itself finds no class.
			string configuredClassName = type == null ? Broker.GetClassName(className, "DEFAULT") : null;
			if (configuredClassName != null)
				type = find(configuredClassName);
			if (type == null)
				throw new FailException("no class is named " + className);
			// Throws for a class that lacks a public constructor without arguments.
			return Activator.CreateInstance(type);
		}
	}
}
