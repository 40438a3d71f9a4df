/*
 * Creates category filter tabs as children of an NGUI table, shows or hides them by a filter list
 * and tracks which one is active. AddTab builds the tab list. FilterTabs hides every tab, shows
 * again the ones named and records which visible tab counts as the default. SelectTab and
 * SelectDefaultTab then mark one tab selected and tell the category scroller to filter to it.
 * Clicks arrive through the static CategoryFilterTab.onTabClicked event, which is subscribed in
 * Start and removed in OnDestroy.
 */
using Lib.Core;
using UnityEngine;
using System.Collections.Generic;

namespace Game.UIControllers.TBar.Components
{
	public class TabManager : MonoBehaviour
	{
		#region Editable Data  
        public UITable mTabLayoutTable;
		public CategoryScrollerManager mCategoryScroller;
        /// <summary>
        /// Indexed by the tab's enum value minus the indexModifier passed to AddTab; for example
        /// Ship_Weapon (6) with a modifier of 5 reads element 1.
        /// </summary>
        public Color[] mCategoryColors;
        public TBarHelper.CATEGORY_FILTERS CurrentCategory
        {
            get
            {
                return mActiveCategory;
            }
        }
		#endregion

		#region Non Editable Data 
        private List<CategoryFilterTab> mTabs;
        private int mItemDepth;
        /// <summary>
        /// Starts as None, the enum's default value, so SelectTab(None) returns at once until
        /// another tab has been selected.
        /// </summary>
        private TBarHelper.CATEGORY_FILTERS mActiveCategory;
        /// <summary>
        /// Index into mTabs of the tab that SelectDefaultTab picks; FilterTabs sets it, and it is
        /// -1 when no filter matched.
        /// </summary>
        private int mFirstAvailCategoryIndex;
        /// <summary>
        /// When true, FilterTabs picks the default tab by sorting the visible tabs' GameObject
        /// names instead of by filter order.
        /// </summary>
        public bool mUseCustomSort;
		#endregion
        #region Unity event functions

        private void Start()
        {
            CategoryFilterTab.onTabClicked += OnSelect;
        }

        private void OnDestroy()
        {
            CategoryFilterTab.onTabClicked -= OnSelect;
        }
        #endregion
        public bool HasTabs()
        {
            return mTabs != null && mTabs.Count > 0;
        }

        public void AddTab(TBarHelper.CATEGORY_FILTERS cat, GameObject prefab, int indexModifier)
        {
            if (mTabLayoutTable != null && prefab != null)
            {
                if (mTabs == null)
                {
                    mTabs = new List<CategoryFilterTab>();
                }

                // The sorting depth is worked out once, from the table's children at the first
                // add, and every later tab is placed at that same depth.
                if (mItemDepth == 0 && mTabLayoutTable != null)
                {
                    mItemDepth = NGUITools.CalculateNextDepth(mTabLayoutTable.gameObject);
                }

                GameObject temp = NGUITools.AddChild(mTabLayoutTable.gameObject, prefab);
                CategoryFilterTab cft = temp.GetComponent<CategoryFilterTab>();

                if (cft != null)
                {
                    cft.Filter = cat;
                    // mCategoryColors must hold an entry at the category value minus
                    // indexModifier, or this indexing throws.
                    cft.DefaultTabColour = mCategoryColors[(int)cat - indexModifier];

                    if( cft.mButton != null)
                    {
                        cft.mButton.gameObject.SetScriptId("tab." + cat);
                    }

                    mTabs.Add(cft);

                    NGUITools.AdjustDepth(temp, mItemDepth);

                    // This GameObject name is what FilterTabs sorts on when mUseCustomSort is set.
                    temp.name = SetSlotSortingName(cft);
                }

                mTabLayoutTable.repositionNow = true;
            }
        }

