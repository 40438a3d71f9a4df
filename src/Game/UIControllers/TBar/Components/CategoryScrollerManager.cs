/*
 * Builds and manages the row of TBar category buttons inside an NGUI scroll view. Categories are
 * instantiated from a prefab under the layout grid, kept in mCategories in insertion order, and
 * looked up by name, by their GenericCategory or by index. Selection remembers the selected
 * category name so repeated requests for it are skipped, FilterCategories shows only one tab
 * group, and SetCenteredObject selects an item, announces it and springs the panel to it. Init
 * should run first to cache the scroll view, and each change sets repositionNow so the grid lays
 * itself out again.
 */
using System;
using UnityEngine;
using Game.Controllers;
using Lib.Core.Utils;

namespace Game.UIControllers.TBar.Components
{/// <summary>
 /// Used to control the main and sub category scrller view on the tbar
 /// </summary>

    public class CategoryScrollerManager : MonoBehaviour
    {
        public UIGrid mLayoutGrid;
        public GameObject[] mEnableWhenNoItems;
        public GameObject[] mDisableWhenNoItems;

        private GenericCategory[] mCategoryList;
        private System.Collections.Generic.List<Category> mCategories;

        /// <summary>
        /// Index into the full mCategories list, hidden entries included; FilterCategories sets it
        /// to -1 when no category matches.
        /// </summary>
        private int mFirstAvailCategoryIndex = 0;

        public event System.Action<SelectableMonoObject> OnCategorySelected;

        private UIScrollView mScroller;
        private SelectableMonoObject mCurrentSelectedItem;
        /// <summary>
        /// Name of the last selected category; the Select methods compare against it and skip
        /// reselecting the same name.
        /// </summary>
        private string mSelectedCategory = string.Empty;

        /// <summary>
        /// Starts true so that adding the first category switches the display out of the empty
        /// state.
        /// </summary>
        private bool mNoItems = true;

        public int FirstAvailiableCategoryIndex
        {
            get { return mFirstAvailCategoryIndex; }
        }

        public void Init()
        {
            if (mScroller == null)
            {
                // Cached here and lazily in EnsureInView; SelectCategory by index uses mScroller
                // directly, so Init must have run before it.
                mScroller = GetComponent<UIScrollView>();
            }
            mCategories = new System.Collections.Generic.List<Category>();
        }

        public void AddCategory(GameObject prefab, GenericCategory c)
        {
            GameObject obj = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
            // If the prefab has no Category component, nothing is registered, but the grid is
            // still repositioned.
            Category cat = obj.GetComponent<Category>();

            if (cat != null)
            {
                // A non-empty icon context takes precedence, and the label text is set only when
                // there is no icon.
                if (c.IconContext != null && c.IconContext != string.Empty)
                {
                    cat.mContextPath.Path = c.IconContext;
                }
                else
                {
                    cat.mLabel.text = c.Category;
                }
                cat.GenericCategory = c;
                if (cat.mButton != null)
                {
                    // The script id is "category." plus the category name, for example
                    // "category.Turrets".
                    cat.mButton.gameObject.SetScriptId(StringUtil.EmptyStringBuilder.Append("category.").Append(c.Category).ToString());
                }
                
                if (mCategories == null) mCategories = new System.Collections.Generic.List<Category>();
                mCategories.Add(cat);
            }

            // change item display if neccesary
            if( mCategories.Count > 0 && mNoItems )
            {
                // Inside this guard the count is above zero, so this passes false, swapping the
                // empty-state objects for the list objects once.
                NoItemsInList( mCategories.Count == 0 );
            }

            mLayoutGrid.repositionNow = true;
        }



        public void RemoveCategory(GenericCategory gc)
        {
            Category cat = GetCategoryByGenericCategory(gc);
            mCategories.Remove(cat);
            NGUITools.Destroy(cat.gameObject);
            // Only the change from having items to having none flips the empty-state display, so
            // it is not reapplied on each removal.
            if (!mNoItems && mCategories.Count == 0)
            {
                NoItemsInList(mCategories.Count == 0);
            }
            mLayoutGrid.repositionNow = true;

        }

        public void RemoveCategory(Category c)
        {
            mCategories.Remove(c);
            NGUITools.Destroy(c.gameObject);
            if (!mNoItems && mCategories.Count == 0)
            {
                NoItemsInList(mCategories.Count == 0);
            }
            mLayoutGrid.repositionNow = true;

        }

        public void UpdateCategoryIconContexts()
        {
            if (mCategories == null)
            {
                return;
            }

            for (int i = 0; i < mCategories.Count; ++i)
            {
                mCategories[i].updateContextPath();
            }
        }
        public Category GetCategoryByString(string tag)
        {
            if (mCategories == null)
            {
                return null;
            }
            for (int i = 0; i < mCategories.Count; i++)
            {
                // Returns the first category whose name matches exactly; null when none matches or
                // the list was never created.
                if (mCategories[i].GenericCategory.Category == tag)
                {
                    return mCategories[i];
                }
            }
            return null;
        }
        public Category GetCategoryByGenericCategory(GenericCategory gc)
        {
            if (mCategories == null)
            {
                return null;
            }

            for (int i = 0; i < mCategories.Count; i++)
            {
                // Reference comparison, so only the exact GenericCategory instance that was added
                // matches.
                if (mCategories[i].GenericCategory == gc)
                    return mCategories[i];
            }

            return null;
        }

        public void SelectCategory(string category, bool selectDefault)
        {
            if (mCategories != null)
            {
                // Comparison is by name, so a request for the category already selected returns
                // without calling into the Category again.
                if(mSelectedCategory == category)
                {
                    return;
                }
                for (int i = 0; i < mCategories.Count; i++)
                {
                    string cat = mCategories[i].GenericCategory.Category;
                    if (cat == category)
                    {
                        mCategories[i].SelectCategory(selectDefault);
                        mSelectedCategory = cat;
                        break;
                    }
                }
            }
        }

