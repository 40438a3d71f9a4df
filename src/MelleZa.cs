/// <summary>
/// The game's key bindings for the views' shortcuts, as the action numbers the game's key maps
/// (GameInputMap, ACTION_TYPE) produce.
/// </summary>
public static class MelleZa
{
	public enum KeyBindingConstants
	{
		// The number keys: select the fleet tab of that number.
		SELECT_FLEET_1 = (int)GameInputMap.ACTION_TYPE.SelectFleetTab,
		// Q, W, E, R: press the context menu's buttons in slot order.
		ACTION_CONTEXT_MENU_TRIGGER_1 = (int)GameInputMap.ACTION_TYPE.SelectContextButton1,
		ACTION_CONTEXT_MENU_TRIGGER_2 = (int)GameInputMap.ACTION_TYPE.SelectContextButton2,
		ACTION_CONTEXT_MENU_TRIGGER_3 = (int)GameInputMap.ACTION_TYPE.SelectContextButton3,
		ACTION_CONTEXT_MENU_TRIGGER_4 = (int)GameInputMap.ACTION_TYPE.SelectContextButton4,
		// Backspace, or the device's back button: close the dialog or go back a view.
		BACK = (int)GameInputMap.ACTION_TYPE.GoBackDialog,
	}
}
