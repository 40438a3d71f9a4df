/*
 * Drives one draggable entry in an item bar. One of the Init overloads sets it up, and it receives
 * input actions through the input manager it registers with in Awake, moving between the normal
 * and dragging states. A pickup or drag action lifts it, and each further drag action moves it
 * with the pointer and asks OnItemDragging handlers which slot lies under it. A release drops it
 * into that slot or destroys it. Base entries do not move when picked up; they spawn a copy
 * through the scroller manager, and the copy is dragged instead. Outcomes are reported through
 * static events shared by all instances, so handlers receive the item as an argument.
 */
#region Using Directives

using System;

using Game.Controllers.Base;

using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Lib.Engine.Utils;

using UnityEngine;

using Game.Entity;

#endregion

namespace Game.UIControllers.TBar.Components
{
    /// <summary>
    /// Acts as both a keyboard handler and an NGUI action receiver; only OnInputChanged reacts, and
    /// the other input callbacks return false or do nothing.
    /// </summary>
    public class Item : SelectableMonoObject,
        IKeyboardEvent, IEvent
    {
        #region Item Creation / Destruction

        /// <summary>
        /// Holds the context path set by Init; the slot-bound overloads prefix it with a slash,
        /// while the others store it as given.
        /// </summary>
        public ContextPathComponent mContextPath;
        /// <summary>
        /// Slot types this item may be dropped on; both SlotCheck overloads loop over it, so it
        /// must be assigned before a drag reaches any slot.
        /// </summary>
        public TBarHelper.SLOT_TYPE[] mAcceptableDropSlots;
        public GameObject mItemPrefab;
        public UISprite mIcon;
        public UILabel mLabel;
        /// <summary>
        /// Icon tint while hovering a slot that passes SlotCheck; mNegativeSlotColor is used when
        /// the check fails.
        /// </summary>
        public Color mAcceptableSlotColor;
        public Color mNegativeSlotColor;
        public Color mProcessingItemColor;
        /// <summary>
        /// Applied to the icon and the label respectively by SetEnabled(false).
        /// </summary>
        public Color mDisabledItemColor;
        public Color mDisabledLabelColor;
        /// <summary>
        /// Played forward by PickUpTween and in reverse by DropTween, in both cases only while the
        /// item is enabled.
        /// </summary>
        public TweenScale mTween;
        public ContextAtlasAndSprite mContextIcon;
        /// <summary>
        /// Lets drags on the item scroll the manager's scroll view; Init turns it off when there is
        /// no scroll view to use or when the item is bound to a slot.
        /// </summary>
        public UIDragScrollView mDragScroller;

        /// <summary>
        /// Cleared by SetEnabled(false); while false, pickup, drag, drop and tweens do nothing, and
        /// only base items still report clicks.
        /// </summary>
        protected bool mEnabled = true;
        /// <summary>
        /// World-space pointer position from the previous drag step; each step moves the item by
        /// the difference from this value.
        /// </summary>
        protected Vector3 mLastViewSpacePosition;
        /// <summary>
        /// All child widgets, inactive ones included, cached in Awake; their depths are raised on
        /// pickup.
        /// </summary>
        protected UIWidget[] mWidgets;
        protected Transform mTrans;
        protected ITEM_STATE mState;
        protected ItemScrollerManager mManager;
        /// <summary>
        /// Icon and label colors captured in Awake, restored on drop, on leaving a slot and by
        /// SetEnabled(true).
        /// </summary>
        protected Color mDefaultColor;
        protected Color mDefaultLabelColor;

        protected BaseObjectController mController;
        /// <summary>
        /// Slot the item sits in, or null; a disabled slot blocks pickup, drag and drop, and blocks
        /// clicks for non-base items.
        /// </summary>
        protected ItemSlot mSlot;
        /// <summary>
        /// Set by the bool overloads of Init; when true, pickup spawns a dragged copy instead of
        /// moving this item.
        /// </summary>
        protected bool mBaseItem;

        private string mCurrentCategory = string.Empty;

        public BaseObjectController Controller
        {
            get { return mController; }
            set { mController = value; }
        }
        public string CurrentCategory
        {
            get { return mCurrentCategory; }
            set { mCurrentCategory = value; }
        }
        public Transform CachedTrans { get { return mTrans; } }
        public ItemScrollerManager Manager { get { return mManager; } }
        public ItemSlot Slot { get { return mSlot; } set { mSlot = value; } }

        #endregion

        #region MonoBehavoir Functions

        /// <summary>
        /// Registers with the input manager and caches the transform, widgets and starting colors;
        /// the defaults are read before any SetColour call, so later tints can be undone.
        /// </summary>
        private void Awake()
        {
            InputManager.Inst.RegisterNGUIForActions(this);

            mTrans = gameObject.transform;

            mWidgets = GetComponentsInChildren<UIWidget>(true);

            if (mIcon != null)
            {
                mDefaultColor = mIcon.color;
            }
            if (mLabel != null)
            {
                mDefaultLabelColor = mLabel.color;
            }
        }

        /// <summary>
        /// Unregisters from the input manager, pairing the registration made in Awake.
        /// </summary>
        protected virtual void OnDestroy()
        {
            InputManager.Inst.UnregisterNGUIForActions(this);
        }

        #endregion

        #region Item Functions

        /// <summary>
        /// Required by IEvent; press and end callbacks do nothing here.
        /// </summary>
        void IEvent.OnNGUIPress(Collider collider)
        {
        }

        void IEvent.OnNGUIEnd()
        {
        }

        /// <summary>
        /// Binds a controller as a scroller entry. The script id uses the controller's "type.type"
        /// context value, so CurrentContext must contain it. With both a drag scroller and a
        /// manager scroll view, the drag scroller is pointed at that view; otherwise the drag
        /// scroller is turned off.
        /// </summary>
        public virtual void Init(BaseObjectController item, ItemScrollerManager manager, bool bItem)
        {
            mController = item;
            mManager = manager;
            mContextPath.Path = item.FullContextStr;
            mBaseItem = bItem;
            gameObject.SetScriptId("item." + item.CurrentContext["type.type"]);

            if (mDragScroller != null && manager.mScroller != null)
            {
                mDragScroller.scrollView = manager.mScroller;
            }
            else if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }
        /// <summary>
        /// Binds a controller-backed item that already occupies fromSlot; mBaseItem is left
        /// unchanged and drag scrolling is always turned off.
        /// </summary>
        public virtual void Init(BaseObjectController item, ItemScrollerManager manager, ItemSlot fromSlot)
        {
            mController = item;
            mManager = manager;
            mSlot = fromSlot;
            mContextPath.Path = "/" + item.FullContextStr;
            gameObject.SetScriptId("item." + item.CurrentContext["type.type"]);

            if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }

        /// <summary>
        /// String-path variant for items without a controller; unlike the controller overload, the
        /// scroll view is wired only when bItem is true, so a non-base string item has drag
        /// scrolling turned off.
        /// </summary>
        public virtual void Init(string item, ItemScrollerManager manager, bool bItem)
        {
            mController = null;
            mManager = manager;
            mContextPath.Path = item;
            mBaseItem = bItem;
            gameObject.SetScriptId("item." + item);

            if (bItem && mDragScroller != null && manager.mScroller != null)
            {
                mDragScroller.scrollView = manager.mScroller;
            }
            else if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }
        /// <summary>
        /// String-path variant for an item placed in fromSlot; mBaseItem is left unchanged.
        /// </summary>
        public virtual void Init(string item, ItemScrollerManager manager, ItemSlot fromSlot)
        {
            mController = null;
            mManager = manager;
            mSlot = fromSlot;
            mContextPath.Path = "/" + item;
            gameObject.SetScriptId("item." + item);

            if (mDragScroller != null)
            {
                mDragScroller.enabled = false;
            }
        }
        
        /// <summary>
        /// Hides the object first, then notifies OnDisposing listeners. It clears the slot's
        /// occupant only if that occupant is still this item, so a slot already holding another
        /// item keeps it. The game object is destroyed last.
        /// </summary>
        public virtual void Dispose()
        {
            gameObject.SetActive(false);

            if (OnDisposing != null)
            {
                OnDisposing(this);
            }
            if (mSlot != null && mSlot.Occupied == this)
            {
                mSlot.Occupied = null;
            }

            NGUITools.Destroy(gameObject);
        }

        /// <summary>
        /// Raises OnRefresh for listeners; available to derived classes.
        /// </summary>
        protected void TriggerRefresh()
        {
            if (OnRefresh != null)
            {
                OnRefresh();
            }
        }

        /// <summary>
        /// Empty hook for derived classes.
        /// </summary>
        public virtual void RefreshItemState()
        {
        }

        public virtual void UpdateState(bool forceState)
        {
        }

        /// <summary>
        /// Records the flag and swaps the icon and label between the disabled colors and the
        /// defaults cached in Awake.
        /// </summary>
        public virtual void SetEnabled(bool enabled)
        {
            mEnabled = enabled;

            if (!enabled)
            {
                SetColour(mDisabledItemColor);
                SetLabelColour(mDisabledLabelColor);
            }
            else
            {
                SetColour(mDefaultColor);
                SetLabelColour(mDefaultLabelColor);
            }
        }

        #endregion

        #region Item Interaction

        /// <summary>
        /// Raises OnItemClicked with the current slot, which may be null. Base items always report
        /// the click; other items report it only when enabled and either unslotted or sitting in an
        /// enabled slot.
        /// </summary>
        public virtual void OnSelectItemSelected()
        {
            if (mBaseItem || (mEnabled && (mSlot == null || (mSlot != null && mSlot.enabled))))
            {
                if (OnItemClicked != null)
                {
                    OnItemClicked(this, mSlot);
                }
            }
        }

        /// <summary>
        /// Starts a drag. For a base item it asks the manager for a copy at the same local
        /// position, stops the list from scrolling, runs pickup on the copy and raises
        /// OnItemStartDrag with the copy and this item. For any other item it locks input to
        /// itself, reports leaving its slot, enters DRAGGING, records the pointer, reparents to the
        /// drag-drop root and lifts its widgets.
        /// </summary>
        public virtual void OnPickupItem()
        {
            if (mEnabled)
            {
                if (mSlot == null || (mSlot != null && mSlot.enabled))
                {
                    if (mBaseItem)
                    {
                        Vector3 oldPosition = transform.localPosition;

                        //duplicate the item
                        Item newestItem;

                        if(mController != null)
                        {
                            // Controller-backed items are copied from their controller; otherwise
                            // the context path is used.
                            newestItem = mManager.AddItemAndReturn(mController, mItemPrefab,
                                                               oldPosition, false);
                        }
                        else
                        {
                            newestItem = mManager.AddItemAndReturn(mContextPath.Path, mItemPrefab,
                                                               oldPosition, false);
                        }
                            
                        // A null copy from the manager ends the pickup with no further effect.
                        if (newestItem != null)
                        {
                            if (mDragScroller != null && mDragScroller.scrollView != null)
                            {
                                // Disabled so the list stays still while the copy moves;
                                // OnItemDrop sets a drag scroller's view back to enabled.
                                mDragScroller.scrollView.enabled = false;
                            }

                            if (mTrans != null)
                            {
                                newestItem.OnPickupItem();
                            }

                            if(OnItemStartDrag != null)
                            {
                                OnItemStartDrag(newestItem, this);
                            }
                        }
                    }
                    else
                    {
                        // Locks the input manager to this item; OnItemDrop releases the lock with
                        // UnlockMe.
                        InputManager.Inst.SetLocked(this);

                        if (mSlot != null && OnItemPickedUpFromSlot != null)
                        {
                            // Passes dropOnPickup as false; RemoveItemFromSlot raises the same
                            // event with true.
                            OnItemPickedUpFromSlot(this, mSlot, false);
                        }

                        mState = ITEM_STATE.DRAGGING;

                        // Converts the pointer at z 0; OnDragItem uses the same conversion, so the
                        // per-step deltas line up.
                        mLastViewSpacePosition = UICamera.mainCamera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0f));

                        // When a drag-drop root exists, the item is reparented to it so it is no
                        // longer under its slot or list while moving.
                        if (UIDragDropRoot.root != null)
                        {
                            mTrans.parent = UIDragDropRoot.root;
                        }

                        // Raises every cached widget's depth by 500 so the dragged item draws
                        // above its surroundings.
                        for (int i = 0; i < mWidgets.Length; ++i)
                        {
                            mWidgets[i].depth += 500;
                        }

                        // Tells NGUI that the parent changed so panels pick up the new hierarchy.
                        NGUITools.MarkParentAsChanged(gameObject);

                        PickUpTween();
                    }
                }
            }
        }

        /// <summary>
        /// Ends a drag. It clears hover on the last slot, restores colors, returns to NORMAL,
        /// unlocks input, leaves the manager's list and re-enables scrolling. If the slot
        /// underneath passes SlotCheck, the item is parented there at local zero,
        /// OnItemDroppedOnSlot fires and mSlot becomes that slot. Otherwise OnItemDroppedInvalid
        /// fires and the object is destroyed. OnItemStopDrag fires in both cases.
        /// </summary>
        public virtual void OnItemDrop()
        {
            if (mEnabled)
            {
                if (mSlot == null || (mSlot != null && mSlot.enabled))
                {
                    if (mCurrentCollision != null)
                    {
                        mCurrentCollision.stopHovering();
                    }

                    SetColour(mDefaultColor);
                    SetLabelColour(mDefaultLabelColor);

                    mState = ITEM_STATE.NORMAL;

                    InputManager.Inst.UnlockMe(this);

                    mManager.RemoveItemFromItemList(this);

                    if (mDragScroller != null && mDragScroller.scrollView != null)
                    {
                        mDragScroller.scrollView.enabled = true;
                    }

                    if (mCurrentCollision != null)
                    {
                        // SlotCheck reads mCurrentCollision, so this call must stay inside the
                        // null check.
                        if (SlotCheck())
                        {
                            mTrans.parent = mCurrentCollision.transform;

                            transform.localPosition = new Vector3(0f, 0f, 0f);

                            SortDepth(NGUITools.CalculateNextDepth(mCurrentCollision.gameObject));

                            DropItemOnSlot();

                            // Assigned after DropItemOnSlot, so handlers of that event still see
                            // the previous slot through Slot.
                            mSlot = mCurrentCollision;

                            if (mDragScroller != null)
                            {
                                mDragScroller.scrollView = null;
                            }
                        }
                        else
                        {
                            // The event fires before mSlot is cleared and the object is destroyed.
                            DropItemInvalid();
                            mSlot = null;
                            NGUITools.Destroy(gameObject);
                        }
                    }
                    else
                    {
                        DropItemInvalid();
                        mSlot = null;
                        NGUITools.Destroy(gameObject);
                    }

                    NGUITools.MarkParentAsChanged(gameObject);


                    if (OnItemStopDrag != null)
                    {
                        OnItemStopDrag(this);
                    }
                }
            }
        }

        public void SortDepth(int nextDepth)
        {
        }

        /// <summary>
        /// Raises OnItemDroppedOnSlot only while a slot is under the item.
        /// </summary>
        public void DropItemOnSlot()
        {
            if (OnItemDroppedOnSlot != null && mCurrentCollision != null)
            {
                OnItemDroppedOnSlot(this, mCurrentCollision);
            }
        }

        public void DropItemInvalid()
        {
            if (OnItemDroppedInvalid != null)
            {
                OnItemDroppedInvalid(this);
            }
        }

        /// <summary>
        /// Reports the item leaving its slot with dropOnPickup true; PickUpItemFromSlot raises the
        /// same event with false.
        /// </summary>
        public void RemoveItemFromSlot()
        {
            if (mSlot != null && OnItemPickedUpFromSlot != null)
            {
                OnItemPickedUpFromSlot(this, mSlot, true);
            }
        }

        public void PickUpItemFromSlot()
        {
            if (mSlot != null && OnItemPickedUpFromSlot != null)
            {
                OnItemPickedUpFromSlot(this, mSlot, false);
            }
        }

        /// <summary>
        /// Runs on each drag action. It picks the item up on the first call, then moves it by the
        /// pointer delta and updates the hovered slot. For example, a pointer moving from world (1,
        /// 2, 0) to (1.5, 2, 0) adds (0.5, 0, 0) to the item's position. A base item stays out of
        /// DRAGGING after OnPickupItem, so it skips the move.
        /// </summary>
        public virtual void OnDragItem()
        {
            if (mEnabled)
            {
                if (mSlot == null || (mSlot != null && mSlot.enabled))
                {
                    if (mState != ITEM_STATE.DRAGGING)
                    {
                        OnPickupItem();
                    }

                    if (mState == ITEM_STATE.DRAGGING)
                    {
                        Vector3 newViewSpacePosition = UICamera.mainCamera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0f));
                        Vector3 localMove = newViewSpacePosition - mLastViewSpacePosition;

                        ItemSlot newCollision = null;

                        // here we also check what location we are in
                        if (OnItemDragging != null)
                        {
                            // With several subscribers, only the last handler's returned slot is
                            // used.
                            newCollision = OnItemDragging(newViewSpacePosition, this);
                        }

                        if (newCollision != null)
                        {
                            // SlotCheck runs before mCurrentCollision is replaced, so it tests the
                            // old slot; hover on the old slot is cleared only when that slot would
                            // accept the item.
                            if (mCurrentCollision != null &&
                                mCurrentCollision != newCollision &&
                                SlotCheck())
                            {
                                mCurrentCollision.stopHovering();
                            }

                            mCurrentCollision = newCollision;

                            // Only acceptable slots are highlighted, while the icon tint shows the
                            // result either way.
                            if (SlotCheck())
                            {
                                mCurrentCollision.startHovering();
                            }

                            if (SlotCheck())
                            {
                                SetColour(mAcceptableSlotColor);
                            }
                            else
                            {
                                SetColour(mNegativeSlotColor);
                            }
                        }
                        else
                        {
                            // Over no slot: clears any hover and restores the default colors.
                            if (mCurrentCollision != null)
                            {
                                mCurrentCollision.stopHovering();
                            }

                            mCurrentCollision = null;

                            SetColour(mDefaultColor);
                            SetLabelColour(mDefaultLabelColor);
                        }

                        // Moves in world space by the same delta that the pointer moved.
                        transform.position = transform.position + localMove;

                        mLastViewSpacePosition = newViewSpacePosition;
                    }
                }
            }
        }

        protected void SetColour(Color c)
        {
            if (mIcon != null)
            {
                mIcon.color = c;
            }
        }
        protected void SetLabelColour(Color c)
        {
            if (mLabel != null)
            {
                mLabel.color = c;
            }
        }

        /// <summary>
        /// Tests mCurrentCollision and returns true when its type is in mAcceptableDropSlots, it is
        /// enabled and UICamera allows interaction with it. Callers must ensure mCurrentCollision
        /// is not null.
        /// </summary>
        private bool SlotCheck()
        {
            for (int i = 0; i < mAcceptableDropSlots.Length; ++i)
            {
                if (mAcceptableDropSlots[i] == mCurrentCollision.Type && mCurrentCollision.enabled && UICamera.CanInteractWith(mCurrentCollision.gameObject))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same type and enabled test to any slot, without the UICamera interaction
        /// check; it returns false for an empty accepted list.
        /// </summary>
        public bool SlotCheck( ItemSlot slot )
        {
            for (int i = 0; i < mAcceptableDropSlots.Length; ++i)
            {
                if (mAcceptableDropSlots[i] == slot.Type && slot.enabled)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Item Display

        /// <summary>
        /// The tween runs only for enabled items.
        /// </summary>
        public void PickUpTween()
        {
            if (mEnabled)
            {
                mTween.PlayForward();
            }
        }

        public void DropTween()
        {
            if (mEnabled)
            {
                mTween.PlayReverse();
            }
        }

        #endregion

        #region Input Processing
        /// <summary>
        /// This class itself only sets NORMAL and DRAGGING.
        /// </summary>
        public enum ITEM_STATE
        {
            NORMAL,
            SELECTED,
            DRAGGING
        }

        /// <summary>
        /// Each of these tests compares the action code with one fixed value.
        /// </summary>
        private bool IsInstantEquip(int action)
        {
            return action == 9;
        }
        private bool IsDoubleClick(int action)
        {
            return action == 11;
        }
        private bool IsSelect(int action)
        {
            return action == 10;
        }
        /// <summary>
        /// Also requires the pointer to be under 20 units from where it went down, so a press that
        /// has already travelled farther is not taken as a pickup.
        /// </summary>
        private bool IsPickUpItem(int action)
        {
            return action == 12 
                   && InputManager.Inst.GetDistanceFromDownPoint() < 20f;
        }
        private bool IsDragging(int action)
        {
            return action == 13;
        }

        // ignore all other input here
        public bool OnResize() { return false; }
        public bool OnDelay() { return false; }
        public bool OnEnter() { return false; }
        public bool OnLeave() { return false; }
        public void OnLockedUpdate() { }

        /// <summary>
        /// Dispatches an action by state. While dragging, drag or pickup actions move the item and
        /// a release drops it. Otherwise the first match wins, in this order: instant equip,
        /// pickup, double click (which also raises OnInstantEquipItem), then select, each logged as
        /// a UI click first. Returns true when the action was handled and false otherwise.
        /// </summary>
        public bool OnInputChanged(int action)
        {
            if (mState == ITEM_STATE.DRAGGING)
            {
                if (IsDragging(action) || IsPickUpItem(action))
                {
                    OnDragItem();
                    return true;
                }
                // Checked after the movement actions, so a drag action is never handled as a
                // release.
                if (InputManager.Inst.IsReleaseAction())
                {
                    OnItemDrop();
                    return true;
                }
            }
            else
            {
                if (IsInstantEquip(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(gameObject);
                    if (OnInstantEquipItem != null)
                    {
                        OnInstantEquipItem(this);
                    }
                    return true;
                }
                if (IsPickUpItem(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(gameObject);
                    OnPickupItem();
                    return true;
                }
                if (IsDoubleClick(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(gameObject);
                    if (OnInstantEquipItem != null)
                    {
                        OnInstantEquipItem(this);
                    }
                    return true;
                }
                if (IsSelect(action))
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(gameObject);
                    OnSelectItemSelected();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false and takes no action when the lock is lifted.
        /// </summary>
        public bool OnLockRemoved()
        {
            return false;
        }

        public void OnDown()
        {
        }

        public void OnMove()
        {
        }

        public void OnUp()
        {
        }
        
        public bool OnKeyDown(KeyboardEvent k)
        {
            return false;
        }

        public bool OnKeyUp(KeyboardEvent k)
        {
            return false;
        }


        #endregion

        #region Delegates / Events

        /// <summary>
        /// Handlers of OnItemDragging return the slot under the given world position, or null.
        /// </summary>
        public delegate void ItemClicked(Item item, ItemSlot slot);
        public delegate void InstantEquipItem(Item item);
        public delegate void ItemStartDrag(Item item, Item owner);
        public delegate void ItemStopDrag(Item item);
        public delegate void ItemPickedUpFromSlot(Item item, ItemSlot slot, bool dropOnPickup);
        public delegate ItemSlot ItemDragging(Vector3 pos, Item c);
        public delegate void ItemDroppedOnSlot(Item item, ItemSlot slot);
        public delegate void ItemDroppedInvalid(Item item);

        /// <summary>
        /// These events are static, so each subscriber receives them from every Item instance.
        /// </summary>
        public static event ItemStartDrag OnItemStartDrag;
        public static event ItemStopDrag OnItemStopDrag;
        public static event InstantEquipItem OnInstantEquipItem;
        public static event ItemClicked OnItemClicked;
        public static event ItemDragging OnItemDragging;
        public static event ItemDroppedOnSlot OnItemDroppedOnSlot;
        public static event ItemDroppedInvalid OnItemDroppedInvalid;
        public static event ItemPickedUpFromSlot OnItemPickedUpFromSlot;
        /// <summary>
        /// Per-instance event, raised by Dispose before the object is destroyed.
        /// </summary>
        public event Action<Item> OnDisposing;
        public event Action OnRefresh;

        #endregion

        /// <summary>
        /// Slot the pointer was last over while dragging; read by SlotCheck and on drop, and
        /// settable from outside through CurrentCollision.
        /// </summary>
        private ItemSlot mCurrentCollision;
        public ItemSlot CurrentCollision { get { return mCurrentCollision; } set { mCurrentCollision = value; } }
    }
}
