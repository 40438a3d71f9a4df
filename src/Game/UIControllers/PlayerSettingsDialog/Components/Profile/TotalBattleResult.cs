/*
 * Holds the labels for one opponent summary. HasOpponent(true) shows the name, id and attack-count
 * labels and hides the no-opponent label, and false does the reverse.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Logging;

using Game.Entity;
using Game.Utils;
using Game.UIControllers.Common;

using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
	public class TotalBattleResult : MonoBehaviour 
	{
		public UILabel mOpponentName;
		public UILabel mOpponentId;
		public UILabel mTotalSuccessfulAttacks;
		public UILabel mNoOpponent;
		
		public void HasOpponent(bool hasOpponent)
		{
			NGUITools.SetActive(mOpponentName.gameObject, hasOpponent);
			NGUITools.SetActive(mOpponentId.gameObject, hasOpponent);
			NGUITools.SetActive(mTotalSuccessfulAttacks.gameObject, hasOpponent);
			NGUITools.SetActive(mNoOpponent.gameObject, !hasOpponent);
		}
	}
}
