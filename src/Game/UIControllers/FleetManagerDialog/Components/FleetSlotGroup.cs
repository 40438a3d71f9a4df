/*
 * Represents one fleet as a group of ship slots in the fleet manager and keeps slot icons and
 * fleet membership in step with drag and drop. SetSlotsContent binds the group to its
 * BaseFleetController, places an icon for each available ship and subscribes to state and equip
 * events; OnDestroy removes those subscriptions. Picking a ship up removes it from the fleet,
 * using the repair yard and empty hull ids cached in Awake, and dropping one adds it. Slots are
 * locked while the fleet is repairing or deployed. Launch, repair, recall, rename and resource
 * purchase requests are sent for this fleet's id.
 */
using System;
using System.Text;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.FleetManagerDialog.Components.Mobile;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using Lib.Core;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	public class FleetSlotGroup : SlotGroup
	{	
		public UIInput mFleetNameInput;
		
		private BaseFleetController mFleetController;
		private string mRepairYardId;
		private string mEmptyHullId;
		private GameObject mItemPrefab;
		private ItemScrollerManager mItemManager;
		/// <summary>
		/// Hull id left out when filling slots, so the ship being edited as the dialog opens gets
		/// no icon; null or empty fills every ship.
		/// </summary>
		private string mEditingHullOnOpen = null;

		public string EditingHullOnOpen { set { mEditingHullOnOpen = value; } }
		
		protected override void Awake()
		{
			// Ids cached once here are reused by every add, remove, repair and purchase request.
			mRepairYardId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id;
			mEmptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
			// Each character typed into the fleet name passes through FleetNameValidate.
			mFleetNameInput.onValidate += FleetNameValidate;
		}
		
		protected override void OnDestroy()
		{
			mFleetNameInput.onValidate -= FleetNameValidate;
			
			if(mFleetController != null){
                mFleetController.OnBaseProperty -= OnBaseProperty;
                mFleetController.OnEquip -= OnEquipedComponent;
			}
			
			base.OnDestroy ();
		}
		
		private void OnBaseProperty(string name, object value)
		{
			if(name == "state"){
				// Repairing or deployed locks the slots; any other state unlocks them.
				if((string)value == BaseFleetController.STATE_REPAIRING || (string)value == BaseFleetController.STATE_DEPLOYED)
				{
					EnableInteraction(false);
				}else{
					EnableInteraction(true);
				}
			}
		}
		
		private void OnEquipedComponent( EquipedComponent obj)
		{
			// The equip event carries the slot id as an object; it is converted to int to match
			// FleetSlot.SlotId.
			int slotId = Convert.ToInt32 (obj.SlotId);
			BaseShipController ship = (BaseShipController)obj.Component;
			
			// Icons can only be built after SetSlotsContent has stored the prefab and manager;
			// equip events before that are ignored.
			if (mItemPrefab != null && mItemManager != null){
				InitSlotContent(slotId, ship, mItemPrefab, mItemManager);
			}
		}
		
		public override void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
		{
			mItemPrefab = itemPrefab;
			mItemManager = manager;
			
			mFleetController = (BaseFleetController)Controller;

            mFleetController.OnBaseProperty += OnBaseProperty;
            mFleetController.OnEquip += OnEquipedComponent;

            var _ships =  mFleetController.getFleetShips();

			// Keys are slot ids and values the ships placed in them.
			foreach(var pair in _ships)
			{
				if(string.IsNullOrEmpty(mEditingHullOnOpen) || pair.Value.Id != mEditingHullOnOpen)
				{
					InitSlotContent(pair.Key, pair.Value, itemPrefab, manager);	
				}
			}
			
			if(mFleetController.GetState() == BaseFleetController.STATE_REPAIRING ||
                mFleetController.GetState() == BaseFleetController.STATE_DEPLOYED)
			{
				EnableInteraction(false);
			}else{
				EnableInteraction(true);
			}
		}

		private void InitSlotContent(int slot, BaseShipController ship, GameObject itemPrefab, ItemScrollerManager manager)
		{
			// Unavailable ships get no icon, and an occupied slot keeps its icon, so a repeated
			// equip event for the same slot adds nothing.
			if (ship.IsAvailableShip)
			{
				FleetSlot targetSlot = getSlotById(slot);
				if(targetSlot != null && targetSlot.Occupied == null)
				{
					GameObject shipIcon = NGUITools.AddChild(targetSlot.gameObject, itemPrefab);
					ShipItem icon = shipIcon.GetComponent<ShipItem>();
					
					if (icon != null)
					{
						icon.Init(ship, manager, targetSlot);
						// Moves the icon above the group's current depth so it draws on top.
						NGUITools.AdjustDepth(shipIcon, NGUITools.CalculateNextDepth(gameObject));
						targetSlot.Occupied = icon;
					}
				}
			}
		}

		/// <summary>
		/// Each slot and, when occupied, its ShipItem are switched together.
		/// </summary>
		public void EnableInteraction(bool value)
		{
			int l = mSlots.Length;
			
			for(int i = 0; i < l; i++)
			{
				mSlots[i].enabled = value;
				
				if(mSlots[i].Occupied != null)
				{
					((ShipItem)mSlots[i].Occupied).setEnabled(value, true);
				}
			}
		}
		
		/// <summary>
		/// Linear search comparing each FLEET_SLOTS value as an int; returns null when no slot
		/// matches, which InitSlotContent treats as nothing to place.
		/// </summary>
		public FleetSlot getSlotById(int id)
		{
			for(int i = 0; i < mSlots.Length; i++){
				if((int)((FleetSlot)mSlots[i]).SlotId == id)
				{
					return (FleetSlot)mSlots[i];
				}
			}
			
			return null;
		}
		
		public override void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
		{
			// The slot is freed first, then the removal is requested, and the ship is marked as in
			// no fleet.
			slot.Occupied = null;
			
			BaseShipController ship = (BaseShipController)it.Controller;
			
			int slotId = (int)((FleetSlot)slot).SlotId;
			// The vacated slot, passed as a string, is filled with the empty hull id.
			mFleetController.RemoveShipFromFleet(mRepairYardId, mFleetController.Id, slotId.ToString(), mEmptyHullId);
			
			ship.SetInFleet( BaseShipController.NO_FLEET);
			
			// drop the item on pickup if it is in the process of being destroyed
			
			if(dropOnPickup)
				NGUITools.Destroy(it.gameObject);
		}
		
		public override void OnItemDroppedOnSlot(Item it, ItemSlot slot)
		{			
			slot.Occupied = it;
			BaseShipController ship = (BaseShipController)it.Controller;
			
			int slotId = (int)((FleetSlot)slot).SlotId;
			// The fleet id is converted to an int here, so it has to be numeric.
			ship.SetInFleet( Convert.ToInt32(mFleetController.Id));
			mFleetController.AddShipToFleet(mRepairYardId, mFleetController.Id, slotId.ToString(), it.Controller.Id);
		}
		
		private char FleetNameValidate( StringBuilder text, int charIndex, char addedChar)
		{
			return Singleton<ProfanityFilter>.Inst.ValidateFleetNameCharacter(text, charIndex, addedChar);
		}
		
		public void ChangeFleetName()
		{
			// Sends the whole current input text as the new name.
			Singleton<RootView>.Inst.BaseComms.Property(mFleetController.Id, "name", mFleetNameInput.value);
		}
		
		public void LaunchFleet()
		{
            mFleetController.LaunchFleet(mFleetController.Id);
			// After the launch request, the fleet manager selects this fleet.
			Singleton<FleetManager>.Inst.SelectFleet(mFleetController.Id);
		}
		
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
	}
}
