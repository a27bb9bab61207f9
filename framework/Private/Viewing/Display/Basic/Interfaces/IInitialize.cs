using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces
{
	/// <summary>
	/// A display component set up through its control model.
	/// </summary>
	public interface IInitialize
	{
		/// <summary>the data object holding the component's settings (view mode, border, offset)</summary>
		IDataObject ControlModel { get; }
	}
}
