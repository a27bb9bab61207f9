using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
	/// <summary>
	/// Converts a data object from one form to another.
	/// </summary>
	public interface IConversion
	{
		/// <summary>the converted object, which may be the object given, converted in place</summary>
		IDataObject Convert(IDataObject dataObject);
	}
}
