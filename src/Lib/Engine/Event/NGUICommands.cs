namespace Lib.Engine.Event
{
	/// <summary>
	/// UI commands the entity mode reacts to, as the action numbers of the game's key maps.
	/// </summary>
	public enum NGUICommands
	{
		FingerUp = (int)global::GameInputMap.ACTION_TYPE.Deactivate,
		GoBackCommand = (int)global::GameInputMap.ACTION_TYPE.GoBackDialog,
	}
}
