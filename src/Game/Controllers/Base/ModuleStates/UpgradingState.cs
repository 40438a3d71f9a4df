/*
 * Timed upgrade in slot 3, shared with researching. It drives the module's "build" construction
 * display: started on gaining focus, stopped on losing focus or on cancel. It offers acceleration
 * only while powered.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Core.Utils;

namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class UpgradingState : ProgressState 
	{
		public const string TAG = "upgrade"; 
		
		public override string Tag { get { return TAG; } }
		public override string VisState	{ get { return "building"; } }
		public override int Priority { get { return ModuleStateManager.PRIORITY_UPGRADING; } }

		public UpgradingState(ModuleStateManager manager) : base(manager) { }

		protected override void OnCancel()
		{
			OwnerModule.OnStopConstruction("build");
			base.OnCancel();
		}

		public override void OnGainFocus()
		{
			base.OnGainFocus();
			OwnerModule.OnStartConstruction(this, "build");
		}
		public override void OnLoseFocus()
		{
			base.OnLoseFocus();
			OwnerModule.OnStopConstruction("build");
		}

		public override string GetCurrentContextMenuState()
		{
			return OwnerModule.IsPowered ? ModuleStateManager.CONTEXT_ACCEL : ModuleStateManager.CONTEXT_UNPOWERED;
		}
	}
}