        public Category SelectCategoryAndReturn(string category, bool selectDefault)
        {
            if (mCategories != null)
            {
                for (int i = 0; i < mCategories.Count; i++)
                {
                    string cat = mCategories[i].GenericCategory.Category;
                    if (cat == category)
                    {
                        // Unlike SelectCategory, this returns the matching category even when it
                        // was already selected, skipping only the reselect call.
                        if (mSelectedCategory != category)
                        {
                            mCategories[i].SelectCategory(selectDefault);
                            mSelectedCategory = cat;
                        }
                        return mCategories[i];
                    }
                }
            }
            return null;
        }

        public void SelectCategory(int index, bool selectDefault)
        {
            // Out-of-range indices do nothing, except that a null or empty list shows the
            // empty-state display when the first enable object is not already active.
            if (mCategories != null && index < mCategories.Count && index >= 0)
            {
                if (mSelectedCategory == mCategories[index].GenericCategory.Category)
                {
                    return;
                }
                mCategories[index].SelectCategory(selectDefault);
                mSelectedCategory = mCategories[index].GenericCategory.Category;
                // The scroll position is reset only after a new selection, not on the early return
                // above.
                mScroller.ResetPosition();
            }
            else if ((mCategories == null) ||
                     (mCategories != null && mCategories.Count == 0 && mEnableWhenNoItems.Length > 0 && !mEnableWhenNoItems[0].activeSelf))
            {
                NoItemsInList( true );
            }
        }
        public Category SelectCategoryAndReturn(int index, bool selectDefault)
        {
            if (mCategories != null && index < mCategories.Count && index >= 0)
            {
                string str = mCategories[index].GenericCategory.Category;
                if (mSelectedCategory != str)
                {
                    mCategories[index].SelectCategory(selectDefault);
                    mSelectedCategory = str;
                }
                return mCategories[index];
            }
            return null;
        }

        public void FilterCategories(TBarHelper.CATEGORY_FILTERS filter)
        {
            if (mCategories == null)
            {
                return;
            }
            // Turns off category tabs that aren't in this group
            mFirstAvailCategoryIndex = -1;
            for (int i = 0; i < mCategories.Count; i++)
            {
                // Hidden categories stay in mCategories, so indices do not shift between filters.
                // With groups [A, B, A] and filter A, entries 0 and 2 show and the first available
                // index is 0; with filter B it is 1.
                if (mCategories[i].TabGroup == filter)
                {
                    if (mFirstAvailCategoryIndex == -1)
                        mFirstAvailCategoryIndex = i;
                    mCategories[i].gameObject.SetActive(true);
                }
                else
                {
                    mCategories[i].gameObject.SetActive(false);
                }
            }
            mLayoutGrid.repositionNow = true;
        }

        public void NoItemsInList(bool noItems)
        {
            // Objects in mEnableWhenNoItems always get the opposite active state from those in
            // mDisableWhenNoItems.
            mNoItems = noItems;

            for(int i = 0; i < mEnableWhenNoItems.Length; ++i)
            {
                mEnableWhenNoItems[i].SetActive(noItems);
            }

            for(int i = 0; i < mDisableWhenNoItems.Length; ++i)
            {
                mDisableWhenNoItems[i].SetActive(!noItems);
            }
        }

        public void SetCenteredObject(GameObject obj)
        {
            if (mCurrentSelectedItem != null)
            {
                // The previous item is deselected first, even when obj is null and nothing new
                // gets selected.
                mCurrentSelectedItem.Select(false);
            }
            if (obj == null)
            {
                return;
            }
            mCurrentSelectedItem = obj.GetComponent<SelectableMonoObject>();
            if (mCurrentSelectedItem != null)
            {
                mCurrentSelectedItem.Select(true);
                if (OnCategorySelected != null)
                {
                    OnCategorySelected(mCurrentSelectedItem);
                }
                // Subscribers hear about the new item before the panel scrolls toward it.
                EnsureInView(mCurrentSelectedItem.gameObject);
            }
        }

        public void EnsureInView(GameObject item)
        {
            if (mScroller == null)
            {
                mScroller = GetComponent<UIScrollView>();
            }
			
			Bounds itemBounds = NGUIMath.CalculateRelativeWidgetBounds( item.transform );
			
			// The clip box origin is the scroll view's local position and its size is the panel
			// size.
			Rect clippingBox = new Rect( mScroller.gameObject.transform.localPosition.x, 
									 mScroller.gameObject.transform.localPosition.y,
									 mScroller.panel.width,
									 mScroller.panel.height );
			
			//Want positive values so assigning positive
			Vector3 itemPosition = new Vector3(item.transform.localPosition.x, -item.transform.localPosition.y);

            // Item y is negated so downward distances compare as positive numbers. An item above
            // the clip top springs straight into place. An item below the clip bottom gets target
            // y = itemY - height + itemHeight: with item y 300, clip y 100, height 200 and item
            // height 50, 350 exceeds 300, so the target is 150.
            if (itemPosition.y < clippingBox.y)
			{
				SpringPanel.Begin(mScroller.gameObject, itemPosition, 8);
			}
			else if (itemPosition.y + itemBounds.size.y > clippingBox.y + clippingBox.height)
			{
				itemPosition.y -= (clippingBox.y + clippingBox.height);
				itemPosition.y += clippingBox.y;
				itemPosition.y += itemBounds.size.y;
				
				SpringPanel.Begin( mScroller.gameObject, itemPosition, 8 );
			}
        }
    }
}
