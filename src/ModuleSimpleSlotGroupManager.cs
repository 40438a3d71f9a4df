/*
 * Module variant of the simple slot-group manager. It hands the edit controller to its
 * ModuleSlotGroup and turns pick-ups and drops into EquipToModule calls on the group's module. A
 * pick-up equips "EmptyModuleComponent" and records PickedUpSlot. A drop records mLastEditedSlot
 * and equips the item's type.
 */
using Game.Controllers.Base;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
using Lib.Core;
using Game.Controllers.Interfaces;
using Game.UIControllers.ManageModuleDialog.Components;

public class ModuleSimpleSlotGroupManager : SimpleSlotGroupManager
{
	#region Methods

	protected override void AssignEditInstance(BaseObjectController baseController)
	{
		(SlotGroup as ModuleSlotGroup).EditInstanceController = baseController as EditModuleController;
	}

	protected override void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
	{
		// Cleared before the module check, so the slot reads as empty even when no module
		// controller is set.
		slot.Occupied = null;
		string slotId = (slot as HullSlot).SlotId;
		var group = (SlotGroup as ModuleSlotGroup);
		var moduleController = group.ModController;
		if (moduleController != null)
		{
			moduleController.EquipToModule(group.EditInstanceController.Id, slotId, "EmptyModuleComponent");
			// Recorded only when the module controller exists and the unequip was sent.
			PickedUpSlot = slot;
		}
		if (dropOnPickup)
			NGUITools.Destroy(it.gameObject);
	}

	/// <summary>
	/// Unlike the scroller manager's drop handler, this does not set slot.Occupied or destroy a
	/// previous item. It only sends the equip.
	/// </summary>
	protected override void AddItemToSlot(ItemSlot slot, Item it)
	{
		string slotId = (slot as HullSlot).SlotId;
		string type = (it as ItemSlotTypeByContext).Id;

		var group = (SlotGroup as ModuleSlotGroup);
		var moduleController = group.ModController;
		if (moduleController != null)
		{
			mLastEditedSlot = slot;
			moduleController.EquipToModule(group.EditInstanceController.Id, slotId, type);
		}
	}

	#endregion // Methods
}
