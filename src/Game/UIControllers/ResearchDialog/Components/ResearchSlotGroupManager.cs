/*
 * Keeps the research dialog's lab slot groups: it builds a ResearchLab for each lab controller,
 * tracks which one is active, and keeps the cost panel matched to the item in the active lab's
 * first slot. When the group selector finishes, ActivateSlotGroup makes the centred group active.
 * SlotGroupSelected then refreshes the cost panel and asks the ResearchController to switch tab
 * sets for that lab. Item drop and pick-up events update the slot and the cost panel, while the
 * cost panel's start and stop events are passed on to the active ResearchLab.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Game.UIControllers.TBar.Components;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.UIControllers.ResearchDialog.Components
{
    public class ResearchSlotGroupManager : SlotScrollerManager
    {
        #region Public Fields
        /// <summary>
        /// SlotGroupSelected calls SetLabTabs on this on every selection, so it must be assigned
        /// before any group is selected.
        /// </summary>
        public ResearchController mResearchDialog;

        #endregion

        #region Unity Callbacks
        
        /// <summary>
        /// The slot group list is created here or in AddSlotGroup, whichever runs first, and the
        /// other leaves the existing groups alone.
        /// </summary>
        private void Awake()
        {
            if( mSlotGroups == null )
            {
                mSlotGroups = new List<TBar.Components.SlotGroup>();
            }

            // These events are static, so each handler added here is removed again in OnDestroy.
            // Otherwise the events would keep referencing the destroyed manager and keep invoking
            // it.
            Item.OnItemDragging += OnItemDragging;
            
            mGroupSelector.onFinished += ActivateSlotGroup;
            Item.OnItemDroppedOnSlot += OnItemDroppedOnSlot;
            Item.OnItemPickedUpFromSlot += OnItemPickedUpFromSlot;
            ResearchCostPanel.OnResearchStopped += OnResearchStopped;
            ResearchCostPanel.OnResearchStarted += OnResearchStarted;
        }
        private void OnDestroy()
        {
            ResearchCostPanel.OnResearchStarted -= OnResearchStarted;
            ResearchCostPanel.OnResearchStopped -= OnResearchStopped;
            Item.OnItemDragging -= OnItemDragging;
            Item.OnItemDroppedOnSlot -= OnItemDroppedOnSlot;
            Item.OnItemPickedUpFromSlot -= OnItemPickedUpFromSlot;
            mGroupSelector.onFinished -= ActivateSlotGroup;
        }

        #endregion

        /// <summary>
        /// After the active slot group is set, this function is called to update any UI with informatoin
        /// directly obtained from the group. For instance a Stats viewing panel, should be updated here; 
        /// seeing as the active group object contains stats about what the overall group cares about.
        /// </summary>
        public override void SlotGroupSelected()
        {
            // Only the first slot is read, because it holds the item being researched. Without a
            // first slot the panel falls to the empty-cost branch below.
            if ( mCostPanel != null && mActiveSlotGroup != null && mActiveSlotGroup.mSlots[0] != null )
            {
                ModuleController active = ActiveSlotGroup.Controller as ModuleController;
                // While the lab is upgrading, the panel shows the lab module's own context and no
                // research type, whatever the slot holds.
                if ( active.GetCurrentStateTag() == "upgrade" )
                {
                    mCostPanel.SetContext(active.FullContextStr);
                    (mCostPanel as ResearchCostPanel).InitResearchCostPanel(active, string.Empty);
                }
                else if( active != null )
                {
                    ResearchItem item = (mActiveSlotGroup.mSlots[0].Occupied as ResearchItem);
                    if ( item != null )
                    {
                        // The research type passed on is the second dot-separated part of the item
                        // path, so "objects.<name>" gives "<name>".
                        string[] tokens = item.mContextPath.Path.Split('.');
                        mCostPanel.SetContext(item.mContextPath.Path);
                        (mCostPanel as ResearchCostPanel).InitResearchCostPanel(active, tokens[1]);
                    }
                    else
                    {
                        // objects.EmptyCost is the zero-cost context that
                        // ResearchController.InitResearch creates when it is absent.
                        mCostPanel.SetContext("objects.EmptyCost");
                        (mCostPanel as ResearchCostPanel).InitResearchCostPanel(active, string.Empty);
                    }
                }
            }
            else if (mCostPanel != null && mActiveSlotGroup != null )
            {
                mCostPanel.SetContext("objects.EmptyCost");
                (mCostPanel as ResearchCostPanel).InitResearchCostPanel(ActiveSlotGroup.Controller as ModuleController, string.Empty);
            }
            // This runs in every branch, so the active group must be a ResearchLab. Its mLab value
            // picks which tab set is shown.
            mResearchDialog.SetLabTabs((mActiveSlotGroup as ResearchLab).mLab);
        }

        public override void AddSlotGroup(BaseObjectController controller, GameObject prefab)
        {
	        if( mSlotGroups == null )
            {
                mSlotGroups = new List<TBar.Components.SlotGroup>();
            }

            // The new object is named by SetSlotSortingName for the controller. Only prefabs
            // carrying a ResearchLab are wired up and tracked; any other prefab stays as a plain
            // child of the grid.
            GameObject obj = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
            obj.name = SetSlotSortingName(controller);

            ResearchLab slotGroup = obj.GetComponent<ResearchLab>();
            if (slotGroup != null)
            {
                slotGroup.SlotGroupManager = this;
                slotGroup.Controller = controller;
                slotGroup.mContextPath.Path = controller.FullContextStr;
                mSlotGroups.Add( slotGroup );

                NGUITools.AdjustDepth(obj, mItemDepth);
            }

            // Asks the NGUI grid to lay out its children again on its next update.
            mLayoutGrid.repositionNow = true;

	        // The first group added becomes the default selection.
	        if (mActiveSlotGroup == null) {
		        SelectDefaultSlotGroup();
	        }
        }

        public override void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
        {
            // Picking up any item empties the slot and resets the cost panel to the zero-cost
            // context. With dropOnPickup set, the item object is destroyed as well.
            slot.Occupied = null;

            mCostPanel.SetContext("objects.EmptyCost");
            (mCostPanel as ResearchCostPanel).InitResearchCostPanel(ActiveSlotGroup.Controller as ModuleController, string.Empty);

            if (dropOnPickup)
            {
                NGUITools.Destroy(it.gameObject);
            }
        }

        public override void OnItemDroppedOnSlot(Item it, ItemSlot slot)
        {
            if (slot.Occupied != null)
            {
                // Destroy the item already in the slot.
                NGUITools.Destroy(slot.Occupied.gameObject);
            }

            slot.Occupied = it;

            // An item that is not a ResearchItem is still placed in the slot but leaves the cost
            // panel as it was.
            ResearchItem ri = it as ResearchItem;
            if ( ri != null )
            {
                string[] tokens = ri.mContextPath.Path.Split('.');
                mCostPanel.SetContext( ri.mContextPath.Path );
                (mCostPanel as ResearchCostPanel).InitResearchCostPanel(ActiveSlotGroup.Controller as ModuleController, tokens[1]);
            }
        }

        /// <summary>
        /// Forwards the cost panel's stop, with its canceled flag, to the active lab; with no
        /// active lab nothing happens.
        /// </summary>
        private void OnResearchStopped( bool canceled )
        {
            if (mActiveSlotGroup != null)
            {
                (mActiveSlotGroup as ResearchLab).CancelResearching( canceled );
            }
        }
        private void OnResearchStarted()
        {
            if (mActiveSlotGroup != null)
            {
                // Research starts only if the first slot holds a ResearchItem; with an empty slot
                // the start is ignored.
                ResearchItem item = ActiveSlotGroup.mSlots[0].Occupied as ResearchItem;
                if (item != null)
                {
                    (mActiveSlotGroup as ResearchLab).StartResearching(item);
                }
            }
        }

        /// <summary>
        /// Called when the selector finishes centring. For an upgrading lab the group is made
        /// active even if it already was, and EnableSlots(true) is not called for it.
        /// </summary>
        protected override void ActivateSlotGroup()
        {
            SlotGroup group = mGroupSelector.centeredObject.GetComponent<SlotGroup>();

	        // ignore if we are upgrading...
	        if ((group.Controller as ModuleController).GetCurrentStateTag() == "upgrade") 
	        {
		        if (mActiveSlotGroup == null) { // if this is the initial start up...
			        DisableAllSlotGroups(); 
		        }
		        else { 
			        mActiveSlotGroup.ActiveGroup = false;
			        mActiveSlotGroup.EnableSlots(false);		
		        }
				mActiveSlotGroup = group;
				mActiveSlotGroup.ActiveGroup = true;
                SlotGroupSelected();
                
                return;
	        }

            // Reselecting the group that is already active does nothing.
            if (mActiveSlotGroup != group)
            {
                if (mActiveSlotGroup == null) // If this is the initial start up...
                {
                    DisableAllSlotGroups(); //... after that don't bother. 
                }
                else
                {
                    mActiveSlotGroup.ActiveGroup = false;
                    mActiveSlotGroup.EnableSlots(false);
                }

                mActiveSlotGroup = group;
                mActiveSlotGroup.ActiveGroup = true;
                SlotGroupSelected();
                // Slots are enabled only after SlotGroupSelected has set the cost panel for the
                // new group.
                mActiveSlotGroup.EnableSlots(true);
            }
        }
    }
}
