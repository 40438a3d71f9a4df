/*
 * Drives one selectable hull entry in the hull selector, showing the ship's docked, refitting or
 * out state and feeding the ship details panel when picked. Init names the game object from the
 * ship's xp and id, then SetState reads the ship's fleet path and picks a visual state for
 * mSelected. Refit and scrap requests are only queued at first: HullAvailiable either drops them
 * or commits them, and committing a refit raises the static OnRefitStarted event. RefreshState and
 * the Refitting setter use mController, so Init with a controller must run first.
 */
using System;
using UnityEngine;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using Lib.Engine.ClientSettings;
using GameData = Lib.Engine.GameData;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Controllers.Fleet;
using Game.UIControllers.Common;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Game.UIControllers.Common.ContextSwitch;

namespace Game.UIControllers.HullSelector.Components
{
	public class Hull : ContextSwitch
	{
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(Hull));

		/// <summary>
		/// Handlers get the id of the ship controller whose refit was committed.
		/// </summary>
		public delegate void RefitStarted(string id);
		
		public static event RefitStarted OnRefitStarted;

		public GameObject mHealthBar;

		public ShipDetailsPanel mShipDetails;

		/// <summary>
		/// Cached on the first SetState call and compared with the base id taken from the fleet
		/// path.
		/// </summary>
		private string mEmptyHullId = null;

		public GameObject mFleetID;

		public GameObject mRefittingIcon;

		private bool mRefitting = false;

		private bool mScrapped = false;

		private bool mQueuedForRefit = false;

		private bool mQueuedForScrap = false;

		/// <summary>
		/// Only records the request; HullAvailiable decides whether it becomes a real refit.
		/// </summary>
		public bool QuedForRefit
		{
			set
			{
				mQueuedForRefit = value;
			}
		}

		public bool Refitting
		{
			get { return mRefitting; }
			// Setting true clears the queued flag, raises OnRefitStarted, swaps the fleet id for
			// the refit icon and refreshes, which then lands on the "refitting" state.
			set 
			{
				mQueuedForRefit = false;
				mRefitting = value; 
				if(value)
				{
					if(OnRefitStarted != null)
					{
						OnRefitStarted(mController.Id);
					}
					mRefittingIcon.SetActive(true);
					mFleetID.SetActive(false);
					RefreshState();
				}
				else
				{
					mRefittingIcon.SetActive(false);
				}
			}
		}

		public bool QuedForScrap
		{
			set
			{
				mQueuedForScrap = value;
			}
		}

		public bool Scrapped
		{
			get { return mScrapped; }
			// Any assignment also drops a pending scrap request.
			set
			{
				mQueuedForScrap = false;
				mScrapped = value;
			}
		}

		public override void Init(string contextPath, ContextPathComponent detailsPanel, string category)
		{

		}

		public override void Init(BaseObjectController controller, ContextPathComponent detailsPanel, string category)
		{
			SwitchId = controller.Id;

			base.Init(controller,detailsPanel,category);

			int xp;
			
			controller.CurrentContext.TryGetValue("xp", out xp);
			// Adding 100000000 gives a nine-digit prefix for xp from 0 to 899999999, e.g. xp 250
			// and id "s7" give "100000250_s7"; xp stays 0 if the context has no "xp".
			gameObject.name = StringUtil.EmptyStringBuilder.Append(xp+100000000).Append("_").Append(controller.Id).ToString();

			SetState(controller.FullContextStr);
		}

		/// <summary>
		/// With confirm false, pending refit and scrap requests are discarded; with confirm true
		/// they are applied. Either way the result is false once the hull is scrapped.
		/// </summary>
		public bool HullAvailiable(bool confirm)
		{
			if(!confirm)
			{
				if(mQueuedForRefit)
				{
					mQueuedForRefit = false;
				}
				if(mQueuedForScrap)
				{
					mQueuedForScrap = false;
				}
				return !mScrapped;
			}

			if(mQueuedForRefit)
			{
				Refitting = true;
				mSelected.SetState("refitting");
				mRefittingIcon.SetActive(true);
				mFleetID.SetActive(false);
			}
			if(mQueuedForScrap)
			{
				Scrapped = true;
			}

			return !mScrapped;
		}

