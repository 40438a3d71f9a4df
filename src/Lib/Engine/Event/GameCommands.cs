namespace Lib.Engine.Event
{
	/// <summary>
	/// Game-wide commands the entity mode reacts to, as the action numbers of the game's key maps.
	/// </summary>
	public enum GameCommands
	{
		MultiSelectStars = (int)global::GameInputMap.ACTION_TYPE.SelectMultiMetaObjects,
	}
}
