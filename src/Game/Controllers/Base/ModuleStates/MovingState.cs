/*
 * Holds slot 0, the first slot CurrentState checks, so while held it outranks every other state;
 * its vis state is "moving".
 */
namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class MovingState : State 
	{
		public const string TAG = "moving";
		
		public override string Tag { get { return TAG; } }

		public override string VisState { get { return TAG; } }

		public override int Priority { get { return ModuleStateManager.PRIORITY_MOVING; } }

		public MovingState(ModuleStateManager manager) : base(manager) {}
	}
}
