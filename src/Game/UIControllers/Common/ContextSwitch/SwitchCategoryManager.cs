/*
 * Groups context switches into categories under one UITable, keyed by category id, and keeps at
 * most one category selected. AddSwitch builds a category from the prefab the first time an id is
 * seen, links it to the shared scroll view and dialog, and calls the SortCategories hook for
 * subclasses. It then forwards the switch to that category. Start subscribes to the static
 * SwitchGroup.OnSwitchClickedInCategory event, so a click in an unselected category reaches
 * SelectCategory; OnDestroy unsubscribes. After loading, DataLoadComplete notifies each category
 * and may select a default one.
 */
using Game.Controllers.Base;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Common.ContextSwitch
{
	public class SwitchCategoryManager : MonoBehaviour
	{
		public UITable mSwitchList;
		public ContextPathComponent mDetailsPanelPath;
		public GameObject mCategoryPrefab;
		public bool mSelectDefault = true;
		public UIScrollView mScrollView;
		public DialogController mDialog;

		// Showing all the categories
		protected Dictionary<string, SwitchCategory> mSwitchCategories;
		/// <summary>
		/// Id of the selected category, or empty when none; when set it must be a key of
		/// mSwitchCategories.
		/// </summary>
		private string mSelectedCategoryId;
		/// <summary>
		/// Depth base for the newest category, recomputed by CreateCategory on every call; -1 until
		/// the first category is made.
		/// </summary>
		protected int mNextAvailDepth = -1;
		
		// ********* BASE CLASS *********
		protected virtual void Awake()
		{
	        if (mSwitchList != null)
			{
	            // OnCategoriesSorted is a hook that runs each time the table finishes a
	            // reposition; it is empty here.
	            mSwitchList.onReposition += OnCategoriesSorted;
			}
		}
	
		protected virtual void Start()
		{
			// The event is static, so every live manager receives every category click, which is
			// why OnDestroy must unsubscribe.
			SwitchGroup.OnSwitchClickedInCategory += SelectCategory;
		}
	
		protected virtual void OnDestroy()
		{
	        if (mSwitchList != null)
			{
	            mSwitchList.onReposition -= OnCategoriesSorted;
			}

			SwitchGroup.OnSwitchClickedInCategory -= SelectCategory;
		}

		protected virtual void OnCategoriesSorted()
		{
		}

		// ********* PUBLIC FUCTIONS *********

		public void AddSwitch(string category, BaseObjectController cont, string categoryName)
		{
			// The dictionary is created lazily here, so GetSwitch and SelectCategory expect at
			// least one AddSwitch call first.
			if (mSwitchCategories == null)
			{
				mSwitchCategories = new Dictionary<string, SwitchCategory>();
			}
			
			if (mSwitchCategories.ContainsKey(category))
			{
				mSwitchCategories[category].AddSwitch(cont);
			}
			else
			{
				SwitchCategory s = CreateCategory(category, categoryName);
				
				if (mScrollView != null)
				{
					if (s.mDragScroller != null)
					{
						s.mDragScroller.scrollView = mScrollView;
					}
					s.mSwitchGroup.ScrollView = mScrollView;
				}
	
				// SortCategories runs before the category is registered, so the hook gets the new
				// category and the switch but finds no dictionary entry for it yet.
				SortCategories(s, cont, category);
				mSwitchCategories.Add(category, s);
				mSwitchCategories[category].AddSwitch(cont);
			}
		}
	
		public void AddSwitch(string category, string context, string categoryName)
		{
			if (mSwitchCategories == null)
			{
				mSwitchCategories = new Dictionary<string, SwitchCategory>();
			}
		
			if (mSwitchCategories.ContainsKey(category))
			{
				mSwitchCategories[category].AddSwitch(context);
			}
			else
			{
				SwitchCategory s = CreateCategory(category, categoryName);
				
				if (mScrollView != null)
				{
					s.mSwitchGroup.ScrollView = mScrollView;
				}
				
				SortCategories(s, context, category);
				mSwitchCategories.Add(category, s);
				mSwitchCategories[category].AddSwitch(context);
			}
		}
		
		public virtual void SortCategories(SwitchCategory s, string context, string cat)
		{
		}
		
		public virtual void SortCategories(SwitchCategory s, BaseObjectController context, string cat)
		{
		}
	
		protected virtual SwitchCategory CreateCategory(string category, string categoryLabel)
		{
			if (mDialog != null)
			{
				// With a dialog, the depth is taken above every widget under the dialog rather
				// than only under this object.
				mNextAvailDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
			}
			else
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
			}
			GameObject o = NGUITools.AddChild(mSwitchList.gameObject, mCategoryPrefab);
			NGUITools.AdjustDepth(o, mNextAvailDepth);
			
			SwitchCategory s = o.GetComponent<SwitchCategory>();
			if (s != null)
			{
				// An empty label falls back to the id, e.g. id "weapons" with no label is shown as
				// "weapons".
				if (string.IsNullOrEmpty(categoryLabel))
				{
					categoryLabel = category;
				}
	            s.Init(category, categoryLabel, mDetailsPanelPath);
				if (mDialog != null)
				{
					s.mSwitchGroup.DialogController = mDialog;
				}
			}
	
			return s;
		}

        public virtual void DeselectAll()
        {
			// Deselects only when the stored category reports itself selected, then clears the id
			// either way.
			if (!string.IsNullOrEmpty(mSelectedCategoryId) &&
			    mSwitchCategories[mSelectedCategoryId].Selected)
			{
                mSwitchCategories[mSelectedCategoryId].SelectCategory(false, -1);
			}
            mSelectedCategoryId = string.Empty;
        }
		
		public virtual void SelectCategory(int s, string selectedCategory)
		{
			if (!string.IsNullOrEmpty(mSelectedCategoryId) &&
			    mSwitchCategories[mSelectedCategoryId].Selected)
			{
                mSwitchCategories[mSelectedCategoryId].SelectCategory(false, -1);
			}
			
			// The new id must already be in the dictionary; s is passed on as the switch to select
			// inside that category.
			mSelectedCategoryId = selectedCategory;
			mSwitchCategories[mSelectedCategoryId].SelectCategory(true, s);
		}
		
		public virtual SwitchCategory GetCategory(string categoryName)
		{
			if (mSwitchCategories != null && !string.IsNullOrEmpty(categoryName) &&
			    mSwitchCategories.ContainsKey(categoryName))
			{
				return mSwitchCategories[categoryName];
			}
			
			return null;
		}
	
		public void ExecuteReposition()
		{
			mSwitchList.repositionNow = true;
		}
	
		public virtual void DataLoadComplete()
		{
			if (mSwitchCategories != null)
			foreach (KeyValuePair<string, SwitchCategory> category in mSwitchCategories)
			{
				category.Value.DataLoadComplete();
			}
			
			// mSelectDefault lets the scene turn off automatic selection after loading.
			if (mSelectDefault)
			{
	        	SelectDefault();
			}
		}
	
		public ContextSwitch GetSwitch(string category, string contId)
		{
			if (!string.IsNullOrEmpty(category) && mSwitchCategories.ContainsKey(category))
			{
				ContextSwitch s = mSwitchCategories[category].mSwitchGroup.GetSwitchByString(contId);
				if (s != null)
				{
					return s;
				}
			}
			return null;
		}
	
		public virtual void SelectDefault()
		{
			// Picks the category whose GameObject name sorts first by string.CompareTo, not
			// dictionary order. E.g. with children named "B" then "A": "B" is taken first, then
			// "B".CompareTo("A") > 0 switches to "A".
			SwitchCategory[] children = mSwitchList.GetComponentsInChildren<SwitchCategory>();
			string nextName = string.Empty;
			string oldName = string.Empty;
			
			for (int i = 0; i < children.Length; ++i)
			{
				string currName = children[i].gameObject.name;
				
				if (string.IsNullOrEmpty(nextName))
				{
					nextName = children[i].CategoryId;
					oldName = currName;
				}
				else if (oldName.CompareTo(currName) > 0)
				{
					nextName = children[i].CategoryId;
					oldName = currName;
				}
			}
	
			// A category found among the children but missing from the dictionary is skipped.
			if (!string.IsNullOrEmpty(nextName) && mSwitchCategories != null && mSwitchCategories.ContainsKey(nextName))
			{
				mSwitchCategories[nextName].SelectDefault();
			}
		}
	}
}
