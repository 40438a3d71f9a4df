/*
 * Drives the research dialog for one lab. InitResearch looks up the lab module by id, picks that
 * lab's research list from its tech type, and builds the tab strip set up for that type. Only then
 * does it mark the controller ready. After that, tab selection, the availability switch and the
 * first Update all lead into Filter. Filter filters the item list by the selected tab and the
 * switch, then asks Update to reset the scroll view one frame later.
 */
using System;
using System.Linq;
using UnityEngine;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Entity;
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.ResearchDialogV2.Components;

namespace Game.UIControllers.ResearchDialogV2
{
	public class ResearchControllerV2 : DialogController 
	{
		/// <summary>
		/// Inspector-set list of tabs for one lab. InitResearch compares lab directly against the
		/// lab module's tech type string.
		/// </summary>
		[Serializable]
		public class LabTabList
		{
			public string lab;
			public LabTab[] Tabs;
		}
		
		[Serializable]
		public class LabTab
		{
			public TBarHelper.CATEGORY_FILTERS Tab;
			public string SpriteName;
		}
		
		public enum RESEARCH_EQUIP
		{
			None,
			module,
			ship,
		}
		
		#region Editor Set Values

		public ResearchItemGroup mResearchItemList = null;
		public Common.MultiStateButton.MultiStateButton mShowAvailSwitch = null;
		public ContextPathComponent mHeaderContext;
		/// <summary>
		/// InitResearch searches these in order, and the first entry whose lab equals the tech type
		/// wins.
		/// </summary>
		public LabTabList[] mLabTabs;
		public TabGroupManager mTabManager;
		public GameObject mTabPrefab;
		public UIAnchor mGridAnchor;
		
		#endregion
		
		#region Member Variables

		private ModuleController mLabController = null;
		/// <summary>
		/// Makes the first Update after initialisation run one filtering pass.
		/// </summary>
		private bool mInitToggle = true;
		private string[] mResearchTechnology;
		private string mTechType;
		private bool mInitalised = false;
		private bool mSwitching = false;
		/// <summary>
		/// While mReposition is set, Update counts frames in mWait and resets the scroll view once
		/// mWait has reached 1.
		/// </summary>
		private bool mReposition = false;
		private int mWait = 0;
		
		#endregion
		
		#region Properties

		public ModuleController Lab
		{
			get 
			{
				return mLabController;
			}
		}
		
		public string LabTechType
		{
			get 
			{
				return mTechType;
			}
		}
		
		#endregion
				
		#region MonoBehaviour

		void Start()
		{
			// The tab event is static, so this handler stays registered on the event until
			// OnDestroy removes it.
			TabGroupManager.OnTabSelectedEvent += SelectTab;
		}		
		
		#endregion
		
		#region DialogController
		
		protected override void OnDestroy ()
		{
			TabGroupManager.OnTabSelectedEvent -= SelectTab;
		}
				
		#endregion
		
		#region MonoBehaviour

		void Update()
		{
			// Any tab event raised while InitResearch builds the tabs is ignored, because
			// mInitalised is still false. The first filter pass therefore happens here, on the
			// first frame after initialisation.
			if (mInitalised) 
			{
				if (mInitToggle)
				{
					Filter();
					mInitToggle = false;
				}
				
				// Trace after Reposition: the first Update only raises mWait from 0 to 1, and the
				// second calls ResetPosition. The reset therefore comes one full frame after the
				// filter was applied.
				if (mReposition)
				{
					if (mWait >= 1)
					{
						mResearchItemList.ScrollView.ResetPosition();					
						mReposition = false;						
					}
					else
					{
						mWait++;
					}
				}
			}
		}
		
		#endregion
				
		public ModuleController Controller
		{
			get
			{
				return mLabController;
			}
		}
		
		public void InitResearch(string labId)
		{
			// Creates a shared cost entry with every resource at zero in the root context. Later
			// calls find it present and skip this block.
			if (Context.Root["objects.EmptyCost"] == null)
			{
				Context.Root["objects.EmptyCost.cost.Rads"]   = 0;
				Context.Root["objects.EmptyCost.cost.Ore"]    = 0;
				Context.Root["objects.EmptyCost.cost.Zyn"]    = 0;
				Context.Root["objects.EmptyCost.cost.Void"]   = 0;
				Context.Root["objects.EmptyCost.cost.Amber"]  = 0;
				Context.Root["objects.EmptyCost.cost.Time"]   = 0;
				Context.Root["objects.EmptyCost.cost.Coins"]  = 0;
			}
			
			// The next line dereferences the result of this cast, so labId must name a
			// ModuleController.
			mLabController = RootView.Inst.BaseControl.FindObj(labId) as ModuleController;
			mHeaderContext.Path = mLabController.FullContextStr;
			mLabController.CurrentContext.TryGetValue<string>("type.techType", out mTechType);
					
			// Tech types other than NAL, TAL and WEL leave this null when it is handed to
			// InitSwitchesFromData.
			mResearchTechnology = null;
			
			if (mTechType == "NAL")
			{
				mResearchTechnology = RootView.Inst.NALResearchItems();
			}
			else if (mTechType == "TAL")
			{
				mResearchTechnology = RootView.Inst.TALResearchItems();
			}
			else if (mTechType == "WEL")
			{
				mResearchTechnology = RootView.Inst.WELResearchItems();
			}
			
			mResearchItemList.InitSwitchesFromData(mResearchTechnology);

			LabTabList tabs = null;
			for (int i = 0; i < mLabTabs.Length; ++i)
			{
				if (mLabTabs[i].lab == mTechType)
				{
					tabs = mLabTabs[i];
					break;
				}
			}
						
			// With no matching entry, the tab manager is not given any tabs.
			if (tabs != null)
			{
				// One tab is made per configured entry, in config order. The array is then handed
				// to the tab manager, which sorts, initialises and selects its default tab, in
				// that order.
				Tab[] m = new Tab[tabs.Tabs.Length];
				for (int i = 0; i < m.Length; ++i)
				{
					m[i] = AddTab(tabs.Tabs[i]);
				}
				
				mTabManager.mTabs = m;
				mTabManager.SortTabs();
				mTabManager.InitTabs();
				mTabManager.SelectDefaultTab();
			}			
			
			// Set last so that SelectTab, OnFilterAToggle and Update stay inert until the list and
			// tabs are ready.
			mInitalised = true;
		}		
		
