using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
	/// <summary>
	/// A data object that can be told which data dictionary its attributes and type follow.
	/// </summary>
	public interface ISetDictionary
	{
		IDataDictionary Dictionary { set; }
	}
}
