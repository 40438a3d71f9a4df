using game.combat.comms.client;
using Lib.Core.Logging;

namespace Game.Comms.Combat
{
	/// <summary>Battle comms for a battle nobody can give orders in (a replay): orders are dropped.</summary>
	public sealed class NullBattleComms : IBattleComms
	{
		private static Logger log = Log.GetLoggerForClass(typeof(NullBattleComms));

		public void SendCommand(Command command)
		{
			log.Info("Command ignored: no battle connection");
		}

		public void SendNextTutorialStep()
		{
			log.Info("Tutorial step ignored: no battle connection");
		}

		public void SendNextTutorialStepID(int id)
		{
			log.Info("Tutorial step ", id, " ignored: no battle connection");
		}

		public void SetAIMode(uint mode)
		{
			log.Info("AI mode ", mode, " ignored: no battle connection");
		}
	}
}
