/*
 * Fills slot 5, the last slot ModuleStateManager.CurrentState checks, so idle is current only when
 * slots 0 to 4 are all empty.
 */
namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class IdleState : State 
	{
		public const string TAG = "idle";

		public IdleState(ModuleStateManager manager) : base(manager) { }
		
		public override string Tag	{ get { return TAG; } }

		public override string VisState	{ get { return "normal"; } }

		public override int	Priority { get { return ModuleStateManager.PRIORITY_IDLE; } }

		/// <summary>
		/// Power is checked first, so an unpowered max-level module reports "unpowered", not
		/// "normalmax".
		/// </summary>
		public override string GetCurrentContextMenuState()
		{
			if (!OwnerModule.IsPowered)
			{
				return ModuleStateManager.CONTEXT_UNPOWERED;
			}

			if (OwnerModule.IsMaxLevel)
			{
				return ModuleStateManager.CONTEXT_NORMAL_MAX;
			}

			return ModuleStateManager.CONTEXT_NORMAL;
		}
	}
}
