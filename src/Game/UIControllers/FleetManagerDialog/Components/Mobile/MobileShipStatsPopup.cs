/*
 * Shows a mobile popup with a ship's slot layout, the "paper doll", and a scrap action. Init binds
 * the dialog context to the ship, starts loading a layout prefab chosen by the ship's "type.type"
 * value, and sets the scrap button from fleet state and health. When the prefab arrives, it is
 * placed under the container. Update then waits a few frames before the slot group is filled with
 * the ship's equipment.
 */
using System;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Core.Logging;
using Game.UIControllers.FleetManagerDialog;
using Game.UIControllers.HullSelector;
using Game.UIControllers.HullSelector.Components;

namespace Game.UIControllers.FleetManagerDialog.Components.Mobile
{
	public class MobileShipStatsPopup: DialogController
	{
		#region Private Fields				
	

		[SerializeField]
		public ContextPathComponent mFleetBind;
		[SerializeField] public ContextPathComponent mDialogContext;
		[SerializeField] public UIWidget mPaperDollContainer;
		[SerializeField] public GameObject mEquipItemPrefab;
		/// <summary>
		/// Alpha applied to the loaded hull's layout image; 0.45 leaves it partly transparent.
		/// </summary>
		public float mPaperDollLayoutImageAlpha = .45f;
		
		#endregion
		
		#region public fields
		[SerializeField] public MultiStateButton mScrapButton;
		[SerializeField] public GameObject mInfo;
		#endregion
		#region Private Fields
		private string mCurrentBuildId;
		private ModuleController mShipFactoryController;
		private ModuleController mRepairYard;
		private BaseShipController mBaseShipController;
		private GameObject mCurrentPaperDoll;
		private HullSlotGroup mLoadingGroup;
		private bool mLoadingDoll;
		private int mWaitCounter;
		private DialogController mParentDialog;
		private GameObject mTriggerObject;
		#endregion
		  
		#region Public Methods
		/// <summary>
		/// Init dialog: set controllers, fleet data, upd buttons
		/// </summary>
		public void Init(BaseShipController ship, DialogController parentDialog, GameObject triggerObject)
		{
			// A null ship leaves the popup unbound, with no paper doll and the scrap button
			// untouched.
			if (ship == null) return;
			
			mBaseShipController = ship;
			
			mDialogContext.Path = mBaseShipController.FullContextStr;
				
			LoadPaperDoll();
			mParentDialog = parentDialog;
			mTriggerObject = triggerObject;
			UpdateState();
		}
		#endregion
		
		
		
		#region MonoBehaviours
		protected virtual void Update()
		{
			
			if (mLoadingDoll)
			{
				// The counter starts at 0 in OnHullLoaded. Two Updates raise it to 2, and the
				// third calls OnHullInitComplete, so the new hull gets a couple of frames before
				// its slots are filled.
				if (mWaitCounter == 2)
				{
					OnHullInitComplete();
				}
				else
				{
					mWaitCounter++;
				}
			}
		}
		#endregion
		#region Private Methods
	
		private void LoadPaperDoll()
		{
			string type;
			// For a type "X" the path is "UIAssets/Prefabs/HullLayouts/Flipped/X.prefab". The ship
			// travels as user data to OnHullLoaded.
			mBaseShipController.CurrentContext.TryGetValue("type.type", out type);
			Singleton<DataManager>.Inst.Load<BaseShipController>("UIAssets/Prefabs/HullLayouts/Flipped/" + type + ".prefab",
				OnHullLoaded, mBaseShipController);
		}
				
		private void OnHullLoaded(System.Object obj, BaseShipController ship)
		{
			GameObject prefab = obj as GameObject;
			
			DebugUtils.Assert(obj != null);
				
			GameObject hull = NGUITools.AddChild(mPaperDollContainer.gameObject, prefab);
			// The depth is adjusted from the container widget's depth, so the hull draws relative
			// to the container.
			NGUITools.AdjustDepth(hull, mPaperDollContainer.GetComponent<UIWidget>().depth);
			mCurrentPaperDoll = hull;
			
			mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();
			if (mLoadingGroup != null)
			{
				mLoadingGroup.LayoutImage.alpha = mPaperDollLayoutImageAlpha;
				mLoadingGroup.PaperDoll = true;
			}
			mWaitCounter = 0;
			mLoadingDoll = true;
		}
		
		private void OnHullInitComplete()
		{
			// This flag is cleared first so that Update calls this method only once per loaded
			// hull.
			mLoadingDoll = false;
			
			if (mLoadingGroup != null)
			{
				mLoadingGroup.InitPaperDollSlots(mBaseShipController, mEquipItemPrefab);
			}
		}
		
		private void UpdateState()
		{			
			if (mBaseShipController == null)
			{
				return;
			}

			if (mBaseShipController.CurrentContext == null)
			{
				return;
			}
 
		
		// Scrap is disabled for a ship whose fleet's simple state is battle, destroyed, normal or
		// repairing, or whose health is below 1. In every other case the button is left as it is.
		string fleetPath = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
		if (!string.IsNullOrEmpty(fleetPath))
		{
            string[] splitFleetPath = fleetPath.Split('.');
            string fleetId = splitFleetPath[splitFleetPath.Length - 1];
            ProxyFleet pf = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);
			if (pf != null)
			{
				string state = pf.GetSimpleState();
				if (state == "battle" || state == "destroyed" || state == "normal" || state == "repairing")
				{
					mScrapButton.ButtonEnabled = false;
					return;
				}
			}
			
			float normalisedHealth = 0f;
			if (mBaseShipController.CurrentContext.TryGetValue("health", out normalisedHealth))
			{
            	if (normalisedHealth < 1f)
            	{
				mScrapButton.ButtonEnabled = false;
				return;

				}			
			}
			
		}
			
		}
		#endregion
		#region Events
		public void OnScrapClick()
		{
		
			if (mBaseShipController != null)
			{	
				
				// The recycle request goes out before the popup closes. When the parent is a hull
				// selector, the hull that opened the popup is also marked as queued for scrap.
				Singleton<RootView>.Inst.BaseComms.RecycleRequest(mBaseShipController.Id);
				
				if (mParentDialog != null)
				{
					if (mParentDialog is HullSelectorController && mTriggerObject != null)
					{
						Hull hull = mTriggerObject.GetComponent<global::Game.UIControllers.HullSelector.Components.Hull>();
						hull.QuedForScrap = true;
					}
				}
				Close();
			}
		}
		#endregion
	}
}