        public void SelectTab(TBarHelper.CATEGORY_FILTERS tab, bool selectDefaultCategory)
        {
            // Selecting the tab that is already active does nothing, so the scroller is not
            // refiltered and no default category is selected again.
            if(mActiveCategory == tab)
            {
                return;
            }

            if (mTabs != null && mCategoryScroller != null)
            {
                for (int i = 0; i < mTabs.Count; ++i)
                {
                    if (mTabs[i].Filter == tab)
                    {
                        // Filtering comes first, then the tab highlight moves, then the active
                        // category is recorded; a tab that is not in mTabs leaves all of this
                        // unchanged.
                        mCategoryScroller.FilterCategories(tab);

                        DeselectTabs();

                        mTabs[i].Select = true;

                        mActiveCategory = tab;

                        if (selectDefaultCategory)
                        {
                            mCategoryScroller.SelectCategory(mCategoryScroller.FirstAvailiableCategoryIndex, selectDefaultCategory);
                        }

                        return;
                    }
                }
            }
        }

        //this will be overriden to sort around print
        protected virtual string SetSlotSortingName( CategoryFilterTab tab )
        {
            // The returned string becomes the tab GameObject's name, so a subclass can return a
            // different name to change the order that custom sort produces.
            return tab.Filter.ToString();
        }

        public bool TabExists(TBarHelper.CATEGORY_FILTERS tab)
        {
            if (mTabs != null)
            {
                for (int i = 0; i < mTabs.Count; ++i)
                {
                    // A tab hidden by FilterTabs counts as absent even though it is still in
                    // mTabs.
                    if (mTabs[i].Filter == tab && NGUITools.GetActive(mTabs[i].gameObject))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void OnSelect(CategoryFilterTab tab)
        {
            SelectTab(tab.Filter, true);
        }

        public void SelectDefaultTab()
        {
            // Uses the index from the last FilterTabs call, or 0 if FilterTabs has not run yet.
            SelectTab(mTabs[mFirstAvailCategoryIndex].Filter, true);
        }

        public void DeselectTabs()
        {
            if (mTabs != null)
            {
                for (int q = 0; q < mTabs.Count; ++q)
                {
                    mTabs[q].Select = false;
                }
            }
        }

        private void DisableTabs()
        {
            for (int i = 0; i < mTabs.Count; ++i)
            {
                mTabs[i].gameObject.SetActive(false);
            }
        }

        //You are required to pass in an array with EACH 'avalible' tab
        public void FilterTabs(TBarHelper.CATEGORY_FILTERS[] filters)
        {
            // Every tab is hidden first, so any tab whose filter is not in the array stays hidden.
            DisableTabs();

            mFirstAvailCategoryIndex = -1;
            List<string> names = new List<string>();

            for (int i = 0; i < filters.Length; ++i)
            {
                for (int q = 0; q < mTabs.Count; ++q)
                {
                    // Because of the break, only the first tab with a matching filter is shown; a
                    // second tab with the same filter stays hidden.
                    if (filters[i] == mTabs[q].Filter)
                    {
                        if (mUseCustomSort )
                        {
                            names.Add(mTabs[q].gameObject.name);
                        }
                        else if (mFirstAvailCategoryIndex == -1)
                        {
                            // Without custom sort, the default is the tab matching the earliest
                            // entry in filters, not the earliest tab in mTabs.
                            mFirstAvailCategoryIndex = q;
                        }

                        mTabs[q].gameObject.SetActive(true);

                        break;
                    }
                }
            }

            mTabLayoutTable.repositionNow = true;

            // names only gets entries in custom-sort mode; when it is empty, the index set in the
            // loop is kept, or -1 if nothing matched.
            if(names.Count == 0)
            {
                return;
            }

            if(mUseCustomSort)
            {
                // For example, visible tabs named "Shields" and "Armor" sort to "Armor" first, so
                // that tab becomes the default.
                names.Sort();

                for (int q = 0; q < mTabs.Count; ++q)
                {
                    if (mTabs[q].gameObject.name == names[0])
                    {
                        mFirstAvailCategoryIndex = q;
                        break;
                    }
                }

            }
            else
            {
                for( int q = 0; q < mTabs.Count; ++q )
                {
                    if( mTabs[ q ].gameObject.activeSelf )
                    {
                        mFirstAvailCategoryIndex = q;
                        break;
                    }
                }
            }
        }
	}
}
