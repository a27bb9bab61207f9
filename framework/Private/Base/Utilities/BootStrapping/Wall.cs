/*
 * Answers boolean boot settings, either at the top level by key or inside a named section. They
 * come from BootSettings.xml in the directory of the assembly's CodeBase, loaded on first use and
 * kept in a static field. Without the file an empty BootSettings root is loaded, so every lookup
 * returns its default.
 */
using System;
using System.IO;
using System.Xml;

namespace Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping
{
	/// <summary>
	/// The boot settings, read once from BootSettings.xml beside the library. A missing file, section or key gives
	/// the default.
	/// </summary>
	public static class Wall
	{
		private static XmlDocument settings;

		public static bool RootGetBoolean(string key, bool defaultValue)
		{
			return GetBoolean("/BootSettings/Setting[@key='" + key + "']", defaultValue);
		}

		public static bool RootGetBoolean(string section, string key, bool defaultValue)
		{
			return GetBoolean("/BootSettings/Section[@name='" + section + "']/Setting[@key='" + key + "']", defaultValue);
		}

		private static bool GetBoolean(string path, bool defaultValue)
		{
			XmlElement setting = (XmlElement)Settings.SelectSingleNode(path);
			// XmlConvert.ToBoolean accepts only true, false, 1 or 0, so a value of TRUE throws
			// FormatException.
			return setting == null ? defaultValue : XmlConvert.ToBoolean(setting.GetAttribute("value"));
		}

		private static XmlDocument Settings
		{
			get
			{
				if (settings == null)
				{
					XmlDocument document = new XmlDocument();
					string directory = Path.GetDirectoryName(new Uri(typeof(Wall).Assembly.CodeBase).LocalPath);
					string file = Path.Combine(directory, "BootSettings.xml");
					if (File.Exists(file))
						document.Load(file);
					else
						document.LoadXml("<BootSettings />");
					settings = document;
				}
				return settings;
			}
		}
	}
}
