using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection
{
	/// <summary>
	/// A data selection that makes views of itself.
	/// </summary>
	public interface IDataViewFactory
	{
		/// <summary>a new view of the selection, restricted by the query (none when null)</summary>
		IDataView CreateDataView(IDataQuery query);
	}
}
