/*
 * Base for timed module activities. OnInit starts a ProgressWithCostProcess on the Scheduler, and
 * its completion calls the manager's RemoveActivity(Tag, true), so the state removes itself when
 * the timer ends. The process works on the module context entry named by Tag; StopProgress clears
 * that entry and the process when the state is disposed. Subclasses change the process type by
 * overriding StartProgress and react to a fresh start through OnInitialProgressStarted.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Core.Utils;

namespace Game.Controllers.Base.ModuleStates 
{
	public abstract class ProgressState : State 
	{
		protected ProgressWithCostProcess mProcess;
		protected string mProcessFullContextStr;

		public	ProgressWithCostProcess	Process { get { return mProcess; } }
		public	string	ProcessFullContextString { get { return mProcessFullContextStr; } }

		public ProgressState(ModuleStateManager manager) : base(manager) { }

		protected override void OnInit(float duration, float completed, bool paused)
		{
			base.OnInit(duration, completed, paused);

			// An activity that arrives already finished is completed at once instead of started.
			if (completed < 1f)
			{
				StartProgress(duration, completed, paused);

				// A fresh start means zero progress and not paused. Refresh applies the same test,
				// so a refresh back to zero fires the hook again.
				if (completed == 0 && !paused)
				{
					OnInitialProgressStarted();
				}
			}
			else
			{
				mManager.RemoveActivity(Tag, true);
			}
		}

		public override void Refresh(float duration, float completed, bool paused)
		{
			base.Refresh(duration, completed, paused);

			// Only an existing process is reset; a refresh never starts one.
			if (mProcess != null)
			{
				mProcess.Pause(paused);
				mProcess.Reset(duration, completed, true);
			}

			if (completed == 0 && !paused)
			{
				OnInitialProgressStarted();
			}
		}

		public override void Dispose()
		{
			// Must run before base.Dispose, which nulls mManager, because StopProgress reaches
			// OwnerModule through it.
			StopProgress();

			base.Dispose();
		}

		protected virtual void StartProgress(float duration, float completed, bool paused)
		{
			if (mProcess != null)
			{
				Singleton<Scheduler>.Inst.Unregister(mProcess);

				mProcess.Dispose();
				mProcess = null;
			}

			mProcessFullContextStr = OwnerModule.FullContextStr + "." + Tag;

			var context = OwnerModule.CurrentContext.Get(Tag);
			mProcess = new ProgressWithCostProcess();
			mProcess.Init(Call.Make<string, bool>(mManager.RemoveActivity, Tag, true), duration, completed, context);
			mProcess.Pause(paused);
			Singleton<Scheduler>.Inst.Register(mProcess);
		}
		
		protected void StopProgress()
		{
			ModuleController owner = OwnerModule;
			if (owner != null && !owner.IsDisposed)
			{
				owner.CurrentContext.ClearData(Tag);
			}

			if (mProcess != null)
			{
				Singleton<Scheduler>.Inst.Unregister(mProcess);

				mProcess.Dispose();
				mProcess = null;
			}

			mProcessFullContextStr = null;
		}

		protected virtual void OnInitialProgressStarted() {}

		public override void OnGainFocus()
		{
			base.OnGainFocus();
			OwnerModule.ProgressFocus(true);
		}
		
		public override void OnLoseFocus()
		{
			base.OnLoseFocus();
			OwnerModule.ProgressFocus(false);
		}
	}
}
