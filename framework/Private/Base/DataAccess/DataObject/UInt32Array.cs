using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The elements of a 32-bit unsigned integer value (UL, AT).
	/// </summary>
	public class UInt32Array : ArrayValue<uint>, IUInt32, IUInt32Array
	{
		public UInt32Array(uint[] theValues) : base(theValues)
		{
		}
	}
}
