using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The elements of a 16-bit signed integer value (SS).
	/// </summary>
	public class Int16Array : ArrayValue<short>, IInt16Array, IInt16
	{
		public Int16Array(short[] theValues) : base(theValues)
		{
		}
	}
}
