/*
 * Tracks one DynamicSlotGroup and turns item drops, pickups and equip denials into EquipToHull
 * calls on the group's ship controller. SetSlotGroup must run first: it binds the group to a
 * controller, waits for the group's init if needed, fills the slot contents and then raises
 * OnSlotGroupSet. mPickedUpSlot records the slot an item was lifted from, so a swap can send the
 * displaced item back there. mLastEditedSlot lets a denied equip undo the last placement. The
 * default handlers cast to HullSlotGroup and HullSlot, and those casts throw for other types
 * unless a subclass overrides the handlers.
 */
using UnityEngine;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.ManageModuleDialog.Components;
using Game.UIControllers.TBar.Components;

public class SimpleSlotGroupManager : MonoBehaviour
{
	[SerializeField] private Game.UIControllers.TBar.Components.DetailsPanel mCostPanel;
	
	public DialogController mDialog;
	
	/// <summary>
	/// The class holding the hull.
	/// </summary> 
	private DynamicSlotGroup mSlotGroup;
	
	/// <summary>
	/// The last edited slot.
	/// </summary>
	protected Game.UIControllers.TBar.Components.ItemSlot mLastEditedSlot;

	public event System.Action OnSlotGroupSet;
	
	/// <summary>
	/// The item that has been picked up out of a SlotGroup
	/// </summary>
	private Game.UIControllers.TBar.Components.ItemSlot mPickedUpSlot;
	public Game.UIControllers.TBar.Components.ItemSlot PickedUpSlot {
		get { return mPickedUpSlot; }
		set { mPickedUpSlot = value; }
	}
	
	private ItemScrollerManager mItemScroller;
	private global::UnityEngine.GameObject mItemPrefab;
	
	public DynamicSlotGroup SlotGroup {
		get { return mSlotGroup; }
	}
	
	protected virtual void Awake()
	{
		Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
		Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
		Item.OnItemDragging += OnItemDragging;
		Item.OnItemDroppedInvalid += OnItemDroppedInvalid;
		
		HullSlotGroup.OnEquipItemDenied += OnSlotEquipDenied;
		ModuleSlotGroup.OnEquipItemDenied += OnSlotEquipDenied;
	}

	protected virtual void OnDestroy() {
		Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
		Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
		Item.OnItemDragging -= OnItemDragging;
		Item.OnItemDroppedInvalid -= OnItemDroppedInvalid;
		
		HullSlotGroup.OnEquipItemDenied -= OnSlotEquipDenied;
		ModuleSlotGroup.OnEquipItemDenied -= OnSlotEquipDenied; 
		// Casting to object skips Unity's overloaded null check, so the handler is removed even
		// when the group's object has already been destroyed.
		if ((object)mSlotGroup != null)
			mSlotGroup.OnInitComplete -= OnSlotInitComplete;
		
		mPickedUpSlot = null;
	}
	
        public virtual void SetSlotGroup(DynamicSlotGroup slotGroup, Game.Controllers.Base.BaseObjectController baseController, ItemScrollerManager itemScroller, GameObject itemPrefab)
		{
			mSlotGroup = slotGroup;
			mItemScroller = itemScroller;
			mItemPrefab = itemPrefab;
			
			if (mSlotGroup != null)
			{
				mSlotGroup.Controller = baseController;
				AssignEditInstance(baseController);
				mSlotGroup.mContextPath.Path = "/" + baseController.FullContextStr;
				// The slots' drawing depth comes from mDialog, so mDialog must be assigned before
				// this call.
				mSlotGroup.Init(itemScroller, NGUITools.CalculateNextDepth(mDialog.gameObject));
				mSlotGroup.ActiveGroup = true;
				mSlotGroup.EnableSlots(true);

				// OnInitComplete accounts for the possibility of initComplete being called
				// before listeners are added.
				if (mSlotGroup.Initialised) {
					mSlotGroup.SetSlotsContent(itemPrefab, itemScroller);
					if (OnSlotGroupSet != null)
						OnSlotGroupSet();
				}
				else {
					mSlotGroup.OnInitComplete += OnSlotInitComplete;
				}

				InitCostPanel();
			}
		}

