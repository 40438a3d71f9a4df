/*
 * Manages one row of ContextSwitch tabs laid out by a UITable, tracks which one is selected, and
 * points a details panel's context path at the selected switch. Switches come either from existing
 * children, which Init finds when Start runs, or from mSwitchPrefab through the InitSwitchesFrom,
 * AddSwitch and ReloadSwitches methods. After adding, SortSwitch asks the table to lay out,
 * InitSwitches numbers each switch by array position, and SelectDefaultSwitch picks the starting
 * tab. Clicks arrive through the static ContextSwitch.OnSwitchClickedEvent, which every group
 * hears and filters by level and category. A click in an unselected category is raised as
 * OnSwitchClickedInCategory instead of being applied.
 */
using Game.Controllers.Base;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI;
using Lib.Engine.Entity.UI.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Common.ContextSwitch
{
	/// <summary>
	/// This class controls the layout of the ContextSwitch class.
	/// It listens for click events from its ContextSwitch class and
	/// changes the details panel's context when the event is triggered.
	/// </summary>
	public class SwitchGroup : MonoBehaviour
	{
		/// <summary>
		/// One-shot name of the switch to open when default selection is off; SelectSwitchByString
		/// clears it after use.
		/// </summary>
		public string StartTab
		{
			set
			{
				mStartTab = value;
			}
		}

		/// <summary>
		/// Level of a group; SelectSwitch ignores clicks tagged with any level other than mLevel.
		/// </summary>
		public enum SWITCH_GROUP
		{
			None = 0,
			First,
			Second,
			Third,
			Fourth,
			_LastDoNotUse
		}
		public delegate void SwitchClicked(ContextSwitch cSwitch);
		public delegate void SwitchClickedInCategory(int cSwitch, string catId);
		/// <summary>
		/// Both events are static, so each subscriber hears selections from every group.
		/// </summary>
		public static event SwitchClicked OnSwitchClicked;
		public static event SwitchClickedInCategory OnSwitchClickedInCategory;

		public UITable LayoutTable
		{
			get { return mLayoutTable; }
		}
		public SWITCH_GROUP Level
		{
			get { return mLevel; }
		}
		public SwitchCategory Category
		{
			get { return mCategory; }
		}
		public UIWidget BackgroundWidget
		{
			get { return mBackgroundWidget; }
		}
		public UIStretch BackgroundWidgetStretch
		{
			get { return mBackgroundWidgetStretch; }
		}
		public GameObject SwitchPrefab
		{
			get { return mSwitchPrefab; }
		}
		public DialogController Dialog
		{
			get 
			{ 
				return mDialog; 
			}
			set 
			{ 
				mDialog = value; 
			}
		}
		public UIScrollView ScrollView
		{
			get 
			{ 
				return mScrollView; 
			}
			set
			{ 
				mScrollView = value; 
			}
		}
		public ContextPathComponent DetailsPanelPath
		{
			get
			{
				return mDetailsPanelPath;
			}
			set
			{
				mDetailsPanelPath = value;
			}
		}
		/// <summary>
		/// Setting true selects the default switch at once; false only stores the flag.
		/// </summary>
		public bool SelectDefaultTabBool
		{
			set
			{
				mSelectDefaultTab = value;
				if (value)
				{
					SelectDefaultSwitch();
				}
			}
		}
		/// <summary>
		/// Unlike Dialog, this setter also recomputes the depth base from the dialog's widgets.
		/// </summary>
		public DialogController DialogController
		{
			set
			{
				mDialog = value;
				if (mDialog != null)
				{
					mNextAvailDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
				}
			}
		}
		public ContextSwitch[] Switches
		{
			get
			{
				return mSwitches;
			}
		}

		[SerializeField]
		protected UITable mLayoutTable;
		[SerializeField]
		protected SWITCH_GROUP mLevel;
		[SerializeField]
		protected ContextPathComponent mDetailsPanelPath;
		[SerializeField]
		protected SwitchCategory mCategory;
		[SerializeField]
		protected bool mSelectDefaultTab = true;
		[SerializeField]
		protected UIScrollView mScrollView;
		[SerializeField]
		protected DialogController mDialog;
		[SerializeField]
		protected UIWidget mBackgroundWidget;
		[SerializeField]
		protected UIStretch mBackgroundWidgetStretch;
		[SerializeField]
		protected GameObject mSwitchPrefab;

		protected ContextSwitch[] mSwitches;
		/// <summary>
		/// Depth base for new switches; the InitSwitchesFrom and AddSwitch methods treat 0 as not
		/// yet computed.
		/// </summary>
		protected int mNextAvailDepth;
		protected string mStartTab;
		/// <summary>
		/// Index used by default selection; it stays 0, the first switch, unless changed.
		/// </summary>
		protected int mDefaultIndex;
		/// <summary>
		/// -1 means no switch is selected.
		/// </summary>
		protected int mSelectedTabIndex = -1;

		// ************ BASE CLASS *******************
		
		protected virtual void Awake()
		{
	        if (mLayoutTable != null)
			{
	            mLayoutTable.onReposition += OnSortComplete;
			}
		}

		protected virtual void Start()
		{
			// Start subscribes to clicks and then runs Init, so switches placed in the scene are
			// collected after every Awake has run.
			ContextSwitch.OnSwitchClickedEvent += SelectSwitch;
			Init();
		}

		public void Init()
		{
			if (mDialog != null)
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
			}
			else
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
			}

			// Children are scanned only while no switches are held, so calling Init after the
			// prefab methods leaves their switches alone; the depth base is still recomputed on
			// every call.
			if (mSwitches == null || mSwitches.Length == 0)
			{
				mSwitches = GetComponentsInChildren<ContextSwitch>();
				if (mSwitches != null && mSwitches.Length > 0)
				{
					SortSwitch();
					InitSwitches();
					SelectDefaultSwitch();
				}
			}
		}

		public virtual void InitSwitches()
		{
			// set up the internal indicies for selecting
			if (mSwitches != null && mSwitches.Length > 0)
			{
				for (int i = 0; i < mSwitches.Length; ++i)
				{
					// The index must equal the array position, because clicks pass it back as an
					// index into mSwitches.
					mSwitches[i].Index = i;
				}
			}
		}
		
		protected virtual void OnDestroy()
		{
	        if (mLayoutTable != null)
			{
	            mLayoutTable.onReposition -= OnSortComplete;
			}
			ContextSwitch.OnSwitchClickedEvent -= SelectSwitch;
		}
		
		protected virtual void OnSortComplete()
		{}

		// ******************** PUBLIC FUNCTIONS *******************

		public virtual void InitSwitchesFromControllers(BaseObjectController[] controllers)
		{
			if (mNextAvailDepth == 0)
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
			}
			List<ContextSwitch> s = new List<ContextSwitch>();
			for (int i = 0; i < controllers.Length; i++)
			{
				GameObject o = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
				
				ContextSwitch cSwitch = o.GetComponent<ContextSwitch>();
				// Shifts the new object so its root widget lands at mNextAvailDepth: e.g. base 10
				// and prefab depth 3 give a shift of 7. Each switch gets the same base, and the
				// prefab root needs a UIWidget.
				NGUITools.AdjustDepth(o, mNextAvailDepth - o.GetComponent<UIWidget>().depth);
				if (cSwitch != null)
				{
					s.Add(SetUpSwitch(cSwitch, controllers[i]));
				}
			}
			
			// The array now holds only the switches built in this call.
			mSwitches = s.ToArray();
			SortSwitch();
			
			if (mSwitches != null && mSwitches.Length > 0)
			{
				InitSwitches();
				SelectDefaultSwitch();
			}
		}
		
		public virtual ContextSwitch AddSwitch(BaseObjectController controllers)
		{
			if (mNextAvailDepth == 0)
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
			}
			List<ContextSwitch> s;
			
			if (mSwitches != null)
			{
				// Copies the current switches and appends one; sorting and indexing wait for
				// AllSwitchesAdded.
				s = new List<ContextSwitch>(mSwitches);
			}
			else
			{
				s = new List<ContextSwitch>();
			}
			
			GameObject o = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
			ContextSwitch cSwitch = o.GetComponent<ContextSwitch>();
			NGUITools.AdjustDepth(o, mNextAvailDepth - o.GetComponent<UIWidget>().depth);
			
			if (cSwitch != null)
			{
				s.Add(SetUpSwitch(cSwitch, controllers));
			}
			
			mSwitches = s.ToArray();
			// Returns the new component; if the prefab has no ContextSwitch this is null and
			// nothing is added to the list.
			return cSwitch;
		}
		
		public virtual void InitSwitchesFromData(string[] contexts)
		{
			if (mNextAvailDepth == 0)
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
			}
			List<ContextSwitch> s = new List<ContextSwitch>();
			
			for (int i = 0; i < contexts.Length; i++)
			{
				GameObject o = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
				ContextSwitch cSwitch = o.GetComponent<ContextSwitch>();
				NGUITools.AdjustDepth(o, mNextAvailDepth - o.GetComponent<UIWidget>().depth);
				
				if (cSwitch != null)
				{
					s.Add(SetUpSwitch(cSwitch, contexts[i]));
				}
			}
			
			mSwitches = s.ToArray();
			SortSwitch();
			
			if (mSwitches != null && mSwitches.Length > 0)
			{
				InitSwitches();
				// select first switch
				SelectDefaultSwitch();
			}
		}
		
		public void AddSwitch(string contexts)
		{
			if (mNextAvailDepth == 0)
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
			}
			List<ContextSwitch> s = new List<ContextSwitch>();
			
			if (mSwitches != null)
			{
				s = new List<ContextSwitch>(mSwitches);
			}
			else
			{
				s = new List<ContextSwitch>();
			}
			
			GameObject o = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
			ContextSwitch cSwitch = o.GetComponent<ContextSwitch>();
			NGUITools.AdjustDepth(o, mNextAvailDepth - o.GetComponent<UIWidget>().depth);
			
			if (cSwitch != null)
			{
				s.Add(SetUpSwitch(cSwitch, contexts));
			}
			
			mSwitches = s.ToArray();
		}
		
		/// <summary>
		/// Ends a run of AddSwitch calls: it lays out and indexes the switches but selects nothing.
		/// </summary>
		public virtual void AllSwitchesAdded()
		{
			SortSwitch();
			
			if (mSwitches != null && mSwitches.Length > 0)
			{
				InitSwitches();
			}
		}
		
		public void ReloadSwitches(string[] contexts)
		{
			List<ContextSwitch> s = new List<ContextSwitch>();
			List<ContextSwitch> used = new List<ContextSwitch>();
			List<string> contextsUsed = new List<string>();
			// Expects mSwitches to be set; the current tab is deselected first because indices
			// change below.
			if (mSelectedTabIndex >= 0 && mSelectedTabIndex < mSwitches.Length)
			{
				mSwitches[mSelectedTabIndex].SelectSwitch(false);
			}
			mSelectedTabIndex = -1;
			
			for (int i = 0; i < mSwitches.Length; ++i)
			{
				used.Add(mSwitches[i]);
			}
			mSwitches = null;
			
			// check to see if the switch exists, if not, destroy it.
			for (int j = used.Count - 1; j >= 0; --j)
			{
				bool destroy = true;
				
				for (int i = 0; i < contexts.Length; i++)
				{
					if (used[j].DetailsPanelContextPath.Path == contexts[i] &&
					    !contextsUsed.Contains(contexts[i]))
					{
						contextsUsed.Add(used[j].DetailsPanelContextPath.Path);
						s.Add(used[j]);
						destroy = false;
					}
				}
				
				if (destroy)
				{
					ContextSwitch cSwitch = used[j];
					used.Remove(cSwitch);
					NGUITools.Destroy(cSwitch.gameObject);
				}
			}
			used.Clear();
			used = null;
			
			// Add switches that don't exist in the ui yet
			for (int i = 0; i < contexts.Length; i++)
			{
				if (!contextsUsed.Contains(contexts[i]))
				{
					GameObject o = NGUITools.AddChild(mLayoutTable.gameObject, mSwitchPrefab);
					ContextSwitch cSwitch = o.GetComponent<ContextSwitch>();
					NGUITools.AdjustDepth(o, mNextAvailDepth - o.GetComponent<UIWidget>().depth);
					
					if (cSwitch != null)
					{
						s.Add(SetUpSwitch(cSwitch, contexts[i]));
					}
				}
			}
			
			mSwitches = s.ToArray();
			SortSwitch();
			
			if (mSwitches != null && mSwitches.Length > 0)
			{
				InitSwitches();
				SelectDefaultSwitch();
			}
		}
		
		protected virtual ContextSwitch SetUpSwitch(ContextSwitch s, BaseObjectController controller)
		{
			if (mCategory != null)
			{
				// Each switch receives this group's category id, or an empty string when the group
				// has no category.
				s.Init(controller, mDetailsPanelPath, mCategory.CategoryId);
			}
			else
			{
				s.Init(controller, mDetailsPanelPath, string.Empty);
			}
			// Only this overload links the switch's drag scroller to the scroll view.
			if (s.Scroller != null &&
			    mScrollView != null)
			{
				s.Scroller.scrollView = mScrollView;
			}
			
			return s;
		}
		
		protected virtual ContextSwitch SetUpSwitch(ContextSwitch s, string contextPath)
		{
			if (mCategory != null)
			{
				s.Init(contextPath, mDetailsPanelPath, mCategory.CategoryId);
			}
			else
			{
				s.Init(contextPath, mDetailsPanelPath, string.Empty);
			}
			
			return s;
		}

        public virtual void SelectDefaultSwitch()
        {
			// Default selection goes through the protected SelectSwitch with this group's own
			// level and category, so it passes the same filters as a click; when default selection
			// is off, mStartTab is used instead.
			if (mSwitches != null &&
				mSwitches.Length > 0 &&
				mSelectDefaultTab)
            {
				string category = string.Empty;
				if (mCategory != null)
				{
					category = mCategory.CategoryId;
				}
                SelectSwitch(mDefaultIndex, mLevel, category);
            }
			else if (!string.IsNullOrEmpty(mStartTab))
			{
				SelectSwitchByString(mStartTab);
			}
        }

		public void SelectSwitchByString(string name)
		{
			string category = string.Empty;
			if (mCategory != null)
			{
				category = mCategory.CategoryId;
			}
			
			// Expects mSwitches to be set. With or without a match, default selection is switched
			// back on and mStartTab is cleared, so the start tab applies once; with no match the
			// default index is selected.
			for (int i = 0; i < mSwitches.Length; ++i)
			{
				if (mSwitches[i].SwitchId == name)
				{
					SelectSwitch(i, mLevel, category);
					mSelectDefaultTab = true;
					mStartTab = string.Empty;
					return;
				}
			}

			mSelectDefaultTab = true;
			mStartTab = string.Empty;
			
			SelectSwitch(mDefaultIndex, mLevel, category);
		}
		
		public ContextSwitch GetSwitchByString(string name)
		{
			for (int i = 0; i < mSwitches.Length; ++i)
			{
				if (mSwitches[i].SwitchId == name)
				{
					return mSwitches[i];
				}
			}
			
			return null;
		}

		public void EnableSwitch(string id, bool enableTab)
		{
			ContextSwitch cSwitch = GetSwitchByString(id);
			if (cSwitch != null)
			{
				cSwitch.Selected.ButtonEnabled = enableTab;
			}
		}
		
		public ContextSwitch GetSelectedSwitch()
		{
			// Expects a current selection; when mSelectedTabIndex is -1 this index is out of
			// range.
			return mSwitches[mSelectedTabIndex];
		}
		
		public ContextSwitch[] GetTabs()
		{
			return mSwitches;
		}
		
		public void SelectSwitch(bool select, int index)
		{
			// Only changes the switches' selected look and the stored index; it neither updates
			// the details panel nor raises events. Deselecting expects a current selection.
			if (!select)
			{
				mSwitches[mSelectedTabIndex].SelectSwitch(false);
				mSelectedTabIndex = -1;
			}
			else
			{
				if (mSelectedTabIndex >= 0 && mSwitches.Length > 0)
				{
					mSwitches[mSelectedTabIndex].SelectSwitch(false);
				}
				if (index >= 0 && index < mSwitches.Length)
				{
					mSelectedTabIndex = index;
					mSwitches[mSelectedTabIndex].SelectSwitch(true);
				}
			}
		}

		public virtual void SortSwitch()
		{
			if (mLayoutTable != null)
			{
				// Only flags the table; it lays out on a later update and then calls
				// OnSortComplete through onReposition.
				mLayoutTable.repositionNow = true;
			}
		}

		// ********* PROTECTED FUNCTIONS ************
		protected virtual void SelectSwitch(int switchIndex, SWITCH_GROUP level, string category)
		{
			// sometimes the selectSwitch is called before init (e.g. combat console matchup screen)
			if (mSwitches == null ||
			    mSwitches.Length == 0)
			{
				Init();
			}
			// Acts only when the level matches and, if the group has a category, when the category
			// id matches too.
			if (level == mLevel &&
			    (mCategory == null ||
			     mCategory.CategoryId == category))
			{
				// If someone listens and this group's category is not yet selected, the click is
				// handed on, e.g. to SwitchCategoryManager.SelectCategory, instead of being
				// applied here.
				if (OnSwitchClickedInCategory != null &&
				    mCategory != null &&
				    !mCategory.Selected)
				{
					OnSwitchClickedInCategory(switchIndex, mCategory.CategoryId);
				}
				else
				{
					if (mSelectedTabIndex >= 0 && mSwitches.Length > 0)
					{
						mSwitches[mSelectedTabIndex].SelectSwitch(false);
					}
					
					// switchIndex must lie within mSwitches.
					mSwitches[switchIndex].SelectSwitch(true);
					mSelectedTabIndex = switchIndex;
					
					// The details context is set before OnSwitchClicked is raised, so listeners
					// already see the new path.
					SetDetailsContext();
					
					if (OnSwitchClicked != null)
					{
						OnSwitchClicked(mSwitches[mSelectedTabIndex]);
					}
				}
			}
		}

		protected virtual void SetDetailsContext()
		{
			if (mDetailsPanelPath != null)
			{
				// A controller's FullContextStr takes priority over a plain ContextPath; with
				// neither, the path is left unchanged.
				if (mSwitches[mSelectedTabIndex].Controller != null)
				{
					mDetailsPanelPath.Path = mSwitches[mSelectedTabIndex].Controller.FullContextStr;
				}
				else if (mSwitches[mSelectedTabIndex].ContextPath != null)
				{
					mDetailsPanelPath.Path = mSwitches[mSelectedTabIndex].ContextPath;
				}
			}
		}
	}
}
