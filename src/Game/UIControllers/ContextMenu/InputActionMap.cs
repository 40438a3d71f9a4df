namespace Game.UIControllers.ContextMenu
{
	/// <summary>
	/// The keys that press the context menu's buttons, in slot order, as the action numbers the
	/// game's key maps (GameInputMap, ACTION_TYPE) produce.
	/// </summary>
	public enum InputActionMap
	{
		PrimaryContextMenuButton = (int)global::GameInputMap.ACTION_TYPE.SelectContextButton1,
		SecondaryContextMenuButton = (int)global::GameInputMap.ACTION_TYPE.SelectContextButton2,
		TertiaryContextMenuButton = (int)global::GameInputMap.ACTION_TYPE.SelectContextButton3,
		AlternateContextMenuButton = (int)global::GameInputMap.ACTION_TYPE.SelectContextButton4,
	}
}
