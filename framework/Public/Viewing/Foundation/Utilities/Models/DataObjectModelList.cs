using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	/// <summary>
	/// The models of the items of a sequence; each change of the list is written back to the sequence.
	/// </summary>
	internal class DataObjectModelList<T> : Collection<T> where T : DataObjectModel
	{
		private readonly DataObjectModel owner;
		private readonly uint tag;

		public DataObjectModelList(DataObjectModel owner, uint tag, IEnumerable<T> models) : base(new List<T>(models))
		{
			this.owner = owner;
			this.tag = tag;
		}

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			owner.SetModels(tag, Items);
		}

		protected override void SetItem(int index, T item)
		{
			base.SetItem(index, item);
			owner.SetModels(tag, Items);
		}

		protected override void RemoveItem(int index)
		{
			base.RemoveItem(index);
			owner.SetModels(tag, Items);
		}

		protected override void ClearItems()
		{
			base.ClearItems();
			owner.SetModels(tag, Items);
		}
	}
}
