using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model
{
	/// <summary>
	/// The grey-level pipeline of an image as one function.
	/// </summary>
	public abstract class LutModel
	{
		/// <summary>
		/// The display value (0 to 1) of each stored pixel value, the stored values spread over 0 to 1.
		/// </summary>
		public abstract SampledFunction LutFunction { get; }
	}
}
