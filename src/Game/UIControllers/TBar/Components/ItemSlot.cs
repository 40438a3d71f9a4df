using System;
using UnityEngine;
using Lib.Core.Utils;
using Game.UIControllers.TBar;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.TBar.Components
{
    //////////////////////////////////////////////////
    // This class is the Parent Class for item slots
    // which are where items can be placed by the used
    // or left blank. It is recommended that the UIBoxCollider
    // in the UIButton attatched is the exact same size of the 
    // Grid square in the table where the sprite is located
    // to help prevent input collision conflicts.
    //////////////////////////////////////////////////
    public class ItemSlot : MonoBehaviour
    {
        public TBarHelper.SLOT_TYPE mType;
        public TweenScale mTween;
        public TBarHelper.SLOT_TYPE Type { get { return mType; } }

        public delegate void ItemSlotClicked(ItemSlot slot);
        /// <summary>
        /// Static, so one subscription hears clicks from every slot; handlers tell slots apart by
        /// the slot passed in.
        /// </summary>
        public static event ItemSlotClicked OnItemSlotClicked;

        public delegate void ItemAddedToSlot(ItemSlot slot);
        public event ItemAddedToSlot OnItemSlotOccupied;

        /// <summary>
        /// The setter raises OnItemSlotOccupied on every assignment, including null or the same
        /// item again.
        /// </summary>
        public Item Occupied
        {
            set
            {
                mOccupied = value;
                if (OnItemSlotOccupied != null)
                {
                    OnItemSlotOccupied(this);
                }
            }
            get
            {
                return mOccupied;
            }
        }

        /// <summary>
        /// The base slot always reports unselected and ignores assignment; subclasses override
        /// this.
        /// </summary>
        public virtual bool Selected
        {
            get
            {
                return false;
            }
            set
            {

            }
        }

        private Item mOccupied;

        public virtual void OnClick()
        {
            // A disabled slot raises no click event.
            if (this.enabled == false)
            {
                return;
            }

            if (OnItemSlotClicked != null)
            {
                OnItemSlotClicked(this);
            }
        }

        public void PlaceItemInSlot(Item item)
        {
            item.transform.parent = transform;
            item.transform.localPosition = new Vector3(0, 0, 0);

            // Gives the item's widgets depths above everything already under this slot so it draws
            // on top.
            NGUITools.AdjustDepth(item.gameObject, NGUITools.CalculateNextDepth(gameObject));

            item.Manager.RemoveItemFromItemList(item);
            item.CurrentCollision = this;
            item.DropItemOnSlot();
            item.Slot = this;
            // Lets NGUI widgets under the item find their new panel after the reparenting.
            NGUITools.MarkParentAsChanged(item.gameObject);
        }

        public void startHovering()
        {
            if (this.enabled == false)
            {
                return;
            }
            mTween.PlayForward();
        }

        public void stopHovering()
        {
            if (this.enabled == false)
            {
                return;
            }
            mTween.PlayReverse();
        }

        /// <summary>
        /// OnClick and both hover methods check this flag, so a disabled slot ignores clicks and
        /// hovers.
        /// </summary>
        public void EnableSlot(bool e)
        {
            this.enabled = e;
        }
    }
}
