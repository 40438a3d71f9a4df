/*
 * Builds and drives the hull slot groups of the ship factory screen, and turns item drags between
 * slots into equip calls on the ship controller. Awake finds the ship factory module and
 * subscribes to base, item-drag and equip-denied events, and OnDestroy removes the same handlers.
 * Selecting a group starts either a new-hull edit or a refit, depending on the flag set by
 * SetRefit. The edit-instance controller that the base then creates reaches the active group and
 * the cost panel through OnNewBaseObject. Drops and pickups send a slot id plus an item id, or
 * "EmptyHullComponent", to EquipToHull. A denied equip undoes the last drop.
 */
using UnityEngine;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.Common.ResearchPopupDialog.Mobile;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;

namespace Game.UIControllers.ShipFactory.Components
{
    public class HullSlotGroupScrollerManager : SlotScrollerManager
    {
        [SerializeField] private ShipFactoryController mShipFactoryDialogController;

        public ItemScrollerManager mItemScroller;
        
        /// <summary>
        /// Id of the ship factory module, passed to EditNewHull and RefitHull as the factory the
        /// hull is edited in.
        /// </summary>
        string											mShipFactoryId;
		ModuleController								mShipFactoryController;
        
        /// <summary>
        /// Selects between new-hull editing and refitting; it is read by SlotGroupSelected and
        /// OnNewBaseObject.
        /// </summary>
        bool											mRefit;
        /// <summary>
        /// Slot of the most recent drop that reached EquipToHull, kept so OnSlotEquipDenied can
        /// empty it again.
        /// </summary>
        ItemSlot										mLastEditedSlot;
        
		void Awake()
		{
            // Initialize required data.
			mShipFactoryController = 
				(ModuleController)Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory");
			// Awake needs the "ShipFactory" base object to exist, because its Id is read at once.
			mShipFactoryId = mShipFactoryController.Id;

			if( mSlotGroups == null )
			{
				mSlotGroups = new List<SlotGroup>();
			}

            Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += OnNewBaseObject;
			Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
			Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
            Item.OnItemDragging += OnItemDragging;
            // Each subscription here is matched by a removal in OnDestroy, so a destroyed manager
            // stays off these events.
            HullSlotGroup.OnEquipItemDenied += OnSlotEquipDenied;
            mGroupSelector.onFinished += ActivateSlotGroup;
		}
        
		void OnDestroy()
		{
            Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= OnNewBaseObject;
            Item.OnItemDragging -= OnItemDragging;
			Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
			Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
            HullSlotGroup.OnEquipItemDenied -= OnSlotEquipDenied;
            mGroupSelector.onFinished -= ActivateSlotGroup;
		}
        
        /// <summary>
        /// Only the refit flag is stored; it must be set before a group is selected for a refit to
        /// happen.
        /// </summary>
        public void SetRefit(bool refit, string fleetId, string shipId)
        {
            mRefit = refit;
        }

		void OnNewComponentEquiped(EquipedComponent comp)
		{

		}
        
        /// <summary>
        /// Reacts only to an EditHullController, which arrives after EditNewHull or RefitHull in
        /// SlotGroupSelected; other base objects are ignored.
        /// </summary>
        void OnNewBaseObject(BaseObjectController obj)
        {
            if (obj is EditHullController)
            {
                ((HullSlotGroup)mActiveSlotGroup).EditInstanceController = (EditHullController)obj;
                    mCostPanel.SetContext((BaseObjectController)(EditHullController)obj);
                if (!mRefit)
                {
                    // For a new hull, the chosen hull id is stored in the factory context under
                    // "lastHullId"; refits leave it unchanged.
                    mShipFactoryController.CurrentContext["lastHullId"] = mActiveSlotGroup.Controller.Id;
                }
            }
        }

        /// <summary>
        /// Starts an edit or a refit of the active group's hull, but only when both a cost panel
        /// and an active group are present; the tabs are then updated for that group's ship
        /// controller.
        /// </summary>
        public override void SlotGroupSelected()
        {
			if( mCostPanel != null && mActiveSlotGroup != null && !mRefit )
			{
				((BaseShipController)mActiveSlotGroup.Controller).EditNewHull(mShipFactoryId, mActiveSlotGroup.Controller.Id);
			}
            else if (mCostPanel != null && mActiveSlotGroup != null)
            {
                ((BaseShipController)mActiveSlotGroup.Controller).RefitHull(mShipFactoryId, mActiveSlotGroup.Controller.Id);
            }
            mShipFactoryDialogController.SetTabs((BaseShipController)mActiveSlotGroup.Controller);
        }
        
