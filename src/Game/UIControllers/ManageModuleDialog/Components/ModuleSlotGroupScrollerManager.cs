/*
 * Runs the module slot-group scroller and links item drag and drop to module equipment and a mass
 * bar. Awake subscribes to new base objects, static item and equip-denial events, and the
 * selector, scroll and centering callbacks. OnDestroy removes the same handlers. When a new
 * EditModuleController appears, it goes to the active slot group and the cost panel. Once its type
 * is ready, the mass bar binds to its context path and fades in, and the dialog tabs are set.
 * Drops and pick-ups call EquipToModule on the active group's module, and a denied equip undoes
 * the last drop.
 */
using System.Collections.Generic;
using System.Text;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.ManageModuleDialog.Components
{
    public class ModuleSlotGroupScrollerManager : SlotScrollerManager
    {
        public ItemScrollerManager mItemScroller;
        public ContextPathComponent mMassBar;
        public UIScrollView mScrollView;
        public UICenterOnChild mCenterOnChild;

        [SerializeField]
        private ManageModuleController mManageModuleController = null;

        private TweenAlpha mMassBarAlpha;

        /// <summary>
        /// The slot that received the most recent drop. It is never cleared, so a denial always
        /// undoes the latest drop.
        /// </summary>
        private ItemSlot mLastEditedSlot = null;

        #region Initialize

        /// <summary>
        /// mGroupSelector, mScrollView, mCenterOnChild and mMassBar are dereferenced here, so they
        /// must be assigned before Awake.
        /// </summary>
        private void Awake()
        {
            // Reset Cache First
            if (mSlotGroups == null)
                mSlotGroups = new List<SlotGroup>();

            // listen for new base objects to bind the edited module
            Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += OnNewBaseObject;

            // intialize event proxies        
            Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
			Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
            Item.OnItemDragging += OnItemDragging;
            ModuleSlotGroup.OnEquipItemDenied += OnSlotEquipDenied;
            mGroupSelector.onFinished += ActivateSlotGroup;
            mScrollView.onDragStarted += OnDragStart;
            mCenterOnChild.onFinished += OnCenterFinish;

            mMassBarAlpha = mMassBar.GetComponent<TweenAlpha>();
        }

        private void OnDestroy()
        {
            Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= OnNewBaseObject;
            Item.OnItemDragging -= OnItemDragging;
            Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
            Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
            ModuleSlotGroup.OnEquipItemDenied -= OnSlotEquipDenied;
            mGroupSelector.onFinished -= ActivateSlotGroup;
            mScrollView.onDragStarted -= OnDragStart;
            mCenterOnChild.onFinished -= OnCenterFinish;

            // Removes InitMass in case the controller's type never became ready while this manager
            // existed.
            if (mActiveSlotGroup != null && (mActiveSlotGroup as ModuleSlotGroup).EditInstanceController != null)
                (mActiveSlotGroup as ModuleSlotGroup).EditInstanceController.OnTypeReady -= InitMass;
        }

        #endregion // Initialize

        #region Methods

        void OnNewBaseObject(BaseObjectController controller)
        {
            // Assumes the active slot group exists and is a ModuleSlotGroup.
            if (controller is EditModuleController)
            {
                (mActiveSlotGroup as ModuleSlotGroup).EditInstanceController = controller as EditModuleController;
                mCostPanel.SetContext(controller as EditModuleController);

                EditModuleController emc = controller as EditModuleController;
                // If the type is already ready, binding happens now. Otherwise it is deferred to
                // InitMass, which unsubscribes itself so it runs once.
                if (emc.IsTypeReady)
                {
                    mMassBar.Path = controller.FullContextStr;
                    FadeInMassBar(true);

                    if (mManageModuleController != null)
                    {
                        mManageModuleController.SetTabs(emc);
                    }
                }
                else
                    emc.OnTypeReady += InitMass;
            }
        }

        private void InitMass()
        {
            FadeInMassBar(true);
            // Reads the path from the active group's edit controller rather than from the object
            // that raised OnTypeReady.
            mMassBar.Path = (mActiveSlotGroup as ModuleSlotGroup).EditInstanceController.FullContextStr;
            (mActiveSlotGroup as ModuleSlotGroup).EditInstanceController.OnTypeReady -= InitMass;

            if (mManageModuleController != null)
            {
                mManageModuleController.SetTabs((mActiveSlotGroup as ModuleSlotGroup).EditInstanceController);
            }
        }

        public override void AddSlotGroup(BaseObjectController controller, GameObject prefab)
        {
            // Reset Cache first
            if (mSlotGroups == null)
                mSlotGroups = new List<SlotGroup>();

            // Now add a SlotGroup for the new controller
            var child = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
            ModuleSlotGroup component = child.GetComponent<ModuleSlotGroup>();
            if (component != null)
            {
                component.Controller = controller;
                // The context path is set before Init so the group binds to this controller's
                // context.
                component.mContextPath.Path = controller.FullContextStr;
                component.Init(mItemScroller, mItemDepth);

                mSlotGroups.Add(component);

                NGUITools.AdjustDepth(child, mItemDepth);
            }

            // The grid is repositioned even when the prefab has no ModuleSlotGroup.
            mLayoutGrid.repositionNow = true;
        }

        public override void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
		{
            // The slot is cleared first, so it reads as empty even if the module controller is
            // missing.
            slot.Occupied = null;

            string slotId = (slot as HullSlot).SlotId;
            var slotGroup = (mActiveSlotGroup as ModuleSlotGroup);
            var moduleController = slotGroup.ModController;
            if (moduleController != null)
            {
                // Equipping "EmptyModuleComponent" is how the module records that the slot was
                // emptied.
                moduleController.EquipToModule(slotGroup.EditInstanceController.Id, slotId,
                    "EmptyModuleComponent");
            }
            // True when undoing a denied equip, so the item widget is removed rather than left
            // being dragged.
            if (dropOnPickup)
                NGUITools.Destroy(it.gameObject);
		}

        public override void OnItemDroppedOnSlot(Item it, ItemSlot slot)
        {
            // Dropping onto an occupied slot destroys the old item widget. No separate unequip is
            // sent, because the new type overwrites the slot.
            if (slot.Occupied != null)
            {
                NGUITools.Destroy(slot.Occupied.gameObject);
            }

            slot.Occupied = it;
            
            string slotId = (slot as HullSlot).SlotId;
            string type = (it as ItemSlotTypeByContext).Id;

            var slotGroup = (mActiveSlotGroup as ModuleSlotGroup);
            var moduleController = slotGroup.ModController;
            if (moduleController != null)
            {
                // Recorded before the equip so a denial raised during EquipToModule can find this
                // slot.
                mLastEditedSlot = slot;
                moduleController.EquipToModule(slotGroup.EditInstanceController.Id, slotId, type);
            }
        }

        public override void SlotGroupSelected()
        {
			// Opens editing on the active group's module only when both the cost panel and an
			// active group are present.
			if( mCostPanel != null && mActiveSlotGroup != null )
				((ModuleController)mActiveSlotGroup.Controller).EditModule();
        }

        protected override string SetSlotSortingName(BaseObjectController controller)
        {
            string type;
            // The sort key is type, then Constants.Strings.HYPHEN, then id. For example, type "T"
            // and id "7" give "T" + hyphen + "7". Without a type, the base name is used.
            if (controller.CurrentContext.TryGetValue("type.type", out type))
            {
                StringBuilder sortString = StringUtil.EmptyStringBuilder;
                // The builder is shared, so its length is reset to drop any earlier contents.
                sortString.Length = 0;
                return sortString.Append(type).Append(Constants.Strings.HYPHEN).Append(controller.Id).ToString();
            }

            return base.SetSlotSortingName(controller);
        }

        public void OnDragStart()
        {
            // Dragging fades the mass bar out. OnCenterFinish is empty, so it only fades back in
            // on the next ready type.
            FadeInMassBar(false);
        }

        public void OnCenterFinish()
        {
        }

        private void FadeInMassBar(bool fadeIn)
        {
            // Null when the mass bar has no TweenAlpha, so fading is silently skipped.
            if (mMassBarAlpha != null)
            {
                if (fadeIn)
                    mMassBarAlpha.PlayForward();
                else
                    mMassBarAlpha.PlayReverse();
            }
        }

        #endregion // Methods

        private void OnSlotEquipDenied()
        {
            // Undoes the last drop by picking its item back up with dropOnPickup true. This equips
            // EmptyModuleComponent and destroys the widget.
            if (mLastEditedSlot != null && mLastEditedSlot.Occupied != null)
            {
                OnItemPickedUpFromSlot(mLastEditedSlot.Occupied, mLastEditedSlot, true);
            }
        }
    }
}
