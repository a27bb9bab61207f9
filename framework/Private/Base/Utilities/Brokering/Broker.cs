namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
	/// <summary>
	/// Hands out the product's objects for a named context.
	/// </summary>
	public class Broker
	{
	}
}
