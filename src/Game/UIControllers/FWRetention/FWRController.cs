/*
 * Builds the retention reward dialog from the context held by an FWRController. It creates one
 * item per day, each bound to its "reward.<i>" sub-context. Countdown timers run from the first
 * item in the "next" state onward. Items send collect and select clicks back to the dialog, which
 * forwards collection to the base controller. While ForceCollect is set, Close is ignored until a
 * collect or the back button clears it.
 */
using Game.Controllers.Base;
using Game.UIControllers.EventPointsSplash;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.FWRetention
{
    public class FWRetController : DialogController
    {
        /// <summary>
        /// These values match the integer "state" stored in each reward's context.
        /// </summary>
        const int REWARD_STATE_UNKNOWN = -1;
        const int REWARD_STATE_MISSED = 0;
        const int REWARD_STATE_COLLECTED = 1;
        public const int REWARD_STATE_WAITING_FOR_COLLECTION = 2;
        const int REWARD_STATE_NEXT = 3;
        const int REWARD_STATE_FUTURE = 4;

        /// <summary>
        /// When true, Close calls are ignored until a collect or the back button clears the flag.
        /// </summary>
        bool mForceCollect;

        /// <summary>
        /// Shows the selected reward by repointing its context path at "reward.&lt;id&gt;".
        /// </summary>
        public ContextPathComponent mPrizeContext;
        [SerializeField]
        private UIGrid mGrid;

        [SerializeField]
        private GameObject ItemPrefab;

        private FWRetItemController[] mItems;

        private FWRController mFWRController;

        /// <summary>
        /// Set after the first build, so the focus from the context is applied only that first
        /// time.
        /// </summary>
        bool isLoaded = false;

        void Start()
        {

        }

        void Update()
        {

        }

        public void Init(FWRController baseController)
        {
            mFWRController = baseController;
            UpdateDialog();
            isLoaded = true;
        }

        private void UpdateDialog()
        {
            Context context = mFWRController.CurrentContext;
            // The dialog's object is bound to the controller's full context path, which the
            // relative item paths below build on.
            gameObject.SetContext(mFWRController.FullContextStr);

            int days = -1;
            int focus = -1;
            context.TryGetValue("days", out days);
            context.TryGetValue("focus", out focus);

            float timerVal = -1;
            float subsequentDelays = -1;
            context.TryGetValue("timer.rem", out timerVal);
            context.TryGetValue("type.subsequentDelays", out subsequentDelays);

            bool foundSet = false;

            // One item is created per day, and item i reads from the "reward.i" sub-context.
            mItems = new FWRetItemController[days];

            for (int i = 0 ; i < days; i++)
            {
                GameObject item = NGUITools.AddChild(mGrid.gameObject, ItemPrefab);
                // Each new item is given a draw depth above everything already in the grid.
                NGUITools.AdjustDepth(item, NGUITools.CalculateNextDepth(mGrid.gameObject));
                mItems[i] = item.GetComponent<FWRetItemController>();

                // set the context so it knows what dialog its in on creation
                mItems[i].gameObject.SetContext(i.ToString());
                Context itemContext = context.Get("reward." + i);
                mItems[i].Init(this, itemContext, i.ToString());

                if (!isLoaded && focus == i)
                {                    
                    mPrizeContext.gameObject.SetContext("reward."+i);                    
                }

                // set the timer
                int state = -1;
                itemContext.TryGetValue("state", out state);
                // Only the first item in the "next" state gets timer.rem. Each later item gets the
                // previous value plus subsequentDelays, and earlier items get no timer. For
                // example, with timer.rem 3600, subsequentDelays 86400 and the next state at index
                // 2, item 2 counts 3600, item 3 counts 90000 and item 4 counts 176400.
                if (!foundSet)
                {
                    if (state == REWARD_STATE_NEXT)
                    {
                        foundSet = true;
                        mItems[i].SetTimer(timerVal);
                    }
                }
                else
                {
                    timerVal += subsequentDelays;
                    mItems[i].SetTimer(timerVal);
                }                
            }
        }

        /// <summary>
        /// While a collect is being forced, Close does nothing.
        /// </summary>
        public override void Close()
        {
            if (!mForceCollect)
            {
                base.Close();
            }
        }

        public bool ForceCollect
        {
            set { mForceCollect = value; }
        }

        protected override void OnDestroy()
        {
            mFWRController = null;
        }

        public void OnCollectClick(string id)
        {
            mFWRController.CollectReward(id);
            // The force flag is cleared before Close, so this Close goes through.
            mForceCollect = false;
            Close();
        }

        public void OnSelect(string id)
        {
            mPrizeContext.gameObject.SetContext("reward." + id);
        }

        /// <summary>
        /// Finds the lowest and highest IDs among the claimable items. A single claimable item is
        /// collected by its ID, and several are collected as a range. For example, if items 2 and 3
        /// are claimable, id 2 sets collectMin, id 3 sets collectMax, and CollectRange(2, 3) is
        /// called.
        /// </summary>
        public void CollectAllRewards()
        {
            float collectMin = float.PositiveInfinity;
            float collectMax = 0;
            int numCollecting = 0;
            for (int i = 0; i < mItems.Length; i++)
            {
                if (mItems[i].CanClaim())
                {
                    float id = mItems[i].ID;
                    if (id < collectMin)
                    {
                        collectMin = id;
                    }
                    else if (id > collectMax)
                    {
                        collectMax = id;
                    }
                    numCollecting++;
                }
            }
            if (numCollecting == 1)
                mFWRController.CollectReward(collectMin.ToString());
            else
                mFWRController.CollectRange(collectMin, collectMax);
        }

        public override void BackButtonClose()
        {
            // The back button collects whatever can be claimed and clears the force flag, so the
            // base close then goes through.
            CollectAllRewards();
            mForceCollect = false;
            base.BackButtonClose();
        }
    }

    public class FWRetItemController : MonoBehaviour
    {
        string mItemId = string.Empty;
        Context mItemContext;
        FWRetController mDialogController;
        Process mTimer;
        /// <summary>
        /// The ID is the item's index string parsed back to a number, such as "3" becoming 3.
        /// </summary>
        public float ID
        {
            get { return float.Parse(mItemId); }
        }

        void Start()
        {

        }

        void Update()
        {

        }

        public bool CanClaim()
        {
            int state;
            // An item is claimable only when its state is waiting for collection; it is not
            // claimable when it has no context or no state.
            if (mItemContext != null && mItemContext.TryGetValue("state", out state))
                return (state == FWRetController.REWARD_STATE_WAITING_FOR_COLLECTION);
            return false;
        }

        public void Init(FWRetController baseController, Context itemContext, string id)
        {
            mDialogController = baseController;
            mItemId = id;
            mItemContext = itemContext;
            
            // parse out the ship type data
            string reward = string.Empty;
            // The ship type is the part of the value before its first comma, so "fighter,2" gives
            // "fighter".
            if (mItemContext.TryGetValue("type.Ship0", out reward))
            {
                string shipType = reward.Remove(reward.IndexOf(','));
                Context shipContext = mItemContext.Get("ship");
                // The name and icon come from the root "objects.<type>" entry and are copied into
                // the item's "ship" context for the bindings.
                Context shipMetaContext = Context.Root.Get("objects." + shipType);
                string name = string.Empty;
                if( shipMetaContext.TryGetValue("name", out name) )
                {
                    shipContext["name"] = name;
                }
                string atlasName = null;
                shipMetaContext.TryGetValue("/objects." + shipType + ".iconAtlas", out atlasName);
                string spriteName = null;
                shipMetaContext.TryGetValue("/objects." + shipType + ".iconSprite", out spriteName);

                shipContext["iconAtlas"] = atlasName;
                shipContext["iconSprite"] = spriteName;
            }                        
            // The object is refreshed so the bindings pick up the context values written above.
            gameObject.ForceUpdateContext();
        }

        public void OnCollectClick()
        {
            mDialogController.OnCollectClick( mItemId);
        }

        public void OnClick()
        {
            mDialogController.OnSelect(mItemId);
        }

        private void OnDispose()
        {
            mDialogController = null;
        }

        /// <summary>
        /// Resets the progress values in the item's "timer" context to zero, replaces any running
        /// timer, and registers a new progress process that counts down time and writes into that
        /// context.
        /// </summary>
        public void SetTimer(float time)
        {
            Context timerContext = mItemContext.Get("timer");
            timerContext[ProgressProcess.STR_CURRENT] = 0f;
            timerContext[ProgressProcess.STR_REMAINING] = 0f;
            timerContext[ProgressProcess.STR_ELAPSED] = 0f;
            DisposeTimer();
            ProgressProcess progTimer = new ProgressProcess();
            progTimer.Init(Call.Make(OnCompleteTimer), time, 0f, timerContext);
            mTimer = progTimer;
            Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(mTimer);
        }

        private void OnCompleteTimer()
        {            
            DisposeTimer();
        }

        private void DisposeTimer()
        {
            // Safe to call more than once: the timer is unregistered from the scheduler, disposed
            // and cleared only when one exists.
            if (mTimer != null)
            {
                Singleton<Lib.Engine.Event.Scheduler>.Inst.Unregister(mTimer);
                mTimer.Dispose();
                mTimer = null;
            }
        }

        public void Dispose()
        {
            DisposeTimer();
            mItemContext = null;
        }
    }
}
