using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection
{
	/// <summary>
	/// A data view whose objects a query restricts.
	/// </summary>
	public interface IDataViewQuery
	{
		void SetDataQuery(IDataQuery query);
	}
}
