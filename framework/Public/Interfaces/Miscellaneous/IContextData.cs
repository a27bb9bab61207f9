using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
	/// <summary>
	/// A plug-in that takes the input parameters of the task it works for.
	/// </summary>
	public interface IContextData
	{
		IDataObject ContextData { set; }
	}
}
