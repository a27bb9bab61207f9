using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	/// <summary>
	/// A data dictionary read from its XML form: the VR of each attribute and the type each object type is a kind of.
	/// </summary>
	public class DataDictionary : IDataDictionary, IGetNestedObjectTypeDefinition
	{
		/// <summary>the DICOM VRs in the order of the VR index used by the stored VR information</summary>
		private static readonly string[] VrNames = {
			"AE", "AS", "AT", "CS", "DA", "DS", "DT", "FL", "FD", "IS", "LO", "LT", "OB",
			"OW", "PN", "SH", "SL", "SQ", "SS", "ST", "TM", "UI", "UL", "UN", "US", "UT" };

		private const int UnknownVr = 23;

		private readonly Dictionary<uint, int> vrs = new Dictionary<uint, int>();
		private readonly Dictionary<string, string> kindOf = new Dictionary<string, string>();
		private readonly Dictionary<string, ObjectTypeDefinition> definitions = new Dictionary<string, ObjectTypeDefinition>();

		public DataDictionary(Stream xml)
		{
			XmlDocument document = new XmlDocument();
			document.Load(xml);

			foreach (XmlElement attribute in document.DocumentElement.GetElementsByTagName("Attribute"))
			{
				uint tag = uint.Parse(attribute.GetAttribute("tag"), NumberStyles.HexNumber);
				vrs[tag] = Array.IndexOf(VrNames, attribute.GetAttribute("vr"));
			}
			foreach (XmlElement objectType in document.DocumentElement.GetElementsByTagName("ObjectType"))
			{
				string baseType = objectType.GetAttribute("kindOf");
				kindOf[objectType.GetAttribute("name")] = baseType.Length == 0 ? null : baseType;
				ReadDefinition(objectType);
			}
		}

		/// <summary>
		/// The definition of an object type with an attribute list: attributes="tag tag ...", and nested="true"
		/// for a sequence-item or macro type.
		/// </summary>
		private void ReadDefinition(XmlElement objectType)
		{
			string attributes = objectType.GetAttribute("attributes");
			if (attributes.Length == 0)
				return;
			ObjectTypeDefinition definition = new ObjectTypeDefinition(objectType.GetAttribute("nested") == "true");
			foreach (string tag in attributes.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				definition.Add(new AttributeDefinition(uint.Parse(tag, NumberStyles.HexNumber)));
			definitions[objectType.GetAttribute("name")] = definition;
		}

		public IDataObjectTypeDefinition GetObjectTypeDefinition(string objectType)
		{
			return GetDefinition(objectType, false);
		}

		public IDataObjectTypeDefinition GetNestedObjectTypeDefinition(string objectType)
		{
			return GetDefinition(objectType, true);
		}

		private IDataObjectTypeDefinition GetDefinition(string objectType, bool nested)
		{
			ObjectTypeDefinition definition;
			return definitions.TryGetValue(objectType, out definition) && definition.IsNested == nested ? definition : null;
		}

		/// <summary>
		/// The VR index of the attribute, UN when the dictionary does not know it.
		/// </summary>
		public int GetVr(uint tag)
		{
			int vr;
			return vrs.TryGetValue(tag, out vr) && vr >= 0 ? vr : UnknownVr;
		}

		/// <summary>
		/// True when objectType is baseType or, following the kind-of chain, a kind of it.
		/// </summary>
		public bool IsKindOf(string objectType, string baseType)
		{
			for (string type = objectType; type != null; )
			{
				if (type == baseType)
					return true;
				if (!kindOf.TryGetValue(type, out type))
					return false;
			}
			return false;
		}
	}
}
