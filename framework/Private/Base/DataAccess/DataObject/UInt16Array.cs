using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The elements of a 16-bit unsigned integer value (US).
	/// </summary>
	public class UInt16Array : ArrayValue<ushort>, IUInt16
	{
		public UInt16Array(ushort[] theValues) : base(theValues)
		{
		}
	}
}
