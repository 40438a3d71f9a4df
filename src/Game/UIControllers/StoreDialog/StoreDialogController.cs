/*
 * Controls the store dialog: Init picks the starting tab, remembers a blueprint to open and ties
 * the event tab's visibility to the cargo event controller. The tab is shown when the event has
 * started or starts later, and it is hidden when the controller reports the shop closed or is
 * disposed. Hiding also drops the subscriptions, so the tab stays hidden until Init runs again.
 * RefreshBlueprints relays to any OnRefreshBlueprints subscribers.
 */
using System;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Core.Utils;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.StoreDialog.Components;
using Game.UIControllers.ShipFactory.Components;

using Game.Controllers.Base;

namespace Game.UIControllers.StoreDialog
{
	public class StoreDialogController : DialogController
	{
		public event Action OnRefreshBlueprints;
		
		[SerializeField]
		private GameObject mEventTab;
		[SerializeField]
		private UIGrid mTabGroupGrid;
		public TabGroupManager mTabGroup;
		
		private string mStartBlueprint;
		private DestroyCargoEventController mEventController;

		private float mBuyCoinsSpamProtectionTime = -1;

		/// <summary>
		/// Set only when Init got the blueprints tab with a non-empty id.
		/// </summary>
		public string OpenBlueprintId
		{
			get { return mStartBlueprint; }
		}

		//- Initialize the dialog with a startTab and a starting blueprint context.
		public void Init(string startTab, string blueprintId)
		{
			//- Check to see if the cargo event controller is active so we can show it.
			if(Singleton<RootView>.Inst.EventController != null)
			{
				if(Singleton<RootView>.Inst.EventController.EventStarted)
				{
					ShowEventTab();
				}
				
				// Drops any earlier subscription before switching to the current controller, so a
				// repeated Init does not double the handlers.
				ClearEventControllerEvents();
				
				mEventController = Singleton<RootView>.Inst.EventController;
				RegisterForEventControllerEvents();
			}

			// An empty start tab selects the default tab; any other value is used as the start tab
			// id.
			if (String.IsNullOrEmpty(startTab))
			{
				mTabGroup.SelectDefaultTabBool = true;
			}
			else
			{
				mTabGroup.SelectDefaultTabBool = false;

				//- Check to see if its a blueprint tab/starting item.
				if (startTab == "blueprints" && !(string.IsNullOrEmpty(blueprintId)))
				{
					mStartBlueprint = blueprintId;
				}
				mTabGroup.StartTab = startTab;
			}
		}
		
		protected override void OnDestroy()
		{
			base.OnDestroy();
			
			ClearEventControllerEvents();
			mEventController = null;
		}
		
		private void RegisterForEventControllerEvents()
		{
			if(mEventController == null)
			{
				return;
			}
			
			ClearEventControllerEvents();
			
			mEventController.OnEventStarted += OnEventStarted;
			mEventController.OnShopClosed += OnEventCompleted;
			mEventController.OnDisposed += HideEventTab;
		}
		
		private void ClearEventControllerEvents()
		{
			if(mEventController == null)
			{
				return;
			}
			
			mEventController.OnEventStarted -= OnEventStarted;
			mEventController.OnShopClosed -= OnEventCompleted;
			mEventController.OnDisposed -= HideEventTab;
		}
		
		private void OnEventStarted(bool playSound)
		{
			ShowEventTab();
		}
		
		private void OnEventCompleted(bool playSound)
		{
			HideEventTab();
		}
	
		private void ShowEventTab()
		{
			mEventTab.SetActive(true);
			mTabGroupGrid.repositionNow = true;
		}

		/// <summary>
		/// Repositioning the grid closes the gap left by the hidden tab.
		/// </summary>
		private void HideEventTab()
		{
			mEventTab.SetActive(false);
			mTabGroupGrid.repositionNow = true;
			
			ClearEventControllerEvents();
			mEventController = null;
		}
		
		public void HideEvents()
		{
			// If the event tab is selected, selection moves to the default tab first so that a
			// hidden tab is not left selected.
			Tab currentTab = mTabGroup.GetSelectedTab();
			if(currentTab != null && currentTab.mTabId == "event")
			{
				mTabGroup.SelectDefaultTab();
			}
			
			HideEventTab();
		}
		
		public void RefreshBlueprints()
		{
			if (OnRefreshBlueprints != null)
			{
				OnRefreshBlueprints();
			}
		}
		
		//- Buy Coins button.
		public void OnBuyCoinsClick()
		{
			// Same one-second throttle as the resources tab: a second click within a second of an
			// accepted one is ignored.
			if(mBuyCoinsSpamProtectionTime < 0 || Time.time >= mBuyCoinsSpamProtectionTime)
			{
				mBuyCoinsSpamProtectionTime = Time.time + 1.0f;
				Singleton<RootView>.Inst.OpenBuyCoinsDialog();
			}
		}
	}
}
