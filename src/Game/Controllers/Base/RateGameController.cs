/*
 * Schedules a one-time request to show the rate-game dialog. Start-timer events supply a delay and
 * a response code; each code keeps at most one pending scheduler Process, and a delay of zero or
 * less fires at once. TriggerDisplayEvent raises OnTriggerRateGame, then sets mHasTriggered and
 * cancels every timer, so later events fall through to the base class. MarkEventRead and
 * MarkComplete report back through base comms using this controller's Id.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Event;

namespace Game.Controllers.Base
{
	public class RateGameController : BaseObjectController
	{
		public delegate void TriggerRateGameDialogDelegate( string responseCode );
		
		private static Logger log = Log.GetLoggerForClass(typeof(RateGameController));
		
		public event TriggerRateGameDialogDelegate OnTriggerRateGame;
		
		private const string EVENT_START_TIMER = "rgp";
		
		private bool mHasTriggered;
		/// <summary>
		/// Pending timers keyed by response code; created on the first start event and set back to
		/// null when all timers are disposed.
		/// </summary>
		private Dictionary<string,Process> mActiveTimers;
		
		public override void Dispose()
		{
			// Timers are unregistered before base disposal so no scheduled callback can reach
			// TriggerDisplayEvent after teardown.
			DisposeAllTimers();
			base.Dispose();
		}
		
		private void DisposeAllTimers()
		{
			if(mActiveTimers != null)
			{
				foreach(Process timer in mActiveTimers.Values)
				{
					// A foreach iteration variable cannot be passed by ref, so it is copied to a
					// local first.
					Process tmp = timer;
					SafeUnRegisterProcess(ref tmp);
				}
				mActiveTimers = null;
			}
		}
		
		public override bool DispatchEvent( string[] tokens )
		{
			if(mHasTriggered)
			{
				return base.DispatchEvent (tokens);
			}
			switch(tokens[2])
			{
			case EVENT_START_TIMER:
				// Needs tokens[3] as the delay and tokens[4] as the response code; malformed
				// events are logged but still reported as handled, so the base class never sees
				// them.
				if(tokens.Length < 5)
				{
					log.Remote("ERROR.RateGameController.StartTimerEvent", "Invalid number of parameters on start timer event");
					return true;
				}
				float time;
				// Invariant culture makes a value such as 1.5 parse the same whatever the device
				// locale.
				if(!float.TryParse(tokens[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out time))
				{
					log.Remote("ERROR.RateGameController.StartTimerEvent", "Invalid time parameter");
					return true;
				}
				string responseCode = tokens[4];
				if(mActiveTimers == null)
				{
					mActiveTimers = new Dictionary<string, Process>();
				}
				Process activeTimer;
				// A repeated start for the same code replaces its timer: delays of 10 and then 3
				// for one code leave only the 3 timer scheduled.
				if(mActiveTimers.TryGetValue(responseCode, out activeTimer))
				{
					mActiveTimers.Remove(responseCode);
					SafeUnRegisterProcess(ref activeTimer);
				}
				if(time <= 0f)
				{
					log.Info("Triggering immediately as time is ", time);
					TriggerDisplayEvent(responseCode);
				}
				else
				{
					activeTimer = new Process();
					activeTimer.Init(Call.Make(TriggerDisplayEvent, responseCode), time, 0f);
					mActiveTimers.Add(responseCode, activeTimer);
					Singleton<Scheduler>.Inst.Register(activeTimer);	
				}
				return true;
			default:
				return base.DispatchEvent (tokens);
			}
		}
		
		private void TriggerDisplayEvent( string responseCode )
		{
			if(mHasTriggered)
			{
				return;
			}
			Process process;
			// The firing timer removes itself first so it is not unregistered a second time by
			// DisposeAllTimers.
			if(mActiveTimers != null && mActiveTimers.TryGetValue(responseCode, out process))
			{
				mActiveTimers.Remove(responseCode);
				SafeUnRegisterProcess(ref process);
			}
			// With no handler attached the flag stays unset and the other timers keep running, so
			// a later timer or start event can still fire.
			if(OnTriggerRateGame != null)
			{
				OnTriggerRateGame(responseCode);
				mHasTriggered = true;
				DisposeAllTimers();
			}
		}
		
		public void MarkEventRead( string responseCode )
		{
			if(IsDisposed)
			{
				log.Remote("ERROR.RateGameController.MarkEventRead", "Attempted to mark a rate game event as read from a disposed controller");
				return;
			}
			Controller.BaseComms.MarkRead(Id, responseCode);
		}
		
		public void MarkComplete()
		{
			if(IsDisposed)
			{
				log.Remote("ERROR.RateGameController.MarkEventRead", "Attempted to complete rate game from a disposed controller");
				return;
			}
			Controller.BaseComms.Cancel(Id);
		}
	}
}
