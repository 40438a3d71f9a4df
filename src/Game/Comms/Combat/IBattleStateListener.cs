using game.combat.comms;

namespace Game.Comms.Combat
{
	/// <summary>A source of battle states: the combat socket or a replay.</summary>
	public interface IBattleStateListener
	{
		int NumQueuedStates { get; }

		/// <summary>Takes the oldest queued state.</summary>
		BattleState NextBattleState { get; }

		/// <summary>The battle time (ms) the queued states cover.</summary>
		uint CalculateQueuedTime();
	}
}
