/*
 * Timed fleet repair in slot 4, the same slot as ProducingState, so either one replaces the other.
 * It uses a RepairFleet process that also receives the module's whole context. The module's
 * "repair" construction display follows focus: it starts on gaining focus and stops on losing it
 * or on cancel.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;

namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class RepairingFleetState : ProgressState 
	{
		public const string TAG = "repairfleet"; 
		
		public override string Tag { get { return TAG; } }
		public override string VisState { get { return "active"; } }
		public override int Priority { get { return ModuleStateManager.PRIORITY_REPAIRING_FLEET; } }

		public RepairingFleetState(ModuleStateManager manager) : base(manager) { }

		protected override void OnCancel()
		{
			OwnerModule.OnStopConstruction("repair");
			base.OnCancel();
		}

		public override void OnGainFocus()
		{
			base.OnGainFocus();
			OwnerModule.OnStartConstruction(this, "repair");
		}
		public override void OnLoseFocus()
		{
			base.OnLoseFocus();
			OwnerModule.OnStopConstruction("repair");
		}

		/// <summary>
		/// Same steps as ProgressState.StartProgress except for the process type and the extra
		/// context argument; the old process is unregistered before the new one is registered.
		/// </summary>
		protected override void StartProgress(float duration, float completed, bool paused)
		{
			mProcessFullContextStr = OwnerModule.FullContextStr + "." + Tag;

			if (mProcess != null)
			{
				Singleton<Scheduler>.Inst.Unregister(mProcess);

				mProcess.Dispose();
				mProcess = null;
			}

			var context = OwnerModule.CurrentContext.Get(Tag);
			var repairProgressProcess = new RepairFleet();
			mProcess = repairProgressProcess;
			repairProgressProcess.Init(Call.Make<string, bool>(mManager.RemoveActivity, Tag, true), duration, completed, context, OwnerModule.CurrentContext);
			mProcess.Pause(paused);
			Singleton<Scheduler>.Inst.Register(mProcess);
		}

		public override string GetCurrentContextMenuState()
		{
			return OwnerModule.IsPowered ? ModuleStateManager.CONTEXT_ACCEL : ModuleStateManager.CONTEXT_UNPOWERED;
		}
	}
}
