/*
 * Dialog for picking a hull for a fleet slot. Start lists every available ship under its processed
 * type.name category, then builds Recent Hulls from the client settings and drops recent ships
 * already in a fleet. Init must supply the fleet dialog, fleet and slot before AddShipToFleet or
 * OnDestroy use them. Filter changes go to the manager's ToggleShowInFleet, and Reposition defers
 * tween setup and layout to Update.
 */
using UnityEngine;
using Lib.Engine.Entity.UI;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.FleetManagerDialogV2;
using System;
using System.Collections.Generic;

namespace Game.UIControllers.HullSelector
{
	public class HullSelectorController : Lib.Engine.Entity.UI.UIManagement.DialogController
	{
		#region Inspector
		public const string RECENT_HULL_CATEGORY = "Recent Hulls";
		public const string RECENT_HULL_LABEL = "[/s.recent_hulls]";
	    public HullCategoryManager mHullList;
	    public MultiStateButton mInFleetSwitch;
		public UIAnchor mContentAnchor;
	    #endregion
		
	    private BaseController mBaseController;
	    private bool mInitialised = false;
		private BaseFleetController mSelectedFleet;
		private string mSelectedSlot = null;
		private FleetManagerControllerV2 mFleetDialog;
		private List<string> mRecentHulls;
		
		/// <summary>
		/// Reposition sets mReposition and zeroes mWait. The next Update raises mWait to 1, and the
		/// Update after that sets tween data and repositions, so layout runs one frame later.
		/// </summary>
		private int mWait = 0;
		private bool mReposition = false;

		private void Update()
		{
			if(mInitialised && mReposition)
			{
				if(mWait >= 1)
				{
					mHullList.SetTweenData();
					mHullList.ExecuteReposition();
	                mReposition = false;
				}
				else
				{
					mWait++;
				}
			}
		}
	    
	    private void Start ()
		{
	        mBaseController = Singleton<RootView>.Inst.BaseControl;
	        
	        ContextSwitch.OnSwitchDoubleClickedEvent += HandleOnSwitchDoubleClickedEvent;
	
	        var cSwitchResult = mBaseController.FindAllObjectsOf<BaseShipController>();
	        
	        foreach (var cSwitch in cSwitchResult)
	        {
	            if (cSwitch.IsAvailableShip)
	            {
			        string cat;
			        cSwitch.CurrentContext.TryGetValue("type.name", out cat);
			        cat = cSwitch.CurrentContext.Process(cat);
					// The processed type name is both the category id and its label.
					mHullList.AddSwitch(cat, cSwitch, cat);
	            }
	        }
	
			Singleton<ClientSettingsManager>.Inst.OnRecentHullAdded += OnRecentHullAdded;
	        string[] recentHulls =  Singleton<ClientSettingsManager>.Inst.GetRecentHulls();
			mRecentHulls = new List<string>();
	        if(recentHulls.Length > 0)
	        {
	            for(int i = 0; i < recentHulls.Length; ++i)
	            {
	                BaseShipController bsc = Singleton<RootView>.Inst.CurrentController.FindObj<BaseShipController>(recentHulls[i]);
	                if(bsc != null)
	                {
						if(bsc.IsInFleet)
						{
							// A recent hull already in a fleet is removed from the saved recent
							// list instead of shown.
							Singleton<ClientSettingsManager>.Inst.RemoveHull(bsc.Id);
						}
						else
						{
							mHullList.AddSwitch(RECENT_HULL_CATEGORY, bsc, RECENT_HULL_LABEL);
		
							Hull hullSwitch = mHullList.GetSwitch(RECENT_HULL_CATEGORY, bsc.Id) as Hull;
							
							if(hullSwitch != null)
							{
			                    // Index 2 gives "100000002_id". The fixed nine-digit prefix makes
			                    // the ascending table keep the saved order.
			                    hullSwitch.gameObject.name = StringUtil.EmptyStringBuilder.Append((i + 100000000)).Append("_").Append(bsc.Id).ToString();
							}
							mRecentHulls.Add(bsc.Id);
						}
	                }
	            }
	        }
	
	        ToggleShowInFleet();
	        mInitialised = true;
			IsDismissable = true;
	    }
		
		protected override void OnDestroy()
		{
			Singleton<ClientSettingsManager>.Inst.OnRecentHullAdded -= OnRecentHullAdded;
			// mFleetDialog comes from Init, so Init must have run before the dialog is destroyed.
			mFleetDialog.RefreshDialogStates();
			ContextSwitch.OnSwitchDoubleClickedEvent -= HandleOnSwitchDoubleClickedEvent;
			BaseFleetController.OnFleetConfigurationChanged -= HandleOnFleetConfigurationChanged;
		}
	
		public void Init(FleetManagerControllerV2 fleetDialog, BaseFleetController SelectedFleet, string slotId)
		{
			mSelectedFleet = SelectedFleet;
			mSelectedSlot = slotId;
			mFleetDialog = fleetDialog;
		}
	
	    public void ToggleShowInFleet ()
	    {
				mHullList.ToggleShowInFleet (mInFleetSwitch.Selected, false);
				mContentAnchor.enabled = true;
				Reposition();
	    }
		
