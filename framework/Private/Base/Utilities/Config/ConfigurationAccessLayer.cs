using System.Globalization;
using System.Xml;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
	/// <summary>
	/// The system configuration, read from SystemConfiguration.xml (shipped in the library): each system attribute,
	/// by its tag, is a data object of string values by their tags; several values are separated by a backslash.
	/// </summary>
	public class ConfigurationAccessLayer
	{
		private XmlDocument configuration;

		/// <summary>
		/// A new data object holding the system attribute; null when it is not configured, or NotPresentException
		/// when it must be.
		/// </summary>
		public object GetSystemAttribute(uint attributeId, bool mustBePresent)
		{
			XmlElement attribute = (XmlElement)Configuration.SelectSingleNode(
				"/SystemConfiguration/SystemAttribute[@tag='" + attributeId.ToString("X8", CultureInfo.InvariantCulture) + "']");
			if (attribute == null)
			{
				if (mustBePresent)
					throw new NotPresentException("the system attribute " + attributeId.ToString("X8", CultureInfo.InvariantCulture) + " is not configured");
				return null;
			}
			IDataObject value = DataItemsFactoryUtil.CreateIDataObject(null);
			foreach (XmlElement setting in attribute.GetElementsByTagName("Value"))
			{
				uint tag = uint.Parse(setting.GetAttribute("tag"), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				((IDataObjectWriteAccess)value).SetString(tag, ValueKind.StringArray, Public.Base.Foundation.ToolKit.Dictionary.Dictionary.ZENNETODictionary.GetVr(tag),
					setting.InnerText.Split('\\'));
			}
			return value;
		}

		private XmlDocument Configuration
		{
			get
			{
				if (configuration == null)
				{
					XmlDocument document = new XmlDocument();
					using (var xml = typeof(ConfigurationAccessLayer).Assembly.GetManifestResourceStream("SystemConfiguration.xml"))
						document.Load(xml);
					configuration = document;
				}
				return configuration;
			}
		}
	}
}
