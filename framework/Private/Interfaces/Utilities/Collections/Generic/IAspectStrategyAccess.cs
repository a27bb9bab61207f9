using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.Collections.Generic
{
	/// <summary>
	/// Hands out strategies that take over the handling of an aspect of a presentation state, by its tag.
	/// </summary>
	public interface IAspectStrategyAccess<TStrategy>
	{
		/// <summary>the contexts in which a strategy handles the aspect; null when none does</summary>
		IEnumerable<object> GetAspectStrategyContexts(uint aspectTag);

		TStrategy GetStrategy(uint aspectTag, object context);
	}
}
