/*
 * Places item widgets into a module's hull slots and keeps them in step with equip events. Init
 * caches the ModuleController from Controller. SetSlotsContent then walks the module's equipment
 * and puts an item into each matching, empty slot. Setting EditInstanceController moves the
 * OnEquip and OnEquipDenied handlers to the new controller. Each equip then adds an item through
 * SetSlotContent, and each denial is passed on through the static OnEquipItemDenied event.
 * OnDestroy removes both handlers.
 */
using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ManageModuleDialog.Components
{
    public class ModuleSlotGroup : DynamicSlotGroup
    {
        public delegate void EquipDenied();
        /// <summary>
        /// Static, so it is shared by every group. One listener hears denials from all
        /// ModuleSlotGroup instances.
        /// </summary>
        public static event EquipDenied OnEquipItemDenied;

        private ModuleController mModuleController = null;
        public ModuleController ModController { get { return mModuleController; } }

        private EditModuleController mEditInstanceController;
        public EditModuleController EditInstanceController
        {
            get { return mEditInstanceController; }
            set
            {
                // The old controller's handlers are removed first so that a replaced controller no
                // longer calls into this group.
                if (mEditInstanceController != null)
                {
                    mEditInstanceController.OnEquipDenied -= OnSlotEquipDenied;
                    mEditInstanceController.OnEquip -= OnNewComponentEquiped;
                }
                
                mEditInstanceController = value;
                mEditInstanceController.OnEquip += OnNewComponentEquiped;
                mEditInstanceController.OnEquipDenied += OnSlotEquipDenied;
            }
        }

        protected override void OnDestroy()
        {
            if (mEditInstanceController != null)
            {
                mEditInstanceController.OnEquip -= OnNewComponentEquiped;
                mEditInstanceController.OnEquipDenied -= OnSlotEquipDenied;
            }

            base.OnDestroy();
        }

        private void OnSlotEquipDenied(string id)
        {
            if (OnEquipItemDenied != null)
                OnEquipItemDenied();
        }

        public override void Init(ItemScrollerManager itS, int nextDepth)
        {
            // Cast only on the first Init. Later calls keep the first controller even if
            // Controller has changed.
            if (mModuleController == null)
                mModuleController = (ModuleController)Controller;
            
            base.Init(itS, nextDepth);
        }

        public void OnNewComponentEquiped(EquipedComponent comp)
        {
            // The raw type carries a two-character prefix. Substring(2) strips it, so
            // ">/objects.X" becomes "objects.X" for the slot item.
            string type = (string)comp.Component.CurrentContext.GetRawValue("type");
            // First Set the Component In the Slot SlotId Of Course, and Ignore EmptyModuleComponents
            if(type != ">/objects.EmptyModuleComponent")
                SetSlotContent(mItemPrefab, mItemScroller, comp.SlotId, type.Substring(2));
        }

        public override void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
        {
            // First Set All Items between the Model's Item and the Current Module's Item
            if (mModuleController != null)
            {
                // Slots are gathered from the children only when there is no placeholder and no
                // slots are cached yet.
                if (mPlaceholder == null && mSlots.Length < 1)
                    mSlots = GetComponentsInChildren<ItemSlot>();


                Dictionary<string, IComponentController> list = mModuleController.GetModuleEquipment();
                foreach (KeyValuePair<string, IComponentController> key in list)
                {
                    Context context = key.Value.CurrentContext.Get("type");
                    string eC;
                    // Here the value read from the "type" sub-context is compared with the bare
                    // name "EmptyModuleComponent", not with the prefixed form used in
                    // OnNewComponentEquiped.
                    if (context.TryGetValue("type", out eC) && !String.IsNullOrEmpty(eC))
                    {
                        if (eC != "EmptyModuleComponent")
                        {
                            for (int i = 0; i < mSlots.Length; i++)
                            {
                                var slot = mSlots[i] as HullSlot;
                                // Each slot is assumed to be a HullSlot. An occupied slot is
                                // skipped so a second item is not stacked on it.
                                if (slot.SlotId == key.Key && slot.Occupied == null)
                                {
									// A non-string raw type skips only this slot, and the search
									// continues.
									if ( !(key.Value.CurrentContext.GetRawValue ("type") is string) )
										continue;
                                    
                                    string type = ((string)key.Value.CurrentContext.GetRawValue("type")).Substring(2);
                                    var child = NGUITools.AddChild(slot.gameObject, itemPrefab);
                                    var component = child.GetComponent<ItemSlotTypeByContext>();
                                    if (component != null)
                                    {
                                        component.Init(type, manager, slot);
                                        // Puts the item at the next depth above the group so it
                                        // draws on top.
                                        NGUITools.AdjustDepth(child, NGUITools.CalculateNextDepth(gameObject));
                                        slot.Occupied = component;
                                    }
                                    // Stops after the first matching slot, so each equipment entry
                                    // fills at most one slot.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        public override void SetSlotContent(GameObject itemPrefab, ItemScrollerManager manager, string slot, string item)
        {
            // Does nothing until an edit controller has been assigned.
            if (mEditInstanceController != null)
            {
                if(mSlots.Length < 1)
                    mSlots = GetComponentsInChildren<ItemSlot>();

                HullSlot eSlot = null;
                // The loop does not stop on a match, so if ids repeat, the last matching slot is
                // used.
                for (int i = 0; i < mSlots.Length; i++)
                {
                    if ((mSlots[i] as HullSlot).SlotId == slot)
                        eSlot = mSlots[i] as HullSlot;
                }

                // If the target slot is already occupied, it is left unchanged.
                if (eSlot != null && eSlot.Occupied == null)
                {
                    var child = NGUITools.AddChild(eSlot.gameObject, itemPrefab);
                    var component = child.GetComponent<ItemSlotTypeByContext>();
                    if (component != null)
                    {
                        component.Init(item, manager, eSlot);
                        NGUITools.AdjustDepth(child, NGUITools.CalculateNextDepth(gameObject));
                        eSlot.Occupied = component;
                    }
                }
            }
        }
    }
}
