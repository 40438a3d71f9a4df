namespace Lib.Engine.Components
{
	// An object that can outlive its destruction (a component whose GameObject is gone);
	// Call.ShouldCall skips callbacks whose target IsDestroyed.
	public interface IDestroyable
	{
		bool IsDestroyed();
	}
}
