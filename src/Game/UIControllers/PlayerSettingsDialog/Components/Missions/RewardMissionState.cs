namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
	// The states of a reward mission as the server writes them ("state"): offered, seen by the
	// player, done and waiting to be collected.
	public static class RewardMissionState
	{
		public const string VISIBLE = "visible";
		public const string READ = "read";
		public const string COMPLETE = "complete";
	}
}
