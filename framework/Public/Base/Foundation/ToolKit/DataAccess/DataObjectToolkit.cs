using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
	public static class DataObjectToolkit
	{
		/// <summary>
		/// The value of the attribute: IDataObjectArray for a sequence, IString for a string; null when the object
		/// or the attribute is absent or the attribute has no value (the same as DAIUtil.GetAttributeValue).
		/// </summary>
		public static IDataAttributeValue GetAttributeValue(IDataObject dataObject, uint tag)
		{
			return DAIUtil.GetAttributeValue(dataObject, tag);
		}

		/// <summary>
		/// A deep copy of the object, made by the factory (the default one when null), without the attributes
		/// whose tags are excluded.
		/// </summary>
		public static IDataObject CopyDataObject(IDataObject source, IDataObjectFactory factory, IDataDictionary dictionary, ICollection<uint> excludeTags)
		{
			IDataObject copy = factory == null ? DataItemsFactoryUtil.CreateDataObject(source.Type, dictionary, null) : factory.CreateDataObject(source.Type);
			foreach (uint tag in source.AttributeTags)
			{
				if (excludeTags == null || !excludeTags.Contains(tag))
					((IDataObjectModify)copy).AddAttribute(DICOMCodecUtils.CopyDataAttribute(source.GetAttribute(tag)));
			}
			return copy;
		}
	}
}
