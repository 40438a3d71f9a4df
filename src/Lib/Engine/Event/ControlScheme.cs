using System.Collections.Generic;

namespace Lib.Engine.Event
{
	/// <summary>
	/// One set of key maps (mouse, touch, keyboard...) that InputMap can switch to; context holds the texts the UI shows for it.
	/// </summary>
	public struct ControlScheme
	{
		public int schemeId;
		public List<KeyMap> keyMaps;
		public ControlSchemeContextData context;
	}
}
