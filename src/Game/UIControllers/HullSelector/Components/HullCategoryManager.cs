/*
 * Lists the player's ships as hull switches grouped by category, keeps the categories ordered by
 * object name, and tracks the one hull being built or refitted. Start caches the empty hull id and
 * subscribes to refit-start and fleet-change events, while the ship factory subscription is made
 * lazily on the first ToggleShowInFleet. ConstructionStarted stores the matching Hull in
 * mCurrentBuild and flags it as refitting. ConstructionComplete finds that hull again if needed,
 * reinitialises it and its Recent Hulls copy through ReloadSwitch, then clears mCurrentBuild.
 * ToggleShowInFleet asks every HullCategory whether it has hulls to show and shows mNoAvail when
 * none has.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.FleetManagerDialogV2.Components;

namespace Game.UIControllers.HullSelector.Components
{
	public class HullCategoryManager : SwitchCategoryManager
	{
		public const string RECENT_HULL_KEY = "recenthulls";
		
		#region Inspector
		/// <summary>
		/// Game object names of the categories left visible by the last ToggleShowInFleet; the list
		/// is created on first use and cleared on every later call.
		/// </summary>
		private List<string> mVisibleCategories;
		public GameObject mSelectShip;
		public GameObject mDetails;
		public ShipDetailsPanel mShipDetails;
		public GameObject mNoAvail;
		public HullSelectorController mDialogController;
		
		#endregion
		
		private ModuleController mShipFactoryController;
		/// <summary>
		/// Hull switch currently under construction or refit; set by ConstructionStarted and
		/// cleared by ConstructionComplete or CancelRefit.
		/// </summary>
		private Hull mCurrentBuild = null;
		private string mPreviousTag;
		private string mConstructingCategory = null;
		/// <summary>
		/// Becomes true once RegisterShipFactory has run, so the factory event is subscribed only
		/// once.
		/// </summary>
		private bool mRegistered;
		
		public HullCategoryManager()
		{
		}
		

		
		protected override void Start()
		{			
			base.Start();
			// Cached so OnFleetConfigurationChanged can ignore changes whose equip id is the empty
			// hull.
			mEmptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
			Hull.OnRefitStarted+= ConstructionStarted;
			mSelectShip.SetActive(true);
			mDetails.SetActive(false);
			BaseFleetController.OnFleetConfigurationChanged += OnFleetConfigurationChanged;
		}

		protected override void OnDestroy()
		{
			BaseFleetController.OnFleetConfigurationChanged -= OnFleetConfigurationChanged;
			if (mShipFactoryController != null)
			{
				mShipFactoryController.OnConstructionComplete -= ConstructionComplete;
			}
			Hull.OnRefitStarted -= ConstructionStarted;
			base.OnDestroy();
		}

		/// <summary>
		/// After the base sort, each HullCategory gets its index among the list's children as
		/// RootScriptID; a category not found in the list keeps its old id.
		/// </summary>
		protected override void OnCategoriesSorted()
		{
			base.OnCategoriesSorted();
			if (mSwitchList != null && mSwitchCategories != null)
			{
				var list = mSwitchList.children;
				foreach(var kv in mSwitchCategories)
				{
					var hullcat = kv.Value as HullCategory;
					if(hullcat != null)
					{
						int idx = list.IndexOf(hullcat.transform);
						if(idx >= 0)
						{
							hullcat.RootScriptID = idx.ToString();
						}
					}
				}
			}
		}

		public void ToggleCollapse()
		{
			if(mSwitchCategories != null)
			{
				foreach(var cat in mSwitchCategories)
				{
					HullCategory hullcat = cat.Value as HullCategory;
					
					hullcat.mSwitchGroup.BackgroundWidget.gameObject.SetActive(true);
					if(hullcat.Collapsed)
					{
						hullcat.Collapse();
					}
				}
			}
		}
		
		public void SetTweenData()
		{
			if(mSwitchCategories != null)
			{
				foreach(var cat in mSwitchCategories)
				{
					HullCategory hullcat = cat.Value as HullCategory;
					hullcat.InitTweenHeight();
				}
			}
		}
		
		protected override SwitchCategory CreateCategory(string category, string categoryLabel)
		{
			GameObject catObj = NGUITools.AddChild(mSwitchList.gameObject, mCategoryPrefab);
			SwitchCategory cat = catObj.GetComponent<SwitchCategory>();
			
			//set up depth
			if(mNextAvailDepth == -1)
				mNextAvailDepth = NGUITools.CalculateNextDepth(mDialogController.gameObject); 
			
			// mNextAvailDepth of -1 means no depth yet, so the first category computes it from the
			// dialog, and later categories reuse the stored value because this method never
			// changes it again.
			NGUITools.AdjustDepth(catObj, mNextAvailDepth);
			if(cat != null)
			{
				if(category == HullSelectorController.RECENT_HULL_CATEGORY)
				{
					// Recent hull objects are named "(index + 100000000)_id" by
					// HullSelectorController, so ascending order keeps them in the saved recent
					// order.
					cat.mSwitchGroup.LayoutTable.sortAscending = true;
				}
				(cat as HullCategory).ShipDetails = mShipDetails;
				
				if(string.IsNullOrEmpty(categoryLabel))
				{
					categoryLabel = category;
				}
				
				cat.Init(category, categoryLabel, mDetailsPanelPath);
				cat.mSwitchGroup.DialogController = mDialog;
			}
			return cat;
		}

		/// <summary>
		/// Object names decide the category order. A normal category becomes "(type.objectorder +
		/// 10000)_cat", so order 5 gives "10005_Frigate", and a missing order gives "10000_…". The
		/// offset keeps orders 0–89999 at five digits, so string order matches numeric order.
		/// Recent Hulls becomes "ZZZZZ_Recent Hulls", which sorts after every numeric name.
		/// </summary>
		public override void SortCategories(SwitchCategory s, BaseObjectController cont, string cat)
		{
			if(cat == HullSelectorController.RECENT_HULL_CATEGORY)
			{
                s.gameObject.name = StringUtil.EmptyStringBuilder.Append("ZZZZZ").Append("_").Append(cat).ToString();
			}
			else
			{
				int order = 0;
				cont.CurrentContext.TryGetValue("type.objectorder", out order);
                s.gameObject.name = StringUtil.EmptyStringBuilder.Append((order + 10000)).Append("_").Append(cat).ToString();
			}
		}
		
		/// <summary>
		/// The first selection swaps the "select a ship" placeholder for the details panel;
		/// DeselectAll swaps them back.
		/// </summary>
		public override void SelectCategory(int s, string selectedCategory)
		{
			if(mSelectShip.activeSelf)
			{
				mSelectShip.SetActive(false);
				mDetails.SetActive(true);
			}
			base.SelectCategory(s, selectedCategory);
		}

		
		/// <summary>
		/// If the factory is already in the "conship" state, its constructingId is handed to
		/// ConstructionStarted so a build already running when the dialog opened is tracked.
		/// </summary>
		void RegisterShipFactory()
		{
			mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
			mShipFactoryController.OnConstructionComplete += ConstructionComplete;
			if(mShipFactoryController.GetCurrentStateTag() == "conship")
			{
				
				string id;
				mShipFactoryController.CurrentContext.TryGetValue("constructingId", out id);
				ConstructionStarted(id);
			}
			mRegistered = true;
		}


		public void ConstructionComplete(string id)
		{
			ConstructionComplete(id, string.Empty);
		}
		/// <summary>
		/// With no tracked build, the hull is found under catId, or under the ship's processed
		/// type.name when catId is empty. If nothing matches, mCurrentBuild stays null and nothing
		/// is reloaded.
		/// </summary>
		public void ConstructionComplete(string id, string catId)
		{
			BaseShipController s = Singleton<RootView>.Inst.BaseControl.FindObj(id) as BaseShipController;
			
			if(mCurrentBuild == null && s != null)
			{
				string cat = catId;
				if(string.IsNullOrEmpty(cat))
				{
					s.CurrentContext.TryGetValue("type.name", out cat);
				}
				cat = s.CurrentContext.Process(cat);
				if(mSwitchCategories.ContainsKey(cat))
				{
					mCurrentBuild = mSwitchCategories[cat].GetSwitchById(id) as Hull;
				}
				
			}
			if(mCurrentBuild != null)
			{
				ContextPathComponent pathComp = mShipDetails.GetComponent<ContextPathComponent>();
				// Only calls from OnRecentHullAdded pass the Recent Hulls category, so the copy in
				// that list is refreshed before the hull in its own category.
				if(!string.IsNullOrEmpty(catId)  && catId == HullSelectorController.RECENT_HULL_CATEGORY)
				{
					Hull live = GetSwitch(HullSelectorController.RECENT_HULL_CATEGORY, id) as Hull;
					if(live != null)
					{
						ReloadSwitch(id, catId, s, pathComp, live);
					}
				}
				string scat = mCurrentBuild.Category;
				ReloadSwitch(id, scat, s, pathComp, mCurrentBuild);
				
				// Cleared so the next completion looks its hull up again.
				mCurrentBuild = null; 

			}
		}
		
		/// <summary>
		/// Rebinds the switch to the ship's current data and clears its refit flag. If the ship is
		/// now in a fleet, the selection is dropped and the dialog filters the list again, so the
		/// hull can vanish when in-fleet ships are hidden.
		/// </summary>
		void ReloadSwitch(string id, string catId, BaseShipController s, ContextPathComponent pathComp, Hull switch_object)
		{
			switch_object.Init(s, pathComp, catId);
				
			switch_object.Refitting = false;
			if(switch_object.Selected.Selected)
			{
				mShipDetails.SetContext(s);
				
				
			}
			switch_object.RefreshState();
			if(s.IsInFleet && mDialogController != null)
			{
				if(switch_object.Selected.Selected)
				{
					DeselectAll();
				}
				
				mDialogController.ToggleShowInFleet();
			}
		}
		
		string mEmptyHullId;
		void OnFleetConfigurationChanged(string equipId)
		{
			if(equipId != mEmptyHullId)
			{
				mDialogController.ToggleShowInFleet();
			}
		}
		
		/// <summary>
		/// Needs mCurrentBuild to be set, as it is after ConstructionStarted.
		/// </summary>
		public void CancelRefit()
		{
			
			if(mCurrentBuild.Refitting)
			{
	 			mCurrentBuild.Refitting = false;
				mCurrentBuild.RefreshState();
	  			mCurrentBuild = null;
				DeselectAll();
			}
		}
		
		/// <summary>
		/// The ship leaves its fleet when the refit starts, and the refitting flag keeps
		/// HullGroup.ShowInFleet listing it even if in-fleet hulls are hidden.
		/// </summary>
		public void ConstructionStarted(string id)
		{
			BaseShipController s = Singleton<RootView>.Inst.BaseControl.FindObj(id) as BaseShipController;
			if(s != null)
			{
				string cat;
				s.CurrentContext.TryGetValue("type.name", out cat);
				cat = s.CurrentContext.Process(cat);
				if(mSwitchCategories.ContainsKey(cat))
				{
					mCurrentBuild = mSwitchCategories[cat].GetSwitchById(id) as Hull; ;
					if(s.IsInFleet)
					{
						s.SetInFleet(BaseShipController.NO_FLEET);
					}
					if(!mCurrentBuild.Refitting)
					{
	 					mCurrentBuild.Refitting = true;
					}
				}
			}
		}

		public override void DeselectAll ()
		{
			mSelectShip.SetActive(true);
			mDetails.SetActive(false);
			base.DeselectAll ();
		}		
		
		/// <summary>
		/// The show and confirm flags pass to every category. The list is repositioned and
		/// DataLoadComplete runs after the visible count is known.
		/// </summary>
		public void ToggleShowInFleet(bool show, bool confirmReitScrap)
		{
			if(!mRegistered)
			{
				RegisterShipFactory();
			}
			if(mVisibleCategories == null)
			{
				mVisibleCategories = new List<string>();
			}
			else
			{
				mVisibleCategories.Clear();
			}
			if(mSwitchCategories != null)
			{
				int totalVis = 0;
				foreach(var cat in mSwitchCategories)
				{
					HullCategory hullcat = cat.Value as HullCategory;
					bool visible = hullcat.ShowInFleet(show, confirmReitScrap);
					hullcat.gameObject.SetActive(visible);
					if(visible)
					{
						totalVis++;
						mVisibleCategories.Add(hullcat.gameObject.name);
					}
				}
				mNoAvail.SetActive(totalVis == 0);
					ExecuteReposition();
					
					DataLoadComplete();
			}
		}
		
		public override void DataLoadComplete()
		{
			base.DataLoadComplete();
		}

		/// <summary>
		/// Only active categories are returned by GetComponentsInChildren, and the one whose object
		/// name compares greatest wins. "10007_X" beats "10003_Y", and "ZZZZZ_Recent Hulls" beats
		/// both while it is visible.
		/// </summary>
		public override void SelectDefault ()
		{
			HullCategory[] cats = mSwitchList.GetComponentsInChildren<HullCategory>();
			string def = string.Empty;
			string name = string.Empty;
			for(int i = 0; i < cats.Length; i++)
			{
				string cgoName = cats[i].gameObject.name;
				if(string.IsNullOrEmpty(def))
				{
					def = cats[i].CategoryId;
					name = cgoName;
				}
				else
				{
					if(name.CompareTo(cgoName) < 0)
					{
						def = cats[i].CategoryId;
						name = cgoName;
					}
				}
			}
			if (!string.IsNullOrEmpty(def))
			{
				mSwitchCategories[def].SelectDefault ();
			}
		}		
	}
}
