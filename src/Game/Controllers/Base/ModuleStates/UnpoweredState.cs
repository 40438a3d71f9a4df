/*
 * Timed unpowered period in slot 2. As a ProgressState it removes itself as completed when its
 * process ends, and its menu is always "unpowered".
 */
namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class UnpoweredState : ProgressState 
	{
		public const string TAG = "unpow"; 
		
		public override string Tag { get { return TAG; } }
		public override string VisState	{ get { return "normal"; } }
		public override int Priority { get { return ModuleStateManager.PRIORITY_UNPOWERED; } }

		public UnpoweredState(ModuleStateManager manager) : base(manager) { }

		public override string GetCurrentContextMenuState()
		{
			return ModuleStateManager.CONTEXT_UNPOWERED;
		}
	}
}
