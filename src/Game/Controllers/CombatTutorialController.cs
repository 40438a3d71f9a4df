/*
 * Subclasses CombatController without adding behaviour. Its constructor only forwards the battle
 * comms and state listener to the base.
 */
using Game.Comms.Combat;
using Game.Controllers;
using Game.Controllers.Combat;

using Lib.Core.Utils;

namespace Game.Controllers
{
	public class CombatTutorialController : CombatController
	{
		// ------------------------------------------------------------------------------
		public CombatTutorialController (IBattleComms battleComms, IBattleStateListener stateListener) : base(battleComms, stateListener)
		{
		}
	}
}
