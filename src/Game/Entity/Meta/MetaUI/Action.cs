namespace Game.Entity.Meta.MetaUI
{
	// The input actions the meta map's action node reacts to, as the action numbers the game's key maps
	// (GameInputMap.ACTION_TYPE) produce: the node activates when a drag starts on it, follows the drag,
	// and on release sets the target or the move position; taps and clicks on it pass through to the map.
	public static class Action
	{
		public const int SINGLE_DRAG_START = (int)global::GameInputMap.ACTION_TYPE.ActivateMetaNode;
		public const int SINGLE_DRAG = (int)global::GameInputMap.ACTION_TYPE.MetaObjectDrag;
		public const int DRAG = (int)global::GameInputMap.ACTION_TYPE.CombatObjectDrag;
		public const int PRESS_DRAG = (int)global::GameInputMap.ACTION_TYPE.Deactivate;
		public const int SINGLE_TAP = (int)global::GameInputMap.ACTION_TYPE.Select;
		public const int SINGLE_CLICK = (int)global::GameInputMap.ACTION_TYPE.DefaultActionSelect;
	}
}
