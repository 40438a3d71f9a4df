using game.combat.comms.client;

namespace Game.Comms.Combat
{
	/// <summary>Sends a player's orders to the battle.</summary>
	public interface IBattleComms
	{
		void SendCommand(Command command);
		void SendNextTutorialStep();
		/// <summary>
		/// Same as SendNextTutorialStep, but names the step by id.
		/// </summary>
		void SendNextTutorialStepID(int id);
		void SetAIMode(uint mode);
	}
}
