namespace Game.UIControllers.Bookmarks
{
	// One line of the recent attackers list (bookmarks panel and HUD): the battle, the attacker
	// and how often they attacked.
	public class RecentAttackerData
	{
		public string battleId;
		public string playerId;
		public string playerName;
		/// <summary>
		/// -1 when the context node has no attack count.
		/// </summary>
		public int timesAttacked;
	}
}
