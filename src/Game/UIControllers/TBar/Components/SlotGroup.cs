/*
 * Groups the item slots of one top-bar section and works out which slot a dragged item should land
 * on. Start fills the slot array from child ItemSlot components when none were assigned.
 * CollideWithSlot finds the slots near the item and picks the closest one in screen space.
 * EnableSlots switches the slots on or off and fades the group's widget to match. The Controller
 * setter, SetSlotsContent and the pick-up and drop hooks are virtual and do nothing here, so
 * subclasses fill in their behaviour; SlotScrollerManager assigns Controller and forwards item
 * events to the active group.
 */
using System.Collections.Generic;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Controllers.Base;
using UnityEngine;

namespace Game.UIControllers.TBar.Components
{
    //////////////////////////////////////////////////
    // This class is a container for a group of 
    // differing item slots which allow for a more structured
    // top bar layout and helps with checking validity for
    // the number of items which can be placed in one location.
    // This class might need to be expanded further for added 
    // functionality in the future but for now it works as is.
    //////////////////////////////////////////////////
    public class SlotGroup : MonoBehaviour
    {
        /// <summary>
        /// SlotScrollerManager sets this path to the controller's FullContextStr, and it is the
        /// fallback context for the cost panel when Controller is null.
        /// </summary>
        public ContextPathComponent mContextPath;
        public ItemSlot[] mSlots;
        /// <summary>
        /// Becomes true in OnDestroy and is reported through IsDisposed.
        /// </summary>
        bool mIsDisposed=false;

        private global::Game.Controllers.Base.BaseObjectController mController;
        protected bool mActiveGroup;
        protected UIWidget mWidget;

        /// <summary>
        /// The property is write-only; subclasses read the stored flag through mActiveGroup.
        /// </summary>
        public bool ActiveGroup
        {
            set
            {
                mActiveGroup = value;
            }
        }

        public bool IsDisposed
        {
            get
            {
                return mIsDisposed;
            }
        }

        public global::Game.Controllers.Base.BaseObjectController Controller
        {
            get
            {
                return mController;
            }
            set
            {
                // The value is stored before the hook runs, so an override of OnControllerSet
                // already sees the new controller.
                mController = value;
                OnControllerSet();
            }
        }
        protected virtual void Awake()
        {
        }

        protected virtual void Start()
        {
            mWidget = GetComponent<UIWidget>();
            // With no slots assigned in the inspector, the array is filled with every ItemSlot on
            // this object and its children.
            if (mSlots.Length < 1)
            {
                mSlots = this.GetComponentsInChildren<ItemSlot>();
            }
        }

        protected virtual void OnDestroy()
        {
            mIsDisposed = true;
        }

        protected virtual void OnControllerSet()
        {

        }

        public virtual void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
        {

        }

        public virtual void SetSlotContent(GameObject itemPrefab, ItemScrollerManager manager, string slot, string item)
        {

        }

        public virtual void OnItemPickedUpFromSlot(Item it, ItemSlot slot, bool dropOnPickup)
        {

        }

        public virtual void OnItemDroppedOnSlot(Item it, ItemSlot slot)
        {

        }

        /// <summary>
        /// Builds a rectangle at pos sized by the item's collider bounds, and gives each slot a
        /// rectangle of that same size, so two rectangles overlap only when the gaps in x and y are
        /// each smaller than the item's width and height; for example, a 40x40 item at (0,0) hits a
        /// slot at (30,10) but not one at (45,0). A slot also counts only when the item's SlotCheck
        /// accepts it. The method returns null when there are no slots or no hits.
        /// </summary>
        public ItemSlot CollideWithSlot(Vector3 pos, Item c)
        {
            if (mSlots.Length > 0 && mSlots[0] != null)
            {
                List<ItemSlot> collisions = new List<ItemSlot>();
                Vector3 itemExtent = c.collider.bounds.size;
                Rect itemRect = new Rect(pos.x, pos.y, itemExtent.x, itemExtent.y);
                for (int i = 0; i < mSlots.Length; i++)
                {
                    Vector3 slotPos = mSlots[i].transform.position;
                    Rect slotRect = new Rect(slotPos.x, slotPos.y, itemExtent.x, itemExtent.y);
                    if (itemRect.Overlaps(slotRect) && c.SlotCheck(mSlots[i]))
                    {
                        collisions.Add(mSlots[i]);
                    }
                }

                // A single hit is returned at once; several hits are settled by their distance
                // from pos in screen space.
                if (collisions.Count > 0)
                {
                    if (collisions.Count == 1)
                    {
                        return collisions[0];
                    }
                    else
                    {
                        Vector2 closest = new Vector2(0, 0);
                        ItemSlot sc = null;
                        Vector3 screenPos = UICamera.mainCamera.WorldToScreenPoint(pos);

                        for (int i = 0; i < collisions.Count; i++)
                        {
                            Vector3 collScreenPos = UICamera.mainCamera.WorldToScreenPoint(collisions[i].transform.position);
                            float xDif = collScreenPos.x - screenPos.x;
                            float yDif = collScreenPos.y - screenPos.y;
                            // Absolute differences are taken and squared magnitudes are compared,
                            // so no square root is needed; with the strict less-than, ties keep
                            // the earlier slot.
                            if (xDif < 0)
                            {
                                xDif *= -1;
                            }
                            if (yDif < 0)
                            {
                                yDif *= -1;
                            }

                            Vector2 v = new Vector2(xDif, yDif);
                            if (sc == null)
                            {
                                sc = collisions[i];
                                closest = v;
                            }
                            else
                            {
                                if (v.sqrMagnitude < closest.sqrMagnitude)
                                {
                                    sc = collisions[i];
                                    closest = v;
                                }
                            }
                        }
                        return sc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Disabling a slot makes ItemSlot ignore clicks and hover. The widget alpha is changed
        /// only if this object has a UIWidget; without one the method returns after the slots are
        /// switched.
        /// </summary>
        public virtual void EnableSlots(bool enable)
        {
            for (int i = 0; i < mSlots.Length; i++)
            {
                mSlots[i].EnableSlot(enable);
            }

            if (mWidget == null)
            {
                mWidget = GetComponent<UIWidget>();
                if (mWidget == null)
                {
                    return;
                }
            }
            //Need to make sure the correct widget is in this object.
            if (enable == true)
            {
                mWidget.alpha = mActiveAlpha;
            }
            else
            {
                mWidget.alpha = mDisabledAlpha;
            }
        }

        /// <summary>
        /// Slots are scanned in array order, and the first enabled slot of a listed type with no
        /// item is returned. If every matching slot is occupied, the last occupied match is
        /// returned, and null if none match; for example, [A full, B full, C empty] gives C, while
        /// [A full, B full] gives B. The Occupied test uses Unity's object-to-bool conversion.
        /// </summary>
        public ItemSlot GetNextAvailableSlot(TBarHelper.SLOT_TYPE[] slotTypes)
        {
            ItemSlot lastFound = null;
            for (int i = 0; i < mSlots.Length; i++)
            {
                for (int k = 0; k < slotTypes.Length; k++)
                {
                    if (mSlots[i].Type == slotTypes[k] && mSlots[i].enabled == true)
                    {
                        if (mSlots[i].Occupied)
                        {
                            lastFound = mSlots[i];
                        }
                        else
                        {
                            return mSlots[i];
                        }
                    }
                }
            }
            return lastFound;
        }

        /// <summary>
        /// These are the widget alpha values that EnableSlots applies; they can be set in the
        /// inspector.
        /// </summary>
        public float mActiveAlpha = 1.0f;
        public float mDisabledAlpha = 0.5f;
    }
}
