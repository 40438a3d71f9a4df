/*
 * Holds at most one State per priority slot for one module and treats the lowest filled index as
 * current. Activities arrive as tags through AddActivity. If a held state has that tag it is
 * refreshed; otherwise a new state is built and passed to AddActivityState. RemoveActivity
 * completes or cancels an activity by tag. Each add or remove sends ActivityInit or ActivityDone
 * to every held state and moves focus with OnLoseFocus and OnGainFocus when the current state
 * changes. It then rewrites the module's "activeProcess" context entry and ends with
 * OwnerModule.StateChanged.
 */
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class ModuleStateManager : Disposable 
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ModuleStateManager));

		#region ContextConstants
		public const string CONTEXT_NORMAL = "normal";
		public const string CONTEXT_NORMAL_MAX  = "normalmax";
		public const string CONTEXT_ACCEL = "accel";
		public const string CONTEXT_BUILDACCEL = "buildaccel";
		public const string CONTEXT_DAMAGED = "damaged";
		public const string CONTEXT_UNPOWERED = "unpowered";
		public const string CONTEXT_PRODFULL = "prodfull";
		public const string CONTEXT_ACCELALL = "accelall";
		public const string CONTEXT_RESLIM = "reslim";
        public const string CONTEXT_RESLIM_MAX = "reslimmax";
		public const string CONTEXT_RESFULL = "resfull";
		public const string CONTEXT_RESFULL_MAX = "resfullmax";
		#endregion

		#region PriorityConstants
		/// <summary>
		/// Highest slot index; every loop runs from 0 to PRIORITY_MAX, so mStates must have
		/// PRIORITY_MAX + 1 entries.
		/// </summary>
		public const int PRIORITY_MAX = 5;

		public const int PRIORITY_IDLE = 5;

		public const int PRIORITY_REPAIRING_FLEET = 4;
		public const int PRIORITY_PRODUCING = 4;

		/// <summary>
		/// Several activities share slot 3, so they cannot be held together: adding a
		/// ResearchingState while an UpgradingState is held cancels the upgrade.
		/// </summary>
		public const int PRIORITY_BUILDING = 3;
		public const int PRIORITY_UPGRADING = 3;
		public const int PRIORITY_CONSTRUCTING_COMPONENTS = 3;
		public const int PRIORITY_RESEARCHING = 3;
		public const int PRIORITY_CONSTRUCTING = 3;

		public const int PRIORITY_UNPOWERED = 2;

		/// <summary>
		/// Slot 1 is shared too: adding a DyingState while a RepairingState is held cancels the
		/// repair.
		/// </summary>
		public const int PRIORITY_REPAIRING = 1;
		public const int PRIORITY_DAMAGED = 1;
		public const int PRIORITY_DEAD = 1;
		public const int PRIORITY_DYING = 1;
		
		public const int PRIORITY_MOVING = 0;

		#endregion

		public ModuleController OwnerModule { get; set; }
		/// <summary>
		/// Indexed by priority; a lower index takes precedence.
		/// </summary>
		private State[] mStates = new State[6];

		//Get Current State
		public State CurrentState 
		{
			// Scans up from slot 0 and returns the first held state. For example, upgrading in
			// slot 3 and idle in slot 5 gives upgrading; when every slot is empty it returns null.
			get
			{
				for (int i = 0; i <= PRIORITY_MAX; ++i)
				{
					if (mStates[i] != null)
					{
						return mStates[i];
					}
				}

				return null;
			}
		}

		public Lib.Engine.Event.Process CurrentProcess
		{
			get
			{
				// Null unless the current state is a ProgressState.
				if (CurrentState is ProgressState)
				{
					return (CurrentState as ProgressState).Process;
				}

				return null;
			}
		}

		public string ProgressFullContextStr
		{
			get
			{
				ProgressState progressState = CurrentState as ProgressState;
				// Empty string when the current state is not a ProgressState; a ProgressState
				// whose progress was stopped yields its null string instead.
				return (progressState != null) ? progressState.ProcessFullContextString : string.Empty;
			}
		}

		//Constructor
		public ModuleStateManager(ModuleController module)
		{
			OwnerModule = module;

			for (int i = 0; i <= PRIORITY_MAX; ++i)
			{
				mStates[i] = null;
			}
		}

		public override void Dispose()
		{
			base.Dispose();

			// States are disposed while OwnerModule is still set, since ProgressState.StopProgress
			// reaches the module through the manager to clear its context entry.
			for (int i = 0; i <= PRIORITY_MAX; ++i)
			{
				SafeDispose(ref mStates[i]);
			}

			mStates = null;
			OwnerModule = null;
		}
		
		public void AddActivity(string tag, float duration, float completed, bool paused)
		{
			// Only the first state carrying this tag is touched, and a match never creates a
			// second state.
			for (int i = 0; i <= PRIORITY_MAX; ++i)
			{
				State state = mStates[i];
				if (state != null && state.Tag == tag)
				{
					// Example: AddActivity("upgrade", 60, 0.5, false) with an UpgradingState held
					// calls Refresh(60, 0.5, false). A completed value of 1 or more leaves the
					// state in place and only logs.
					if (completed < 1f)
					{
						log.Info("Building ", OwnerModule.Id, " Refreshing Activity: ",

												tag, " Completed:", completed,
												" Duration:", duration,
												" Paused: ", paused);
		
						state.Refresh(duration, completed, paused);
					}
					else
					{
						//We can't complete the activity via a refresh because completed is
						//not set for us.
						log.Error("Building ", OwnerModule.Id, " Cannot complete activity on refresh: ",

												tag, " Completed:", completed,
												" Duration:", duration,
												" Paused: ", paused);
					}

					LogStates();
					return;
				}
			}

			State newState;
			// Unmatched tags fall to default and are logged and dropped; "build", "conship" and
			// "concomp" are matched as literal strings.
			switch (tag)
			{
				case "build":
					newState = new BuildingState(this);
					break;
				case RepairingFleetState.TAG:
					newState = new RepairingFleetState(this);
					break;
				case "conship":
					newState = new ConstructingState(this);
					break;
				case "concomp":
					newState = new ConstructingComponentsState(this);
					break;
				case UpgradingState.TAG:
					newState = new UpgradingState(this);
					break;
				case RepairingState.TAG:
					newState = new RepairingState(this);
					break;
				case ProducingState.TAG:
					newState = new ProducingState(this);
					break;
				case IdleState.TAG:
					newState = new IdleState(this);
					break;
				case UnpoweredState.TAG:
					newState = new UnpoweredState(this);
					break;
				case ResearchingState.TAG:
					newState = new ResearchingState(this);
					break;
				case DyingState.TAG:
					newState = new DyingState(this);
					break;
				default:
					newState = null;
					break;
			}
	
			if (newState != null)
			{
				log.Info("Building ", OwnerModule.Id, " New Activity: ",

										tag, " Completed:", completed,
										" Duration:", duration,
										" Paused: ", paused);
	
				AddActivityState(newState, duration, completed, paused);
			}
			else
			{
				log.Error("Building ", OwnerModule.Id, " Unknown Activity: ",

										tag, " Completed:", completed,
										" Duration:", duration,
										" Paused: ", paused);
			}
		}
		
		public void AddActivityState(State newState, float duration = 0, float completed = 0, bool paused = false)
		{
			log.Info("Building ", OwnerModule.Id, " Starting Activity: ", newState.Tag,'(', newState.Priority,')');
	
			State currentState = CurrentState;
			// True only when a current state exists and the new state sits in a lower slot. The
			// old state must lose focus before the array changes, or CurrentState would already
			// return the new one.
			bool loseFocusForPriority = currentState != null && currentState.Priority > newState.Priority;
			if (loseFocusForPriority)
			{
				currentState.OnLoseFocus();
			}
	
			// An occupant of the same slot is cancelled, not completed, through RemoveActivity.
			// That call disposes it and, if it was current, hands focus to the next held state
			// before the new one is stored.
			State ignoredState = mStates[newState.Priority];
			if (ignoredState != null)
			{
				RemoveActivity(ignoredState.Tag, false);
			}
	
			mStates[newState.Priority] = newState;
	
			// Every held state sees the init, but State.ActivityInit runs OnInit only where the
			// tag matches.
			for (int i = 0; i <= PRIORITY_MAX; ++i)
			{
				if (mStates[i] != null)
				{
					mStates[i].ActivityInit(newState.Tag, duration, completed, paused);
				}
			}
	
			// The slot is checked again because OnInit can remove the state at once. For example,
			// a ProgressState started with completed 1 calls RemoveActivity(Tag, true), leaving
			// the slot null.
			if (loseFocusForPriority && mStates[newState.Priority] != null)
			{
				mStates[newState.Priority].OnGainFocus();
			}
	
			SetActiveProcess();
			LogStates();

			OwnerModule.StateChanged();
		}
		
		public void RemoveActivity(string tag, bool completed)
		{
			log.Info("Building ", OwnerModule.Id, completed ? " Completing" : " Cancelling", " Activity: ", tag);
	
			bool changingFocus = false;
			// Every held state receives ActivityDone; only the one whose Tag matches is disposed
			// and cleared.
			for (int i = 0; i <= PRIORITY_MAX; ++i)
			{
				State state = mStates[i];
				if (state != null)
				{
					// Only a cancel of a repair sets RepairWasCanceled; a completion does not.
					if (!completed && tag == RepairingState.TAG && state.Tag == tag)
					{
						OwnerModule.RepairWasCanceled = true;
					}
	
						 // Play a completion sound if we are in BaseView
					if (completed && Singleton<RootView>.Inst.CurrentView != null && Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base)
					{
						Singleton<RootView>.Inst.CurrentView.PlayProcessCompleteSound(tag);
					}
	
					state.ActivityDone(tag, completed);
					// ActivityDone callbacks can dispose this manager, which nulls mStates;
					// returning here keeps the loop from indexing it.
					if (IsDisposed)
					{
						return;
					}
	
					if (state.Tag == tag)
					{
						// Focus is taken only from the state that was current; removing a state
						// from a later slot leaves focus where it was.
						if (CurrentState == state)
						{
							state.OnLoseFocus();
							changingFocus = true;
						}
	
						state.Dispose();
						mStates[i] = null;
					}
				}
			}
	
			// Focus is handed on after the loop, once every matching slot is cleared, so
			// CurrentState sees the final array.
			if (changingFocus)
			{
				State currentState = CurrentState;
				if (currentState != null)
				{
					currentState.OnGainFocus();
				}
			}
	
			SetActiveProcess();
			LogStates();

			OwnerModule.StateChanged();
		}
		
		private void SetActiveProcess()
		{
			// The key is cleared first so that no stale entry is left when nothing qualifies; a
			// value s is stored as ">/" followed by s.
			OwnerModule.CurrentContext.ClearData("activeProcess");
			if (!string.IsNullOrEmpty(OwnerModule.ProgressFullContextStr))
			{
				OwnerModule.CurrentContext["activeProcess"] = StringUtil.EmptyStringBuilder
																		  .Append(">/")
																		  .Append(OwnerModule.ProgressFullContextStr)
																		  .ToString();
			}
		}

		//Instantly Finish
		public void AccelerateActivity(string tag)
		{
			// Only the first state with the tag is handled.
			for (int i = 0; i <= PRIORITY_MAX; ++i)
			{
				State currentState = mStates[i];
				if (currentState != null && currentState.Tag == tag)
				{
					if (currentState is ProgressState)
					{
						float totalDuration = (currentState as ProgressState).Process.Duration;
						
						log.Info("Building ", OwnerModule.Id, " Accelerating Activity: ",

												tag, " Duration:", totalDuration);
		
						// Resets the process to its full duration with completed 1 and unpaused;
						// what happens at that point is left to the process.
						currentState.Refresh(totalDuration, 1f, false);
					}
					else
					{
						log.Info("Building ", OwnerModule.Id, " Cannot accelerate non-progress Activity: ", tag);
					}
		
					return;
				}
			}
		}

		public void DisableProgressCompleteAndReset(bool disabled)
		{
			// Applies to every held ProgressState, not just the current one.
			for (int i = 0; i <= PRIORITY_MAX; ++i)
			{
				ProgressState state = mStates[i] as ProgressState;
				if (state != null)
				{
					state.Process.DisableCompleteAndReset(disabled);
				}
			}
		}
		
		private void LogStates()
		{
			ModuleController module = OwnerModule;
			// OwnerModule is null after Dispose, and then nothing is logged.
			if (module != null)
			{
				bool stateless = true;
				System.Text.StringBuilder sb = StringUtil.EmptyStringBuilder;
				for (int i = 0; i <= PRIORITY_MAX; ++i)
				{
					State state = mStates[i];
					if (state != null)
					{
						if (stateless)
						{
							stateless = false;
						}
						else
						{
							sb.Append(", ");
						}
						
						// Produces output such as "upgrade (3), idle (5)", in slot order.
						sb.Append(state.Tag).Append(" (").Append(state.Priority).Append(')');
					}
				}

				if (!stateless)
				{
					log.Info("Building ", module.Id, " States: ", sb);
				}
				else
				{
					log.Info("Building ", module.Id, " NO STATES!");
				}
			}
		}
	}
}
