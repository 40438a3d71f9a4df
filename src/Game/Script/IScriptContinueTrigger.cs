namespace Game.Script
{
	/// <summary>
	/// A UI object that tells a waiting script to continue (a tutorial step was done on it).
	/// </summary>
	public interface IScriptContinueTrigger
	{
		event UIEventListener.VoidDelegate OnScriptContinueEvent;
	}
}
