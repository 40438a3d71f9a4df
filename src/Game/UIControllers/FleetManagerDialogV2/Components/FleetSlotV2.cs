/*
 * One slot tab in the fleet manager that shows either the ship placed in it or an add button.
 * Selecting it fills and enables the ship details tab when occupied; when empty it falls back to
 * the fleet tab and, after a click, queues the hull selector dialog with this slot's index.
 * UpdateState reads the fleet's simple state from FleetManager to choose the tab's visual state,
 * whether its button works, and whether the add icon and health bar show. mClicked links
 * OnTabClicked to SelectTab, so opening the dialog and switching to the ship tab follow a click
 * rather than any selection.
 */
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.HullSelector;
using Game.UIControllers.TBar.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    public class FleetSlotV2 : Tab
    {
        public TabGroupManager mShipFleetDetailsTabManger;

        public ShipDetailsPanel mShipDetails;

        public UISprite mAddIcon;

        /// <summary>
        /// None is the default, which GetSlotId turns into "5".
        /// </summary>
        public TBarHelper.FLEET_SLOTS mSlotId = TBarHelper.FLEET_SLOTS.None;

        /// <summary>
        /// Written by FleetSlotGroupV2 as items are placed or removed; null means empty, which
        /// changes both SelectTab and UpdateState.
        /// </summary>
        public ShipItemV2 Occupied
        {
            get { return this.mOccupied; }
            set
            {
                this.mOccupied = value;
            }
        }

        public TBarHelper.FLEET_SLOTS SlotId
        {
            get
            {
                return this.mSlotId;
            }
            set
            {
                this.mSlotId = value;
            }
        }

        /// <summary>
        /// May stay null, in which case UpdateState does nothing.
        /// </summary>
        public BaseFleetController FleetController
        {
            get { return mFleetController; }
            set { mFleetController = value; }
        }

        public FleetManagerControllerV2 mDialog;

        private ShipItemV2 mOccupied = null;
        /// <summary>
        /// Set by each click and cleared once SelectTab has acted on it.
        /// </summary>
        private bool mClicked = false;
        private BaseFleetController mFleetController;

        public override void SelectTab(bool selected)
        {
            this.mSelected.Selected = selected;
            if (selected)
            {
                if (this.mOccupied != null)
                {
                    // An occupied slot makes the ship tab usable and points the details panel at
                    // its ship.
                    this.mShipFleetDetailsTabManger.EnableTab("ship", true);
                    
                    if (this.mShipDetails != null)
                    {
                        // The panel is told which slot object opened it before its ship context is
                        // set.
                        this.mShipDetails.TriggerObject = this.gameObject;

                        this.mShipDetails.SetContext(this.mOccupied.Controller);
                    }

                    if (this.mClicked)
                    {
                        this.mShipFleetDetailsTabManger.SelectTabByString("ship");
                        this.mClicked = false;
                    }
                }
                else
                {
                    // Switches to the fleet tab before disabling the ship tab, so a disabled tab
                    // is not left selected.
                    Tab selectedTab = this.mShipFleetDetailsTabManger.GetSelectedTab();
                    if (selectedTab != null)
                    {
                        if (selectedTab.mTabId != "fleet")
                        {
                            this.mShipFleetDetailsTabManger.SelectTabByString("fleet");
                        }
                    }
                    this.mShipFleetDetailsTabManger.EnableTab("ship", false);

                    if (this.mClicked)
                    {
                        // Queues the hull selector on the primary dialogs layer;
                        // OnHullSelectorLoaded receives the object once it loads.
                        Singleton<UIManager>.Inst.QueueDialog("Hull Selector",
                            "UIAssets/Prefabs/HullSelector/HullSelectorDialog.prefab",
                            Call<GameObject>.Make(OnHullSelectorLoaded), global::Game.Entity.RootView.LAYER_PRIMARY_DIALOGS, 10);

                        this.mClicked = false;
                    }
                }
            }
        }

        private void OnHullSelectorLoaded(GameObject g)
        {
            var c = g.GetComponent<HullSelectorController>();
            if (c != null)
            {
                // The selector gets the dialog, the fleet controller and this slot's string index.
                c.Init(mDialog, mFleetController, this.GetSlotId());
            }
        }

        /// <summary>
        /// Maps the slot enum to a zero-based string index: First gives "0" up to Fifth giving "4",
        /// and None or any other value gives "5".
        /// </summary>
        private string GetSlotId()
        {
            switch (this.mSlotId)
            {
                case TBarHelper.FLEET_SLOTS.First:
                    return "0";
                case TBarHelper.FLEET_SLOTS.Second:
                    return "1";
                case TBarHelper.FLEET_SLOTS.Third:
                    return "2";
                case TBarHelper.FLEET_SLOTS.Forth:
                    return "3";
                case TBarHelper.FLEET_SLOTS.Fifth:
                    return "4";
                default:
                    return "5";
            }
        }
        
        public void UpdateState()
        {
            if (this.mFleetController == null)
            {
                return;
            }
            // Requires FleetManager to hold a proxy for this fleet id, because the result is used
            // directly.
            ProxyFleet fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(this.mFleetController.Id);
            string fleetState = fleet.GetSimpleState();
            if (this.mOccupied != null)
            {
                this.mAddIcon.gameObject.SetActive(false);
                
                // In battle, destroyed or normal state an occupied slot cannot be clicked and its
                // health bar is hidden.
                if (fleetState == "battle" || fleetState == "destroyed" || fleetState == "normal")
                {
                    this.mSelected.ButtonEnabled = false;
                    this.mOccupied.mHealthBar.SetActive(false);
                }
                else
                {
                    this.mSelected.ButtonEnabled = true;
                    this.mOccupied.mHealthBar.SetActive(true);
                    // Chosen per ship: health 0.4 shows "dockedanddestroyed", 1.0 shows "docked",
                    // and with no health value the state is left as it was.
                    if (fleetState == "dockedanddestroyed")
                    {
                        float health;
                        if (this.mOccupied.Controller.CurrentContext.TryGetValue("health", out health))
                        {
                            if (health < 1.0f)
                            {
                                this.mSelected.SetState("dockedanddestroyed");
                            }
                            else
                            {
                                this.mSelected.SetState("docked");
                            }
                        }
                    }
                    else
                    {
                        // Other states are shown as they are when the selector defines them;
                        // unknown ones fall back to "docked".
                        if (this.mSelected.HasState(fleetState))
                        {
                            this.mSelected.SetState(fleetState);
                        }
                        else
                        {
                            this.mSelected.SetState("docked");
                        }
                    }
                      
                }
            }
            else
            {
                this.mSelected.SetState("empty");
                
                // Empty slots also lock while repairing, hiding the add icon along with disabling
                // the button.
                if (fleetState == "battle" || fleetState == "destroyed" || fleetState == "normal" || fleetState == "repairing")
                {
                    this.mSelected.ButtonEnabled = false;
                    this.mAddIcon.gameObject.SetActive(false);
                }
                else
                {
                    this.mSelected.ButtonEnabled = true;
                    this.mAddIcon.gameObject.SetActive(true);
                }
            }
            
        }

        public override void OnTabClicked()
        {
            this.mClicked = true;

            if (this.mSelected.Selected)
            {
                // With clicks at 10.0 and 10.3 seconds the second counts as a double click; at
                // 10.0 and 10.5 it just reselects the tab.
                if ((Time.time - this.mLastClickTime) < 0.4f)
                {
                    this.OnTabDoubleClick();
                }
                else
                {
                    this.SelectTab(true);
                }
                
                this.mLastClickTime = Time.time;
            }
            else
            {
                // An unselected tab leaves the click to the base Tab handling, with mClicked
                // already set for SelectTab.
                base.OnTabClicked();
            }
        }

        /// <summary>
        /// Turns this slot behaviour on or off; FleetSlotGroupV2.EnableSlots calls this for each
        /// slot.
        /// </summary>
        public void EnableSlot(bool e)
        {
            this.enabled = e;
        }
    }
}