		/// <summary>
		/// Maps a research item's context to a tab category. Hull filters win outright. Otherwise
		/// the slot restriction picks the family, checked in the order AM, SP, HI, and an Equipment
		/// filter picks Ship over Base. Example: filter "Equipment" with restriction "HI" gives
		/// Ship_Shield, and filter "Resource" with "SP" gives Cargo even without Equipment. A
		/// non-hull item with a missing or empty restriction falls through to None. Any other
		/// restriction gives a weapon category.
		/// </summary>
		public static TBarHelper.CATEGORY_FILTERS DetermineTabGroup(global::Lib.Engine.GameData.Context c)
		{
			string itemFilter;
			c.TryGetValue("researchItem.filter", out itemFilter);
			
			if (itemFilter.Contains("Hull"))
			{
				return TBarHelper.CATEGORY_FILTERS.Hull;
			}
			else
			{
				bool isEquip = itemFilter.Contains("Equipment");
				string	slotRestriction;
				
				c.TryGetValue("researchItem.equipSlotRestriction", out slotRestriction);	
				
				if (slotRestriction != string.Empty && slotRestriction != null)
				{			
					if (slotRestriction.Contains("AM"))
					{
						if (isEquip)
						{
							return TBarHelper.CATEGORY_FILTERS.Ship_Armor;
						}
						else
						{
							return TBarHelper.CATEGORY_FILTERS.Base_Armor;
						}
					}
					else if (slotRestriction.Contains("SP"))
					{
						if (itemFilter.Contains("Resource"))
						{
							return TBarHelper.CATEGORY_FILTERS.Cargo;
						}					
						else if (isEquip)
						{
							return TBarHelper.CATEGORY_FILTERS.Ship_Special;
						}
						else
						{							
							return TBarHelper.CATEGORY_FILTERS.Base_Special;
						}
					}
					else if (slotRestriction.Contains("HI"))
					{
						if (isEquip)
						{
							return TBarHelper.CATEGORY_FILTERS.Ship_Shield;
						}
						else
						{
							return TBarHelper.CATEGORY_FILTERS.Base_Shield;
						}
					}
					else 
					{
						if (isEquip)
						{
							return TBarHelper.CATEGORY_FILTERS.Ship_Weapon;
						}
						else
						{
							return TBarHelper.CATEGORY_FILTERS.Base_Weapon;
						}
					}
				}
			}
						
			return TBarHelper.CATEGORY_FILTERS.None;
		}
		
		/// <summary>
		/// Instantiates the tab prefab under the tab manager's grid and initialises its
		/// ResearchTab. Returns null when the prefab has no ResearchTab component.
		/// </summary>
		public Tab AddTab(LabTab tab)
		{
			GameObject go = NGUITools.AddChild(mTabManager.mLayouGrid.gameObject, mTabPrefab);				
			ResearchTab rTab = go.GetComponent<ResearchTab>();			
			if (rTab != null)
			{
				rTab.InitTab(tab.Tab, tab.SpriteName, mTabManager, this);
				return rTab;
			}
			
			return null;
		}
		
		/// <summary>
		/// Only ResearchTab instances trigger filtering. Other Tab types raised through the shared
		/// static event are ignored.
		/// </summary>
		private void SelectTab(Tab tab)
		{
			if (mInitalised && !mSwitching)
			{
				ResearchTab rTab = tab as ResearchTab;
				if (rTab != null)
				{
					Filter();					
					mGridAnchor.enabled = true;
				}
			}
		}
		
		public void OnFilterAToggle()
		{
			if (mInitalised && !mSwitching)
			{				
				Filter();
			}
		}
		
		/// <summary>
		/// Requires a selected ResearchTab. The availability switch is inverted before it is passed
		/// as the list's second filter flag. mSwitching is cleared so that later toggles and tab
		/// changes are accepted.
		/// </summary>
		private void Filter()
		{
			ResearchTab iTab = mTabManager.GetSelectedTab() as ResearchTab;				
			mResearchItemList.Filter(iTab.Tab, !mShowAvailSwitch.Selected);
			mGridAnchor.enabled = true;
			mSwitching = false;
			Reposition();
		}
		
		private void Reposition()
		{
			mReposition = true;
			mWait = 0;
		}
		
		public void InitBreadcrumb()
		{
			mResearchItemList.InitBreadcrumb();
		}
	}
}
