/*
 * Keeps the platform's achievement list in step with progress events from the game server, and
 * reports gains through the platform comms layer. OnInitialBaseDataLoaded asks for the platform
 * list once. OnPlatformAchievementListResult stores that list, settles the platform code, asks
 * BaseComms for platform info and sets the "enabled" context flag to 1. DispatchEvent turns each
 * "ac" event into a prefixed id and a percentage, and reports it for a new id or when it beats the
 * cached entry. When the platform asks for a retry, OnPlatformUpdateResponse schedules a resend
 * through the Scheduler and tracks it in mPendingRepostData, and OnResendTimer sends the cached
 * values again. ResetAchievements cancels those timers and starts the load over.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Comms.Platform;
using Game.Descriptor.Achievements;
using Game.Entity;
using Lib.Engine.Event;


namespace Game.Controllers.Base
{
    public sealed class AchievementController : BaseObjectController
    {
        private static Logger log = Log.GetLoggerForClass(typeof(AchievementController));

        /// <summary>
        /// Event code matched against tokens[2] in DispatchEvent.
        /// </summary>
        private const string EVT_ACHIEVEMENT_PROGRESS = "ac";

        /// <summary>
        /// Context flag that stays 0 until a usable platform list arrives, then becomes 1;
        /// ResetAchievements sets it back to 0.
        /// </summary>
        public const string CONTEXT_ACHIEVEMENTS_ENABLED = "enabled";

        private const float RESEND_TIMER = 2f; // Number of seconds to wait before attempting to resend achievement to platform.

        /// <summary>
        /// Traced through OnPlatformUpdateResponse, a value of 2 allows three sends of one report:
        /// the first send, a resend at Count 1 and a resend at Count 2, after which the next retry
        /// request is dropped.
        /// </summary>
        private const int MAX_RESEND = 2; // The amount of times to resend an achievement to platform.

        /// <summary>
        /// One pending retry for an achievement id: Count is how many resends have been scheduled
        /// so far, and Timer is the scheduled process. List entries are struct copies, so changes
        /// must be written back by index, as OnResendTimer does.
        /// </summary>
        private struct ReRequestData
        {
            internal string Id;
            internal int Count;
            internal Process Timer;
        }

        /// <summary>
        /// Makes OnInitialBaseDataLoaded request the list only once, until ResetAchievements clears
        /// it.
        /// </summary>
        private bool mStartedLoadingAchievements = false;
        private string mPlatformCode;
        /// <summary>
        /// Cached platform achievements, null until the list result is stored; DispatchEvent drops
        /// progress events while it is null. Entries are read out, changed and written back by
        /// index.
        /// </summary>
        private List<PlatformAchievementDescr> mPlatformAchievements;
        /// <summary>
        /// Pending retries. Each Add in OnPlatformUpdateResponse follows a RemovePendingRetry for
        /// the same id, so there is at most one entry per id.
        /// </summary>
        private List<ReRequestData> mPendingRepostData = new List<ReRequestData>();

        public AchievementController()
        {
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
            // Achievements start disabled until OnPlatformAchievementListResult succeeds.
            CurrentContext[CONTEXT_ACHIEVEMENTS_ENABLED] = 0;
        }

        public override void Dispose()
        {
            base.Dispose();

            // Unregisters every scheduled resend so none fires into a disposed controller; the
            // list is left null afterwards.
            if (mPendingRepostData != null) {
                foreach (ReRequestData timerData in mPendingRepostData) {
                    Process tempProcess = timerData.Timer;
                    SafeUnRegisterProcess(ref tempProcess);
                }
                mPendingRepostData = null;
            }

            mPlatformAchievements = null;
        }

        /// <summary>
        /// Clears the cached state and the pending resend timers, turns the flag off, then calls
        /// OnInitialBaseDataLoaded, which now gets past its guard and requests the platform list
        /// again.
        /// </summary>
        public void ResetAchievements()
        {
            mStartedLoadingAchievements = false;
            mPlatformCode = null;
            mPlatformAchievements = null;

            if (mPendingRepostData != null) {
                foreach (ReRequestData timerData in mPendingRepostData) {
                    Process tempProcess = timerData.Timer;
                    SafeUnRegisterProcess(ref tempProcess);
                }
                // Recreated only while not null, so a reset after Dispose leaves the list null.
                mPendingRepostData = new List<ReRequestData>();
            }

            CurrentContext[CONTEXT_ACHIEVEMENTS_ENABLED] = 0;

            OnInitialBaseDataLoaded();
        }

        /// <summary>
        /// Removes the pending retry for id and unregisters its timer, returning its Count, or -1
        /// when none is pending; OnPlatformUpdateResponse uses that count to carry the retry budget
        /// across resends.
        /// </summary>
        private int RemovePendingRetry(string id)
        {
            int ct = mPendingRepostData.Count;
            for (int i = 0; i < ct; i++) {
                if (mPendingRepostData[i].Id == id) {
                    ReRequestData timerData = mPendingRepostData[i];
                    // Removing inside the loop is fine because the method returns straight after.
                    mPendingRepostData.RemoveAt(i);
                    Process tempProcess = timerData.Timer;
                    SafeUnRegisterProcess(ref tempProcess);
                    return timerData.Count;
                }
            }
            return -1;
        }

        public override void OnInitialBaseDataLoaded()
        {
            base.OnInitialBaseDataLoaded();

            if (mStartedLoadingAchievements) {
                return;
            }
            mStartedLoadingAchievements = true;

            IPlatformComms platformComms = RootView.Inst.PlatformComms;
            DebugUtils.Assert(platformComms != null, "Unable to start achievement system as platform comms is null");
            if (platformComms != null) {
                log.Info("Requesting platform achievements");
                // The list arrives asynchronously in OnPlatformAchievementListResult.
                platformComms.RequestPlatformAchievementList(
                    Call<IPlatformAchievementResultDesc>.Make(OnPlatformAchievementListResult)
                );
            }
        }

        /// <summary>
        /// tokens[2] is the event code. For "ac", tokens[3] is the achievement key, tokens[4] the
        /// current count and tokens[5] the maximum. Every "ac" event returns true, including
        /// ignored ones.
        /// </summary>
        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2]) {
            case EVT_ACHIEVEMENT_PROGRESS:
                if (mPlatformAchievements == null) {
                    log.Error("Receiving progress events before achivement system has initialised");
                    return true;
                }
                // Builds the platform id as "vc_" + BUILD_ENV + "_" + key; for example, key "k1"
                // with BUILD_ENV "env" gives "vc_env_k1". int.Parse below throws FormatException
                // on a non-numeric token.
                string id = StringUtil.EmptyStringBuilder.Append("vc_").Append(Config.Inst.BUILD_ENV).Append('_').Append(tokens[3]).ToString();
                int cur = int.Parse(tokens[4]);
                int max = int.Parse(tokens[5]);
                // Zero or negative progress is never reported.
                if (cur <= 0) {
                    log.Info("Ignoring achivement update request for 0 count achievement");
                    return true;
                }
                DebugUtils.Assert(max > 0, id, new object[] { "Maximum value (", max, ") must be greater than 0" });
                DebugUtils.Assert(cur <= max, id, new object[] { "Current value (", cur, ") must be greater than or equal to max (", max, ")" });
                // Percentage from 0 to 100; for example, cur 3 of max 4 gives 75.
                float progress = (((float)cur / max) * 100f);
                log.Info("Checking achievement progress for ID: ", id, ", Cur: ", cur, ", Max: ", max, ", Perc: ", progress);

                IPlatformComms platformComms = RootView.Inst.PlatformComms;
                DebugUtils.Assert(platformComms != null, "Unable to update achievement as platform comms is null");
                if (platformComms == null) {
                    return true;
                }

                // Any resend already scheduled for this id is cancelled before deciding whether to
                // report, whether or not a report follows.
                RemovePendingRetry(id);

                int ct = mPlatformAchievements.Count;
                for (int i = 0; i < ct; i++) {
                    if (mPlatformAchievements[i].id == id) {
                        bool doApiCall = false;
                        // Entries with a non-zero max are compared by count, others by percentage.
                        // For example, cached cur 3 against new cur 3 sends nothing, while a
                        // cached max of 0 with 50 percent against new progress 75 sends.
                        if (mPlatformAchievements[i].max != 0) {
                            doApiCall = (mPlatformAchievements[i].cur < cur);
                        } else {
                            doApiCall = (mPlatformAchievements[i].percentComplete < progress);
                        }
                        if (doApiCall) {
                            PlatformAchievementDescr platDescr = mPlatformAchievements[i];
                            // The cache is updated before the call so that a later resend uses
                            // these values.
                            platDescr.percentComplete = progress;
                            platDescr.cur = cur;
                            platDescr.max = max;
                            mPlatformAchievements[i] = platDescr;
                            log.Info("Updating existing achievement");
                            platformComms.ReportAchievementProgress(id, cur, max, progress,
                                Call<IPlatformAchievementResultDesc>.Make(OnPlatformUpdateResponse, id, cur, max, progress)
                            );
                        } else {
                            log.Info("Achievement progress is the same or less, no update necessary");
                        }
                        return true;
                    }
                }
                // Ids missing from the cache are added and reported without any comparison.
                log.Info("Platform achievement not found, adding new one");
                mPlatformAchievements.Add(
                    new PlatformAchievementDescr() {
                        id = id,
                        percentComplete = progress,
                        cur = cur,
                        max = max
                    }
                );

                platformComms.ReportAchievementProgress(id, cur, max, progress,
                    Call<IPlatformAchievementResultDesc>.Make(OnPlatformUpdateResponse, id, cur, max, progress)
                );

                return true;
            default:
                return base.DispatchEvent(tokens);
            }
        }

        /// <summary>
        /// On any failure (unsupported, null, wrong type, error) it returns with the list still
        /// null and the flag at 0, so progress events keep being dropped.
        /// mStartedLoadingAchievements stays true, so only ResetAchievements requests the list
        /// again.
        /// </summary>
        private void OnPlatformAchievementListResult(IPlatformAchievementResultDesc result)
        {
            // Handle result
            if (result is PlatformAchievementUnsupported) {
                log.Info("Platform achievements unsupported, disabling achivement controller");
                return;
            }
            // The is test above is false for null, so a null result reaches this check.
            if (result == null) {
                log.Remote("ERROR.AchievementController.AchievementListResp", "Platform achievement list result is null");
                return;
            }
            PlatformAchievementListResponseDescr response = result as PlatformAchievementListResponseDescr;
            if (response == null) {
                log.Remote("ERROR.AchievementController.AchievementListResp", "Platform achievement list result is an unexpected type: ", result.GetType().FullName);
                return;
            }
            if (!string.IsNullOrEmpty(response.error)) {
                log.Remote("ERROR.AchievementController.AchievementListResp", "Failed to request achievement list, plugin returned error: ", response.error);
                return;
            }
            mPlatformCode = response.platform;
            // When the plugin gives no platform code, the name of the comms' PlatformType is used
            // instead.
            if (string.IsNullOrEmpty(mPlatformCode)) {
                IPlatformComms platformComms = RootView.Inst.PlatformComms;
                DebugUtils.Assert(platformComms != null, "Unable to finish starting achievement system as platform comms is null");
                if (platformComms == null) {
                    return;
                }
                mPlatformCode = platformComms.PlatformType.ToString();
                log.Warn("Platform plugin did not respond with platform code, assuming platform type from comms: ", mPlatformCode);
            }
            if (response.achievements == null || response.achievements.Length == 0) {
                mPlatformAchievements = new List<PlatformAchievementDescr>();
            } else {
                mPlatformAchievements = new List<PlatformAchievementDescr>(response.achievements);
            }

            log.Info("Successfully loaded achievements, requesting for base info for platform: ", mPlatformCode);
            // The flag is set to 1 only after the platform info request has been sent.
            Controller.BaseComms.RequestPlatform(Id, mPlatformCode);

            CurrentContext[CONTEXT_ACHIEVEMENTS_ENABLED] = 1;
        }

        /// <summary>
        /// cur, max and progress are the values bound when the request was made. The pending retry
        /// for id is removed first, even for failed responses, so an error without needsRetry ends
        /// the retry chain.
        /// </summary>
        private void OnPlatformUpdateResponse(IPlatformAchievementResultDesc result, string id, int cur, int max, float progress)
        {
            int retryCount = RemovePendingRetry(id);
            if (result is PlatformAchievementUnsupported) {
                log.Remote("ERROR.AchievementController.PostResp", "Request to update progress has resulted in unsupported command");
                return;
            }
            if (result == null) {
                log.Remote("ERROR.AchievementController.PostResp", "Platform update response is null");
                return;
            }
            PlatformAchievementPostResultDescr response = result as PlatformAchievementPostResultDescr;
            if (response == null) {
                log.Remote("ERROR.AchievementController.PostResp", "Post request resulted in an unknown response type: ", result.GetType().FullName);
                return;
            }
            // An error that also sets needsRetry falls through and schedules a resend.
            if (!string.IsNullOrEmpty(response.error)) {
                log.Remote("ERROR.AchievementController.PostResp", "Error posting achivement result: ", response.error);
                if (!response.needsRetry) {
                    return;
                }
            }
            if (response.needsRetry) {
                log.Info("Achievement needs to be updated at a later date. Id: ", id, ", Current: ", cur, ", Max: ", max, ", Progress: ", progress);
                // -1 means no retry was pending, so Count becomes 1. An incoming Count of 2
                // reaches MAX_RESEND and the request is dropped.
                if (retryCount < 0) {
                    retryCount = 0;
                } else if (retryCount >= MAX_RESEND) {
                    log.Info("Dropping achievement request as we have reached maximum send calls");
                    return;
                }

                Process resendProcess = new Process();
                // Schedules OnResendTimer for this id after RESEND_TIMER; the process is stored in
                // the entry so it can be unregistered.
                resendProcess.Init(Call.Make<string>(OnResendTimer, id), RESEND_TIMER, 0f);
                Singleton<Scheduler>.Inst.Register(resendProcess);

                ReRequestData reqData = new ReRequestData() {
                    Id = id,
                    Count = ++retryCount,
                    Timer = resendProcess
                };
                mPendingRepostData.Add(reqData);

            } else {
                log.Info("Post of achievement process success. Id: ", id, ", Progress: ", progress);
            }
        }

        /// <summary>
        /// Resends only if a pending entry for id still exists, since a newer progress event or
        /// response removes it. The entry is kept, with its timer disposed and set to null, so that
        /// the next response's RemovePendingRetry still reads its Count. The cached values are
        /// sent, and these may be newer than the ones that failed.
        /// </summary>
        private void OnResendTimer(string id)
        {
            log.Info("Attempting to re-send achievement: ", id);
            bool found = false;
            int ct = mPendingRepostData.Count;
            for (int i = 0; i < ct; i++) {
                if (mPendingRepostData[i].Id == id) {
                    found = true;
                    ReRequestData timerData = mPendingRepostData[i];
                    // The struct copy is changed and written back so the list no longer holds the
                    // disposed timer.
                    if (timerData.Timer != null) {
                        timerData.Timer.Dispose();
                        timerData.Timer = null;
                        mPendingRepostData[i] = timerData;
                    }
                    break;
                }
            }
            if (!found) {
                log.Info("Ignoring re-send request as a newer call has already triggered a send");
                return;
            }

            IPlatformComms platformComms = RootView.Inst.PlatformComms;
            DebugUtils.Assert(platformComms != null, "Unable to re-send achievement as platform comms is null");
            if (platformComms == null) {
                return;
            }
            // If the id is not in the cache, nothing is sent.
            ct = mPlatformAchievements.Count;
            for (int i = 0; i < ct; i++) {
                if (mPlatformAchievements[i].id == id) {
                    PlatformAchievementDescr platDescr = mPlatformAchievements[i];
                    log.Info("Resending achivement: ", id, ", Current: ", platDescr.cur, ", Max: ", platDescr.max, ", Progress: ", platDescr.percentComplete);
                    platformComms.ReportAchievementProgress(id, platDescr.cur, platDescr.max, platDescr.percentComplete,
                        Call<IPlatformAchievementResultDesc>.Make(OnPlatformUpdateResponse, id, platDescr.cur, platDescr.max, platDescr.percentComplete)
                    );
                    break;
                }
            }
        }
    }
}
