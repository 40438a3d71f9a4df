using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Game.Controllers.Managers
{
	// Answers questions about the player's battle log for the profile page: the nemesis (the opponent
	// who has beaten the player's base most often), the dominated player (the one the player has beaten
	// most often as attacker), and the latest battle against each. It reads the BattleResult instances
	// of the player's base (context: attackerId, winnerId, loserId, winner, loser), so it always
	// reflects the log the base has loaded; the game recreates it when it reconnects.
	public class BattleResultManager : Singleton<BattleResultManager>
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BattleResultManager));

		// the opponent who has attacked the player successfully most often; the most recent such
		// attacker wins a tie. Null when nobody has.
		public string GetNemisis()
		{
			return MostFrequentOpponent(false);
		}

		// the player the local player has attacked successfully most often. Null when there is none.
		public string GetDominating()
		{
			return MostFrequentOpponent(true);
		}

		public BattleResultController GetMostRecentSummaryOfAttackByOpponentId(string opponentId)
		{
			BattleResultController latest = null;
			foreach (BattleResultController result in Results())
			{
				string attackerId = Value(result, "attackerId");
				if (attackerId == opponentId && attackerId != UserId)
				{
					latest = result;
				}
			}
			return latest;
		}

		public BattleResultController GetMostRecentSummaryOfAttackByPlayerAgainst(string opponentId)
		{
			BattleResultController latest = null;
			foreach (BattleResultController result in Results())
			{
				if (Value(result, "attackerId") == UserId && OpponentId(result) == opponentId)
				{
					latest = result;
				}
			}
			return latest;
		}

		public int GetNumOfSucessfullAttacksByOpponentAgainstPlayer(string opponentId)
		{
			int count = 0;
			foreach (BattleResultController result in Results())
			{
				string attackerId = Value(result, "attackerId");
				if (attackerId == opponentId && attackerId != UserId && Value(result, "winnerId") == attackerId)
				{
					count++;
				}
			}
			return count;
		}

		public int GetNumOfSuccessfulAttacksByPlayerAgainst(string opponentId)
		{
			int count = 0;
			foreach (BattleResultController result in Results())
			{
				if (Value(result, "attackerId") == UserId && Value(result, "winnerId") == UserId && OpponentId(result) == opponentId)
				{
					count++;
				}
			}
			return count;
		}

		// byPlayer: successful attacks by the player (counted per defender); otherwise successful attacks
		// on the player (counted per attacker)
		private string MostFrequentOpponent(bool byPlayer)
		{
			Dictionary<string, int> counts = new Dictionary<string, int>();
			string best = null;
			int bestCount = 0;
			foreach (BattleResultController result in Results())
			{
				string attackerId = Value(result, "attackerId");
				if (attackerId == null || Value(result, "winnerId") != attackerId || (attackerId == UserId) != byPlayer)
				{
					continue;
				}
				string opponentId = OpponentId(result);
				if (string.IsNullOrEmpty(opponentId))
				{
					continue;
				}
				int count;
				counts.TryGetValue(opponentId, out count);
				counts[opponentId] = ++count;
				// results come oldest first, so ">=" lets the latest opponent win a tie
				if (count >= bestCount)
				{
					best = opponentId;
					bestCount = count;
				}
			}
			return best;
		}

		// the player's battle results, oldest first (instance ids grow with time)
		private List<BattleResultController> Results()
		{
			BaseController baseController = Singleton<RootView>.Inst.BaseControl;
			if (baseController == null)
			{
				log.Warn("No base loaded: the battle log is empty");
				return new List<BattleResultController>();
			}
			List<BattleResultController> results = baseController.FindAllObjectsOf<BattleResultController>();
			results.RemoveAll(r => r.CurrentContext == null);
			results.Sort((a, b) => InstanceNumber(a).CompareTo(InstanceNumber(b)));
			return results;
		}

		private static long InstanceNumber(BattleResultController result)
		{
			long number;
			return long.TryParse(result.Id, out number) ? number : long.MaxValue;
		}

		// the other side of the battle, seen from the player
		private static string OpponentId(BattleResultController result)
		{
			string attackerId = Value(result, "attackerId");
			if (attackerId != UserId)
			{
				return attackerId;
			}
			string winnerId = Value(result, "winnerId");
			return winnerId == UserId ? Value(result, "loserId") : winnerId;
		}

		private static string Value(BattleResultController result, string key)
		{
			string value;
			if (result.CurrentContext != null && result.CurrentContext.TryGetValue(key, out value))
			{
				return value;
			}
			return null;
		}

		private static string UserId
		{
			get { return Singleton<global::Game.Config>.Inst.USER_ID; }
		}
	}
}
