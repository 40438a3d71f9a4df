namespace Lib.Engine.Event
{
	/// <summary>
	/// Keyboard shortcuts that UI dialogs handle themselves, as the action numbers the game's key
	/// maps (GameInputMap, ACTION_TYPE) produce.
	/// </summary>
	public enum KeyboardInputAction
	{
		SelectAll = (int)global::GameInputMap.ACTION_TYPE.SelectAll,
	}
}
