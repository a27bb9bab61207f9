/*
 * Base of the typed attribute values; it declares only their element count.
 */
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	public interface IDataAttributeValue
	{
		int NrOfElements { get; }
	}
}
