namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// An attribute with its tag, taken from one data object to be added to another.
	/// </summary>
	public interface IDataAttribute
	{
		/// <summary>
		/// The number of elements in the attribute's value; PMSRepresentation gives their kind.
		/// </summary>
		int NrOfElements { get; }

		/// <summary>the value-kind code of the stored VR information (see AttributeRepresentation)</summary>
		int PMSRepresentation { get; }
	}
}
