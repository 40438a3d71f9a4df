/*
 * Drives a timed prize event on a base object. Init turns the event's prize definitions into
 * context entries grouped by their order value. Server event tokens then start the shop-close,
 * event and event-start countdowns, fill in refund costs or raise storage notices. Until an "et"
 * message arrives, mLoading keeps tier unlocking idle; after that, RefreshActiveTiers recomputes
 * which groups are open whenever a ".claimed" property changes. Claim checks pass only while the
 * shop timer is running, and when the shop countdown ends the controller raises OnShopClosed and
 * disposes itself.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using UnityEngine;

namespace Game.Controllers.Base
{
    // Events
    public delegate void DestroyCargoEventDelegate(bool playSound = false);
    public delegate void DestroyCargoStorageDelegate();
    /// <summary>
    /// Receives the remaining point count parsed from an "er" event, after the refund costs have
    /// been written to the "refund" context.
    /// </summary>
    public delegate void DestroyCargoRefundDelegate(int points);

    public class DestroyCargoEventController : BaseObjectController
    {
        /// <summary>
        /// Shared by every instance of this controller.
        /// </summary>
        private static readonly Logger log = Log.GetLoggerForClass(typeof(DestroyCargoEventController));

        /// <summary>
        /// Tags matched against tokens[2] in DispatchEvent.
        /// </summary>
        private const string EVENT_PRIZE_EVENT_TIMES = "et";
        private const string EVENT_PRIZE_REFUND = "er";
        private const string EVENT_PRIZE_STORAGE = "es";

        /// <summary>
        /// Child context keys handed to the three ProgressProcess timers; Init writes default data
        /// into each before any timer exists.
        /// </summary>
        public const string CONTEXT_SHOP_CLOSE_TIMER = "shopCloseTimer";
        public const string CONTEXT_EVENT_TIMER = "eventTimer";
        public const string CONTEXT_EVENT_START_TIMER = "eventStartTimer";

        /// <summary>
        /// Stays true from construction until the first "et" event, so tier refreshes triggered by
        /// Init or early property writes are skipped.
        /// </summary>
        private bool mLoading = true;
        private bool mIsSequentialPrizes;
        /// <summary>
        /// After Init this list is in descending GroupId order, so the last entry is the lowest
        /// tier.
        /// </summary>
        private List<PrizeGroup> mGroups = new List<PrizeGroup>();
        /// <summary>
        /// Null until an "et" event starts it, and reset to null when the shop countdown completes;
        /// claim and conversion checks treat null as shop closed.
        /// </summary>
        private ProgressProcess mShopCloseTimer;
        private ProgressProcess mEventTimer;
        private ProgressProcess mEventStartTimer;

        public event DestroyCargoEventDelegate OnShopClosed;

        public event DestroyCargoEventDelegate OnEventCompleted;

        public event DestroyCargoEventDelegate OnEventStarted;

        public event DestroyCargoRefundDelegate OnRefundDataSent;

        public event DestroyCargoStorageDelegate OnStorageEvent;

        public event DestroyCargoStorageDelegate OnClaim;

        public DestroyCargoEventController()
            : base()
        {
        }

        public List<PrizeGroup> PrizeGroups { get { return mGroups; } }

        /// <summary>
        /// True whenever no start countdown is pending, which includes the time before an "et"
        /// event has started one as well as after its completion handler cleared it.
        /// </summary>
        public bool EventStarted { get { return mEventStartTimer == null; } }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // A missing setting is logged and treated as 0, which makes every tier unlocked from
            // the start and turns RefreshActiveTiers into a no-op.
            int sequentialPrizes;
            if (!CurrentContext.TryGetValue("type.sequentialPrizes", out sequentialPrizes))
            {
                log.Error("\"sequentialPrizes\" not set on context: ", CurrentContext.GetRawValue("type"));
                sequentialPrizes = 0;
            }
            mIsSequentialPrizes = sequentialPrizes != 0;

            // timers
            ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_SHOP_CLOSE_TIMER));
            ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_EVENT_TIMER));
            ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_EVENT_START_TIMER));

            mGroups.Clear();

            // Reset here, so claim checks see zero points until the value is set again.
            CurrentContext["canConvert"] = 0;
            CurrentContext["points"] = 0;

            // parse all prizes
            string prizeType;
            if (CurrentContext.TryGetValue("type.prizes", out prizeType))
            {
                Context ctx = CurrentContext.Get("prizes");
                // Definitions live under the root at "prizes.<type>", while per-instance state
                // lives under this object's "prizes" child with the same prize ids.
                Context prizeDef = Context.Root.Get(new StringBuilder("prizes.").Append(prizeType).ToString());

                foreach (string prizeId in prizeDef.Keys)
                {
                    Context def = prizeDef.Get(prizeId);
                    Context val = ctx.Get(prizeId);

                    // parse prize
                    string reward;
                    // A ship template string is cut at its first comma and turned into an object
                    // path, so "abc,2" becomes ">/objects.abc"; without a template the raw
                    // instanceType is used.
                    if (def.TryGetValue("shipTemplate", out reward) && !string.IsNullOrEmpty(reward))
                    {
                        reward = new StringBuilder(">/objects.").Append(reward.Substring(0, reward.IndexOf(','))).ToString();
                    }
                    else
                    {
                        reward = (string)def.GetRawValue("instanceType");
                    }

                    // setup context
                    val["claimed"] = 0;
                    val["reward"] = reward;
                    // Sequential events start every prize locked and wait for RefreshActiveTiers;
                    // non-sequential ones open all prizes at once.
                    val["tierUnlocked"] = mIsSequentialPrizes ? 0 : 1;
                    val["hasNext"] = 0;
                    val["hasPrev"] = 0;
                    val["barStartValue"] = 0;
                    val["type"] = new StringBuilder(">/prizes.").Append(prizeType).Append('.').Append(prizeId).ToString();

                    // add to list
                    int order;
                    // Prizes whose definition has no "order" still get their context values but
                    // join no group, so claim, tier and linking logic ignores them.
                    if (def.TryGetValue("order", out order))
                    {
                        // The description is a localisation reference keyed by prize type and
                        // order, for example type "x" and order 3 give "[/s.event_prize_x_3]".
                        val["description"] = new StringBuilder("[/s.event_prize_").Append(prizeType).Append('_').Append(order).Append(']').ToString();

                        ContextAndPath cap = new ContextAndPath()
                        {
                            ContextPath = new StringBuilder(FullContextStr).Append(".prizes.").Append(prizeId).ToString(),
                            PrizeId = prizeId,
                            ContextVal = val
                        };

                        // Linear search for an existing group with the same order; the group's
                        // Cost comes from whichever prize with that order is seen first.
                        bool groupCreated = true;
                        for (int i = 0, n = mGroups.Count; i < n; i++)
                        {
                            PrizeGroup gr = mGroups[i];
                            if (gr.GroupId == order)
                            {
                                gr.Prizes.Add(cap);
                                groupCreated = false;
                                break;
                            }
                        }
                        if (groupCreated)
                        {
                            // Direct indexer cast, unlike the TryGetValue reads elsewhere in this
                            // method.
                            int cost = (int)def["cost"];

                            PrizeGroup cc = new PrizeGroup()
                            {
                                GroupId = order,
                                Cost = cost,
                                Prizes = new List<ContextAndPath>(2){
                                    cap
                                }
                            };
                            mGroups.Add(cc);
                        }
                    }
                }

                // Ascending sort then reverse gives descending order, e.g. orders 1, 3, 2 end up
                // as 3, 2, 1.
                mGroups.Sort((gr1, gr2) => gr1.GroupId.CompareTo(gr2.GroupId));
                mGroups.Reverse();

                for (int i = 0, n = mGroups.Count; i < n; i++)
                {
                    PrizeGroup gr = mGroups[i];
                    // Prizes inside a group are ordered by their "type.index"; both indexes are
                    // expected, and a missing one only trips the debug assert while the comparison
                    // goes on.
                    gr.Prizes.Sort((ContextAndPath c1, ContextAndPath c2) =>
                    {
                        int ind1, ind2;
                        bool found = c1.ContextVal.TryGetValue("type.index", out ind1);
                        found = c2.ContextVal.TryGetValue("type.index", out ind2) && found;
                        DebugUtils.Assert(found);
                        return ind1.CompareTo(ind2);
                    });

                    for (int j = 0, toJ = mGroups[i].Prizes.Count; j < toJ; j++)
                    {
                        ContextAndPath cap = mGroups[i].Prizes[j];

                        Context val = cap.ContextVal;
                        // Each group's bar starts at the cost of the next lower tier; with costs
                        // 100, 50, 20 for orders 3, 2, 1, the prizes of order 3 get 50, those of
                        // order 2 get 20 and those of order 1 keep 0.
                        if (i < n - 1)
                        {
                            // a valid bar start, except the last, the last group has no next
                            val["barStartValue"] = mGroups[i + 1].Cost;
                        }

                        // Next and previous links only join neighbours within the same group,
                        // stored as "> /" plus the full context path of the neighbour, so the
                        // first prize has no prev and the last has no next.
                        if (j < toJ - 1)
                        {
                            val["hasNext"] = 1;
                            val["next"] = new StringBuilder(">/").Append(mGroups[i].Prizes[j + 1].ContextPath).ToString();
                        }

                        if (j > 0)
                        {
                            val["hasPrev"] = 1;
                            val["prev"] = new StringBuilder(">/").Append(mGroups[i].Prizes[j - 1].ContextPath).ToString();
                        }
                    }
                }
            }
            else
            {
                log.Error("Failed parsing prizes for the event");
            }
        }

        public override void Dispose()
        {
            // Timers are unregistered before base disposal so no countdown can fire on a disposed
            // controller.
            ClearTimers();

            base.Dispose();
        }

        public void RefreshActiveTiers()
        {
            // Only sequential events unlock tiers step by step, and nothing runs before timer data
            // has arrived.
            if (!mIsSequentialPrizes || mLoading)
            {
                return;
            }

            if (IsDisposed)
            {
                return;
            }

            bool unlocked = true;
            int n = mGroups.Count;
            // Walks from the lowest tier up; once a tier is locked, unlocked becomes false and
            // every higher tier is locked too.
            for (int i = n - 1; i >= 0; i--)
            {
                bool possiblyUnlocked = false;
                // With the shop closed every tier is locked.
                if (mShopCloseTimer == null || !unlocked)
                {
                    possiblyUnlocked = false;
                }
                else if (i == n - 1 || mGroups[i + 1].GroupId != mGroups[i].GroupId - 1)
                {
                    possiblyUnlocked = true;
                }
                else
                {
                    int claimedPrizes = 0;
                    int collectedPrizes = 0;

                    List<ContextAndPath> nextGroup = mGroups[i + 1].Prizes;
                    foreach (ContextAndPath nextPrize in nextGroup)
                    {
                        int val;

                        if (nextPrize.ContextVal.TryGetValue("claimed", out val) && val != 0)
                        {
                            claimedPrizes++;
                        }

                        if (nextPrize.ContextVal.TryGetValue("reward.cur", out val) && val != 0)
                        {
                            collectedPrizes++;
                        }
                    }

                    // A tier directly above another opens when any prize below has been claimed or
                    // every prize below has a nonzero "reward.cur"; e.g. with orders 1, 2, 3 and
                    // nothing claimed, only order 1 is unlocked.
                    possiblyUnlocked = claimedPrizes != 0 || collectedPrizes == nextGroup.Count;
                }

                foreach (ContextAndPath cap in mGroups[i].Prizes)
                {
                    cap.ContextVal["tierUnlocked"] = possiblyUnlocked ? 1 : 0;
                }
                unlocked = possiblyUnlocked;
            }
        }

        /// <summary>
        /// A prize is claimable only if its tier is unlocked, the points cover its "type.cost", it
        /// is not claimed and "reward.cur" is zero; any missing key makes it unclaimable.
        /// </summary>
        private bool CanClaimPrize(int numPoints, Context prizeContext)
        {
            int cost;
            int claimed;
            int collected;

            bool allGood = prizeContext.TryGetValue("tierUnlocked", out collected) && collected == 1;
            allGood &= prizeContext.TryGetValue("type.cost", out cost) && numPoints >= cost;
            allGood &= prizeContext.TryGetValue("claimed", out claimed) && claimed == 0;
            allGood &= prizeContext.TryGetValue("reward.cur", out collected) && collected == 0;

            return allGood;
        }

        public bool HasUnclaimedPrizes()
        {
            int numPoints;
            // A disposed controller, a closed shop or zero or missing points rule out any claim.
            if (IsDisposed
                || mShopCloseTimer == null
                || !CurrentContext.TryGetValue("points", out numPoints)
                || numPoints == 0)
            {
                return false;
            }

            foreach (PrizeGroup gr in mGroups)
            {
                // A group that already has a claimed prize is skipped, so one claim per group
                // stops its other prizes from counting.
                bool alreadyClaimed = false;

                foreach (ContextAndPath cap in gr.Prizes)
                {
                    int claimed;
                    if (cap.ContextVal.TryGetValue("claimed", out claimed) && claimed != 0)
                    {
                        alreadyClaimed = true;
                    }
                }
                
                if (!alreadyClaimed)
                {
                    foreach (ContextAndPath cap in gr.Prizes)
                    {
                        if (CanClaimPrize(numPoints, cap.ContextVal))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up the prize by group id and prize id and applies the same point and shop checks
        /// as HasUnclaimedPrizes, without the one-claim-per-group rule.
        /// </summary>
        public bool CanClaim(int groupId, string prizeId)
        {
            int numPoints;
            if (IsDisposed
                || mShopCloseTimer == null
                || !CurrentContext.TryGetValue("points", out numPoints)
                || numPoints == 0)
            {
                return false;
            }

            foreach (PrizeGroup gr in mGroups)
            {
                if (gr.GroupId == groupId)
                {
                    foreach (ContextAndPath cap in gr.Prizes)
                    {
                        if (cap.PrizeId == prizeId)
                        {
                            return CanClaimPrize(numPoints, cap.ContextVal);
                        }
                    }
                    // Stops after the first group with a matching id even if the prize is not
                    // found in it.
                    break;
                }
            }

            return false;
        }

        public void TryClaimPrize(int groupId, string prizeId)
        {
            if (!CanClaim(groupId, prizeId) && Controller.BaseComms != null)
            {
                log.Error("TryClaimPrize: Unable to claim prize. Group: ", groupId, ", Prize: ", prizeId);
                return;
            }

            // OnClaim listeners are notified before the claim request goes to BaseComms.
            if (OnClaim != null)
            {
                OnClaim();
            }
            Controller.BaseComms.ClaimEventPrize(Id, prizeId);
        }

        /// <summary>
        /// The step value is passed through unchanged to ConvertEventPoints.
        /// </summary>
        public void TryClaimResources(int step = 0)
        {
            if (Controller == null || Controller.BaseComms == null)
            {
                return;
            }

            if (mShopCloseTimer == null)
            {
                log.Error("TryClaimResources(", step, "): Unable to claim resources as shop has closed");
                return;
            }

            // Conversion is refused while any prize could still be claimed with the current
            // points.
            if (HasUnclaimedPrizes())
            {
                log.Error("TryClaimResources(", step, "): Unable to claim resources as there are unclaimed prizes");
                return;
            }

            Controller.BaseComms.ConvertEventPoints(Id, step);
        }

        /// <summary>
        /// Each resource's cost is its per-point rate times the remaining points, e.g. a rate of 5
        /// with 40 points left gives 200; resources without a rate in the refund context are left
        /// untouched.
        /// </summary>
        private void SetupConversionCost(Context conversion, Context refund, int remainingPoints, string resource)
        {
            int resPerPoint;
            if (refund.TryGetValue(resource, out resPerPoint))
            {
                Context resCtx = conversion.Get(resource);
                resCtx["cost"] = resPerPoint * remainingPoints;

                log.Info("Refund: ", resource, ": ", resCtx["cost"], ", R=", resPerPoint, " Rem: ", remainingPoints);

                // Existing "type" data is cleared before the new path is written.
                resCtx.ClearData("type");
                resCtx["type"] = new StringBuilder(">/instances.base.").Append(resource).ToString();
            }
        }

        private void ClearTimers()
        {
            this.SafeUnRegisterProcess<ProgressProcess>(ref mShopCloseTimer);
            this.SafeUnRegisterProcess<ProgressProcess>(ref mEventTimer);
            this.SafeUnRegisterProcess<ProgressProcess>(ref mEventStartTimer);
        }

        /// <summary>
        /// The scheduler drives the returned process, and the caller keeps the handle so
        /// ClearTimers can unregister it later.
        /// </summary>
        private ProgressProcess StartTimer(float time, Context context, Call onComplete)
        {
            ProgressProcess timer = new ProgressProcess();
            timer.Init(
                onComplete, time,
                completed: 0,
                context: context
            );
            Singleton<Scheduler>.Inst.Register(timer);
            return timer;
        }

        private void ResponseOnEventPriseTimes(float shopCloseTimer, float eventTimer, float eventStartTimer)
        {
            // A repeated "et" event replaces all three timers instead of adding more.
            ClearTimers();

            log.Info("Start event timers: shopCloseTimer[", shopCloseTimer, "] eventTimer[", eventTimer, "] eventStartTimer[", eventStartTimer, "]");
            mShopCloseTimer = StartTimer(shopCloseTimer, CurrentContext.Get(CONTEXT_SHOP_CLOSE_TIMER), Call.Make(OnCompleteShopCountdown));
            // The play-sound flag given to each completion handler is true only when the received
            // duration is nonzero.
            mEventTimer = StartTimer(eventTimer, CurrentContext.Get(CONTEXT_EVENT_TIMER), Call.Make(OnCompleteEventCountdown, eventTimer != 0));
            mEventStartTimer = StartTimer(eventStartTimer, CurrentContext.Get(CONTEXT_EVENT_START_TIMER), Call.Make(OnCompleteEventStartCountdown, eventStartTimer != 0));
        }

        private void OnCompleteShopCountdown()
        {
            // The field is cleared before listeners run, so during OnShopClosed claims,
            // conversions and tier refreshes already see the shop as closed.
            mShopCloseTimer = null;

            if (OnShopClosed != null)
            {
                OnShopClosed(true);
            }

            // Ending the shop countdown disposes the whole controller, which also unregisters the
            // two remaining timers.
            Dispose();
        }

        private void OnCompleteEventCountdown(bool playSound)
        {
            // Clearing the field lets ClearTimers skip a timer that has already finished.
            mEventTimer = null;

            if (OnEventCompleted != null)
            {
                OnEventCompleted(playSound);
            }
        }

        private void OnCompleteEventStartCountdown(bool playSound)
        {
            // Clearing this field is what makes EventStarted report true.
            mEventStartTimer = null;

            if (OnEventStarted != null)
            {
                OnEventStarted(playSound);
            }
        }

        public override bool DispatchEvent(string[] tokens)
        {
            // tokens[2] holds the tag; unknown tags fall through to the base implementation.
            switch (tokens[2])
            {
                case EVENT_PRIZE_EVENT_TIMES:
                    {
                        // Argument order differs from token order: tokens[6] is the shop close
                        // time, tokens[5] the event time and tokens[3] the event start time, all
                        // parsed with the invariant culture.
                        ResponseOnEventPriseTimes(
                            float.Parse(tokens[6], CultureInfo.InvariantCulture),
                            float.Parse(tokens[5], CultureInfo.InvariantCulture),
                            float.Parse(tokens[3], CultureInfo.InvariantCulture)
                        );
                        // Loading ends only after the timers exist, so the following refresh sees
                        // a running shop timer.
                        mLoading = false;
                        RefreshActiveTiers();
                        return true;
                    }
                case EVENT_PRIZE_REFUND:
                    {
                        // event[e256][tag, er, {pointsRemaining}]
                        int numPointsRemaining = int.Parse(tokens[3]);

                        // dest
                        Context conversion = CurrentContext.Get("refund");

                        // src
                        Context refund = CurrentContext.Get("type.refund");

                        // Costs are written for each main resource type that has a rate in the
                        // event type's refund data.
                        foreach (string resType in BaseController.RESOURCE_TYPES_MAIN)
                        {
                            SetupConversionCost(conversion, refund, numPointsRemaining, resType);
                        }

                        if (OnRefundDataSent != null)
                        {
                            OnRefundDataSent(numPointsRemaining);
                        }
                        return true;
                    }
                case EVENT_PRIZE_STORAGE:
                    {
                        // event[e256][tag, es]
                        if (OnStorageEvent != null)
                        {
                            // The "es" event carries no data and only notifies listeners.
                            OnStorageEvent();
                        }
                        return true;
                    }
            }

            return base.DispatchEvent(tokens);
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            // Any property whose name ends in ".claimed" can change tier unlocking, so tiers are
            // recomputed once loading has finished.
            if (!mLoading && name.EndsWith(".claimed"))
            {
                RefreshActiveTiers();
            }
        }

        /// <summary>
        /// A struct whose Prizes list is shared by reference, so copies of a group still add to and
        /// sort the same list.
        /// </summary>
        public struct PrizeGroup
        {
            public int GroupId { get; set; }
            public int Cost { get; set; }
            public List<ContextAndPath> Prizes { get; set; }
        }

        /// <summary>
        /// Holds the prize's full context path for next and prev links, its id for CanClaim lookups
        /// and its context for reads and writes.
        /// </summary>
        public struct ContextAndPath
        {
            public string ContextPath { get; set; }
            public string PrizeId { get; set; }
            public Context ContextVal { get; set; }
        }
    }
}
