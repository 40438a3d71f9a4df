/*
 * Marks a module as dying: tag "dying", vis state "normal", priority slot 1, and no behavior
 * beyond State's defaults.
 */
namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class DyingState : State 
	{
		public const string TAG = "dying";
		
		public override string Tag { get { return TAG; } }

		public override string VisState { get { return "normal"; } }

		public override int Priority { get { return ModuleStateManager.PRIORITY_DYING; } }

		public DyingState(ModuleStateManager manager) : base(manager) { }
	}
}
