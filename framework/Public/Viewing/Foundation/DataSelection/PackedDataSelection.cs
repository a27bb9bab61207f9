using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.DataSelection
{
	/// <summary>
	/// A data selection of the objects themselves ("PackedDataSelection" in the broker table).
	/// </summary>
	public class PackedDataSelection : IPackedDataSelection, IDataViewFactory
	{
		public IDataObject[] SourceData { get; set; }

		public IDataView CreateDataView(IDataQuery query)
		{
			PackedDataView view = new PackedDataView(SourceData);
			if (query != null)
				view.SetDataQuery(query);
			return view;
		}
	}
}
