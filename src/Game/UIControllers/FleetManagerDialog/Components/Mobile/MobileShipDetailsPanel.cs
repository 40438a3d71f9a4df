/*
 * Sets the mobile ship-details panel's stats, fleet and refit buttons from the selected ship's
 * state, and opens a stats popup for that ship. UpdatePanel reads the ship's context, its fleet's
 * simple state and the inherited ship-factory fields. It settles the buttons in order of priority:
 * fleet state first, then health, then whether the factory is busy. The popup's load callback
 * gives it the same ship, parent dialog and trigger object that this panel holds.
 */
using System;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.FleetManagerDialog;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Game.UIControllers.HullSelector;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Core.Logging;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.FleetManagerDialog.Components.Mobile
{
	public class MobileShipDetailsPanel: ShipDetailsPanel
	{
		public MultiStateButton mStatsButton;
		
		private static Logger log = Log.GetLoggerForClass(typeof(MobileShipDetailsPanel));
		
		public void OnStatsClicked()
		{
			
			// The prefab loads asynchronously, so the popup is only set up in OnStatsPopupLoaded
			// once the loaded object arrives.
			UIManager.Inst.QueueDialog("Ship Stats Popup", "UIAssets/Prefabs/Platforms/Mobile/FleetManager/Mobile-ShipStatsPopup.prefab", 
				Call<GameObject>.Make(new Delegate<GameObject>(OnStatsPopupLoaded)), RootView.LAYER_WARNING_DIALOGS, 0);
		}
		
		private void OnStatsPopupLoaded(System.Object obj)
		{
			GameObject popup = obj as GameObject;
			MobileShipStatsPopup msp = popup.GetComponent<MobileShipStatsPopup>();
			msp.Init(mBaseShipController, mParentDialog, mTriggerObject);
		}
		
		protected override void UpdatePanel()
		{
			if (mDisposing) return;
			
			// The empty-hull id is looked up once and cached, so later refreshes skip the base
			// lookup.
			if (string.IsNullOrEmpty(mEmptyHullId))
			{
				mEmptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
			}
			
			string fleetPath = string.Empty;
			string fleetId = string.Empty;
			ProxyFleet proxyFleet = null;
			if (mBaseShipController != null && mBaseShipController.CurrentContext != null)
			{
				// When the factory is busy building this ship, the button group is swapped for the
				// refitting indicator, which is bound to the factory's context. Control then falls
				// through to the logging block at the end, which disables all three buttons.
				if (mShipFactoryBusy && mCurrentBuildShipId == mBaseShipController.Id && mButtonGroup != null)
				{
					mButtonGroup.SetActive(false);
					mRefitting.Path = "/" + mShipFactoryController.FullContextStr;
					mRefitting.gameObject.SetActive(true);
				}
				else
				{
					if (mButtonGroup != null && !mButtonGroup.activeSelf)
					{
						mRefitting.gameObject.SetActive(false);
						mButtonGroup.SetActive(true);
					}
					
					fleetPath = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
					if (!string.IsNullOrEmpty(fleetPath))
					{
						string[] splitFleetPath = fleetPath.Split('.');
						// The fleet id is the last dot-separated segment, so a path "a.b.c" gives
						// "c". A fleet id equal to the empty-hull id skips the fleet lookup.
						fleetId = splitFleetPath[splitFleetPath.Length - 1];
						if (!string.IsNullOrEmpty(fleetId) && !string.IsNullOrEmpty(mEmptyHullId) && fleetId != mEmptyHullId)
						{
							proxyFleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);
							if (proxyFleet != null)
							{
								string state = proxyFleet.GetSimpleState();
								// Any of these fleet states leaves only the stats button enabled.
								if (state == "battle" || state == "destroyed" || state == "normal" || state == "repairing")
								{
									mStatsButton.ButtonEnabled = true;
									mFleetButton.ButtonEnabled = false;
									mRefitButton.ButtonEnabled = false;
									
									if (mRefitBreadcrumb != null)
									{
										mRefitBreadcrumb.SetActive(false);
									}
									return;
								}
		
							}
						}
						
						float normalisedHealth = 0f;
						if (mBaseShipController.CurrentContext.TryGetValue("health", out normalisedHealth))
						{
							// A damaged ship, for example one with health 0.6, keeps its stats and
							// fleet buttons but cannot be refitted.
							if (normalisedHealth < 1f)
							{
								mStatsButton.ButtonEnabled = true;
								mFleetButton.ButtonEnabled = true;
								mRefitButton.ButtonEnabled = false;
								
								if (mRefitBreadcrumb != null)
								{
									mRefitBreadcrumb.SetActive(false);
								}
								
								return;
							}
						}
						mStatsButton.ButtonEnabled = true;
						mFleetButton.ButtonEnabled = true;
						// While the factory is busy, refit is turned off only if the ship's mass
						// is acceptable or the factory is repairing. Otherwise the refit button
						// keeps whatever state it already had.
						if (mShipFactoryBusy)
						{
							if (mBaseShipController.IsMassOk || mShipFactoryController.GetCurrentStateTag() == "repair")
							{
								mRefitButton.ButtonEnabled = false;
								
								if (mRefitBreadcrumb != null)
								{
									mRefitBreadcrumb.SetActive(false);
								}
							}
						}
						else
						{
							mRefitButton.ButtonEnabled = true;
							
							if (mRefitBreadcrumb != null)
							{
								mRefitBreadcrumb.SetActive(true);
							}
						}
						return;
					}
				}
			}
			else
			{
				mStatsButton.ButtonEnabled = false;
				mFleetButton.ButtonEnabled = false;
				mRefitButton.ButtonEnabled = false;
				
				if (mRefitBreadcrumb != null)
				{
					mRefitBreadcrumb.SetActive(false);
				}
				return;
			}
			
			// This is reached when the ship has no Fleet value, or when it is the ship under
			// construction. The message records which inputs were missing before all buttons are
			// disabled.
			log.Info("Hull.cs state not set issue with" + 
				" - BaseShipController:" + (mBaseShipController == null) +
				" - fleet:" + (string.IsNullOrEmpty(fleetPath) ? "true" : fleetPath) +
				" - Fleet Id:" + (string.IsNullOrEmpty(fleetId) ? "true" : fleetId) +
				" - EmptyHullId" + (string.IsNullOrEmpty(mEmptyHullId) ? "true" : mEmptyHullId) +
				" - proxyFleet:" + (proxyFleet == null));
			
			mStatsButton.ButtonEnabled = false;
			mFleetButton.ButtonEnabled = false;
			mRefitButton.ButtonEnabled = false;
			
			if (mRefitBreadcrumb != null)
			{
				mRefitBreadcrumb.SetActive(false);
			}
		}
	}
}
