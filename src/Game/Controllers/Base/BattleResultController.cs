using Lib.Core.Utils;

namespace Game.Controllers.Base
{
	// The summary of a battle the player took part in (the battle log): who attacked, who won,
	// and the names of the winner and the loser.
	public class BattleResultController : BaseObjectController
	{
		// the name of the other side of the battle, seen from the local player
		public string OpponentName
		{
			get
			{
				string winnerId, name;
				if (CurrentContext == null)
				{
					return string.Empty;
				}
				CurrentContext.TryGetValue("winnerId", out winnerId);
				bool localPlayerWon = winnerId != null && winnerId == Singleton<global::Game.Config>.Inst.USER_ID;
				if (CurrentContext.TryGetValue(localPlayerWon ? "loser" : "winner", out name) && name != null)
				{
					return name;
				}
				return string.Empty;
			}
		}
	}
}
