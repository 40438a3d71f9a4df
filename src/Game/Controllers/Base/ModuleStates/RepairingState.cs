/*
 * Timed module repair in slot 1, shared with DyingState, so adding a dying state cancels the
 * repair and the manager sets RepairWasCanceled. Its vis state moves from "normal" to "repairing"
 * once repairs have started, meaning some progress exists or the process is unpaused.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class RepairingState : ProgressState
	{
		public const string TAG = "repair"; 

		/// <summary>
		/// Never reset once true, so the vis state does not fall back to "normal" during this
		/// state's life.
		/// </summary>
		private bool mRepairsStarted;
		
		public override string Tag { get { return TAG; } }
		public override string VisState { get { return mRepairsStarted ? "repairing" : "normal"; } }
		public override int Priority { get { return ModuleStateManager.PRIORITY_REPAIRING; } }

		public RepairingState(ModuleStateManager manager) : base(manager) { }

		protected override void OnInit(float duration, float completed, bool paused)
		{
			base.OnInit(duration, completed, paused);
			
			if (completed > 0 || !paused)
			{
				mRepairsStarted = true;
			}
		}

		public override void Refresh(float duration, float completed, bool paused)
		{
			base.Refresh(duration, completed, paused);
			
			if (!mRepairsStarted)
			{
				// Example: a state held paused at 0 shows "normal". Refresh(d, 0, false) or
				// Refresh(d, 0.2, true) flips the flag and writes "repairing", unless completed
				// has reached 1.
				if (completed > 0 || !paused) 
				{
					mRepairsStarted = true;
					
					if (completed < 1f)
					{
						UpdateVisState();
					}
				}
			}
		}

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
			var repairProgressProcess = new RepairProcess();
			repairProgressProcess.Init(Call.Make<string, bool>(mManager.RemoveActivity, Tag, true), duration, completed, context, OwnerModule.CurrentContext);
			mProcess = repairProgressProcess;
			mProcess.Pause(paused);
			Singleton<Scheduler>.Inst.Register(mProcess);
		}

		public override string GetCurrentContextMenuState()
		{
			// The context menu stays "damaged" for the whole repair, whatever the power state.
			return ModuleStateManager.CONTEXT_DAMAGED;
		}
	}
}
