using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataAttribute;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	/// <summary>
	/// A typed view of a data object: every property reads from and writes straight to the object.
	/// </summary>
	public abstract class DataObjectModel
	{
		/// <summary>the object type a new object of the model is made as, and a wrapped one must be a kind of</summary>
		protected internal abstract string ObjectType { get; }

		public IDataObject DataObject { get; internal set; }

		protected string GetString(uint tag)
		{
			return DAIUtil.GetStringValue(DataObject, tag);
		}

		protected void SetString(uint tag, string value)
		{
			DataItemsFactoryUtil.SetIString(DataObject, tag, value);
		}

		/// <summary>
		/// The items of the sequence as models, in a list that writes each change back; null when absent.
		/// </summary>
		protected IList<T> GetModels<T>(uint tag) where T : DataObjectModel, new()
		{
			IDataObject[] items = DAIUtil.GetDataObjectArrayValue(DataObject, tag);
			return items == null ? null : new DataObjectModelList<T>(this, tag, items.Select(item => new T { DataObject = item }));
		}

		/// <summary>
		/// Writes the models' objects as the items of the sequence.
		/// </summary>
		protected internal void SetModels<T>(uint tag, IEnumerable<T> models) where T : DataObjectModel
		{
			((IDataObjectWriteAccess)DataObject).SetDataObject(tag, ValueKind.DataObjectArray, AttributeVr.SQ, models.Select(model => model.DataObject).ToArray());
		}
	}
}
