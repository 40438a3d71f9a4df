/*
 * Binds one fleet's controller to a row of slot widgets and keeps them in step. After Controller
 * is set, SetSlotsContent casts it to a fleet controller, subscribes to its property and equip
 * events, puts a ship item in the matching slot for each available ship, and locks or unlocks the
 * slots by fleet state. AddItemToSlot and RemoveItemFromSlot update a slot's Occupied field and
 * send the matching fleet request, using the repair yard and empty hull ids looked up in Awake.
 * Later state and equip events repeat the same locking and slot filling, and OnDestroy detaches
 * the handlers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    public class FleetSlotGroupV2 : MonoBehaviour
    {
        public UIInput mFleetNameInput;

        public ContextPathComponent mContextPath;

        public FleetSlotV2[] mSlots;

        private BaseObjectController mController = null;
        protected bool mActiveGroup = false;

        /// <summary>
        /// Alpha that EnableSlots gives the group widget when enabling; mDisabledAlpha is used when
        /// disabling.
        /// </summary>
        public float mActiveAlpha = 1.0f;
        public float mDisabledAlpha = 0.5f;

        protected UIWidget mWidget;

        private BaseFleetController mFleetController;

        /// <summary>
        /// Ids of the main base's repair yard and empty hull objects, fetched once in Awake and
        /// sent with the fleet add, remove, repair and purchase requests below.
        /// </summary>
        private string mRepairYardId;
        private string mEmptyHullId;

        /// <summary>
        /// Kept from SetSlotsContent so that equip events arriving later can build ship items;
        /// until both are set, OnEquipedComponent does nothing.
        /// </summary>
        private GameObject mItemPrefab;
        private ItemScrollerManager mItemManager;

        /// <summary>
        /// Id of a hull that SetSlotsContent leaves out of the slots; null or empty means every
        /// available ship is placed, so it must be set before that call.
        /// </summary>
        private string mEditingHullOnOpen;
        
        public bool ActiveGroup
        {
            set { this.mActiveGroup = value;}
        }

        public string EditingHullOnOpen
        {
            set { this.mEditingHullOnOpen = value; }
        }

        /// <summary>
        /// Setting the controller runs OnControllerSet for subclasses; SetSlotsContent later casts
        /// this value to BaseFleetController, so it must be one by then.
        /// </summary>
        public BaseObjectController Controller
        {
            get
            {
                return this.mController;
            }
            set
            {
                this.mController = value;
                this.OnControllerSet();
            }
        }

        private void Awake()
        {
            // Both ids come from the main base of RootView's base control, which must exist before
            // this component wakes.
            this.mRepairYardId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id;
            this.mEmptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
            // Each character typed into the fleet name passes through FleetNameValidate before it
            // is accepted.
            this.mFleetNameInput.onValidate += new UIInput.OnValidate(FleetNameValidate);
        }

        private void OnDestroy()
        {
            // A new delegate built from the same method still detaches the handler, because
            // delegates compare by target and method.
            this.mFleetNameInput.onValidate -= new UIInput.OnValidate(FleetNameValidate);
            // The null check covers groups destroyed before SetSlotsContent subscribed.
            if (this.mFleetController != null)
            {
                this.mFleetController.OnBaseProperty -= new Action<string, object>(OnBaseProperty);
                this.mFleetController.OnEquip -= new Action<EquipedComponent>(OnEquipedComponent);
            }
        }

        protected virtual void OnControllerSet() {}

        /// <summary>
        /// Only the "state" property matters: repairing or deployed locks the slots and their
        /// items, and any other value unlocks them; the value is cast to string.
        /// </summary>
        private void OnBaseProperty(string name, object value)
        {
            if (name == "state")
            {
                if ((string)value == BaseFleetController.STATE_REPAIRING || (string)value == BaseFleetController.STATE_DEPLOYED)
                {
                    this.EnableInteraction(false);
                }
                else
                {
                    this.EnableInteraction(true);
                } 
            }
        }

        private void OnEquipedComponent(EquipedComponent obj)
        {
            // The slot id is converted to the integer key that getSlotById compares against, and
            // the component is cast to a ship controller.
            int slot = Convert.ToInt32(obj.SlotId);
            BaseShipController ship = (BaseShipController)obj.Component;
            if (this.mItemPrefab != null && this.mItemManager != null)
            {
                this.InitSlotContent(slot, ship, mItemPrefab, mItemManager);
            }
        }

        public void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
        {
            this.mItemPrefab = itemPrefab;
            this.mItemManager = manager;
            // These subscriptions are the ones OnDestroy removes.
            this.mFleetController = (BaseFleetController)this.Controller;
            this.mFleetController.OnBaseProperty += new Action<string, object>(OnBaseProperty);
            this.mFleetController.OnEquip += new Action<EquipedComponent>(OnEquipedComponent);

            Dictionary<int, BaseShipController> ships = this.mFleetController.getFleetShips();

            foreach (KeyValuePair<int, BaseShipController> pair in ships)
            {
                // Skips the hull named by EditingHullOnOpen; with it set to "A", ships "A" in slot
                // 0 and "B" in slot 1 fill only slot 1.
                if (String.IsNullOrEmpty(mEditingHullOnOpen) || pair.Value.Id != mEditingHullOnOpen)
                {
                    InitSlotContent(pair.Key, pair.Value, itemPrefab, manager);
                }
            }
            
            // The same rule as OnBaseProperty sets the starting lock from the fleet's current
            // state.
            if (this.mFleetController.GetState() == BaseFleetController.STATE_REPAIRING || this.mFleetController.GetState() == BaseFleetController.STATE_DEPLOYED)
            {
                this.EnableInteraction(false);
            }
            else
            {
                this.EnableInteraction(true);
            }
        }

        /// <summary>
        /// Builds an item only for an available ship and an empty slot, so a repeated equip event
        /// for a filled slot leaves it unchanged; AdjustDepth lifts the new item above the group's
        /// current widgets.
        /// </summary>
        private void InitSlotContent(int slot, BaseShipController ship, GameObject itemPrefab, ItemScrollerManager manager)
        {
            if (ship.IsAvailableShip)
            {
                FleetSlotV2 s = this.getSlotById(slot);
                if (s != null && s.Occupied == null)
                {
                    GameObject item = NGUITools.AddChild(s.gameObject, itemPrefab);
                    ShipItemV2 its = item.GetComponent<ShipItemV2>();
                    if (its != null)
                    {
                        its.Init(ship, s);
                        NGUITools.AdjustDepth(item, NGUITools.CalculateNextDepth(this.gameObject));
                        // Occupied is set only when the prefab carries ShipItemV2; otherwise the
                        // child object stays but the slot still counts as empty.
                        s.Occupied = its;
                    }
                }
            }
        }

        /// <summary>
        /// Toggles each slot behaviour together with its item; unlike EnableSlots, it leaves the
        /// group alpha alone.
        /// </summary>
        public void EnableInteraction(bool value)
        {
            for (int i = 0, imax = mSlots.Length; i < imax; ++i)
            {
                this.mSlots[i].enabled = value;
                if (this.mSlots[i].Occupied != null)
                {
                    this.mSlots[i].Occupied.SetEnabled(value);
                }
            }

        }

        /// <summary>
        /// Compares each slot's FLEET_SLOTS value, cast to int, with id and returns the first
        /// match, or null when none matches.
        /// </summary>
        public FleetSlotV2 getSlotById(int id)
        {
            for (int i = 0; i < this.mSlots.Length; i++ )
            {
                if ((int)mSlots[i].SlotId == id)
                {
                    return this.mSlots[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Clears the slot first, then sends a remove request naming the slot id as a string and
        /// the empty hull id, and marks the ship as in no fleet; the item is destroyed only when
        /// dropOnPickup is true.
        /// </summary>
        public void RemoveItemFromSlot(ShipItemV2 it, FleetSlotV2 slot, bool dropOnPickup)
        {
            BaseShipController shipController = it.Controller;
            int slotId = (int)slot.SlotId;
            slot.Occupied = null;
            this.mFleetController.RemoveShipFromFleet(this.mRepairYardId, this.mFleetController.Id, slotId.ToString(), this.mEmptyHullId);
            shipController.SetInFleet(BaseShipController.NO_FLEET);
            if (dropOnPickup)
            {
                NGUITools.Destroy(it.gameObject);
            }
        }

        /// <summary>
        /// The fleet id string is parsed to an int for the ship's own record, so a non-numeric id
        /// throws here before the add request is sent.
        /// </summary>
        public void AddItemToSlot(ShipItemV2 it, FleetSlotV2 slot)
        {
            slot.Occupied = it;
            BaseShipController shipController = it.Controller;
            int slotId = (int)slot.SlotId;

            shipController.SetInFleet(Convert.ToInt32(this.mFleetController.Id));
            this.mFleetController.AddShipToFleet(this.mRepairYardId, this.mFleetController.Id, slotId.ToString(), it.Controller.Id);
        }

        private char FleetNameValidate(StringBuilder text, int charIndex, char addedChar)
        {
            // Returns whatever character the profanity filter gives back for this position.
            return Singleton<ProfanityFilter>.Inst.ValidateFleetNameCharacter(text, charIndex, addedChar);
        }

        /// <summary>
        /// Enables or disables every slot, then sets the group alpha; the widget is fetched once
        /// and cached, and with no UIWidget only the slots change.
        /// </summary>
        public virtual void EnableSlots(bool enable)
        {
            for (int i = 0; i < this.mSlots.Length; i++)
            {
                this.mSlots[i].EnableSlot(enable);
            }

            if (this.mWidget == null)
            {
                this.mWidget = this.GetComponent<UIWidget>();
                
                if (this.mWidget == null)
                {
                    return;
                }
            }
            
            if (enable)
            {
                this.mWidget.alpha = this.mActiveAlpha;
            }
            else
            {
                this.mWidget.alpha = this.mDisabledAlpha;
            }
        }

        public void ChangeFleetName()
        {
            // Sends the input's current text as the fleet's "name" property; the text has only
            // passed the per-character check.
            Singleton<RootView>.Inst.BaseComms.Property(this.mFleetController.Id, "name", this.mFleetNameInput.value);
        }

        public void LaunchFleet()
        {
            this.mFleetController.LaunchFleet(this.mFleetController.Id);
            // Call the Fleet Manager to select this fleet
            Singleton<FleetManager>.Inst.SelectFleet(this.mFleetController.Id);
        }
        
        /// <summary>
        /// instant is passed through unchanged, together with the repair yard and fleet ids.
        /// </summary>
        public void RepairFleet(int instant)
        {
            this.mFleetController.RepairFleet(this.mRepairYardId, this.mFleetController.Id, instant);
        }

        public void RecallFleet()
        {
            this.mFleetController.RecallFleet(this.mFleetController.Id);
        }
        
        /// <summary>
        /// Uses the comms of the base controller passed in rather than RootView's.
        /// </summary>
        public void BuyResourcesForRepair(BaseController baseControl)
        {
            baseControl.BaseComms.PurchaseRepairResources(this.mRepairYardId, this.mFleetController.Id);
        }
    }
}
