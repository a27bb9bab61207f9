namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// A data dictionary that knows modules: named groups of attributes.
	/// </summary>
	public interface IDataDictionaryModule
	{
		/// <summary>the module of the name, null when the dictionary has none</summary>
		IDataModuleDefinition GetModuleDefinition(string moduleName);
	}
}