        public override void AddSlotGroup(BaseObjectController controller, GameObject prefab)
        {
            if (mSlotGroups == null)
            {
                mSlotGroups = new List<SlotGroup>();
            }

            // The group object is created under the layout grid from the given prefab, and its
            // name is set from the type context.
            GameObject go = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
            HullSlotGroup group = go.GetComponent<HullSlotGroup>();

            Context itemContext = Context.Root.Get(controller.FullContextStr + ".type");
            int orderNumber;
            itemContext.TryGetValue("objectorder", out orderNumber);

            string itemNameId;
            itemContext.TryGetValue("type", out itemNameId);

            // Names start with a zero-padded order number so they sort in order: objectorder 5 and
            // type "X" give "05000_X", and objectorder 12 gives "12000_X".
            System.Text.StringBuilder sb = StringUtil.EmptyStringBuilder;
            if (orderNumber < 10)
            {
                sb.Append(0);
            }
            sb.Append(orderNumber).Append("000_").Append(itemNameId).ToString();
            go.name = sb.ToString();
            // A prefab without a HullSlotGroup component is still added to the grid, but it is not
            // initialised or tracked in mSlotGroups.
            if (group != null)
            {
                group.Controller = controller;
                group.mContextPath.Path = controller.FullContextStr;
                group.Init(mItemScroller, mItemDepth);
                mSlotGroups.Add(group);
                NGUITools.AdjustDepth(go, mItemDepth);
            }

            // Asks the grid to lay out its children again so the new group is placed.
            mLayoutGrid.repositionNow = true;
        }

        public override void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
        {
			// The slot is cleared before the equip call, so it already counts as empty when the
			// controller is told.
			slot.Occupied = null;

            string slotId = ((HullSlot)slot).SlotId;
			BaseShipController ctrl = ((HullSlotGroup)mActiveSlotGroup).ShipController;
			if (ctrl != null)
			{
                // Tells the ship controller that this slot of the edited hull now holds
                // "EmptyHullComponent".
                ctrl.EquipToHull(((HullSlotGroup)mActiveSlotGroup).EditInstanceController.Id, slotId, "EmptyHullComponent");
			}

            // With dropOnPickup the item is removed from the scene instead of staying under the
            // cursor; OnSlotEquipDenied uses this path to throw a rejected item away.
            if (dropOnPickup)
            {
            	NGUITools.Destroy(it.gameObject);
            }
        }

        public override void OnItemDroppedOnSlot(Item it, ItemSlot slot)
        {
            // Dropping onto a filled slot replaces the old item, whose object is destroyed.
            if (slot.Occupied != null)
            {
                NGUITools.Destroy(slot.Occupied.gameObject);
            }

            slot.Occupied = it;
            string slotId = ((HullSlot) slot).SlotId;
            string itemId = ((ItemSlotTypeByContext)it).Id;
            BaseShipController ctrl = ((HullSlotGroup)mActiveSlotGroup).ShipController;
			if (ctrl != null)
            {
                // The slot is recorded only when an equip request is actually sent, so a denial
                // reverts the slot that caused it.
                mLastEditedSlot = slot;
                ctrl.EquipToHull(((HullSlotGroup) mActiveSlotGroup).EditInstanceController.Id, slotId, itemId);
			}
        }

        /// <summary>
        /// When the equip is denied, the item in the last edited slot is picked up with
        /// dropOnPickup set, which empties the slot, sends "EmptyHullComponent" and destroys the
        /// item.
        /// </summary>
        void OnSlotEquipDenied()
        {
            if (mLastEditedSlot != null && mLastEditedSlot.Occupied != null)
            {
                OnItemPickedUpFromSlot(mLastEditedSlot.Occupied, mLastEditedSlot, true);
            }

        }
    }
}