		/// <summary>
		/// Through "as", a controller that is not an EditHullController is stored as null.
		/// </summary>
		protected virtual void AssignEditInstance(Game.Controllers.Base.BaseObjectController baseController) {
			((HullSlotGroup)mSlotGroup).EditInstanceController = baseController as Game.Controllers.Base.EditHullController;
		}

		protected void OnSlotInitComplete() {
			mSlotGroup.OnInitComplete -= OnSlotInitComplete;
			mSlotGroup.SetSlotsContent(mItemPrefab, mItemScroller);
			if (OnSlotGroupSet != null)
				OnSlotGroupSet();
		}
		
		protected virtual void InitCostPanel()
		{
			if (mCostPanel != null)
			{
				if (mSlotGroup.Controller != null)
					mCostPanel.SetContext(mSlotGroup.Controller);
				else
					mCostPanel.SetContext(mSlotGroup.mContextPath.Path);
			}
		}
		
        protected virtual void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
		{
			// Occupancy is cleared and "EmptyHullComponent" is equipped into the slot's id. The
			// pickup is recorded only when a ship controller exists; with dropOnPickup set, the
			// item's object is destroyed.
			slot.Occupied = null;
			
			var hSlot = (HullSlot) slot;
			string hullSlotId = hSlot.SlotId;
			var editingHullSlotGroup = (HullSlotGroup)mSlotGroup;
			Game.Controllers.Base.BaseShipController controller = editingHullSlotGroup.ShipController;
			
			if (controller != null)
			{
				controller.EquipToHull(editingHullSlotGroup.EditInstanceController.Id,hullSlotId,"EmptyHullComponent");
				mPickedUpSlot = slot;
			}
			
			if (dropOnPickup)
				NGUITools.Destroy(it.gameObject);
		}
		
        protected virtual void OnItemDroppedInvalid(Item it)
		{
			mPickedUpSlot = null;
		}
		
		protected virtual void AddItemToSlot(ItemSlot slot, Item it)
		{
			string slotId = ((HullSlot)slot).SlotId;
			// The item id comes from casting the item to ItemSlotTypeByContext.
			string itemId = ((ItemSlotTypeByContext)it).Id;

			var editingHullSlotGroup = (HullSlotGroup)mSlotGroup;
			Game.Controllers.Base.BaseShipController controller = editingHullSlotGroup.ShipController;
			
			if (controller != null) {
				mLastEditedSlot = slot;
				controller.EquipToHull(editingHullSlotGroup.EditInstanceController.Id, slotId, itemId);
			}
		}
		
		/// <summary>
		/// triggered when a item has been dropped on a slot - note this object does not take ownership of the item being dropped
		/// </summary>
        protected virtual void OnItemDroppedOnSlot(Item it, ItemSlot slot)
		{
			// On an occupied slot, a recorded pickup slot first receives the old occupant, which
			// makes the drop a swap, and the occupant's object is destroyed. The dropped item then
			// takes the slot and is equipped last, so mLastEditedSlot ends as the drop slot.
			if (slot.Occupied != null)
			{
				if (mPickedUpSlot != null)
					AddItemToSlot(mPickedUpSlot, slot.Occupied);

				NGUITools.Destroy(slot.Occupied.gameObject);
			}
			slot.Occupied = it;

			AddItemToSlot(slot, it);
		}
		
		protected virtual void OnSlotEquipDenied()
		{
			// Undoes the last placement through the pickup path with dropOnPickup true, which
			// equips the empty component and destroys the item's object.
			if (mLastEditedSlot != null && mLastEditedSlot.Occupied != null)
				OnItemPickedUpFromSlot(mLastEditedSlot.Occupied, mLastEditedSlot, true);
				
			mPickedUpSlot = null;
		}
		
		/// <summary>
		/// Raises the item dragging event, and check which slot the item is being dragged over.
		/// </summary>
		/// <param name="pos">Position.</param>
		/// <param name="it">It.</param>
		protected virtual ItemSlot OnItemDragging(UnityEngine.Vector3 pos, Item it)
		{
			// Returns the hovered slot from the group, or null when no group is set.
			if (mSlotGroup != null)
			{
				//Returns the slot that is currently being hovered over
				return mSlotGroup.CollideWithSlot(pos,it);
			} else {
				return null;
			}
		}
	}
