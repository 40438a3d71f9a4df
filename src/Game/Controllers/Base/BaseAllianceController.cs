/*
 * Handles alliance server events and base property updates for the base's alliance object.
 * DispatchEvent shows a popup for a failed name change, a failed create, a failed join and a
 * private-alliance request, and returns false for any other code without calling the base class.
 * OnBasePropertySet points the "current" context at the alliance instance when the id is valid and
 * raises OnAllianceSet. On a join time it starts a leave-cooldown timer tied to the "leaveTimer"
 * context.
 */
using System;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Entity;
using UnityEngine;
using Convert = System.Convert;

namespace Game.Controllers.Base
{
    public class BaseAllianceController : BaseObjectController
    {
        /// <summary>
        /// Property names that OnBasePropertySet matches; JOIN_TYPE_CONTEXT_KEY holds "joinTime".
        /// </summary>
        private const string ALLIANCE_ID_CONTEXT_KEY = "allianceId";

        private const string JOIN_TYPE_CONTEXT_KEY = "joinTime";

        public const string CONTEXT_LEAVE_TIME = "leaveTimer";

        /// <summary>
        /// Alliance id meaning no alliance; setting this id leaves "current" cleared.
        /// </summary>
        public static readonly string INVALID_ALLIANCE_ID = "0";

        public static readonly string INVALID_ALLIANCE_TAG = "0";

        /// <summary>
        /// Raised on every allianceId update with the new id, including INVALID_ALLIANCE_ID.
        /// </summary>
        public event Action<string> OnAllianceSet;

        /// <summary>
        /// Running leave-cooldown timer, or null. It is reset by OnCompleteLeaveCountdown and
        /// unregistered by Dispose.
        /// </summary>
        private ProgressProcess mLeaveTimer;

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
        }

        public override void Dispose()
        {
            SafeUnRegisterProcess(ref mLeaveTimer);
            base.Dispose();
        }

        private void ClearTimers()
        {
            SafeUnRegisterProcess(ref mLeaveTimer);
        }

        /// <summary>
        /// Creates a ProgressProcess with the callback, duration and context, registers it with the
        /// shared Scheduler, and returns it so the caller can unregister it later.
        /// </summary>
        private ProgressProcess StartTimer(float time, Context context, Call onComplete)
        {
            var process = new ProgressProcess();
            process.Init(onComplete, time, 0f, context);
            Singleton<Scheduler>.Inst.Register(process);
            return process;
        }

        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
            case "an":
                //alliance name changed (un)successfully
                if (tokens[3] == "0")
                {
                    RootView.Inst.AddErrorPopupDialog(
                        "ALLI_NAME_CHANGE_FAILED",
                        "[/s.dialog_atkv_title]",
                        "[/s.alliance_name_unavailable]",
                        GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red),
                        null,
                        true);
                }

                return true;
            case "crf":
                RootView.Inst.AddErrorPopupDialog(
                        "ALLI_CREATE_FAILED",
                        "[/s.dialog_atkv_title]",
                        "[/s.alliance_create_failed]",
                        GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red),
                        null,
                        true);
                return true;
            case "jf":
                RootView.Inst.AddErrorPopupDialog(
                    "ALLI_JOIN_FAILED",
                    "[/s.dialog_atkv_title]",
                    "[/s.alliance_join_fail]",
                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red),
                    null, true);
                return true;
            case "jr":
                RootView.Inst.AddPopupDialog(
                    "ALLI_REQ_INVITE",
                    "[/s.dialog_atkv_title]",
                    "[/s.alliance_private_request]",
                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                    null, true);
                return true;

            }
            // Unhandled codes return false and are not passed to the base class.
            return false;
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);
            switch (name)
            {
                case ALLIANCE_ID_CONTEXT_KEY:
                    var allianceId = (string) value;

                    // "current" is cleared first so that switching to the invalid id leaves no
                    // stale reference; a valid id sets it to a ">/" reference to the alliance
                    // instance path.
                    CurrentContext.ClearData("current");
                    if (allianceId != INVALID_ALLIANCE_ID)
                    {
                        var ctx = StringUtil.EmptyStringBuilder.Append(">/").Append(AllianceController.INSTANCE_CONTEXT_PATH).ToString();
                        CurrentContext["current"] = ctx;
                    }

                    if (OnAllianceSet != null)
                    {
                        OnAllianceSet(allianceId);
                    }

                    break;
                case JOIN_TYPE_CONTEXT_KEY:
                    // check if leave countdown is active
                    string cooldownStr;
                    // The setting is multiplied by 1000 to get milliseconds, so it is used as
                    // seconds. For example, a setting of 3600 with a join 1,000,000 ms ago gives
                    // 2,600,000 ms remaining, and the timer runs for 2600 s. Integer division
                    // drops fractions of a second.
                    if (Context.Root.TryGetValue("objects.BaseAlliance.joinDurationMin", out cooldownStr))
                    {
                        // A value that is not a string becomes null, and Convert.ToInt64(null)
                        // gives 0, so no timer starts.
                        var joinTime = Convert.ToInt64(value as string);
                        var curTime = OSTime.GetUTCTimeMilli();
                        var elaspe = curTime - joinTime;
                        var cooldown = (Convert.ToInt64(cooldownStr)) * 1000L;
                        if (cooldown != 0 && joinTime != 0 && cooldown > elaspe)
                        {
                            mLeaveTimer = StartTimer((cooldown - elaspe) / 1000L, CurrentContext.Get(CONTEXT_LEAVE_TIME), Call.Make(OnCompleteLeaveCountdown));
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Only drops the reference, so that Dispose does not unregister a finished process.
        /// </summary>
        void OnCompleteLeaveCountdown()
        {
            mLeaveTimer = null;
        }
    }
}
