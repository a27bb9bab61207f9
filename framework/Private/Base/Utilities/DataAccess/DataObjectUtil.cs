using System;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	public static class DataObjectUtil
	{
		/// <summary>the bit of attributeGroups for the standard attributes (even group number)</summary>
		public const int StandardAttributes = 0x01;

		/// <summary>the bit of attributeGroups for the private attributes (odd group number)</summary>
		public const int PrivateAttributes = 0x02;

		/// <summary>
		/// Copies into the target the source's attributes that belong to the object type and to the groups asked
		/// for. keepPresent leaves the target's own attributes as they are; shareValues hands over the source's
		/// attributes themselves instead of deep copies. A null dictionary or broker stands for the default.
		/// </summary>
		public static void CopyAttributes(IDataObject source, IDataObject target, IDataObjectTypeDefinition typeDefinition, IDataDictionary dictionary,
			bool keepPresent, bool shareValues, int attributeGroups, Broker broker)
		{
			foreach (uint tag in source.AttributeTags)
			{
				int group = ((tag >> 16) & 1) == 0 ? StandardAttributes : PrivateAttributes;
				if ((attributeGroups & group) == 0 || !typeDefinition.AttributeDefinitions.Any(definition => definition.Tag == tag) || (keepPresent && target.HasAttribute(tag)))
					continue;
				IDataAttribute attribute = source.GetAttribute(tag);
				((IDataObjectModify)target).AddAttribute(shareValues ? attribute : DICOMCodecUtils.CopyDataAttribute(attribute));
			}
		}

		/// <summary>
		/// True when the two objects have the same attributes with equal values, items compared the same way; the
		/// attributes of the tag left out are not compared, at every level.
		/// </summary>
		public static bool EqualsByValue(IDataObject first, IDataObject second, uint leftOutTag)
		{
			uint[] tags = first.AttributeTags.Where(tag => tag != leftOutTag).ToArray();
			if (!tags.SequenceEqual(second.AttributeTags.Where(tag => tag != leftOutTag)))
				return false;
			foreach (uint tag in tags)
			{
				Array firstValues = ValuesOf(first, tag);
				Array secondValues = ValuesOf(second, tag);
				if (firstValues.Length != secondValues.Length)
					return false;
				for (int i = 0; i < firstValues.Length; i++)
				{
					object firstValue = firstValues.GetValue(i);
					object secondValue = secondValues.GetValue(i);
					bool equal = firstValue is IDataObject && secondValue is IDataObject
						? EqualsByValue((IDataObject)firstValue, (IDataObject)secondValue, leftOutTag) : Equals(firstValue, secondValue);
					if (!equal)
						return false;
				}
			}
			return true;
		}

		private static Array ValuesOf(IDataObject dataObject, uint tag)
		{
			AttributeValue value = (AttributeValue)dataObject.GetAttributeValue(tag);
			return value == null ? new object[0] : value.Elements;
		}
	}
}
