using Game.Controllers.Base;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Lib.Core;
using Lib.Core.Utils;
using UnityEngine;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Entity;

namespace Game.UIControllers.FleetManagerDialog.Components.Mobile
{
	/// <summary>
	/// Displays information for the selected ship in the fleet slot controller.
	/// Also controlls refitting and recycling individual ships in a fleet.
	/// 
	/// To use this component, the component must be included in WorldLocationObject 
	/// list at then root of the prefab.
	/// </summary>
	public class MobileFleetDetailsPanelV2 : FleetDetailsPanelV2 {
        #region Helper function
		/// <summary>
		/// A non-empty "repairs" value means the yard is already repairing. If the key is missing,
		/// mCurrentRepair keeps its previous value.
		/// </summary>
		protected override void RegisterRepairYard() {
            mRepairYardController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
            mRepairYardController.OnBaseProperty += OnRepairYardProperty;
            mRepairYardController.OnActivityStart += OnRepairYardActivityStart;

            string repairs;
            if (mRepairYardController.CurrentContext.TryGetValue("repairs", out repairs)) {
                mCurrentRepair = !string.IsNullOrEmpty(repairs);
            }
        }
	    #endregion 

		#region button state update

		protected override void UpdatePanel() {
			// Skipped while disposing or with no bound controller, so late events after teardown
			// change nothing.
			if ( mDisposing || mCurrentController == null) {
	            return;
	        }             
            BaseFleetController frController = mCurrentController as BaseFleetController;
            
            if ( frController != null && frController.CurrentContext != null) {
                if (mHeading != null) {
                    mHeading.SetActive(true);
                }

				// If a fleet doesn't have any ships on it.
				float mass;
				frController.CurrentContext.TryGetValue("mass",out mass);

				// A fleet with zero mass counts as having no ships: the overlay and all state
				// panels are hidden.
				if( mass == 0f ){
					if(mRepairOverlay != null)
					{
						NGUITools.SetActive(mRepairOverlay, false);
					}

					ShowPanel(null);
					return;
				}
           
				string fleetState = frController.GetState();
				if( fleetState == BaseFleetController.STATE_REPAIRING){
					ShowPanel(null); // This nulls out the content of the panel, showing the curve
					if(mRepairOverlay != null) // Layers the red overlay on top
					{
						NGUITools.SetActive(mRepairOverlay, true);
					}

					ShowPanel(mReadyPanel); // The "cancel" button is to it's parent panel, so we want to show the parent but disable the button.
					EnableButton( mLaunchButton, false);
				}else
				{
					if(mRepairOverlay != null)
					{
						NGUITools.SetActive(mRepairOverlay, false);
					}
				
					if( fleetState == BaseFleetController.STATE_READY){
						ShowPanel(mReadyPanel);
						// A ready fleet can launch only if FleetManager also allows it.
						if(FleetManager.Inst.CanLaunchFleet(frController.Id))
						{
							EnableButton( mLaunchButton, true);
						} else {
							EnableButton( mLaunchButton, false);
						}
					}else if( fleetState == BaseFleetController.STATE_DAMAGED )
					{
						ShowPanel(mDamagedPanel);
						for(int i = 0; i < mRepairButtons.Length; i++)
						{
							// While the yard has any repair running, every repair button is
							// disabled.
							EnableButton(mRepairButtons[i], !mCurrentRepair);
						}
						
						if(mReadyPanel != null){
							mReadyPanel.SetActive(true); // For launch button.
						}
						int launch;
						// Launch is offered for a damaged fleet only when "launch" is exactly 1
						// and FleetManager allows it. A missing key or any other value disables
						// it.
						if(frController.CurrentContext.TryGetValue ("launch", out launch))
						{
							if(launch == 1)
							{
								if(FleetManager.Inst.CanLaunchFleet(frController.Id))
								{
									EnableButton( mLaunchButton, true);
								} else {
									EnableButton( mLaunchButton, false);
								}
							}else
							{
								EnableButton( mLaunchButton, false);
							}
						}else
						{
							EnableButton( mLaunchButton, false);
						}
						
					} else if(fleetState == BaseFleetController.STATE_DEPLOYED){
						ShowPanel(mDeployedPanel);
						string baseId = frController.Id;
						MetaFleetController metaFleet = FleetManager.Inst.GetFleetFromBaseId(baseId).MetaFleet;
						// Recall is enabled when there is no meta fleet, and otherwise only while
						// the meta fleet is available for interaction.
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
						// Any other state hides every panel.
						ShowPanel(null);
						return;
					}	
				}
            }
        }
		#endregion
	}
}
