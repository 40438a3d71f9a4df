using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	/// <summary>
	/// Displays information for the selected ship in the fleet slot controller.
	/// Also controlls refitting and recycling individual ships in a fleet.
	/// 
	/// To use this component, the component must be included in WorldLocationObject 
	/// list at then root of the prefab.
	/// </summary>
	public class FleetDetailsPanel : DetailsPanel {
		public MultiStateButton RefitButton;
		public MultiStateButton ScrapButton;
		
	    #region Public Variables
	    public ShipComponentsDisplay mComponentsDispaly;
		public SlotScrollerManager mSlotScroller;
		public GameObject mInfo;
		public ContextConditionalStringComponent mFleetBind;
		#endregion

	    #region Private variables
	    private bool mSFCurrentBuild = false;
		private ModuleController mShipFactoryController;
	    private BaseShipController mBaseShipController;
	    #endregion

	    #region Mono implementation
	    /// <summary>
	    /// Buttons start disabled and the info block hidden. UpdatePanel does nothing until a ship
	    /// controller is bound, so this is what shows before SetContext.
	    /// </summary>
	    void Awake () {
			RefitButton.ButtonEnabled = false;
			ScrapButton.ButtonEnabled = false;
			mInfo.SetActive(false);
			// This runs before UpdatePanel so that mSFCurrentBuild already reflects the factory
			// state when the refit button is first set.
			RegisterShipFactory();
			UpdatePanel();
		}

	    public override void OnDestroy() {
	        if (mBaseShipController != null) {
	            mBaseShipController.OnRepaired -= OnShipRepaired;
	            mBaseShipController.OnSetInFleet -= ReloadFleetId;
	        }
	        // The factory handler is attached in Awake whether or not a ship was ever bound, so it
	        // is detached here on its own.
	        mShipFactoryController.OnContextMenuStateChange -= OnShipFactoryStateChange;
	        base.OnDestroy();
	    }
        #endregion

	    #region Public Functions
	    /// <summary>
	    /// Sets the controller to be bound to the detail panel and ancillary elements.
	    /// </summary>
	    public override void SetContext(BaseObjectController controller) {
		    base.SetContext(controller);
		    // Rebinding only when the controller changes keeps repeated SetContext calls with the
		    // same ship from adding the handlers twice.
		    if (mBaseShipController == null || mBaseShipController != controller) {
                // The old ship's handlers are removed first so its repair and fleet events stop
                // refreshing this panel.
                if (mBaseShipController != null) {
                    mBaseShipController.OnSetInFleet -= ReloadFleetId;
                    mBaseShipController.OnRepaired -= OnShipRepaired;
                }

                // For a controller that is not a BaseShipController this is null: no handlers are
                // attached and the panel is not refreshed.
                mBaseShipController = controller as BaseShipController;
                if (mBaseShipController != null) {
                    mBaseShipController.OnRepaired += OnShipRepaired;
                    mBaseShipController.OnSetInFleet += ReloadFleetId;
                    UpdatePanel();
                }
            }
		}
	    #endregion
        
        #region Helper function
	    /// <summary>
	    /// Reload the fleet ID string until its available, this is caused by the Dirty bit on the HUll having to be set
	    /// before the HUll id is sent down to the client.
	    /// 
	    /// What is being caused is the META program is sending down new HUlls with Fleet ID set but then the meta op is
	    /// requesting the ship replace its Hull and the client is getting the replacement Hull but not yet the new HUll 
	    /// with the Fleet ID set on it, causing the label to go blank.
	    /// </summary>
	    void ReloadFleetId(bool inFleet) {
            mFleetBind.RefreshContext();
	    }

	    void UpdatePanel() {
            if (mBaseShipController != null) {
                mInfo.SetActive(true);
                mComponentsDispaly.InitComponents(mBaseShipController);

                float health;
                // A ship below full health (health < 1) can be neither scrapped nor refitted. If
                // the key is missing, the checks go on.
                if (mBaseShipController.CurrentContext.TryGetValue("health", out health) && health < 1f) {
                    ScrapButton.ButtonEnabled = false;
                    RefitButton.ButtonEnabled = false;
                    return;
                }
                
                Context metaFleet = mBaseShipController.CurrentContext.Exists("Fleet") as Context;
                string fleetState;
                // Only ships whose fleet is ready or damaged may be changed. A ship with no Fleet
                // context, or no state in it, passes this check.
                if (metaFleet!=null && metaFleet.TryGetValue("state", out fleetState) && (fleetState != BaseFleetController.STATE_READY && fleetState != BaseFleetController.STATE_DAMAGED)) {
                    ScrapButton.ButtonEnabled = false;
                    RefitButton.ButtonEnabled = false;
                    return;
                }

                // Scrapping is allowed while the factory builds, but refitting is not.
                ScrapButton.ButtonEnabled = true;

                if (mSFCurrentBuild) {
                    RefitButton.ButtonEnabled = false;
                }
                else {
                    RefitButton.ButtonEnabled = true;
                }
            }
        }
        #endregion

        #region Helper Functions
        void RegisterShipFactory() {
            mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
            mShipFactoryController.OnContextMenuStateChange += OnShipFactoryStateChange;
            // The factory counts as busy on the "conship" or "upgrade" tags.
            // OnShipFactoryStateChange repeats this test, so keep the two in step.
            mSFCurrentBuild = mShipFactoryController.GetCurrentStateTag() == "conship" || mShipFactoryController.GetCurrentStateTag() == "upgrade";
            if (mSFCurrentBuild) {
                RefitButton.ButtonEnabled = false;
            }
        }

        void OnShipRepaired() {
            UpdatePanel();
        }

        void OnShipFactoryStateChange() {
            mSFCurrentBuild = mShipFactoryController.GetCurrentStateTag() == "conship" || mShipFactoryController.GetCurrentStateTag() == "upgrade";
            UpdatePanel();
        }
        #endregion

        #region INTERACTIONS

        public void OnRefitClick() {
            if (Singleton<RootView>.Inst.CurrentView is BaseView) {
            }
        }

        public void OnScrapClick() {
			// This uses the base class context, not mBaseShipController. Nothing is sent when no
			// context is bound.
			if (mCurrentController != null) {
				Singleton<RootView>.Inst.BaseComms.RecycleRequest (mCurrentController.Id);
			}
	    }
	    #endregion
	}
}
