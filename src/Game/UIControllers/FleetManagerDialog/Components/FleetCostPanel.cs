/*
 * Drives the fleet manager's cost panel. For the current fleet it shows one of three sub-panels
 * (damaged, deployed or ready) and enables the launch, repair and recall buttons. UpdatePanel
 * reads two sources: the fleet controller, whose "state" and "mass" changes and equip events call
 * it, and the repair yard module, whose activity start and "repairing" property set
 * mCurrentRepair. mPanels and mRepairButtons are built in Awake, so UpdatePanel relies on Awake
 * having run. Button clicks go to the active FleetSlotGroup of mSlotScroller, except accelerate
 * and cancel repair, which go through base comms against the repair yard.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Game.Utils;
using Game.Controllers;
using Lib.Engine.Components;
using Game.Entity;
using Game.Controllers.Managers;
using Game.Controllers.Base;
using Lib.Engine.GameData;
using Game.Controllers.Interfaces;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.Common.MultiStateButton;
using Game.Controllers.Meta;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	public class FleetCostPanel : CostsPanel
	{
		public SlotScrollerManager mSlotScroller;
		public GameObject mDamagedPanel = null;
		public GameObject mDeployedPanel = null;
		public GameObject mReadyPanel = null;
		public GameObject mHeading = null;
		public GameObject mRepairOverlay = null;
		public MultiStateButton mLaunchButton = null;
		public MultiStateButton mRecallButton = null; 
		
		/// <summary>
		/// Index order is 0 damaged, 1 deployed, 2 ready; ShowPanel walks mNumPanels entries, so
		/// the array length and mNumPanels must stay equal.
		/// </summary>
		private GameObject[] mPanels;
		private int mNumPanels = 3;
		private MultiStateButton[] mRepairButtons;
		/// <summary>
		/// True while the repair yard runs a fleet repair; UpdatePanel uses it to disable the
		/// repair buttons and show mRepairOverlay.
		/// </summary>
		private bool mCurrentRepair = false;
		private ModuleController mRepairYardController = null;
		
		void Awake()
		{
			mPanels = new GameObject[mNumPanels];

			mPanels[0] = mDamagedPanel;
			mPanels[1] = mDeployedPanel;
			mPanels[2] = mReadyPanel;
			
			// The true argument includes inactive children, so the buttons are found even while
			// the damaged panel is hidden; UpdatePanel toggles all of them together.
			mRepairButtons = mDamagedPanel.GetComponentsInChildren<MultiStateButton>(true);
			
			RegisterRepairYard();
		}
		
		private void RegisterRepairYard()
		{
			mRepairYardController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
			// Both subscriptions are removed in OnDestroy.
			mRepairYardController.OnBaseProperty += OnRepairYardProperty;
			mRepairYardController.OnActivityStart += OnRepairYardActivityStart;
			
			string repairs;
			// A non-empty "repairs" value means a repair is already under way when the panel
			// opens; a missing key leaves the flag false.
			if (mRepairYardController.CurrentContext.TryGetValue ("repairs", out repairs)) {
				mCurrentRepair = !string.IsNullOrEmpty (repairs);
			}
			if (mCurrentRepair) {
				mRepairOverlay.SetActive(true);
			}
			
		}
		
		public void OnRepairYardActivityStart(string name)
		{
			// Only a "repairfleet" activity sets the flag, but any activity start redraws the
			// panel.
			if(name == "repairfleet")
			{
				mCurrentRepair = true;
			}
			UpdatePanel();
		}
		
		private void OnRepairYardProperty(string name, object value)
		{
			if (name == "repairing") {
				string status = value.ToString();
				// A "repairing" value of "None" marks the repair as finished; this is the only
				// place the flag is cleared.
				if( status == "None")
				{
					mCurrentRepair = false;
					UpdatePanel();
				}
			}
		}

		public override void OnDestroy()
		{
			mRepairYardController.OnBaseProperty -= OnRepairYardProperty;
			mRepairYardController.OnActivityStart -= OnRepairYardActivityStart;
			base.OnDestroy ();
		}
		
		public override void SetContext ( string context)
		{
			// Stores the new path and redraws at once instead of waiting for a controller event.
			mContextPath.Path = context;
			UpdatePanel();
		}
		
		protected override void RegisterControllerEvents()
		{
			// OnEquip fires when ships change in the fleet, which can change mass and so which
			// sub-panel shows.
			mCurrentController.OnBaseProperty += OnBaseProperty;
			(mCurrentController as BaseFleetController).OnEquip += OnFleetChanged;
		}
		
		protected override void DeregisterControllerEvent()
		{
			// The null check lets this run before any controller has been set.
			if( mCurrentController != null)
			{
				mCurrentController.OnBaseProperty -= OnBaseProperty;
				(mCurrentController as BaseFleetController).OnEquip -= OnFleetChanged;
			}
		}
		
		private void OnFleetChanged( EquipedComponent comp)
		{
			UpdatePanel();
		}
		
		private void OnBaseProperty( string name, object value)
		{
			// Only state and mass decide the sub-panel and buttons, so other properties are
			// ignored.
			if( name == "state" || name == "mass"){
				UpdatePanel();
			}
		}
		
		private void UpdatePanel(){
			BaseFleetController fleetController = mCurrentController as BaseFleetController;
			mHeading.SetActive(true);
			
			float mass;
			fleetController.CurrentContext.TryGetValue("mass",out mass);
			
			// A mass of 0, which is also the value when the key is missing, means an empty fleet:
			// every sub-panel hides and the overlay is left as it was.
			if( mass == 0f ){
				ShowPanel(null);
				return;
			}
			
			if(mCurrentRepair){
				NGUITools.SetActive(mRepairOverlay, true);
			}else{
				NGUITools.SetActive(mRepairOverlay, false);
			}
			
			string fleetState = fleetController.GetState();
			if( fleetState == BaseFleetController.STATE_READY){
				ShowPanel(mReadyPanel);
				if(FleetManager.Inst.CanLaunchFleet(fleetController.Id))
				{
					EnableButton(mLaunchButton, true);
				} else {
					EnableButton(mLaunchButton, false);
				}
			}else if( fleetState == BaseFleetController.STATE_DAMAGED || fleetState == BaseFleetController.STATE_REPAIRING )
			{
				// Damaged and repairing share the damaged panel. Repair buttons are enabled only
				// when no repair is running, e.g. a damaged fleet with a repair in progress shows
				// every repair button disabled.
				ShowPanel(mDamagedPanel);
				for(int i = 0; i < mRepairButtons.Length; i++)
				{
					EnableButton(mRepairButtons[i], !mCurrentRepair);
				}
				
				// With "launch" set to 1, the ready panel is activated next to the damaged one so
				// the launch button appears; ShowPanel is not used because it would hide the
				// damaged panel.
				int launch;
				if(fleetController.CurrentContext.TryGetValue ("launch", out launch))
				{
					if (launch == 1) {
						mReadyPanel.SetActive (true);
						if (FleetManager.Inst.CanLaunchFleet (fleetController.Id)) {
							EnableButton (mLaunchButton, true);
						} else {
							EnableButton (mLaunchButton, false);
						}
					}
				}
	
			} else if(fleetState == BaseFleetController.STATE_DEPLOYED){
				ShowPanel(mDeployedPanel);
				string baseId = fleetController.Id;
				// Without a meta fleet, recall stays enabled; otherwise it follows the meta
				// fleet's interaction availability.
				MetaFleetController metaFleet = FleetManager.Inst.GetFleetFromBaseId(baseId).MetaFleet;
				if( metaFleet != null ){
					if( metaFleet.IsAvailableForInteraction() ){
						EnableButton(mRecallButton, true);
					}else{
						EnableButton(mRecallButton, false);
					}
				}
				else{
					EnableButton(mRecallButton,true);
				}
			} else {
				// Any other state hides every sub-panel.
				ShowPanel(null);
				if(mCurrentRepair){
					NGUITools.SetActive(mRepairOverlay, true);
				}else{
					NGUITools.SetActive(mRepairOverlay, false);
				}
					
				return;
			}
		}
		
		private void EnableButton( MultiStateButton button, bool value)
		{	
			button.ButtonEnabled = value;
		}
		
		/// <summary>
		/// Null hides every sub-panel; otherwise exactly the matching one is active. Example:
		/// ShowPanel(mReadyPanel) sets index 2 active and indexes 0 and 1 inactive.
		/// </summary>
		private void ShowPanel( GameObject visiblePanel )
		{
			for(int i = 0; i < mNumPanels; i++)
			{
				if(visiblePanel == null)
				{
					mPanels[i].SetActive(false);
				}else
				{
					mPanels[i].SetActive(mPanels[i] == visiblePanel);
				}
			}
		}
		
	  	public void OnLaunchClick()
	  	{
			((FleetSlotGroup)mSlotScroller.ActiveSlotGroup).LaunchFleet();
		  	// The dialog closes once the launch request has been sent.
		  	mParentDialog.Close();
		}
		
		/// <summary>
		/// Passes 0 as the instant argument; OnRepairInstantClick passes 1.
		/// </summary>
		public void OnRepairClick()
		{
			((FleetSlotGroup)mSlotScroller.ActiveSlotGroup).RepairFleet(0);
		}
		
		public void OnRepairInstantClick()
		{
			((FleetSlotGroup)mSlotScroller.ActiveSlotGroup).RepairFleet(1);
		}
		
		public void OnRecallClick()
		{
			((FleetSlotGroup)mSlotScroller.ActiveSlotGroup).RecallFleet();
		}

		/// <summary>
		/// Accelerate and cancel both target the "repairfleet" process on the repair yard, not the
		/// fleet itself.
		/// </summary>
		public void OnInstantCompleteRepairClick()
		{		
			var repairYard = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard");
			Singleton<RootView>.Inst.BaseComms.AccelProcess(repairYard.Id, "repairfleet");
		}
		
		public void OnCancelRepairClick(){
			var repairYard = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard");
			Singleton<RootView>.Inst.BaseComms.CancelProcess(repairYard.Id, "repairfleet");
		}
		
		/// <summary>
		/// The request goes out through the active slot group with the repair yard and fleet ids;
		/// true is returned without checking the outcome.
		/// </summary>
		protected override bool SendPurchaseResourcesCommand(BaseController baseControl)
		{
			((FleetSlotGroup)mSlotScroller.ActiveSlotGroup).BuyResourcesForRepair(baseControl);
			return true;
		}
	}
}
