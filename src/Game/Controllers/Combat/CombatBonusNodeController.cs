/*
 * Exposes a bonus node's charge to the view through its context: Init seeds default context
 * values, and each ModuleState sets "cur" to one minus the node's health.
 */
using Game.Controllers.Interfaces;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Combat
{
	public class CombatBonusNodeController : CombatGridPositionalController
	{
		public CombatBonusNodeController() : base() {

		}
		public override void Init (CombatController controller, string contextStr)
		{
			base.Init (controller, contextStr);
			Context context = CurrentContext;
			context["depleting"] = 0;
			context["curPow"] = 0;
			context["cur"] = 1f;
			context["rem"] = 0f;
			context["depleted"] = 0;
		}

		public void ProcessState(game.combat.comms.ModuleState state) {
			// Inverts health, so a health of 0.25 gives cur 0.75.
			CurrentContext["cur"] = 1f - state.entity.health;
		}
	}
}
