/*
 * Drives a reward-collection feature for a base object from event tokens. DispatchEvent routes by
 * the third token to four handlers: opening a dialog, restarting a countdown that writes progress
 * into the timer context, a dispose request, and a collection notice. A dispose request takes
 * effect at once only when every listed reward has state 4. Otherwise it is deferred until a later
 * collection completes the set. CollectReward and CollectRange send read marks back through base
 * comms.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
    public class FWRController : BaseObjectController
    {
        /// <summary>
        /// The running countdown. It is replaced on each timer event and unregistered on Dispose.
        /// </summary>
        private Process mTimer = null;
        /// <summary>
        /// Set when a dispose request arrives before collection is complete; checked after each
        /// collection.
        /// </summary>
        private bool mMarkForDispose = false;

        public FWRController()
            : base()
        {
        }

        public event System.Action<string> OnCollected;

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            Context timer = CurrentContext.Get("timer");
            // Timer fields start at zero so that readers have values before the first timer event.
            timer[ProgressProcess.STR_CURRENT] = 0.0f;
            timer[ProgressProcess.STR_REMAINING] = 0.0f;
            timer[ProgressProcess.STR_ELAPSED] = 0.0f;
        }

        public override void Dispose()
        {
            this.SafeUnRegisterProcess<Process>(ref mTimer);

            base.Dispose();
        }

        public override bool DispatchEvent(string[] tokens)
        {
            // tokens[2] names the event and later entries carry its arguments, so "fwr" needs five
            // tokens. Unmatched events go to the base class.
            switch (tokens[2])
            {
                case "fwr":
                    // Parsing with the invariant culture reads "1.5" the same on every locale. The
                    // flag is true only for the literal "1".
                    ResponseOnOpenDialog(float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), tokens[4] == "1");
                    return true;
                case "fwrt":
                    ResponseOnTimer(float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "fwrd":
                    ResponseOnDispose();
                    return true;
                case "fwrc":
                    ResponseOnCollected(tokens[3]);
                    return true;
            }
            return base.DispatchEvent(tokens);
        }

        private void ResponseOnDispose()
        {
            if (FWRCollectionComplete())
            {
                Dispose();
            }
            else
            {
                mMarkForDispose = true;
            }
        }

        private void ResponseOnOpenDialog(float time, bool forceCollect)
        {
            // Outside the base view, the call is stored to rerun on return to base. During a
            // script trigger, it waits for the trigger to conclude. Both paths call this method
            // again with the same arguments.
            if (Singleton<global::Game.Entity.RootView>.Inst.CurrentView is BaseView)
            {
                if (Singleton<global::Game.Entity.RootView>.Inst.ScriptTriggerRunning)
                {
                    Singleton<global::Game.Entity.RootView>.Inst.CallOnScriptTriggerConcluded = Call.Make(ResponseOnOpenDialog, time, forceCollect);
                }
                else
                {
                    // Closing any dialog with this tag first leaves only the newly queued copy.
                    Singleton<UIManager>.Inst.CloseDialogWithTag("FWRet");
                    Singleton<UIManager>.Inst.QueueDialog("FWRet", "UIAssets/Prefabs/FWRetention/FWRetDialog.prefab", Call<UnityEngine.GameObject>.Make<bool>(OnFWRetDialogLoaded, forceCollect), global::Game.Entity.RootView.LAYER_UNCLOSABLE_SYSTEM_DIALOG, 10);
                }
            }
            else
            {
                Singleton<global::Game.Entity.RootView>.Inst.CallOnReturnToBase = Call.Make(ResponseOnOpenDialog, time, forceCollect);
            }
        }

        private void ResponseOnTimer(float time)
        {
            // The earlier countdown is unregistered first, so only one timer writes to the shared
            // timer context.
            this.SafeUnRegisterProcess<Process>(ref mTimer);
            ProgressProcess timer = new ProgressProcess();
            timer.Init(Call.Make(OnCompleteTimer),
                time,
                completed: 0,
                context: CurrentContext.Get("timer"));
            mTimer = timer;
            Singleton<Scheduler>.Inst.Register(mTimer);
        }

        private void OnCompleteTimer()
        {
            // Clearing the field records that no countdown is running.
            mTimer = null;
        }

        private void ResponseOnCollected(string reward)
        {
            if (OnCollected != null)
            {
                OnCollected(reward);
            }

            // A deferred dispose completes here once the last reward reaches state 4.
            if (mMarkForDispose && FWRCollectionComplete())
            {
                Dispose();
            }
        }

        private void OnNotificationClicked(string contextStr)
        {
        }

        private void OnFWRetDialogLoaded(UnityEngine.GameObject dialog, bool forceCollect)
        {
            global::Game.UIControllers.FWRetention.FWRetController dialogController = dialog.GetComponent<global::Game.UIControllers.FWRetention.FWRetController>();
            if (dialogController != null)
            {
                dialogController.ForceCollect = forceCollect;
                dialogController.Init(this);
            }
        }

        public void CollectReward(string id)
        {
            Controller.BaseComms.MarkRead(this.Id, id);
        }

        public void CollectRange(float min, float max)
        {
            Controller.BaseComms.MarkReadMinMax(this.Id, min.ToString(), max.ToString());
        }

        private bool FWRCollectionComplete()
        {
            // With no days value, the set counts as complete.
            int days = -1;
            if (this.CurrentContext.TryGetValue("days", out days))
            {
                // Reads reward.0 up to reward.(days-1). An entry with no state is skipped, and any
                // state other than 4 means incomplete. For example, days 3 with states 4, 4, 2
                // returns false.
                for (int i = 0; i < days; i++)
                {
                    Context singleReward = CurrentContext.Get("reward." + i);
                    int state = -1;
                    if (singleReward.TryGetValue("state", out state))
                    {
                        if (state != 4)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
