/*
 * Creates one SlotGroup child under a UIGrid for each controller and uses UICenterOnChild to
 * decide which group is active. SpawnSlotGroupList adds the groups and then centres on the first
 * one. When centring finishes, ActivateSlotGroup disables the previous group, enables the centred
 * one, updates the cost panel and raises OnNewGroupSelected. Awake subscribes to Item's static
 * drag, drop and pick-up events, which are forwarded to the active group, and OnDestroy removes
 * those subscriptions.
 */
using Lib.Engine.Entity.UI.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.TBar.Components
{
    //////////////////////////////////////////////////
    // This class handles all slot groups created,
    // Centres the panning to the centered slot group
    // and handles any communication between items
    // and the item slots. 
    //////////////////////////////////////////////////
    public class SlotScrollerManager : MonoBehaviour
    {
        /// <summary>
        /// Raised at the end of every centring, even when the centred group has not changed.
        /// </summary>
        public event Action OnNewGroupSelected;
        public UICenterOnChild mGroupSelector;
        public UIGrid mLayoutGrid;
        public DetailsPanel mCostPanel;
        public DialogController mDialog;
        string[] mItemContexts;
        protected List<SlotGroup> mSlotGroups;
        protected int mItemDepth;
        protected SlotGroup mActiveSlotGroup;
        /// <summary>
        /// Set while a default centring is pending so that repeated SelectDefaultSlotGroup calls
        /// issue no further CenterOn; ActivateSlotGroup clears it.
        /// </summary>
        protected bool mSelectingDefaultGroup;

        public SlotGroup ActiveSlotGroup
        {
            get
            {
                return mActiveSlotGroup;
            }
        }

        /// <summary>
        /// mGroupSelector must already be assigned here, because its onFinished event is
        /// subscribed.
        /// </summary>
        void Awake()
        {
            if (mSlotGroups == null)
            {
                mSlotGroups = new List<SlotGroup>();
            }
            Item.OnItemDragging += OnItemDragging;
            mGroupSelector.onFinished += ActivateSlotGroup;
            Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
            Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
        }

        void OnDestroy()
        {
            Item.OnItemDragging -= OnItemDragging;
            Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
            Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
            mGroupSelector.onFinished -= ActivateSlotGroup;
        }

        public void SpawnSlotGroupList(global::Game.Controllers.Base.BaseObjectController[] items, GameObject prefab)
        {
            if (mSlotGroups == null)
            {
                mSlotGroups = new List<SlotGroup>();
            }
            // The depth is computed once per spawn, and every group added afterwards is moved to
            // it, so the groups are placed relative to the dialog, or to the grid when there is no
            // dialog.
            if (mDialog != null)
            {
                mItemDepth = NGUITools.CalculateNextDepth(mDialog.gameObject);
            }
            else
            {
                mItemDepth = NGUITools.CalculateNextDepth(mLayoutGrid.gameObject);
            }
            for (int i = 0; i < items.Length; i++)
            {
                AddSlotGroup(items[i], prefab);
            }

            SelectDefaultSlotGroup();
        }

        public virtual void SelectDefaultSlotGroup()
        {
            if (mSlotGroups != null && mSlotGroups.Count > 0 && mSelectingDefaultGroup == false)
            {
                mSelectingDefaultGroup = true;
                mGroupSelector.CenterOn(mSlotGroups[0].transform);
            }
        }

        public virtual void AddSlotGroup(global::Game.Controllers.Base.BaseObjectController controller, GameObject prefab)
        {
            if (mSlotGroups == null)
            {
                mSlotGroups = new List<SlotGroup>();
            }
            // NGUITools.AddChild parents the new instance under the layout grid; the object's name
            // comes from SetSlotSortingName, which returns the controller Id unless a subclass
            // overrides it.
            GameObject scrollObject = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
            scrollObject.name = SetSlotSortingName(controller);
            SlotGroup s = scrollObject.GetComponent<SlotGroup>();
            // A prefab without a SlotGroup still adds a child object, but that object is neither
            // tracked nor given a depth.
            if (s != null)
            {
                s.Controller = controller;
                s.mContextPath.Path = controller.FullContextStr;
                mSlotGroups.Add(s);
                NGUITools.AdjustDepth(scrollObject, mItemDepth);
            }
            // Asks the grid to lay out its children again, including the new one.
            mLayoutGrid.repositionNow = true;
        }

        protected virtual string SetSlotSortingName(global::Game.Controllers.Base.BaseObjectController controller)
        {
            return controller.Id;
        }

        protected virtual void ActivateSlotGroup()
        {
            // The centred object is expected to carry a SlotGroup.
            SlotGroup crs = mGroupSelector.centeredObject.GetComponent<SlotGroup>();
            if (mActiveSlotGroup != crs)
            {
                // On the first activation every group is disabled, so that only the newly centred
                // group ends up enabled.
                if (mActiveSlotGroup == null)
                {
                    //Disable all if none currently active
                    DisableAllSlotGroups();
                }
                else
                {
                    mActiveSlotGroup.ActiveGroup = false;
                    mActiveSlotGroup.EnableSlots(false);
                }

                mActiveSlotGroup = crs;
                // The active flag and the cost panel are updated before the new group's slots are
                // enabled.
                mActiveSlotGroup.ActiveGroup = true;

                SlotGroupSelected();
                mActiveSlotGroup.EnableSlots(true);
            }
            // Clearing this flag lets SelectDefaultSlotGroup centre again later.
            if (mSelectingDefaultGroup == true)
            {
                mSelectingDefaultGroup = false;
            }
            if(OnNewGroupSelected != null)
            {
                OnNewGroupSelected();
            }
        }

        public virtual void SlotGroupSelected()
        {
            // The panel takes the group's controller when there is one, otherwise the group's
            // context path string.
            if (mCostPanel != null)
            {
                if (mActiveSlotGroup.Controller != null)
                {
                    mCostPanel.SetContext(mActiveSlotGroup.Controller);
                }
                else
                {
                    mCostPanel.SetContext(mActiveSlotGroup.mContextPath.Path);
                }
            }
        }

        /// <summary>
        /// Only the active group is tested, so an item dragged over any other group finds no slot.
        /// </summary>
        public ItemSlot OnItemDragging(Vector3 pos, Item c)
        {
            if (mActiveSlotGroup != null)
            {
                return mActiveSlotGroup.CollideWithSlot(pos, c);
            }
            return null;
        }

        public virtual void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
        {
            // Both forwarders expect an active group to exist by the time an item is picked up or
            // dropped.
            mActiveSlotGroup.OnItemPickedUpFromSlot(it, slot, dropOnPickup);
        }

        public virtual void OnItemDroppedOnSlot(Item it, ItemSlot slot)
        {
            mActiveSlotGroup.OnItemDroppedOnSlot(it, slot);
        }

        /// <summary>
        /// A linear search that returns the first group whose controller Id matches, or null.
        /// </summary>
        public SlotGroup GetSlotGroupByControllerId(string id)
        {
            for (int i = 0; i < mSlotGroups.Count; ++i)
            {
                if( mSlotGroups[i].Controller.Id == id)
                {
                    return mSlotGroups[i];
                }
            }
            return null;
        }

        public virtual void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
        {
            for (int i = 0; i < mSlotGroups.Count; i++)
            {
                mSlotGroups[i].SetSlotsContent(itemPrefab, manager);
            }
        }

        public void DisableAllSlotGroups()
        {
            for (int i = 0; i < mSlotGroups.Count; i++)
            {
                mSlotGroups[i].EnableSlots(false);
            }
        }
    }
}
