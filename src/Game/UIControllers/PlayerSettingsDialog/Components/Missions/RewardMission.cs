namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
	// A reward mission of the missions list (instances.base.<missions>.<missionId>); its category
	// (type.category) tells scripted and combat missions from the others.
	public class RewardMission
	{
		public static class RewardMissionType
		{
			public const string COMBAT = "combat";
			public const string SCRIPT = "script";
		}
	}
}
