namespace Game.Controllers
{
	// The phase of a battle as the CombatController sees it: waiting for the first full state, counting
	// down to the start, fighting, and ended (the final state with the battle log has arrived).
	public enum CombatState
	{
		None,
		CountDown,
		Begun,
		End
	}
}
