/*
 * Builds and manages the scrollable list of research item switches. InitSwitchesFromData creates
 * one ResearchItemV2 per object id, skipping items limited to other platforms and items whose
 * techVersion is above the base's GameFeatures.tech value. It then wires each item to the lab and
 * to this group, sorts the list, and selects a default. Filter shows the items of one tab:
 * available and in-progress items always, the rest only when show is true. On the lab's first use
 * the group subscribes to OnResearchComplete and refreshes the affected items and the cost panel.
 * Breadcrumb counts on each ResearchTab are recomputed by resetting them all and then counting
 * available or in-progress items.
 */
using System;
using System.Collections.Generic;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.TBar.Components;
using Game.Entity;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    public class ResearchItemGroup : SwitchGroup
    {
        [SerializeField]
        private ResearchCostPanelV2 mCostPanel;
        [SerializeField]
        private ResearchControllerV2 mResDialog;
        [SerializeField]
        private GameObject mNoAvail;
        [SerializeField]
        private GameObject mNoAvailMax;

        /// <summary>
        /// Taken from the dialog by the first SetUpSwitch call, which is also the only place the
        /// OnResearchComplete handler is added.
        /// </summary>
        private global::Game.Controllers.Base.ModuleController mLab;
        /// <summary>
        /// Counts the items left visible by the last Filter call. It drives the two "nothing
        /// available" notices.
        /// </summary>
        private int mVisibleCount;

        protected override void OnDestroy()
        {
            if (mLab != null)
            {
                mLab.OnResearchComplete -= OnReseachComplete;
            }

            base.OnDestroy();
        }

        protected override Common.ContextSwitch.ContextSwitch SetUpSwitch(Common.ContextSwitch.ContextSwitch s, global::Game.Controllers.Base.BaseObjectController controller)
        {
            if (mCategory != null)
            {
                s.Init(controller, mDetailsPanelPath, mCategory.CategoryId);
            }
            else
            {
                s.Init(controller, mDetailsPanelPath, string.Empty);
            }

            return s;
        }

        /// <summary>
        /// Counts the matching items that are neither "avail" nor "inprogress", whatever show is.
        /// Example: five switches, all in this tab and all locked, with show false. The count
        /// reaches 5, which equals the total, so the method returns false and skips default
        /// selection and the notices.
        /// </summary>
        public bool Filter(TBarHelper.CATEGORY_FILTERS tab, bool show)
        {
            int visibleCount = 0;
            mVisibleCount = 0;
            if (mSwitches != null && mSwitches.Length > 0)
            {
                for (int i = 0; i < mSwitches.Length; i++)
                {
                    mSwitches[i].gameObject.SetActive(false);
                }

                // The scroll view is reset after every item is hidden and before the matching ones
                // are shown again.
                mScrollView.ResetPosition();
                for (int i = 0; i < mSwitches.Length; i++)
                {
                    ResearchItemV2 item = mSwitches[i] as ResearchItemV2;

                    if (item.IsMatch(tab))
                    {
                        string state = item.GetState();

                        if (state != "avail" && state != "inprogress")
                        {
                            item.gameObject.SetActive(show);
                            visibleCount++;
                            if (show)
                            {
                                mVisibleCount++;
                            }
                        }
                        else
                        {
                            item.gameObject.SetActive(true);
                            mVisibleCount++;
                        }
                    }
                }
            }

            mLayoutTable.UpdateNow();

            if (!show && mSwitches.Length == visibleCount)
            {
                return false;
            }

            SelectDefaultSwitch();
            if (mNoAvail != null)
            {
                // When nothing is visible, one of two notices is shown, depending on whether the
                // lab is at max level.
                mNoAvail.SetActive(mVisibleCount == 0 && !mLab.IsMaxLevel);
            }
            if (mNoAvailMax != null)
            {
                mNoAvailMax.SetActive(mVisibleCount == 0 && mLab.IsMaxLevel);
            }
            return true;
        }

        /// <summary>
        /// Selects the first active switch, or index 0 when none is active. mStartTab is used only
        /// when there are no switches or default selection is turned off.
        /// </summary>
        public override void SelectDefaultSwitch()
        {
            if (mSwitches != null && mSwitches.Length > 0 && mSelectDefaultTab)
            {
                string cat = string.Empty;
                if (mCategory != null)
                {
                    cat = mCategory.CategoryId;
                }

                mDefaultIndex = GetFirstVisible();

                SelectSwitch(mDefaultIndex, mLevel, cat);
            }
            else if (!string.IsNullOrEmpty(mStartTab))
            {
                SelectSwitchByString(mStartTab);
            }
        }

        private int GetFirstVisible()
        {
            for (int i = 0; i < mSwitches.Length; i++ )
            {
                if (mSwitches[i].gameObject.activeSelf)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// mNextAvailDepth is computed only while it is 0. The tech level defaults to 0 when the
        /// feature key is missing, so any item with a positive techVersion is then skipped. The
        /// platform check is a substring test against the PlatformType name.
        /// </summary>
        public override void InitSwitchesFromData(string[] contexts)
        {
            if (mNextAvailDepth == 0)
            {
                mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
            }

            List<Common.ContextSwitch.ContextSwitch> temp = new List<Common.ContextSwitch.ContextSwitch>();
            int val;
            if (!Context.Root.TryGetValue("instances.base.GameFeatures.tech", out val))
            {
                val = 0;
            }

            for (int i = 0; i < contexts.Length; i++)
            {
                Context obj = Context.Root.Get(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("objects.").Append(contexts[i]).ToString());
                string platform;

                if (obj.TryGetValue("platforms", out platform) && !string.IsNullOrEmpty(platform))
                {
                    string currentPlatform = RootView.Inst.PlatformComms.PlatformType.ToString();

                    if (!platform.Contains(currentPlatform))
                    {
                        continue;
                    }
                }

                int techVal;
                if (obj.TryGetValue("techVersion", out techVal) && val < techVal)
                {
                    continue;
                }

                GameObject gObj = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
                Common.ContextSwitch.ContextSwitch detailsSwitch = gObj.GetComponent<Common.ContextSwitch.ContextSwitch>();
                // Shifts the new child's depths by the difference, so its root widget ends up at
                // mNextAvailDepth.
                NGUITools.AdjustDepth(gObj, mNextAvailDepth - gObj.GetComponent<UIWidget>().depth);
                
                if(detailsSwitch != null)
                {
                    temp.Add(SetUpSwitch(detailsSwitch, contexts[i]));
                }
            }

            // mSwitches is replaced even when the result is empty. The switches are initialised
            // and a default selected only when at least one item exists.
            mSwitches = temp.ToArray();
            SortSwitch();

            if (mSwitches != null && mSwitches.Length > 0)
            {
                InitSwitches();
                SelectDefaultSwitch();
            }
        }

        /// <summary>
        /// The switch prefab must carry a ResearchItemV2. The id passed in has no "objects."
        /// prefix, because the item adds that prefix itself. The tab the item belongs to comes from
        /// ResearchControllerV2.DetermineTabGroup.
        /// </summary>
        protected override Common.ContextSwitch.ContextSwitch SetUpSwitch(Common.ContextSwitch.ContextSwitch s, string contextPath)
        {
            ResearchItemV2 item = s as ResearchItemV2;

            if (mLab == null)
            {
                mLab = mResDialog.Lab;
                mLab.OnResearchComplete += OnReseachComplete;
            }

            // Lab is set before Init, because Init calls SetState, which needs the lab to detect
            // research that is already running.
            item.Lab = mLab;
            item.RIGroup = this;

            if (mCategory != null)
            {
                item.Init(contextPath, mDetailsPanelPath, mCategory.CategoryId);
            }
            else
            {
                item.Init(contextPath, mDetailsPanelPath, string.Empty);
            }

            item.Scroller.scrollView = mScrollView;
            Context obj = Context.Root.Get("objects."+contextPath);

            string filter;
            obj.TryGetValue("filter", out filter);
            item.SetFilterCategories(ResearchControllerV2.DetermineTabGroup(obj));

            return item;
        }

        /// <summary>
        /// Passes the selected switch's context path to the cost panel. The panel takes the item id
        /// from the second dot-separated token of that path.
        /// </summary>
        protected override void SetDetailsContext()
        {
            if (mCostPanel != null)
            {
                mCostPanel.SetContext(mSwitches[mSelectedTabIndex].ContextPath);
            }
        }

        /// <summary>
        /// Only active switches are checked. An exact type match is forced to completed. Any item
        /// that is not "normal" and shares the id minus its last three characters is refreshed
        /// without forcing. Example: id "Item_001" has length 8, so the first 5 characters,
        /// "Item_", are compared.
        /// </summary>
        void OnReseachComplete(string id)
        {
            for (int i = 0; i < mSwitches.Length; i++ )
            {
                if (mSwitches[i].gameObject.activeSelf)
                {
                    ResearchItemV2 t = mSwitches[i] as ResearchItemV2;
                    int length = id.Length - 3;
                    if (t.Type == id)
                    {
                        t.OnReseachCompleteRefreshState(true);
                    }
                    else if (t.GetState() != "normal" && t.Type.Length >= length && t.Type.Substring(0, length) == id.Substring(0, length))
                    {
                        t.OnReseachCompleteRefreshState(false);
                    } 
                }
            }

            // The cost panel is told last, after every item has refreshed its state.
            mCostPanel.OnResComplete();
        }

        /// <summary>
        /// The recount is repeatable because every count is zeroed first. Items are counted whether
        /// or not they are visible.
        /// </summary>
        public void InitBreadcrumb()
        {
            ResetAvailableResearch();
            for (int i = 0; i < mSwitches.Length; i++)
            {
                ResearchItemV2 item = mSwitches[i] as ResearchItemV2;
                if (item.GetState() == "avail" || item.GetState() == "inprogress")
                {
                    AddAvailableResearch(item.TabName);
                }
            }
        }

        public void ResetAvailableResearch()
        {
            for (int i = 0; i < mResDialog.mTabManager.mTabs.Length; i++)
            {
                ResearchTab tab = mResDialog.mTabManager.mTabs[i] as ResearchTab;

                if (tab != null && tab.ResearchBreadcrumb != null)
                {
                    tab.ResearchBreadcrumb.CurrentCount = 0;
                }
            }
        }

        /// <summary>
        /// Tabs that are not ResearchTab, or that have no breadcrumb, are ignored.
        /// </summary>
        public void AddAvailableResearch(string tabName)
        {
            ResearchTab tab = mResDialog.mTabManager.GetTabByString(tabName) as ResearchTab;
            if (tab != null && tab.ResearchBreadcrumb != null)
            {
                tab.ResearchBreadcrumb.CurrentCount++;
            }
        }

        /// <summary>
        /// Nothing stops the count going below zero.
        /// </summary>
        public void SubtractAvailableResearch(string tabName)
        {
            ResearchTab tab = mResDialog.mTabManager.GetTabByString(tabName) as ResearchTab;
            if (tab != null && tab.ResearchBreadcrumb != null)
            {
                tab.ResearchBreadcrumb.CurrentCount--;
            }
        }
    }
}
