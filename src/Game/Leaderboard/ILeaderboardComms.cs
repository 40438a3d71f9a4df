namespace Game.Leaderboard
{
	/// <summary>Sends leaderboard queries to a map's service.</summary>
	public interface ILeaderboardComms
	{
		void RequestLeaderBoard(int mapId, string query);
	}
}
