namespace Game.Controllers.Base
{
	// The script triggers of the base (scriptTriggers.<code> in the static data): a trigger waits
	// (PENDING) until the player does what it asks, then runs its script once and is COMPLETE.
	// The server writes the state as an int into instances.base.<ScriptTriggerSystem>.<code>.state.
	public static class ScriptTriggers
	{
		public enum STATE
		{
			PENDING = 0,
			COMPLETE = 1
		}
	}
}