		void Reposition()
		{
			mReposition = true;
			mWait = 0;
		}
		
		/// <summary>
		/// A hull already listed is reloaded through ConstructionComplete; a new one is added,
		/// unless it is in a fleet. All recent objects are then renamed by the current saved order
		/// and their group re-runs AllSwitchesAdded to reorder.
		/// </summary>
		void OnRecentHullAdded(string objectId)
		{
			if(mRecentHulls.Contains(objectId))
			{
				mHullList.ConstructionComplete(objectId, RECENT_HULL_CATEGORY);
			}
			else
			{
				BaseShipController bsc = Singleton<RootView>.Inst.CurrentController.FindObj<BaseShipController>(objectId);
				if(bsc != null)
				{
					if(bsc.IsInFleet)
					{
						Singleton<ClientSettingsManager>.Inst.RemoveHull(bsc.Id);
					}
					else
					{
						mHullList.AddSwitch(RECENT_HULL_CATEGORY, bsc, RECENT_HULL_LABEL);
						mRecentHulls.Add(bsc.Id);
					}
				}
			}
			string[] recentHulls =  Singleton<ClientSettingsManager>.Inst.GetRecentHulls();
	        if(recentHulls.Length > 0)
	        {
	            for(int i = 0; i < recentHulls.Length; ++i)
	            {
					Hull hullSwitch = mHullList.GetSwitch(RECENT_HULL_CATEGORY, recentHulls[i]) as Hull;						
					if(hullSwitch != null)
					{
	                    hullSwitch.gameObject.name = StringUtil.EmptyStringBuilder.Append((i + 100000000)).Append("_").Append(recentHulls[i]).ToString();
					}
	            }
				global::Game.UIControllers.Common.ContextSwitch.SwitchCategory cat = mHullList.GetCategory(RECENT_HULL_CATEGORY);
				if(cat != null)
				{
					cat.mSwitchGroup.AllSwitchesAdded();
				}
	        }
			ToggleShowInFleet();
		}
		
		public void AddShipToFleet (string repairYardId, BaseShipController ship)
		{
			if (mSelectedFleet != null && !string.IsNullOrEmpty(mSelectedSlot))
			{
					ship.SetInFleet(Convert.ToInt32(mSelectedFleet.Id));
					mSelectedFleet.AddShipToFleet(repairYardId, mSelectedFleet.Id, mSelectedSlot, ship.Id);
					Close();
			}
		}
		
		
	 	/// <summary>
	 	/// Only when the hull is in the recent list are both its recent and category switches
	 	/// marked for scrap. The confirmed flag then goes to every category's availability check.
	 	/// </summary>
	 	public void ShipScraped (bool confirmed, string hullId, string cat)
		{
			if(mRecentHulls.Contains(hullId))
			{
				Hull recentSwitch = mHullList.GetSwitch(RECENT_HULL_CATEGORY, hullId) as Hull;
				if(recentSwitch != null)
				{
					recentSwitch.QuedForScrap = true;
				}
				Hull switch_object = mHullList.GetSwitch(cat, hullId) as Hull;
				if(switch_object != null)
				{
					switch_object.QuedForScrap = true;
				}
			}
			mHullList.ToggleShowInFleet(mInFleetSwitch.Selected, confirmed);
			mContentAnchor.enabled = true;
			mHullList.DeselectAll();
			Reposition();
		}
		
		/// <summary>
		/// Unlike ShipScraped, no delayed Reposition is requested here.
		/// </summary>
		public void ShipRefit(bool started)
		{
			mHullList.ToggleShowInFleet(mInFleetSwitch.Selected, started);
			mContentAnchor.enabled = true;
			mHullList.DeselectAll();
		}
	 	public void ShipRefitInstant ()
		{
			mHullList.DeselectAll();
		}
		
		public void CancelShipRefit(bool canceled)
		{
			if(canceled)
			{
	 			mHullList.CancelRefit();
				mHullList.DeselectAll();
			}
		}
		
		public void RemoveShipFromFleet (string fleetId, int slot)
		{
		}
		
		/// <summary>
		/// If the shown ship is in a fleet, a one-shot handler is subscribed so OnFleetClick runs
		/// again once the fleet reports the empty hull.
		/// </summary>
		void HandleOnSwitchDoubleClickedEvent(int switchIndex, global::Game.UIControllers.Common.ContextSwitch.SwitchGroup.SWITCH_GROUP level, string category)
		{
			if(mHullList.mShipDetails.CurrentShipInFleet())
			{
				BaseFleetController.OnFleetConfigurationChanged += HandleOnFleetConfigurationChanged;
			}
			mHullList.mShipDetails.OnFleetClick();
		}
		
		/// <summary>
		/// Unsubscribes itself on the empty hull id, so the second click happens at most once per
		/// double-click.
		/// </summary>
		void HandleOnFleetConfigurationChanged(string equipId)
		{
			if(equipId == Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id)
			{
				BaseFleetController.OnFleetConfigurationChanged -= HandleOnFleetConfigurationChanged;
				mHullList.mShipDetails.OnFleetClick();
			}
		}
	}
}
