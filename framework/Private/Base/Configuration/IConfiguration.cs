using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Configuration
{
	/// <summary>
	/// A component that carries its configuration, e.g. a repository connection.
	/// </summary>
	public interface IConfiguration
	{
		/// <summary>the configuration: one attribute per setting</summary>
		IDataObject ConfigurationData { get; }
	}
}
