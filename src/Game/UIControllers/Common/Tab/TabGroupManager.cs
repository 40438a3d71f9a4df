/*
 * Manages a row of NGUI tabs under a grid: it gathers them from its children or spawns one from a
 * prefab per controller or context path, numbers them by position, and tracks which one is
 * selected. Clicks arrive through the static Tab.OnTabClickedEvent, which every subscribed manager
 * hears, and SelectTab acts only when the click's level equals mLevel. A selection deselects the
 * previous tab, selects the new one and raises the static OnTabSelectedEvent. Each build path
 * replaces mTabs, asks the grid to reposition, reassigns indices, and then picks the default tab
 * or the named start tab.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Game.Controllers.Base;


namespace Game.UIControllers.Common.Tab
{
	/// <summary>
	/// Class <c>TabGroupManager</c> is responsible for 
	/// taking care of the amount of tabs a Dialog is showing. 
	/// It governs the transition between tab and how to 
	/// repostion the tabs if there is a need for it
	/// </summary>
	public class TabGroupManager : MonoBehaviour
	{
		/// <summary>
		/// Levels separate tab groups that share the same static click event, because a manager
		/// reacts only to selections that carry its own mLevel.
		/// </summary>
		public enum TabGroupLevel
		{
			None = 0,
			First = 1,
			Second = 2,
			Third = 3,
			Fourth = 4,
			_LastDoNotUse = 5
		}
		
		public delegate void TabSelected(Tab tab);
		/// <summary>
		/// Static, so every listener hears selections from every manager; the Tab argument
		/// identifies which tab was picked.
		/// </summary>
		public static event TabSelected OnTabSelectedEvent;
		public Tab[] mTabs;
		public UIGrid mLayouGrid;
		public TabGroupLevel mLevel;
		public bool mSelectDefaultTab = true;
		public GameObject mTabPrefab;

        /// <summary>
        /// -1 means nothing is selected; in that case GetSelectedTab returns null and a new
        /// selection skips the deselect step.
        /// </summary>
        protected int mSelectedTabIndex = -1;
        /// <summary>
        /// 0 doubles as "not yet computed", which the InitTabsFrom methods check before spawning
        /// tabs.
        /// </summary>
        private int mNextAvailDepth = 0;
        /// <summary>
        /// Tab id to open once; SelectTabByString clears it after use.
        /// </summary>
        protected string mStartTab = null;
        protected int mDefaultIndex = 0;
		
		public string StartTab
		{
			set 
			{
				mStartTab = value;
			}
		}
		/// <summary>
		/// Turning the flag on selects the default tab at once, while turning it off only affects
		/// later selections.
		/// </summary>
		public bool SelectDefaultTabBool
		{
			set 
			{
				mSelectDefaultTab = value;
				if(value)
					SelectDefaultTab();
			}
		}
		
		// Use this for initialization
		void Start ()
		{
			// The handler is added here and in OnShow, and removed in OnHide and OnDestroy, so a
			// hidden manager ignores clicks.
			Tab.OnTabClickedEvent += SelectTab;
			Init ();
		}

        public virtual void Init()
        {
            // NGUI returns one above the deepest widget depth under this object, and spawned tabs
            // are shifted to start there so they draw above it.
            mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
            // Tabs assigned in the inspector take precedence, and only an empty array falls back
            // to collecting the child Tab components.
            if (mTabs == null || mTabs.Length == 0 )
            {
                mTabs = GetComponentsInChildren<Tab>();
            }
            if (mTabs != null && mTabs.Length > 0)
            {
                SortTabs();
                InitTabs();
                SelectDefaultTab();
            }
        }

        public void InitTabs()
        {
            if (mTabs != null && mTabs.Length > 0)
            {
                for (int i = 0; i < mTabs.Length; i++)
                {
					// Index mirrors the array position so it can be used directly as an index into
					// mTabs, which means it must be rerun after every rebuild.
					mTabs[i].Index = i;
                }
            }
        }

		void OnDestroy()
		{
			Tab.OnTabClickedEvent -= SelectTab;
		}
		
		public virtual void OnShow()
		{
			Tab.OnTabClickedEvent += SelectTab;
            // Lets the selected tab refresh its own content when the dialog is shown again.
            if (mSelectedTabIndex >= 0)
                mTabs[mSelectedTabIndex].OnShow();
		}

        public virtual void OnHide()
		{
			Tab.OnTabClickedEvent -= SelectTab;
		}

        public virtual void InitTabsFromControllers(BaseObjectController[] controllers)
        {
            // Init may not have run yet when this is called, so the depth is computed on demand.
            if (mNextAvailDepth == 0)
                mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);

            List<Tab> tabList = new List<Tab>();
            BaseObjectController controller;
            GameObject go;
            Tab tab;
            for (int i = 0; i < controllers.Length; i++)
            {
                controller = controllers[i];
                go = NGUITools.AddChild(mLayouGrid.gameObject, mTabPrefab);
                tab = go.GetComponent<Tab>();
                // AdjustDepth shifts by the difference, so the prefab's root widget lands exactly
                // at mNextAvailDepth: with a next depth of 12 and a prefab root at depth 3, every
                // widget in the tab moves up by 9.
                NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);
                // A prefab instance without a Tab component is still created under the grid but is
                // left out of mTabs.
                if (tab != null)
                {
                    tabList.Add(SetUpTab(tab, controller));
                }
            }
            // The previous array is replaced, not merged.
            mTabs = tabList.ToArray();

            SortTabs();
            if (mTabs != null && mTabs.Length > 0)
            {
                InitTabs();

                if (mSelectDefaultTab)
                    SelectDefaultTab();
            }
        }

        /// <summary>
        /// Same flow as InitTabsFromControllers, driven by raw context paths instead of
        /// controllers.
        /// </summary>
        public void InitTabsFromData(string[] contexts)
        {
            if (mNextAvailDepth == 0)
                mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);

            List<Tab> tabList = new List<Tab>();
            string context;
            GameObject go;
            Tab tab;
            for (int i = 0; i < contexts.Length; i++)
            {
                context = contexts[i];
                go = NGUITools.AddChild(mLayouGrid.gameObject, mTabPrefab);
                tab = go.GetComponent<Tab>();
                NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);
                if (tab != null)
                {
                    tabList.Add(SetUpTab(tab, context));
                }
            }
            mTabs = tabList.ToArray();

            SortTabs();
            if (mTabs != null && mTabs.Length > 0)
            {
                InitTabs();

                if (mSelectDefaultTab)
                    SelectDefaultTab();
            }
        }

        public void ReloadTabs(string[] contexts)
        {
            List<Tab> tabList = new List<Tab>();
            List<Tab> possibleTabsToDelete = new List<Tab>();
            List<string> currentTabs = new List<string>();
            // The selection is dropped first because the indices are about to change.
            if (mSelectedTabIndex >= 0)
                mTabs[mSelectedTabIndex].SelectTab(false);
            mSelectedTabIndex = -1;
            
            for (int i = 0; i < mTabs.Length; ++i)
            {
                possibleTabsToDelete.Add(mTabs[i]);
            }
            mTabs = null;

            bool canClean = false;
            // Walking backwards lets a destroyed tab be removed at i without shifting the entries
            // still to visit. A tab is kept when its path is in contexts and has not already been
            // claimed, so of two old tabs with the same path only the later one survives, and the
            // kept tabs end up in reverse of their old order. Example: old paths A, B, C with
            // contexts [B, D] destroy C and A and keep B; D is then created below, giving [B, D].
            for (int i = possibleTabsToDelete.Count - 1; i >= 0; --i)
            {
                canClean = true;
                for (int j = 0; j < contexts.Length; ++j)
                {
                    if (possibleTabsToDelete[i].mContextPath.Path == contexts[j] && !currentTabs.Contains(contexts[j]))
                    {
                        currentTabs.Add(possibleTabsToDelete[i].mContextPath.Path);
                        tabList.Add(possibleTabsToDelete[i]);
                        canClean = false;
                    }
                }
                if (canClean)
                {
                    Tab auxTab = possibleTabsToDelete[i];
                    possibleTabsToDelete.Remove(auxTab);
                    NGUITools.Destroy(auxTab.gameObject);
                }
            }
            possibleTabsToDelete.Clear();
            possibleTabsToDelete = null;

            string context;
            GameObject go;
            Tab tab;
            for (int i = 0; i < contexts.Length; i++)
            {
                context = contexts[i];
                // Only paths without a surviving tab get a new prefab instance.
                if (!currentTabs.Contains(context))
                {
                    go = NGUITools.AddChild(mLayouGrid.gameObject, mTabPrefab);
                    tab = go.GetComponent<Tab>();
                    NGUITools.AdjustDepth(go, mNextAvailDepth - go.GetComponent<UIWidget>().depth);

                    if (tab != null)
                    {
                        tabList.Add(SetUpTab(tab, context));
                    }
                }
            }
            mTabs = tabList.ToArray();

            SortTabs();
            if (mTabs != null && mTabs.Length > 0)
            {
                InitTabs();
                SelectDefaultTab();
            }
        }

        protected virtual Tab SetUpTab(Tab tab, BaseObjectController controller)
        {
            // The tab id is the last dot-separated segment of the context path: "a.b.shop" gives
            // "shop", and a path with no dot is used whole.
            if (tab.mContextPath != null)
                tab.mContextPath.Path = controller.FullContextStr;
            string[] split = controller.FullContextStr.Split('.');
            if (split.Length > 0)
                tab.mTabId = split[split.Length - 1];

            return tab;
        }

        protected virtual Tab SetUpTab(Tab tab, string contextPath)
        {
            if (tab.mContextPath != null)
                tab.mContextPath.Path = contextPath;
            string[] split = contextPath.Split('.');
            if (split.Length > 0)
                tab.mTabId = split[split.Length - 1];

            return tab;
        }
		
		public void SelectDefaultTab()
		{
			// The start tab is consulted only when default selection is off or there are no tabs;
			// with mSelectDefaultTab on, mDefaultIndex wins.
			if(mTabs != null && mTabs.Length > 0 && mSelectDefaultTab)
			{
				SelectTab(mDefaultIndex, mLevel);
			}
            else if (!string.IsNullOrEmpty(mStartTab))
            {
                SelectTabByString(mStartTab);
            }
		}

		public void SelectTabByString(string name)
		{
			for (int i = 0; i < mTabs.Length; ++i)
			{
				if(mTabs[i].mTabId == name)
				{
					SelectTab(i, mLevel);
                    mSelectDefaultTab = true;
                    mStartTab = string.Empty;
					return;
				}
			}

            // When no tab has that id, the request is still consumed and the default index is
            // selected instead.
            mSelectDefaultTab = true;
            mStartTab = string.Empty;
			SelectTab(mDefaultIndex, mLevel);
		}

        public Tab GetTabByString(string name)
        {
            for (int i = 0; i < mTabs.Length; ++i)
            {
                if (mTabs[i].mTabId == name)
                {
                    return mTabs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Enabling or Disabling a tab Based or Tab ID.
        /// </summary>
        /// <param name="id">A Tab ID.</param>
        /// <param name="enableTab">If true it will enable a tab. Otherwise it disable it</param>
        public void EnableTab(string id, bool enableTab)
        {
            Tab tempTab = GetTabByString(id);
            if (tempTab != null)
            {
                // Only the button's enabled state changes, and an unknown id is ignored.
                tempTab.mSelected.ButtonEnabled = enableTab;
            }
        }

        public Tab GetSelectedTab()
        {
            if(mSelectedTabIndex > -1)
                return mTabs[mSelectedTabIndex];

            return null;
        }

        public Tab[] GetTabs()
        {
            return mTabs;
        }
		
		public virtual void SortTabs()
		{
			// Only sets the grid's flag, and NGUI performs the actual reposition on the grid's
			// next update.
			mLayouGrid.repositionNow = true;
		}
		
		protected virtual void SelectTab(int tab, TabGroupLevel level)
		{
			// Initializes lazily when a selection is requested before any tabs exist.
			if(mTabs == null || mTabs.Length == 0)
				Init();
			
			// Clicks from groups at another level are ignored.
			if(level == mLevel)
			{
				if(mSelectedTabIndex >= 0 && mTabs.Length > 0)
				{
					mTabs[mSelectedTabIndex].SelectTab(false);
				}

                // The index is not range-checked, so callers must pass a valid position in mTabs.
                mTabs[tab].SelectTab(true);
				
				mSelectedTabIndex = tab;

                if (OnTabSelectedEvent != null)
                    OnTabSelectedEvent(mTabs[mSelectedTabIndex]);
			}
		}
	}
}
