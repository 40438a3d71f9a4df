/*
 * Drives the cost and status panel for one research item in the research dialog. SetContext takes
 * the item's context path, keeps the second dot-separated token as the item id, fills the stats
 * list and runs InitPanelVisuals. That method shows one of four sections: researching while the
 * lab is in its "research" state, researched, the research button, or a prerequisite list built
 * from the item's dependsOn data. While research runs, the panel listens to the lab's
 * OnContextMenuStateChange so that each state change redraws it, and OnResComplete stops
 * listening. The buttons send build, accelerate, cancel and purchase commands through RootView,
 * using the lab's Id and the stored item id. Starting research raises the static OnResearchStarted
 * event.
 */
using System;
using System.Collections.Generic;
using Game.Entity;
using Game.UIControllers.ShipFactory.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    public class ResearchCostPanelV2 : global::Game.UIControllers.TBar.Components.CostsPanel
    {
        private enum PREREQ_TYPE
        {
            None = 0,
            Blueprint,
            Research,
            Module,
            _LastDoNotUse,
        }

        public GameObject mPreReqs;
        public GameObject mReseached;
        public GameObject mResearching;
        public GameObject mReseachBusyHeading;
        public GameObject mResearchingHeading;
        public GameObject mResearch;
        public GameObject mPrereqItemPrefab;
        public UIGrid mList;
        public global::Game.UIControllers.Common.StatsList mStats;
        public ContextBindDispatchComponent mBindDispatchComp;
        /// <summary>
        /// Fetched lazily from the parent dialog the first time events are registered or visuals
        /// are built. Every command button reads its Id, so it must be set before any click
        /// arrives.
        /// </summary>
        private global::Game.Controllers.Base.ModuleController mLabController;
        /// <summary>
        /// Set by OnResComplete so that the next InitPanelVisuals skips the researching view even
        /// if the lab still reports "research". That refresh clears it again, so the flag lasts for
        /// only one redraw.
        /// </summary>
        private bool mResearchingComplete;
        /// <summary>
        /// Set by the cancel button so that the next refresh shows the research button instead of
        /// the researching or researched view. It is cleared after that refresh, or when research
        /// is started again.
        /// </summary>
        private bool mCanceled;
        /// <summary>
        /// The second token of the context split on '.', so a context of "objects.X" gives "X". The
        /// context must contain at least one dot, or the index in SetContext is out of range.
        /// </summary>
        private string mResItemId;
        public delegate void ResearchStarted(string id);
        /// <summary>
        /// The event is static, so one event is shared by every panel instance. Each ResearchItemV2
        /// subscribes to it and compares the id it receives with its own object type.
        /// </summary>
        public static event ResearchStarted OnResearchStarted;
        private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();
        /// <summary>
        /// A value of -1 means no depth has been computed yet. After that the value only grows, so
        /// each new prerequisite item is placed at the highest depth seen so far or above it.
        /// </summary>
        private int mNextDepth = -1;

        public bool ReseachingComplete
        {
            get { return mResearchingComplete; }
            set { mResearchingComplete = value; }
        }

        /// <summary>
        /// The parent dialog must be a ResearchControllerV2. Otherwise the cast yields null and
        /// reading Lab fails.
        /// </summary>
        private void Init()
        {
            mLabController = (mParentDialog as ResearchControllerV2).Lab;
        }

        void OnLabStateChange()
        {
            RefreshPanel();
        }

        /// <summary>
        /// mRegistered is set before RefreshPanel runs. InitPanelVisuals calls this method when it
        /// is not registered, and this method calls back into InitPanelVisuals through
        /// RefreshPanel, so the flag is what stops the second pass from registering again.
        /// </summary>
        protected override void RegisterControllerEvents()
        {
            if(mLabController == null)
            {
                Init();
            }
            mRegistered = true;
            mLabController.OnContextMenuStateChange += OnLabStateChange;
            RefreshPanel();
        }

        /// <summary>
        /// The handler is removed only when it was added, but the flag is cleared in every case.
        /// </summary>
        protected override void DeregisterControllerEvent()
        {
            if (mRegistered)
            {
                mLabController.OnContextMenuStateChange -= OnLabStateChange;
            }
            mRegistered = false;
        }

        /// <summary>
        /// The completion flag is set before the refresh so that InitPanelVisuals takes its
        /// non-researching branch. That branch then resets the flag.
        /// </summary>
        public void OnResComplete()
        {
            ReseachingComplete = true;
            mResearching.SetActive(false);

            if (mRegistered)
            {
                DeregisterControllerEvent();
            }

            RefreshPanel();
        }

        /// <summary>
        /// All four sections are hidden first, because InitPanelVisuals only switches on the one it
        /// picks. The existing prerequisite items are not destroyed here.
        /// </summary>
        public void RefreshPanel()
        {
            mPreReqs.SetActive(false);
            mResearch.SetActive(false);
            mResearching.SetActive(false);
            mReseached.SetActive(false);

            InitPanelVisuals(mContextPath.Path);
        }

        /// <summary>
        /// Stores the context on mContextPath, so later calls to RefreshPanel redraw the same item.
        /// </summary>
        public override void SetContext(string context)
        {
            string[] tokens = context.Split('.'); //Get research item name
            mResItemId = tokens[1];
            mPreReqs.SetActive(false);
            mReseached.SetActive(false);
            mResearch.SetActive(false);
            mResearching.SetActive(false);
            mContextPath.Path = context;
            mStats.InitStatsList(context + ".researchItem");
            InitPanelVisuals(context);
        }

        /// <summary>
        /// Picks which section to show. The researching view needs four things: no pending cancel,
        /// no pending completion, a known lab, and a lab state tag of "research". Otherwise the
        /// item's own "cb" and "cur" values decide.
        /// </summary>
        private void InitPanelVisuals(string context)
        {
            if (mLabController == null)
            {
                Init();
            }
            if (!mCanceled && !ReseachingComplete && mLabController != null && mLabController.GetCurrentStateTag() == "research")
            {
                // Binds the researching view to the lab's own context, using a leading slash.
                mResearching.GetComponent<ContextPathComponent>().Path = "/" + mLabController.FullContextStr;
                string mType;
                // This compares the type the lab is researching now with this item's type. When
                // they match, the "researching" heading is shown. When they differ, the "busy"
                // heading is shown instead, because the lab is occupied by another item.
                mLabController.CurrentContext.TryGetValue("researching.researchItem.type", out mType);
                string myType;
                Lib.Engine.GameData.Context.Root.TryGetValue(context + ".researchItem.type", out myType);
                mResearchingHeading.SetActive(false);
                mReseachBusyHeading.SetActive(false);

                // The panel registers here, so that when the lab leaves the research state the
                // panel redraws itself.
                if (!mRegistered)
                {
                    RegisterControllerEvents();
                }

                if (mType == myType)
                {
                    mResearchingHeading.SetActive(true);
                }
                else
                {
                    mReseachBusyHeading.SetActive(true);
                }

                mResearching.SetActive(true);
            }
            else
            {
                // Priority goes as follows. If "cur" is 1 and there is no cancel, the item is
                // shown as researched. A cancel, or "cb" equal to 1, shows the research button.
                // Anything else falls through to the prerequisites.
                Lib.Engine.GameData.Context obj = Lib.Engine.GameData.Context.Root.Get(context);
                int val;
                int cur;
                obj.TryGetValue("cb", out val);
                obj.TryGetValue("cur", out cur);

                if (cur == 1 && !mCanceled)
                {
                    mReseached.SetActive(true);
                }
                else if (mCanceled || val == 1)
                {
                    mResearch.gameObject.SetActive(true);
                }
                else
                {
                    string dependsOn;
                    string type;

                    // The prerequisite list is built only when both "dependsOn" and "type" are
                    // present and "dependsOn" is not empty. If either check fails, no section is
                    // shown for the item.
                    if (obj.TryGetValue("dependsOn", out dependsOn) &&
                        obj.TryGetValue("type", out type) &&
                        !string.IsNullOrEmpty(dependsOn))
                    {
                        DisplayPreRequs(type, dependsOn);
                    }
                }

                // Both one-shot flags are consumed here, so they affect only this single redraw.
                if (mCanceled)
                {
                    mCanceled = false;
                }

                if (ReseachingComplete)
                {
                    ReseachingComplete = false;
                }
            }
        }

        /// <summary>
        /// Treats pReques as comma-separated context paths. It skips the entry equal to
        /// "objects.BLU_" plus typename and skips paths that have no context. An entry whose filter
        /// contains "Blueprint" ends the scan, so later entries are not listed. Technology entries
        /// get "researchItem" as their detail context, and all other entries get an empty one.
        /// </summary>
        private void DisplayPreRequs(string typename, string pReques)
        {
            String[] prereqs = pReques.Split(',');
            List<string> prereqsLst = new List<string>(prereqs);
            bool hasprereqs = false;
            List<string> contextsToDisplay = new List<string>();
            List<string> infoPanelToDisplay = new List<string>();

            String refineID = StringUtil.EmptyStringBuilder.Append("objects.BLU_").Append(typename).ToString();
            for (int i = 0; i < prereqsLst.Count; i++)
            {
                if (prereqsLst[i] == refineID)
                {
                    continue;
                }

                Lib.Engine.GameData.Context tempObj = Lib.Engine.GameData.Context.Root.Get(prereqsLst[i]);

                if (tempObj != null)
                {
                    string filter;
                    tempObj.TryGetValue("filter", out filter);
                    if (filter.Contains("Blueprint")) { break; }
                    if (filter.Contains("Technology"))
                    {
                        if (!hasprereqs)
                        {
                            hasprereqs = true;
                        }
                        infoPanelToDisplay.Add("researchItem");
                        contextsToDisplay.Add("/" + prereqsLst[i]);
                    }
                    else
                    {
                        if (!hasprereqs)
                        {
                            hasprereqs = true;
                        }
                        contextsToDisplay.Add("/" + prereqsLst[i]);
                        infoPanelToDisplay.Add(string.Empty);
                    }
                }
            }

            // The old items are cleared and rebuilt only when at least one entry was collected.
            // Otherwise the old children stay under the hidden section. The grid is repositioned
            // in both cases.
            if (hasprereqs)
            {
                ClearPreReqsList();
                for (int i = 0; i < contextsToDisplay.Count; i++)
                {
                    AddPreRequisite(contextsToDisplay[i], infoPanelToDisplay[i]);
                }
                mPreReqs.SetActive(true);
            }

            mList.repositionNow = true;
        }

        /// <summary>
        /// The loop walks backwards, so removing an item does not shift entries that have not been
        /// visited yet.
        /// </summary>
        private void ClearPreReqsList()
        {
            if (mPreReqList.Count > 0)
            {
                for (int i = mPreReqList.Count - 1; i >= 0; i--)
                {
                    PrerequisiteItem item = mPreReqList[i];
                    mPreReqList.Remove(item);
                    NGUITools.Destroy(item.gameObject);
                }
            }
        }

        /// <summary>
        /// Places each new item at the larger of the stored depth and NGUI's next free depth under
        /// the dialog. A child created without a PrerequisiteItem component is not tracked, so
        /// ClearPreReqsList does not destroy it.
        /// </summary>
        private void AddPreRequisite(string context, string detailsContext)
        {
            GameObject prefab = mPrereqItemPrefab;
            int calculatedDepth = NGUITools.CalculateNextDepth(mParentDialog.gameObject);

            if (mNextDepth == -1 || calculatedDepth > mNextDepth)
            {
                mNextDepth = calculatedDepth;
            }

            GameObject prereqItemObject = NGUITools.AddChild(mList.gameObject, prefab);

            NGUITools.AdjustDepth(prereqItemObject, mNextDepth);

            PrerequisiteItem itemPrereq = prereqItemObject.GetComponent<PrerequisiteItem>();
            if (itemPrereq != null)
            {
                itemPrereq.Init(context, detailsContext);
                if (mPreReqList == null)
                {
                    mPreReqList = new List<PrerequisiteItem>();
                }
                mPreReqList.Add(itemPrereq);
            }
        }

        /// <summary>
        /// Sends a build request with false as its last argument; the instant variant passes true.
        /// The panel then registers for lab state changes and announces the item id to every
        /// listener.
        /// </summary>
        public void OnResearchClicked()
        {
            mCanceled = false;
            RootView.Inst.BaseComms.BuildVia(mLabController.Id, mResItemId, false);

            if (!mRegistered)
            {
                RegisterControllerEvents();
            }

            if (OnResearchStarted != null)
            {
                OnResearchStarted(mResItemId);
            }
        }

        /// <summary>
        /// Unlike OnResearchClicked, this sends only the command. It neither registers for lab
        /// events nor raises OnResearchStarted.
        /// </summary>
        public void OnResearchInstantClicked()
        {
            RootView.Inst.BaseComms.BuildVia(mLabController.Id, mResItemId, true);
        }

        public void OnAccelCurResearchClicked()
        {
            OnAccelCurProcessClicked();
        }

        /// <summary>
        /// The cancel flag is set before the command is sent, so any refresh that follows shows the
        /// research button.
        /// </summary>
        public void OnCancelCurResearchClicked()
        {
            mCanceled = true;
            OnCancelCurProcessClicked();
        }

        /// <summary>
        /// Passes the lab's current state tag along with its Id, so the command applies to whatever
        /// process the lab is running.
        /// </summary>
        public void OnAccelCurProcessClicked()
        {
            RootView.Inst.BaseComms.AccelProcess(mLabController.Id, mLabController.GetCurrentStateTag());
        }

        public void OnCancelCurProcessClicked()
        {
            RootView.Inst.OnCancelProcess(mLabController, mLabController.GetCurrentStateTag());
        }

        /// <summary>
        /// Asks for resources for this item at this lab, then reports true to the base panel.
        /// </summary>
        protected override bool SendPurchaseResourcesCommand(global::Game.Controllers.BaseController baseControl)
        {
            baseControl.BaseComms.PurchaseResourcesForResearch(mLabController.Id, mResItemId);
            return true;
        }

        /// <summary>
        /// Repeats the steps OnResearchClicked takes after sending its build request, without
        /// sending a build request itself.
        /// </summary>
        protected override void BulkBuyResourcesCompleted()
        {
            mCanceled = false;

            if (!mRegistered)
            {
                RegisterControllerEvents();
            }

            if (OnResearchStarted != null)
            {
                OnResearchStarted(mResItemId);
            }
        }
    }
}
