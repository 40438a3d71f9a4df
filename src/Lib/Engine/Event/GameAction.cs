namespace Lib.Engine.Event
{
	/// <summary>
	/// Actions that base-view entities react to, as the action numbers the game's key maps
	/// (GameInputMap, ACTION_TYPE) produce.
	/// </summary>
	public enum GameAction
	{
		// A click (left button or tap) on an object, the same action the views select with.
		left_clipped_shot = (int)global::GameInputMap.ACTION_TYPE.Select,
	}
}
