/*
 * Builds and manages expandable list items under a UITable, keyed by item name. Init subscribes to
 * the static item-click event, and to the filter event when filtering is enabled. It also creates
 * the item dictionary and, in multi-selection mode, the list of selected keys. AddListItem and
 * InitListFromData call Init lazily. Clicks go through SelectItem, which toggles items with
 * OpenDetails and records either one selected key or a list of them. Setting SelectDefault makes
 * Update wait a few frames before clicking the default item. FilterListButton raises the static
 * filter event.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

#endregion

namespace Game.UIControllers.Common.AccordionList
{
    public class AccordionListManager : MonoBehaviour
    {
        public GameObject mListItemPrefab;
        public UITable mListItemTable;
        public UIScrollView mListScroller;

        /// <summary>
        /// When true, the selection is held in mSelectedItemKey and mSelectedItems is never
        /// created. When false, mSelectedItems holds every open item.
        /// </summary>
        public bool mSingleSelection = true;
        public bool mFilteringRequired;

        public ScrollToPosition mScrollToPos;

        public GameObject mScrollCentreOn;

        /// <summary>
        /// Keyed by the name given to AddListItem. Dictionary.Add throws on a duplicate name.
        /// </summary>
        protected Dictionary<string, AccordionListItem> mListItems;

        protected List<string> mSelectedItems;
        private string mSelectedItemKey;

        protected bool mInitialised;

        private bool mFiltered;

        /// <summary>
        /// The value -1 means Init computes the depth with NGUITools.CalculateNextDepth. Setting
        /// NetDepth before Init overrides this.
        /// </summary>
        private int mNextDepth = -1;

        private string mDefaultKey;
        protected bool mSelectDefault;
        /// <summary>
        /// Counts Update calls while mSelectDefault is set. CloseCurrentSelected resets it to 0.
        /// </summary>
        private int mSelectCounter;

        public int NetDepth
        {
            set
            {
                mNextDepth = value;
            }
        }

        public string DefaultKey
        {
            get
            {
                return mDefaultKey;
            }
            set
            {
                mDefaultKey = value;
            }
        }

        public bool SelectDefault
        {
            get
            {
                return mSelectDefault;
            }
            set
            {
                mSelectDefault = value;
            }
        }

        // Use this for initialization
        void Start()
        {
            if (!mInitialised)
            {
                Init();
            }
        }

        // Update is called once per frame
        void Update()
        {
            if (mSelectDefault)
            {
                // The counter goes 0 to 1 to 2 over two frames. The third Update with the flag
                // still set clears the flag and selects the default once.
                if (mSelectCounter >= 2)
                {
                    mSelectDefault = false;
                    SelectDefaultItem();
                }
                else
                {
                    ++mSelectCounter;
                }
            }
        }

        void OnDestroy()
        {
            // The events are static and keep a reference to this handler. Without removing it, a
            // destroyed manager would still receive clicks.
            if (mFilteringRequired)
            {
                FilterListButton.OnFilterItemsClicked -= FilterByType;
            }

            AccordionListItem.OnAccordionItemClicked -= SelectItem;
        }

        /// <summary>
        /// Callers check mInitialised first, because a second call would add the handlers again and
        /// replace the dictionary with an empty one.
        /// </summary>
        public void Init()
        {
            // Every manager instance receives every item click through this static event.
            AccordionListItem.OnAccordionItemClicked += SelectItem;

            if (mFilteringRequired)
            {
                FilterListButton.OnFilterItemsClicked += FilterByType;
            }

            mListItems = new Dictionary<string, AccordionListItem>();
            if (!mSingleSelection)
            {
                mSelectedItems = new List<string>();
            }

            if (mNextDepth == -1)
            {
                mNextDepth = NGUITools.CalculateNextDepth(gameObject);
            }

            if (mScrollToPos != null && mScrollCentreOn != null)
            {
                mScrollToPos.CentreOnObjectTransform = mScrollCentreOn.transform;
            }

            mInitialised = true;
        }

        public virtual AccordionListItem AddListItem(string context, string name)
        {
            return AddListItem(mListItemPrefab, context, name);
        }

        public virtual AccordionListItem AddListItem(GameObject prefab, string context, string name)
        {
            // just in case
            if (!mInitialised)
            {
                Init();
            }

            // The object is created and named even if it has no AccordionListItem. In that case
            // null is returned and the item is not tracked.
            GameObject newItem = NGUITools.AddChild(mListItemTable.gameObject, prefab);
            NGUITools.AdjustDepth(newItem, mNextDepth);
            newItem.name = name;

            AccordionListItem newItemController = newItem.GetComponent<AccordionListItem>();
            if (newItemController != null)
            {
                newItemController.RawName = name;
                newItemController.SetScrollViewTarget(mListScroller);
                if (newItemController.mContextPath != null)
                {
                    newItemController.mContextPath.Path = context;
                }
                mListItems.Add(name, newItemController);
            }

            // Makes the UITable lay out its children again on its next update.
            mListItemTable.repositionNow = true;

            return newItemController;
        }

        public virtual void InitListFromData(string[] contexts)
        {
            // just in case
            if (!mInitialised)
            {
                Init();
            }

            for (int i = 0; i < contexts.Length; ++i)
            {
                // Each item is named by the last dot-separated segment and keeps the full path as
                // context. For example, "Ships.Frigate" becomes an item named "Frigate".
                string[] splitContext = contexts[i].Split('.');

                AccordionListItem item = AddListItem(contexts[i], splitContext[splitContext.Length - 1]);
                if (item != null)
                {
                    SetUpTab(item, contexts[i]);
                }
            }

            SortList();
        }

        public virtual void ReloadList(string[] contexts)
        {
            List<string> toRemove = new List<string>();
            foreach (KeyValuePair<string, AccordionListItem> listItem in mListItems)
            {
                // found stays true only when no context's last segment equals this key, so a true
                // value marks the item for removal.
                bool found = true;
                for (int i = 0; i < contexts.Length; ++i)
                {
                    string[] splitContext = contexts[i].Split('.');
                    string name = splitContext[splitContext.Length - 1];

                    if (listItem.Key == name)
                    {
                        found = false;
                    }
                }
                if (found)
                {
                    toRemove.Add(listItem.Key);
                }
            }

            // Keys are collected first and removed here, because changing the dictionary inside
            // the foreach above would throw. For example, items {A, B} with contexts ["x.B",
            // "x.C"] remove A, keep B, and add C below.
            for (int i = toRemove.Count - 1; i >= 0; --i)
            {
                AccordionListItem item = mListItems[toRemove[i]];
                mListItems.Remove(toRemove[i]);
                if (!mSingleSelection)
                {
                    mSelectedItems.Remove(toRemove[i]);
                }
                NGUITools.Destroy(item.gameObject);
            }

            for (int i = 0; i < contexts.Length; ++i)
            {
                string[] splitContext = contexts[i].Split('.');
                string name = splitContext[splitContext.Length - 1];

                if (!mListItems.ContainsKey(name))
                {
                    AccordionListItem item = AddListItem(contexts[i], name);
                    if (item != null)
                    {
                        SetUpTab(item, contexts[i]);
                    }
                }
            }

            SortList();
        }

        /// <summary>
        /// Hook for subclasses, called for each item added by InitListFromData or ReloadList before
        /// SortList runs.
        /// </summary>
        protected virtual void SetUpTab(AccordionListItem listItem, string contextPath)
        {

        }

        public AccordionListItem GetItemByName(string name)
        {
            if (mListItems.ContainsKey(name))
            {
                return mListItems[name];
            }
            return null;
        }

        public AccordionListItem GetSelectedItem()
        {
            if (mSingleSelection)
            {
                if (!string.IsNullOrEmpty(mSelectedItemKey) && mListItems.ContainsKey(mSelectedItemKey))
                {
                    return mListItems[mSelectedItemKey];
                }
            }
            else if (mSelectedItems.Count > 0)
            {
                // In multi-selection mode this returns the earliest-added item that is still
                // selected.
                return mListItems[mSelectedItems[0]];
            }
            return null;
        }

        public virtual void SortList()
        {
        }

        /// <summary>
        /// OpenDetails is called both to open and to close, so it acts as a toggle. In single mode
        /// the old item is closed first. A different name then opens that item and makes it
        /// selected. For example, with A open, clicking B closes A and opens B. Clicking A again
        /// closes A, and the else-if then clears the key because A is no longer open.
        /// </summary>
        public virtual void SelectItem(string name)
        {
            GameObject currentSelected = null;

            if (mSingleSelection)
            {
                if (!string.IsNullOrEmpty(mSelectedItemKey) && mListItems.ContainsKey(mSelectedItemKey)) // close the old
                {
                    mListItems[mSelectedItemKey].OpenDetails();
                }

                if (mSelectedItemKey != name && mListItems.ContainsKey(name)) // open the selected, if not the same as the old one
                {
                    mListItems[name].OpenDetails();
                    mSelectedItemKey = name;
                    currentSelected = mListItems[name].gameObject;
                }
                else if (!string.IsNullOrEmpty(mSelectedItemKey) && mListItems.ContainsKey(mSelectedItemKey) && !mListItems[mSelectedItemKey].IsOpen) // in case the item is closed via panel heights and not the above
                {
                    mSelectedItemKey = string.Empty;
                }
            }
            else
            {
                if (mListItems.ContainsKey(name))
                {
                    mListItems[name].OpenDetails();
                    // After the toggle, an open item is added to the list and a closed one is
                    // removed from it.
                    if (mListItems[name].IsOpen) // add the item to the open list
                    {
                        mSelectedItems.Add(name);
                        currentSelected = mListItems[name].gameObject;
                    }
                    else if (mSelectedItems.Contains(name)) // otherwise remove the item if it's there
                    {
                        mSelectedItems.Remove(name);
                    }
                }
            }

            // Scrolls only when an item was newly opened, never on a close.
            if (mScrollToPos != null && currentSelected != null)
            {
                mScrollToPos.CentreOnItem(currentSelected);
            }
        }

        /// <summary>
        /// Calls alternate between states. The first call shows only items whose filter type equals
        /// the given type. The next call clears the filter whatever type it gets. For example,
        /// clicking "Weapons" hides typed items of any other type, and the next click shows all of
        /// them. Items with an empty filter type are never touched.
        /// </summary>
        public virtual void FilterByType(string type)
        {
            if (mFiltered)
            {
                mFiltered = false;
                type = string.Empty;
            }
            else
            {
                mFiltered = true;
            }

            foreach (KeyValuePair<string, AccordionListItem> listItem in mListItems)
            {
                if (!string.IsNullOrEmpty(listItem.Value.mFilterType) && !string.IsNullOrEmpty(type))
                {
                    if (listItem.Value.mFilterType == type)
                    {
                        listItem.Value.gameObject.SetActive(true);
                    }
                    else
                    {
                        listItem.Value.gameObject.SetActive(false);
                    }
                }
                else if (!string.IsNullOrEmpty(listItem.Value.mFilterType) && string.IsNullOrEmpty(type))
                {
                    listItem.Value.gameObject.SetActive(true);
                }
            }

            mListItemTable.repositionNow = true;
        }

        protected virtual void SelectDefaultItem()
        {
            if (!string.IsNullOrEmpty(mDefaultKey) && mListItems != null && mListItems.ContainsKey(mDefaultKey))
            {
                // A non-interactable default item is only scrolled to, not opened.
                if (mListItems[mDefaultKey].mInteractable)
                {
                    mListItems[mDefaultKey].OnListItemClicked();
                }
                else if (mScrollToPos != null)
                {
                    mScrollToPos.CentreOnItem(mListItems[mDefaultKey].gameObject);
                }
            }
        }

        /// <summary>
        /// Closes every open selection and resets mSelectCounter, so a later SelectDefault again
        /// waits its frames.
        /// </summary>
        protected void CloseCurrentSelected()
        {
            if (mSingleSelection)
            {
                if (!string.IsNullOrEmpty(mSelectedItemKey) && mListItems.ContainsKey(mSelectedItemKey) && mListItems[mSelectedItemKey].IsOpen)
                {
                    mListItems[mSelectedItemKey].OpenDetails();
                    mSelectedItemKey = string.Empty;
                }
            }
            else
            {
                // multiselect
                if (mSelectedItems.Count > 0)
                {
                    // Iterates backwards because entries are removed from the same list inside the
                    // loop.
                    for (int i = mSelectedItems.Count - 1; i >= 0; --i)
                    {
                        string key = mSelectedItems[i];
                        if (mListItems[key].IsOpen)
                        {
                            mListItems[key].OpenDetails();
                        }
                        mSelectedItems.Remove(key);
                    }
                }
            }

            mSelectCounter = 0;
        }
    }

    /// <summary>
    /// The filter event is static and shared, so every manager with filtering enabled reacts to any
    /// filter button.
    /// </summary>
    public class FilterListButton : MonoBehaviour
    {
        public AccordionListItem mItem;

        public delegate void FilterItemsClicked(string filterById);
        public static event FilterItemsClicked OnFilterItemsClicked;

        public void OnFilterClick()
        {
            if (OnFilterItemsClicked != null)
            {
                // Sends the linked item's filter type. Nothing happens when there are no
                // subscribers.
                OnFilterItemsClicked(mItem.mFilterType);
            }
        }
    }
}
