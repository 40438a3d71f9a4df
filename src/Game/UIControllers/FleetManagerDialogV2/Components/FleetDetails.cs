/*
 * Displays one fleet inside the fleet manager dialog: its ship slots, editable name, XP bar and
 * summed combat stats, and sends launch, repair, recall, rename and repair-resource requests for
 * it. A fleet tab calls SetFleet, which swaps the controller event subscriptions, clears and
 * refills the slots with ship item prefabs, points every slot at the new controller, recomputes XP
 * and stats into a shared dialog context, and resets the detail tabs to the fleet view. Controller
 * events then keep the view current: state changes lock or unlock the slots, and equip events
 * reload the slots and stats. mDisposing is raised on destroy so handlers and slot loops stop
 * during teardown, and slot refreshes can be deferred a few frames through DelayedSlotUpdate.
 */
using System.Collections.Generic;
using System.Text;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Controllers;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.FleetManagerDialog;
using Game.UIControllers.TBar.Components;
using Game.UIControllers;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    /// <summary>
    /// fleet details, fleet name, fleet status, fleet history
    /// </summary>
    public class FleetDetails : TabContent
    {
        /// <summary>
        /// Context path where SetupXP writes the summed dps, health, shield and XP values that the
        /// XP label template is processed against.
        /// </summary>
        private const string FLEET_MANAGER_DIALOG = "dialog.fleetmanager.fleet";
        
        /// <summary>
        /// Slots are looked up by SlotId, not by array position; the state and interaction loops
        /// skip null entries, but GetSlotById and ClearSlots do not.
        /// </summary>
        public FleetSlotV2[] mSlots; // ships slots
        public TabGroupManager mSlotsManager;

        public GameObject mItemPrefab;
        
        public UIInput mFleetNameInput; // Fleet name input

        public GameObject mLaunchedFleetBar; // Launched fleet bar

        /// <summary>
        /// Holds the "fleet" and "ship" tabs; SetFleet and OnEquipedComponent always return it to
        /// "fleet" with "ship" disabled.
        /// </summary>
        public TabGroupManager mDetailsTabs; // Tabs between   
        public FleetDetailsPanelV2 mFleetStatus; // fleet status tab
        public ShipDetailsPanel mShipStatus; // ship status tab

        public ContextBindDispatchComponent mBindComponent; // handles update events

        public UILabel mCurrXP;
        public UISprite mBar;

        private BaseFleetController mFleetController;
        /// <summary>
        /// Id of the base's RepairYard object, read once in Awake and passed with every repair and
        /// repair-resource request.
        /// </summary>
        private string mRepairYardId;
        /// <summary>
        /// Id of a hull that SetSlotsContent leaves out of the slots; null or empty means every
        /// available ship is placed.
        /// </summary>
        private string mEditingHullOnOpen;
        /// <summary>
        /// Together with mWaitCount, defers UpdateSlotStates by a few frames; see Update.
        /// </summary>
        private bool mDelayedUpdate;
        private int mWaitCount;
        /// <summary>
        /// Set once in OnDestroy and checked by the handlers and slot loops so no slot work runs
        /// while the object is being torn down.
        /// </summary>
        private bool mDisposing;
        /// <summary>
        /// True while this object's handlers are subscribed; RegisterControllerEvents and
        /// DeregisterControllerEvent keep it in step.
        /// </summary>
        protected bool mRegistered;

        /// <summary>
        /// Root context prefix for level thresholds; SetupXP builds keys such as
        /// "/fleetlevels.3.xp".
        /// </summary>
        private static string FLEET_LEVEL = "/fleetlevels.";

        #region property getters/setters

        /// <summary>
        /// Must be set before SetFleet or SetSlotsContent runs for that hull to be skipped.
        /// </summary>
        public string EditingHullOnOpen { set { mEditingHullOnOpen = value; } }
        /// <summary>
        /// Setting this restarts the frame count, so a repeated request pushes the refresh back
        /// instead of running it twice.
        /// </summary>
        public bool DelayedSlotUpdate { set { mWaitCount = 0; mDelayedUpdate = value; } }

        #endregion

        private void Awake()
        {
            // The yard id is fixed here, so every repair sent from this view targets the yard that
            // existed at Awake.
            mRepairYardId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id;
            mFleetNameInput.onValidate += FleetNameValidate;
        }

        private void Update()
        {
            if (mDelayedUpdate)
            {
                // After DelayedSlotUpdate = true, the first two Update calls raise mWaitCount to 1
                // and then 2, and the third runs UpdateSlotStates and clears the flag.
                if (mWaitCount >= 2)
                {
                    mDelayedUpdate = false;
                    UpdateSlotStates();
                }
                else
                {
                    mWaitCount++;
                }
            }
        }

        private void OnDestroy()
        {
            // Raised before unsubscribing so slot loops and equip handlers that still run during
            // teardown return early.
            mDisposing = true;
            mFleetNameInput.onValidate -= FleetNameValidate;
            if (mFleetController != null)
            {
                mFleetController.OnBaseProperty -= OnBaseProperty;
                mFleetController.OnEquip -= OnEquipedComponent;
                mFleetController.OnEquipmentChange -= OnEquipChanged;
            }
        }

        /// <summary>
        /// Reacts only to "state": repairing or deployed lock the slots, docking rebuilds the whole
        /// view, and any other state unlocks them.
        /// </summary>
        private void OnBaseProperty(string name, object value)
        {
            if (name == "state")
            {
                if ((string)value == BaseFleetController.STATE_REPAIRING || (string)value == BaseFleetController.STATE_DEPLOYED)
                {
                    EnableInteraction(false);
                }
                else if ((string)value == BaseFleetController.STATE_DOCKING)
                {
                    if (mFleetController != null)
                    {
                        // Calling SetFleet with the same controller deregisters, clears the slots
                        // and rebuilds everything, including the name field and tab selection.
                        SetFleet(mFleetController);
                    }
                }
                else
                {
                    EnableInteraction(true);
                }
            }
        }

        /// <summary>
        /// fleet must be non-null, as its context string is read unconditionally.
        /// </summary>
        public void SetFleet(BaseFleetController fleet)
        {
            // detatch events
            DeregisterControllerEvent();

            if (mFleetController != null)
            {
                // Must run while mFleetController still holds the old fleet: it unsubscribes from
                // it and destroys the old slot items before new ones are added.
                ControllerChange();
            }

            mFleetController = fleet;

            // DeregisterControllerEvent above has cleared mRegistered, so this subscribes to the
            // new controller unless an override leaves the flag set.
            if (!mRegistered)
            {
                // Reattach new controller events.
                RegisterControllerEvents();   
            }
                        
            mContextPath.Path = fleet.FullContextStr;
            // Slots are filled before UpdateSlotStatesAndController so each slot's UpdateState
            // sees its ship item.
            SetSlotsContent(mItemPrefab);
            UpdateSlotStatesAndController(fleet);
            SetupXP(fleet);
            mFleetStatus.SetContext(fleet);
            // The input's value and its placeholder are both set to the resolved fleet name.
            mFleetNameInput.value = mFleetController.CurrentContext.Process("[name]");
            mFleetNameInput.defaultText = mFleetController.CurrentContext.Process("[name]");

            var state = mFleetController.GetState();
            // A deployed fleet's name input is hidden, and the launched fleet bar, when assigned,
            // is shown in its place.
            if (state == BaseFleetController.STATE_DEPLOYED)
            {
                mFleetNameInput.gameObject.SetActive(false);
                if (mLaunchedFleetBar != null)
                {
                    mLaunchedFleetBar.SetActive(true);
                }
            }
            else
            {
                mFleetNameInput.gameObject.SetActive(true);
                if (mLaunchedFleetBar != null)
                {
                    mLaunchedFleetBar.SetActive(false);
                }
            }

            // Every fleet switch reopens on the fleet tab with the ship tab disabled.
            mDetailsTabs.SelectTabByString("fleet");
            mDetailsTabs.EnableTab("ship", false);
        }

        /// <summary>
        /// xp is the threshold of the current level and nextLevelXp that of the next, both read
        /// from the root context; a missing key leaves the value 0.
        /// </summary>
        private void SetupXP(BaseFleetController fleet)
        {
            int currentLevel;
            int xp;
            int nextLevelXp;
            float percentage = 0f;

            int fleetDps = 0;
            int fleetHealth = 0;
            int fleetShield = 0;
            
            mFleetController.CurrentContext.TryGetValue("level", out currentLevel);
            Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append(FLEET_LEVEL).Append(currentLevel).Append(".xp").ToString(), out xp);
            // The level is raised only to build the next threshold key; it is not written back to
            // the fleet.
            currentLevel = currentLevel + 1;
            Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append(FLEET_LEVEL).Append(currentLevel).Append(".xp").ToString(), out nextLevelXp);

            // Health adds hull and armor health per ship; a key a ship lacks adds nothing to the
            // totals.
            Dictionary<int, global::Game.Controllers.Base.BaseShipController> fleetShipHash = mFleetController.getFleetShips();
            foreach(KeyValuePair<int, global::Game.Controllers.Base.BaseShipController> hull in fleetShipHash)
            {
                int hullVar;

                if (hull.Value.CurrentContext.TryGetValue("type.health", out hullVar)) {fleetHealth += hullVar;}
                if (hull.Value.CurrentContext.TryGetValue("armor_health", out hullVar)) { fleetHealth += hullVar; }
                if (hull.Value.CurrentContext.TryGetValue("dps", out hullVar)) { fleetDps += hullVar; }
                if (hull.Value.CurrentContext.TryGetValue("shield_health", out hullVar)) { fleetShield += hullVar; }
            }
            
            Context ctx = Context.Root.Get(FLEET_MANAGER_DIALOG);
            // These totals overwrite the shared context on every call, so it holds the figures of
            // the last fleet computed.
            ctx["dps"] = fleetDps;
            ctx["health"] = fleetHealth;
            ctx["shield"] = fleetShield;

            int fleetXp = fleet.CalculateFleetXP();

            ctx["fleetxp"] = fleetXp;
            ctx["xp"] = xp;
            ctx["xpMax"] = nextLevelXp;

            // The label is produced from a template processed against ctx, which is why all values
            // are written first.
            mCurrXP.text = ctx.Process("[/s.xp_of_total]");

            // The bar shows progress within the level: with xp 100, nextLevelXp 300 and fleetXp
            // 200 it fills (200-100)/(300-100) = 0.5; if any of the three is 0 or less it stays
            // empty.
            if (nextLevelXp > 0 && fleetXp > 0 && xp > 0)
            {
                var targetMaxXp = nextLevelXp - xp;
                var currentXpDistanceToLevel = fleetXp - xp;
                percentage = (float)currentXpDistanceToLevel / (float)targetMaxXp;
            }

            mBar.fillAmount = percentage;
        }

        /// <summary>
        /// Any equip event recomputes stats, returns to the fleet tab and rebuilds every slot item.
        /// </summary>
        private void OnEquipedComponent(EquipedComponent obj)
        {
            if (mDisposing)
            {
                return;
            }

            if (mFleetController != null)
            {
                SetupXP(mFleetController);
            }

            Common.Tab.Tab tab = mDetailsTabs.GetSelectedTab();
            if (tab != null)
            {
                if (tab.mTabId != "fleet")
                {
                    mDetailsTabs.SelectTabByString("fleet");
                }
            }
            mDetailsTabs.EnableTab("ship", false);
            ReloadSlots();
        }

        /// <summary>
        /// Deselects selected slots and destroys each ship item, clearing Occupied so
        /// InitSlotContent can refill the slot; stops partway if disposing begins.
        /// </summary>
        private void ClearSlots()
        {
            for (int i = 0; i < mSlots.Length; i++)
            {
                if (mDisposing)
                {
                    return;
                }

                if (mSlots[i].mSelected.Selected)
                {
                    mSlots[i].SelectTab(false);
                }
                ShipItemV2 occupied = mSlots[i].Occupied;
                if (occupied != null)
                {
                    mSlots[i].Occupied = null;
                    NGUITools.Destroy(occupied.gameObject);
                }
            }
        }

        /// <summary>
        /// Detaches from the outgoing controller and empties the slots; SetFleet calls it before
        /// mFleetController is replaced.
        /// </summary>
        private void ControllerChange()
        {
            mFleetController.OnBaseProperty -= OnBaseProperty;
            mFleetController.OnEquip -= OnEquipedComponent;
            mFleetController.OnEquipmentChange -= OnEquipChanged;            
            ClearSlots();
        }

        /// <summary>
        /// Unlike OnEquipedComponent, this only returns to the fleet tab when another tab is open
        /// and reloads neither slots nor stats.
        /// </summary>
        private void OnEquipChanged(EquipedComponent oldEquipment, EquipedComponent newEquipment)
        {
            Common.Tab.Tab tab = mDetailsTabs.GetSelectedTab();
            if (tab != null)
            {
                if (tab.mTabId != "fleet")
                {
                    mDetailsTabs.SelectTabByString("fleet");
                    mDetailsTabs.EnableTab("ship", false);
                }
            }
        }

        /// <summary>
        /// Full rebuild: clear, repopulate from the controller's ships, then refresh each slot's
        /// state.
        /// </summary>
        private void ReloadSlots()
        {
            if (mDisposing)
            {
                return;
            }
            ClearSlots();
            SetSlotsContent(mItemPrefab);
            UpdateSlotStates();
        }

        /// <summary>
        /// Places a ship item for each entry the controller reports, keyed by slot number, then
        /// locks or unlocks the slots from the fleet state; mFleetController must already be set,
        /// and the prefab is kept for later reloads.
        /// </summary>
        public void SetSlotsContent(GameObject itemPrefab)
        {
            if (mDisposing)
            {
                return;
            }
            mItemPrefab = itemPrefab;
            Dictionary<int, global::Game.Controllers.Base.BaseShipController> fleetSlotHash = mFleetController.getFleetShips();
            foreach (KeyValuePair<int, global::Game.Controllers.Base.BaseShipController> entry in fleetSlotHash)
            {
                if (string.IsNullOrEmpty(mEditingHullOnOpen) || entry.Value.Id != mEditingHullOnOpen)
                {
                    InitSlotContent(entry.Key, entry.Value, itemPrefab);
                }
            }
            // Same rule as OnBaseProperty: slots of repairing and deployed fleets are locked.
            if (mFleetController.GetState() == BaseFleetController.STATE_REPAIRING || mFleetController.GetState() == BaseFleetController.STATE_DEPLOYED)
            {
                EnableInteraction(false);
            }
            else
            {
                EnableInteraction(true);
            }
        }

        /// <summary>
        /// Only available ships are placed, and only into an existing empty slot, so a second call
        /// for the same slot adds nothing.
        /// </summary>
        private void InitSlotContent(int slot, BaseShipController ship, GameObject itemPrefab)
        {
            if (ship.IsAvailableShip)
            {
                FleetSlotV2 fleetSlot = GetSlotById(slot);
                if (fleetSlot != null && fleetSlot.Occupied == null)
                {
                    GameObject go = NGUITools.AddChild(fleetSlot.gameObject, itemPrefab);
                    ShipItemV2 shipItem = go.GetComponent<ShipItemV2>();
                    if (shipItem != null)
                    {
                        shipItem.Init(ship, fleetSlot);
                        // Raises the new item's depth above this panel's existing widgets so it
                        // draws on top.
                        NGUITools.AdjustDepth(go, NGUITools.CalculateNextDepth(gameObject));
                        // Occupied is what ClearSlots, EnableInteraction and RemoveShipFromSlot
                        // use to find the item later.
                        fleetSlot.Occupied = shipItem;
                    }
                }
            }
        }

        /// <summary>
        /// Locks or unlocks a slot and its ship item together.
        /// </summary>
        public void EnableInteraction(bool value)
        {
            int num = mSlots.Length;
            for (int i = 0; i < num; i++)
            {
                if (mSlots[i] != null)
                {
                    mSlots[i].enabled = value;
                    if (mSlots[i].Occupied != null)
                    {
                        mSlots[i].Occupied.SetEnabled(value);
                    }
                }
            }
        }

        /// <summary>
        /// Points every slot at fleet before refreshing it; UpdateSlotStates refreshes without
        /// changing the controller.
        /// </summary>
        public void UpdateSlotStatesAndController(BaseFleetController fleet)
        {
            int num = mSlots.Length;
            for (int i = 0; i < num; i++)
            {
                if (mSlots[i] != null)
                {
                    mSlots[i].FleetController = fleet;
                    mSlots[i].UpdateState();
                }
            }    
        }

        /// <summary>
        /// Also run by the delayed update and by FleetManagerTabGroup.Refesh; stops early once
        /// disposing.
        /// </summary>
        public void UpdateSlotStates()
        {
            int num = mSlots.Length;
            for (int i = 0; i < num; i++)
            {
                if (mDisposing)
                {
                    return;
                }
                if (mSlots[i] != null)
                {
                    mSlots[i].UpdateState();
                }
            }
        }

        /// <summary>
        /// Linear search on SlotId; returns null when no slot has that id.
        /// </summary>
        public FleetSlotV2 GetSlotById(int id)
        {
            int num = mSlots.Length;
            for (int i = 0; i < num; i++)
            {
                if ((int)mSlots[i].SlotId == id)
                {
                    return mSlots[i];
                }
            }
            return null;
        }

        /// <summary>
        /// slotnum must name an existing, occupied slot, as neither is null-checked; the ship is
        /// set to no fleet, its item destroyed and stats recomputed.
        /// </summary>
        public void RemoveShipFromSlot(int slotnum)
        {
            FleetSlotV2 slot = GetSlotById(slotnum);
            ShipItemV2 occupied = slot.Occupied;
            slot.Occupied = null;
            BaseShipController mShipController = occupied.Controller;
            mShipController.SetInFleet(BaseShipController.NO_FLEET);
            NGUITools.Destroy(occupied.gameObject);
            slot.UpdateState();
            if (mFleetController != null)
            {
                SetupXP(mFleetController);
            }
        }

        /// <summary>
        /// InitSlotContent adds nothing if the ship is unavailable or the slot taken, but the slot
        /// is still refreshed; the slot must exist because GetSlotById's result is used directly.
        /// </summary>
        public void AddShipToSlot(int slot, BaseShipController ship, GameObject itemPrefab)
        {
            InitSlotContent(slot, ship, itemPrefab);
            if (mFleetController != null)
            {
                SetupXP(mFleetController);
            }
            GetSlotById(slot).UpdateState();
        }

        /// <summary>
        /// The input calls this for each typed character; the profanity filter returns the
        /// character to accept.
        /// </summary>
        private char FleetNameValidate(StringBuilder text, int charIndex, char addedChar)
        {
            return Singleton<Utils.ProfanityFilter>.Inst.ValidateFleetNameCharacter(text, charIndex, addedChar);
        }

        public void ChangeFleetName()
        {
            // Sends the input's current text as the fleet's "name" property through the base
            // comms.
            Singleton<RootView>.Inst.BaseComms.Property(mFleetController.Id, "name", mFleetNameInput.value);
        }

        public void LaunchFleet()
        {
            // After launching, the fleet manager is told to select this fleet.
            mFleetController.LaunchFleet(mFleetController.Id);
            Singleton<FleetManager>.Inst.SelectFleet(mFleetController.Id);
        }

        /// <summary>
        /// instant is 0 or 1, as sent by the status panel's repair buttons.
        /// </summary>
        public void RepairFleet(int instant)
        {
            mFleetController.RepairFleet(mRepairYardId, mFleetController.Id, instant);
        }

        public void RecallFleet()
        {
            mFleetController.RecallFleet(mFleetController.Id);
        }

        public void BuyResourcesForRepair(BaseController baseControl)
        {
            baseControl.BaseComms.PurchaseRepairResources(mRepairYardId, mFleetController.Id);
        }

        #region A bunch of default stubs which can be overridden

        /// <summary>
        /// mRegistered becomes true even with no controller, so SetFleet will not subscribe again
        /// until DeregisterControllerEvent runs.
        /// </summary>
        protected virtual void RegisterControllerEvents()
        {
            if (mFleetController != null)
            {
                mFleetController.OnBaseProperty += OnBaseProperty;
                mFleetController.OnEquip += OnEquipedComponent;
                mFleetController.OnEquipmentChange += OnEquipChanged;
            }
            mRegistered = true;
        }

        /// <summary>
        /// Clearing mRegistered makes the next SetFleet resubscribe to its new controller.
        /// </summary>
        protected virtual void DeregisterControllerEvent()
        {
            if (mFleetController != null)
            {
                mFleetController.OnBaseProperty -= OnBaseProperty;
                mFleetController.OnEquip -= OnEquipedComponent;
                mFleetController.OnEquipmentChange -= OnEquipChanged;
            }
            mRegistered = false;
        }

        #endregion
    }
}
