/*
 * Scheduled task that waits for a quiet moment before prompting the rate-game dialog. Each
 * OnUpdate returns false to keep waiting. It returns true once the dialog callback has run, or if
 * disposed. A quiet moment means no script running or finished within 5 seconds, no fleet in
 * combat or combat within 30 seconds, a base view present, 5 seconds since the loading screen
 * closed, and an available rate-game controller.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.Script;


namespace Game.UIControllers.RateGame
{
    /// <summary>
    /// Waits until conditions are met before calling the callback
    /// </summary>
    public class RateGameDialogSpawnerProcess : Disposable, ISchedule
    {
        private static Logger log = Log.GetLoggerForClass(typeof(RateGameDialogSpawnerProcess));
        
        //Delay from when the battle ends until we consider it not "in combat".
        const float POST_BATTLE_DELAY = 30;
        //Delay from when the loading screen closes until we prompt the dialog.
        const float POST_LOADING_SCREEN_DELAY = 5;
        //Delay from when a script closes until we prompt the dialog.
        const float POST_SCRIPT_DELAY = 5;

        private string mResponseCode;
        private Call<RateGameDialogSpawnerProcess> mOnComplete;
        
        /// <summary>
        /// responseCode is the event later marked read, and onComplete is called once with this
        /// process.
        /// </summary>
        public RateGameDialogSpawnerProcess(string responseCode, Call<RateGameDialogSpawnerProcess> onComplete)
        {
            DebugUtils.Assert(!string.IsNullOrEmpty(responseCode), "RateGame Response code is null");
            DebugUtils.Assert(onComplete != null, "RateGame Callback is null");
            
            mResponseCode = responseCode;
            mOnComplete = onComplete;
        }

        public override void Dispose()
        {
            mOnComplete = null;
            
            base.Dispose();
        }

        /// <summary>
        /// Checks run from cheapest to most specific. Any failing check returns false, so the
        /// scheduler calls again next update.
        /// </summary>
        public bool OnUpdate(float dt)
        {
			if (IsDisposed)
			{ 
				return true; 
			}
			
            if(Singleton<ScriptManager>.Inst.HasRunningScript || Singleton<ScriptManager>.Inst.TimeSinceLastScript < POST_SCRIPT_DELAY)
            {
                return false;
            }

            if(Singleton<FleetManager>.Inst.AnyFleetsInCombat || Singleton<FleetManager>.Inst.TimeSinceLastCombat < POST_BATTLE_DELAY
                || Singleton<RootView>.Inst.BaseControl == null)
            {
                return false;
            }

            if (Game.Inst.LoadingScreen.TimeSinceLoadingScreenDisabled < POST_LOADING_SCREEN_DELAY)
            {
                return false;
            }
            
            RateGameController rateControl = Singleton<RootView>.Inst.RateGameControl;
            if(rateControl == null)
            {
                log.Warn("Rate game controller is null, attempting to load rate game dialog next frame");
                return false;
            }
					
			log.Info("Loading rate game dialog");				
			// Marks the event read, invokes the callback, then clears it so a repeated call cannot
			// trigger it again.
			if (mOnComplete != null)
			{
				rateControl.MarkEventRead(mResponseCode);
				mOnComplete.Process(this);
				mOnComplete = null;
			}
			else
			{
				log.Warn("Callback was null");
			}
            
            return true;
        }

        public void OnDone()
        {
        }
    }
}
