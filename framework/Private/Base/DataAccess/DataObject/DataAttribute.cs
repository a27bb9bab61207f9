using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// One attribute of a data object: its tag, its stored VR information and its value.
	/// </summary>
	public class DataAttribute : IDataAttribute
	{
		public DataAttribute(uint tag, int valueKind, int vr, AttributeValue value)
		{
			Tag = tag;
			ValueKind = valueKind;
			Vr = vr;
			Value = value;
		}

		public uint Tag { get; private set; }

		public int ValueKind { get; private set; }

		public int Vr { get; private set; }

		public AttributeValue Value { get; private set; }

		/// <summary>the number of values, 0 for an attribute without value</summary>
		public int NrOfElements
		{
			get { return Value == null ? 0 : Value.NrOfElements; }
		}

		public int PMSRepresentation
		{
			get { return ValueKind; }
		}
	}
}
