/*
 * Base for module states. The manager sends every ActivityInit and ActivityDone to all held
 * states, and each one reacts only to its own Tag, turning the call into OnInit, OnComplete or
 * OnCancel. Focus callbacks mark the current state, and gaining focus writes VisState into the
 * module's "visstate" context entry.
 */
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Game.Controllers.Base.ModuleStates 
{
	public abstract class State : Disposable 
	{
		private static Logger log = Log.GetLoggerForClass(typeof(State));

		protected ModuleStateManager mManager;

		public abstract string Tag { get; }
		public abstract string VisState { get; }
		public abstract int Priority { get; }
		
		/// <summary>
		/// Reads through mManager, which Dispose nulls, so a disposed state can no longer reach its
		/// module.
		/// </summary>
		protected ModuleController OwnerModule { get { return mManager.OwnerModule; } }
		
		public State(ModuleStateManager manager)
		{
			mManager = manager;
		}

		public override void Dispose()
		{
			base.Dispose();
			mManager = null;
		}

		public virtual void Refresh(float duration, float completed, bool paused) {}

		public virtual void OnGainFocus()
		{
			UpdateVisState();
		}
		public virtual void OnLoseFocus()
		{
		}

		protected void UpdateVisState()
		{
			OwnerModule.CurrentContext["visstate"] = VisState;
		}

		protected virtual void OnInit(float duration, float completed, bool paused) {}
		protected virtual void OnComplete() {}
		protected virtual void OnCancel() {}

		public virtual void ActivityInit(string tag, float duration, float completed, bool paused)
		{
			if (tag == Tag)
			{
				OnInit(duration, completed, paused);
			}
		}

		public virtual void ActivityDone(string tag, bool completed)
		{
			if (tag == Tag)
			{
				if (completed)
				{
					OnComplete();
				}
				else
				{
					OnCancel();
				}
			}
		}

		/// <summary>
		/// States that do not override this, such as DyingState and MovingState, log an error and
		/// return an empty string.
		/// </summary>
		public virtual string GetCurrentContextMenuState()
		{
			log.Error("Error : ContextMenuState is not set");
			return string.Empty;
		}
	}
}
