using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The elements of a floating-point value (DS, FD).
	/// </summary>
	public class DoubleArray : ArrayValue<double>, IDouble, IDoubleArray
	{
		public DoubleArray(double[] theValues) : base(theValues)
		{
		}
	}
}