		private void SetState(string context)
		{
			if(String.IsNullOrEmpty(mEmptyHullId))
			{
				mEmptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
			}

			// fleetId is null when the context has no string under ".Fleet".
			string fleetId = GameData.Context.Root.GetRawValue(context+".Fleet") as string;
			ProxyFleet otherFleet = null;

			// Keeps the text after the last '.', e.g. "fleets.abc.42" gives "42"; with no '.' the
			// whole id is kept.
			string baseId = fleetId == null ? string.Empty : fleetId.Substring(fleetId.LastIndexOf('.') + 1);

			if(Refitting)
			{
				mSelected.SetState("refitting");
				return;
			}

			if(!string.IsNullOrEmpty(fleetId))
			{
				float health;

				// A base id equal to the empty-hull id, or a blank one, skips the fleet lookup and
				// uses the ship's own health instead.
				if(!String.IsNullOrEmpty(baseId) && !String.IsNullOrEmpty(mEmptyHullId) && baseId != mEmptyHullId)
				{
					otherFleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(baseId);
					
					if(otherFleet != null)
					{
						string state = otherFleet.GetSimpleState();
						// These fleet states hide the health bar and show the hull as "out".
						if(state == "battle" || state == "destroyed" || state == "normal")
						{
							mHealthBar.SetActive(false);
							mSelected.SetState("out");
							
							return;
						}
						mHealthBar.SetActive(true);
						if(state == "dockedanddestroyed")
						{
						
							// If the ship context has no "health" value, control falls through to
							// the log and the "normal" state.
							if((mController as BaseShipController).CurrentContext.TryGetValue("health", out health))
							{
								if(health < 1)
								{
									mSelected.SetState("dockedanddestroyed");
								}
								else
								{
									mSelected.SetState("docked");
								}
								return;
							}
						}
						else
						{
							// Fleet states with no matching visual state fall back to "docked".
							if(mSelected.HasState(state))
							{
								mSelected.SetState(state);
							}
							else
							{
								mSelected.SetState("docked");
							}
							return;
						}
					}
				}
				else
				{
					if((mController as BaseShipController).CurrentContext.TryGetValue("health", out health))
					{
						if(health < 1)
						{
							mSelected.SetState("dockedanddestroyed");
						}
						else
						{
							mSelected.SetState("docked");
						}
						return;
					}
				}
			}

			// Reached when no branch above set a state, such as a missing fleet, a missing health
			// value or an unknown fleet.
			log.Info("Hull.cs state not set issue with -  fleet: ", string.IsNullOrEmpty(fleetId) ? "true" : fleetId," Fleet Id:", 
			             string.IsNullOrEmpty(baseId) ? "true" : baseId, " EmptyHullId",string.IsNullOrEmpty(mEmptyHullId) ? "true" : mEmptyHullId, 
			             " proxyFleet:", otherFleet == null);
			mSelected.SetState("normal");
		}

		public override void SelectSwitch(bool selected)
		{
			mSelected.Selected = selected;
			// Deselecting only clears the highlight; the details panel keeps its last content.
			if(selected)
			{
				if(mController != null)
				{
					mShipDetails.TriggerObject = gameObject;
					mShipDetails.SetContext(mController);
				}
				else if(mContextPath != null)
				{
					mDetailsPanelContextPath.Path = mContextPath;
				}
			}
		}

		public void RefreshState()
		{
			SetState(mController.FullContextStr);
		}

		/// <summary>
		/// False when no controller was given, as for hulls set up from a context path only.
		/// </summary>
		public bool Infleet() {
			if(mController != null) {
				// Check to see if ship is in fleet
				BaseShipController ctrlr = this.mController as BaseShipController;
				return (ctrlr.IsInFleet);
			}

			return false;
		}
	}
}
