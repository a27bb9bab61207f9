using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Config
{
	/// <summary>
	/// A job that takes a data object of input parameters from its host before it is initialized.
	/// </summary>
	public interface IInParamsConfiguration
	{
		/// <summary>the input parameters of the job</summary>
		IDataObject InParamsData { get; set; }
	}
}
