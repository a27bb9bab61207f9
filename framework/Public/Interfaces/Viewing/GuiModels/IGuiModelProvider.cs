using System.Collections.Generic;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.GuiModels
{
	/// <summary>
	/// Something that offers GUI models (actions and the like) by name.
	/// </summary>
	public interface IGuiModelProvider
	{
		IDictionary<string, object> GuiModels { get; }
	}
}
