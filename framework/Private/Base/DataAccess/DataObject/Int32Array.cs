using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The elements of a 32-bit signed integer value (IS, SL).
	/// </summary>
	public class Int32Array : ArrayValue<int>, IInt32, IInt32Array
	{
		public Int32Array(int[] theValues) : base(theValues)
		{
		}
	}
}
