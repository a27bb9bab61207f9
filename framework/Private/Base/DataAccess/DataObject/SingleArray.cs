/*
 * Holds the elements of a 32-bit floating-point value as a float array.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	public class SingleArray : ArrayValue<float>, ISingleArray
	{
		public SingleArray(float[] theValues) : base(theValues)
		{
		}
	}
}
