/*
 * Unity card for one ship in the combat HUD that the player can select, double-select or drag
 * between slots to move its ship into another group. Input arrives from InputManager through
 * IEvent.OnInputChanged. Picking a card up locks input to it, raises its widget depths by 500 and
 * reparents it under the drag root. Dragging moves it with the pointer while CombatCardManager
 * shifts the slots and detects a card underneath. Dropping regroups the ship, returns the card to
 * its slot and tweens it home. Group membership lives in CombatCardGroupManager and slots and tabs
 * in CombatCardManager, and Init must provide both before any drag. Update marks the card dead
 * once its health bar is empty.
 */
using Lib.Engine.Event;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Game.Entity;
using UnityEngine;
using System;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCard : MonoBehaviour, IKeyboardEvent, IEvent
    {
        /// <summary>
        /// NORMAL is idle. SELECTED is set by ToggleSelect or when a position tween finishes.
        /// DRAGGING lasts from pick-up until the drop.
        /// </summary>
        public enum CARD_STATE
        {
            NORMAL = 0,
            SELECTED,
            DRAGGING,
        }

        /// <summary>
        /// Records which end of its group's tab this card anchors. Each change through CardGroupPos
        /// is forwarded to CombatCardManager.UpdateTabAnchorsAdd, and CombatCardGroup treats NONE
        /// as anchoring both ends.
        /// </summary>
        public enum CARD_GROUP_POS
        {
            //A little misleading but the Left slot is the right most slot in left tab
            //and the right slot is the left most slot in right tab
            LEFT = 0,
            RIGHT,
            MIDDLE,
            NONE,
        }

        [SerializeField]
        private ContextPathComponent mContextPathComponent;
        [SerializeField]
        private UISprite mSelectedIndicator;
        [SerializeField]
        private UISprite mDead;
        [SerializeField]
        private UISprite mEscaped;

        [SerializeField]
        private UISprite mHealthBar;

        [SerializeField]
        private UISprite mHealthBarGroup;
        [SerializeField]
        private UISprite mShieldBarGroup;

        [SerializeField]
        private TweenPosition mPositionTween;
        [SerializeField]
        private bool mIsDraggable = true;

        [SerializeField]
        private UILabel mGroupLabel;

        private CARD_STATE mState;

        /// <summary>
        /// The pointer's world position at the previous drag step. Each step moves the card by the
        /// difference, so the card keeps its offset from the pointer.
        /// </summary>
        private Vector3 mLastViewSpacePosition;

        private int mShipIndex;
        private int mSlotIndex;

        private Transform mTrans;

        private EventDelegate mOnTweenFinished;

        /// <summary>
        /// World-space x bounds for this card's slot while dragging. They are used only when slot
        /// snapping is off.
        /// </summary>
        private float mMaxDragX;
        private float mMinDragX;

        private CombatCardGroupManager.GROUPS mGroup;

        private CombatCard.CARD_GROUP_POS mCardGroupPos = CARD_GROUP_POS.NONE;

        private CombatCardManager mCombatCardManager;
        private CombatCardGroupManager mGroupManager;

        private UIWidget[] mWidgets;

        /// <summary>
        /// The card under the pointer at the last drag step, or null. OnDropCard joins that card's
        /// group.
        /// </summary>
        private CombatCard mCurrentCollision;

        /// <summary>
        /// Set when the health bar empties or the ship escapes, and never cleared in this class. It
        /// blocks selection and both click events, but not pick-up and dragging.
        /// </summary>
        private bool mDeadFlag = false;

        // Subscribe to CombatCardClicked
        public delegate void OnCombatCardClicked(int shipIndex);
        /// <summary>
        /// The event is static, so every card raises the same event with its own ship index.
        /// </summary>
        public static event OnCombatCardClicked onCombatCardClicked;

        // Subscribe to CombatCardDoubleTap
        public delegate void OnCombatCardDoubleTap(int shipIndex);
        public static event OnCombatCardDoubleTap onCombatCardDoubleTap;


        #region IEvent implementation
        void IEvent.OnNGUIPress(Collider collider) { }
        void IEvent.OnNGUIEnd() { }
        bool IEvent.OnResize() { return false; }
        bool IEvent.OnDelay() { return false; }
        bool IEvent.OnEnter() { return false; }
        bool IEvent.OnLeave() { return false; }
        void IEvent.OnLockedUpdate() { }

        /// <summary>
        /// For a draggable card in DRAGGING state, drag and pick-up actions keep dragging and a
        /// release drops the card. Otherwise pick-up starts a drag, select-all double-selects,
        /// select selects, and a release drops the card only if it holds the input lock. A
        /// non-draggable card handles only the two select actions. The method returns true when the
        /// action was handled here.
        /// </summary>
        bool IEvent.OnInputChanged(int action)
        {
            if (mIsDraggable)
            {
                if (mState == CARD_STATE.DRAGGING)
                {
                    if (IsDragging(action) || IsPickUpCombatCard(action))
                    {
                        onDragCard();
                        return true;
                    }
                    else if (InputManager.Inst.IsReleaseAction()) 
                    {
                        OnDropCard();
                        return true; 
                    }
                }
                else
                {
                    if (IsPickUpCombatCard(action))
                    {
                        RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                        OnPickUpCard();
                        return true;
                    }
                    else if (IsSelectAllCombatCards(action) && !mDeadFlag)
                    {
                        RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                        LockSelect();
                        return true;
                    }
                    else if (IsSelectCombatCard(action) && !mDeadFlag)
                    {
                        RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                        OnCardSelect();
                        return true;     
                    }
                    else if (InputManager.Inst.LockedEvent == (IEvent)this && InputManager.Inst.IsReleaseAction())
                    {
                        OnDropCard();
                        return true; 
                    }
                }
            }
            else
            {
                if (IsSelectAllCombatCards(action) && !mDeadFlag)
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                    LockSelect();
                    return true;
                }
                else if (IsSelectCombatCard(action) && !mDeadFlag)
                {
                    RootView.Inst.LogUIElementClickAnalyticsEvent(this.gameObject);
                    OnCardSelect();
                    return true;
                }
            }
            return false;
        }

        bool IEvent.OnLockRemoved() { return false; }
        void IEvent.OnDown() { }
        void IEvent.OnMove() { }
        void IEvent.OnUp() { }

        #endregion

        public bool Draggable 
        { 
            get 
            {
                return mIsDraggable;
            }
            set 
            {
                mIsDraggable = value;
            }
        }

        public int ShipIndex
        {
            get
            {
                return mShipIndex;
            }
            set
            {
                mShipIndex = value;
            }
        }

        public int SlotIndex
        {
            get
            {
                return mSlotIndex;
            }
        }

        public CARD_GROUP_POS CardGroupPos
        {
            get
            {
                return mCardGroupPos;
            }
            // Every assignment, even of an unchanged value, asks the manager to reanchor the
            // group's tab on this slot.
            set
            {
                mCardGroupPos = value;
                if (mCombatCardManager != null)
                {
                    mCombatCardManager.UpdateTabAnchorsAdd(Group, SlotIndex, mCardGroupPos);
                }
            }
        }

        public float MaxDragX
        {
            set
            {
                mMaxDragX = value;
            }
        }

        public float MinDragX
        {
            set
            {
                mMinDragX = value;
            }
        }

        public bool IsDead
        {
            get
            {
                return mDeadFlag;
            }
        }

        public CombatCardGroupManager.GROUPS Group
        {
            get 
            {
                return mGroup;
            }
            set
            {
                mGroup = value;
                // Shows the group as a one-based number, so group 0 is labelled 1. The manager is
                // told only once Init has stored it.
                mGroupLabel.text = ((int)mGroup + 1).ToString();
                if (mCombatCardManager != null)
                {
                    mCombatCardManager.OnGroupChanged();
                }
            }
        }

        void Start()
        {
            // The drag-only setup below runs only if the card is draggable at Start, and the drag
            // code relies on the mTrans, mWidgets and tween hook set here.
            InputManager.Inst.RegisterNGUIForActions(this);
            if (mIsDraggable)
            {
                mTrans = gameObject.transform;
                // EventDelegate finds the callback by method name, so OnTweenFinished must keep
                // this exact name.
                mOnTweenFinished = new EventDelegate(this, "OnTweenFinished");
                mPositionTween.onFinished.Add(mOnTweenFinished);
                mWidgets = GetComponentsInChildren<UIWidget>(true);
            }
        }

        void OnDestroy()
        {
            // UnlockMe covers a card destroyed while it still holds the lock taken in
            // OnPickUpCard.
            InputManager.Inst.UnlockMe(this);
            InputManager.Inst.UnregisterNGUIForActions(this);
            if (mIsDraggable)
            {
                mPositionTween.onFinished.Remove(mOnTweenFinished);
            }
        }

        void Update()
        {
            // Polled every frame. A health bar at exactly zero marks the card dead once, shows the
            // dead sprite and clears the selection.
            if (mHealthBar.fillAmount == 0 && mDeadFlag == false)
            {
                NGUITools.SetActive(mDead.gameObject, true);
                mDeadFlag = true;
                mState = CARD_STATE.NORMAL;
                NGUITools.SetActive(mSelectedIndicator.gameObject, false);

            }
        }

        /// <summary>
        /// Blocks input the same way as death, but shows the escaped sprite and hides both bars.
        /// </summary>
        public void OnShipEscape()
        {
            NGUITools.SetActive(mEscaped.gameObject, true);
            NGUITools.SetActive(mHealthBarGroup.gameObject, false);
            NGUITools.SetActive(mShieldBarGroup.gameObject, false);
            mDeadFlag = true;
            mState = CARD_STATE.NORMAL;
            NGUITools.SetActive(mSelectedIndicator.gameObject, false);
        }


        public void Init(
            string contextPath,
            int shipIndex,
            int slotIndex,
            CombatCardGroupManager.GROUPS group,
            CombatCardManager c,
            CombatCardGroupManager groupManager)
        {
            mContextPathComponent.Path = contextPath;
            mShipIndex = shipIndex;
            mSlotIndex = slotIndex;
            // Group is set through the property so the label updates. Because mCombatCardManager
            // is assigned afterwards, OnGroupChanged is not called during the first Init.
            Group = group;
            mCombatCardManager = c;
            mGroupManager = groupManager;
        }

        public void TweenToNewPosition(Vector3 newPos)
        {
            // Restarts the tween from the card's current local position.
            mPositionTween.ResetToBeginning();
            mPositionTween.from = transform.localPosition;
            mPositionTween.to = newPos;
            mPositionTween.PlayForward();
        }

        // ############## private functions ###############
        private void OnTweenFinished()
        {
            // Runs through the EventDelegate when a position tween completes, including the return
            // to the slot started by OnDropCard.
            mState = CARD_STATE.SELECTED;
        }

        public void ToggleSelect(bool selected)
        {
            if (selected)
            {
                mState = CARD_STATE.SELECTED;
            }
            else
            {
                mState = CARD_STATE.NORMAL;
            }

            NGUITools.SetActive(mSelectedIndicator.gameObject, selected);
        }

        public void OnCardSelect()
        {
            // There is at least one listen for this delegate
            if (onCombatCardClicked != null && !mDeadFlag)
            {
                // Invoke all the subscribers event.
                onCombatCardClicked(mShipIndex);
            }
        }

        /// <summary>
        /// Removes the ship from the old group and adds it to the new one, passing each manager
        /// result to EnableTabsInGroup. mGroup must still hold the old group during the removal, so
        /// Group is reassigned only between the two calls.
        /// </summary>
        public void RemoveAndAddShipFromToGroup(CombatCardGroupManager.GROUPS g)
        {
            bool removeTab = mGroupManager.RemoveShipFromGroup(mGroup, mShipIndex);
            mCombatCardManager.EnableTabsInGroup(mGroup, removeTab);
            removeTab = mGroupManager.AddShipToGroup(g, mShipIndex);
            Group = g;
            mCombatCardManager.EnableTabsInGroup(mGroup, removeTab);
        }

        /// <summary>
        /// Used at pick-up when the group has other members. The tab anchor is released first,
        /// while the count still includes this ship; then the ship leaves its group and joins an
        /// empty one if one is free. On joining, the new group's tab is enabled, the card anchors
        /// both ends, and the group is flagged as dragged.
        /// </summary>
        public void RemoveShipFromGroupAddToEmpty()
        {
            RemoveShipFromGroupTab();
            bool removeTab = mGroupManager.RemoveShipFromGroup(mGroup, mShipIndex);
            mCombatCardManager.EnableTabsInGroup(mGroup, removeTab);
            CombatCardGroupManager.GROUPS groupToAdd = mGroupManager.AddToEmptyGroup(mShipIndex);
            if (groupToAdd != CombatCardGroupManager.GROUPS.NONE)
            {
                Group = groupToAdd;
                mCombatCardManager.EnableTabsInGroup(mGroup, true);
                CardGroupPos = CARD_GROUP_POS.NONE;
                if (mState == CARD_STATE.DRAGGING)
                {
                    mCombatCardManager.DraggingCard(mGroup, true);
                }
            }
        }

        private void RemoveShipFromGroupTab()
        {
            // Reanchors only when other members remain in the group, and the count is read before
            // the ship is removed.
            if (mGroupManager.GetNumberInGroup(mGroup) > 1)
            {
                mCombatCardManager.UpdateTabAnchorsRemove(Group, mSlotIndex, CardGroupPos);
            }
        }

        private void OnDropCard()
        {
            mCombatCardManager.IsDragging = false;
            InputManager.Inst.UnlockMe(this);
            // Placing the slot comes first. The returned group is used only when no card is under
            // the pointer.
            CombatCardGroupManager.GROUPS groupToDropTo = mCombatCardManager.SetDroppedCardSlotPosition(mSlotIndex);
            // Dropping on a card joins that card's group and sets the tab ends. If the target was
            // alone (NONE), the two cards take opposite ends, with this card's side from
            // GetGroupRelativeCardPos. If the target is in the middle, this card is also middle.
            // Otherwise this card's position is computed and, unless it is middle, the target's
            // end is recomputed relative to this slot.
            if (mCurrentCollision != null)
            {
                RemoveAndAddShipFromToGroup(mCurrentCollision.Group);
                if (mCurrentCollision.CardGroupPos == CARD_GROUP_POS.NONE)
                {
                    CardGroupPos = mCombatCardManager.GetGroupRelativeCardPos(Group, SlotIndex, mCurrentCollision.SlotIndex);
                    if (CardGroupPos == CARD_GROUP_POS.LEFT)
                    {
                        //Being bounced between slots in different tabs
                        mCurrentCollision.CardGroupPos = CARD_GROUP_POS.RIGHT;
                    }
                    else
                    {
                        mCurrentCollision.CardGroupPos = CARD_GROUP_POS.LEFT;
                    }
                }
                else if (mCurrentCollision.CardGroupPos == CARD_GROUP_POS.MIDDLE)
                {
                    CardGroupPos = CARD_GROUP_POS.MIDDLE;
                }
                else
                {
                    CardGroupPos = mCombatCardManager.GetGroupRelativeCardPos(Group, SlotIndex, mCurrentCollision.SlotIndex);
                    if (CardGroupPos != CARD_GROUP_POS.MIDDLE)
                    {
                        mCurrentCollision.CardGroupPos = mCombatCardManager.GetGroupRelativeCardPos(mCurrentCollision.Group, mCurrentCollision.SlotIndex, SlotIndex);
                    }
                }
            }
            else if (groupToDropTo != CombatCardGroupManager.GROUPS.NONE)
            { 
                RemoveAndAddShipFromToGroup(groupToDropTo);
                CardGroupPos = CARD_GROUP_POS.MIDDLE;
            }
            else
            {
                if (CardGroupPos != CARD_GROUP_POS.NONE)
                {
                    CardGroupPos = CARD_GROUP_POS.NONE;
                }
            }
            // Moves the card from the drag root back under its slot, undoes the depth raise and
            // tweens it to the slot's origin.
            mTrans.parent = mCombatCardManager.GetSlotTransform(mSlotIndex);
            // Only the first widget is checked to see whether the +500 raise from OnPickUpCard is
            // still applied, so the depths are never lowered twice.
            if (mWidgets[0].depth > 500)
            {
                for (int i = 0; i < mWidgets.Length; i++)
                {
                    mWidgets[i].depth = mWidgets[i].depth - 500;
                }
            }
            NGUITools.MarkParentAsChanged(gameObject);
            TweenToNewPosition(new Vector3(0, 0, 0));
            mCombatCardManager.DraggingCard(mGroup, false);
            mState = CARD_STATE.NORMAL;
        }

        private void OnPickUpCard()
        {
            if (mPositionTween.enabled)
            {
                //Clicking very fast could make the slot get lost; stopping the running tween prevents that
                mPositionTween.enabled = false;
            }
            mCombatCardManager.IsDragging = true;
            InputManager.Inst.SetLocked(this);
            mState = CARD_STATE.DRAGGING;
            // Stores the pointer's world position so the first drag step moves by the pointer's
            // motion since pick-up.
            mLastViewSpacePosition = UICamera.mainCamera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0));
            // A card in a shared group is split into an empty group at pick-up. A card alone in
            // its group keeps the group and just flags it as dragged. The state is already
            // DRAGGING here, so the split also flags the new group.
            if (mGroupManager.GetNumberInGroup(mGroup) > 1)
            {
                RemoveShipFromGroupAddToEmpty();
            }
            else
            {
                mCombatCardManager.DraggingCard(mGroup, true);
            }
            if (UIDragDropRoot.root != null)
            {
                mTrans.parent = UIDragDropRoot.root;
            }
            // Raising every widget by 500 draws the dragged card above the others, and OnDropCard
            // subtracts the same amount.
            for (int i = 0; i < mWidgets.Length; i++)
            {
                mWidgets[i].depth = mWidgets[i].depth + 500;
            }
            NGUITools.MarkParentAsChanged(gameObject);
        }

        /// <summary>
        /// Each drag step moves the card by the pointer delta and records the card under the
        /// pointer. When snapping is off, it also moves this card's slot within the drag bounds. It
        /// then lets the manager shift the other slots and refreshes card positions for every
        /// group.
        /// </summary>
        public void onDragCard()
        {
            if (mState != CARD_STATE.DRAGGING)
            {
                OnPickUpCard();
            }

            if (mState == CARD_STATE.DRAGGING)
            {
                Vector3 currentViewSpacePosition = UICamera.mainCamera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, 0));

                var delta = currentViewSpacePosition - mLastViewSpacePosition;
                if (mCombatCardManager.mCardFixedY)
                {
                    delta.y = 0;
                }
                transform.position += delta;

                mLastViewSpacePosition = currentViewSpacePosition;

                // With a fixed y, the collision test uses the card's own y, so only the pointer's
                // x position matters.
                if (mCombatCardManager.mCardFixedY)
                {
                    currentViewSpacePosition.y = transform.position.y;
                }

                CombatCard c = mCombatCardManager.CollideWithCard(currentViewSpacePosition, this);

                if (c != null)
                {
                    mCurrentCollision = c;
                }
                else
                {
                    mCurrentCollision = null;
                }

                // So frame by frame function based on where the card is, could use this for input based
                // selection view card not allowed to go out of bounds
                if (!mCombatCardManager.mCardSlotSnap)
                {
                    Transform slotPos = mCombatCardManager.GetSlotTransform(mSlotIndex);
                    float y = slotPos.position.y;
                    float originalSlotPosition = slotPos.position.x;

                    // Example: with bounds -2 to 2 and the pointer at 3, the slot moves to 2. Once
                    // the slot is at 2, moving further right makes no further call.
                    if (currentViewSpacePosition.x >= mMinDragX && currentViewSpacePosition.x <= mMaxDragX)
                    {
                        mCombatCardManager.SetSlotPosition(mSlotIndex, new Vector3(currentViewSpacePosition.x, y, 0));
                    }
                    else if (currentViewSpacePosition.x < mMinDragX && originalSlotPosition != mMinDragX)
                    {
                        mCombatCardManager.SetSlotPosition(mSlotIndex, new Vector3(mMinDragX, y, 0));
                    }
                    else if (currentViewSpacePosition.x > mMaxDragX && originalSlotPosition != mMaxDragX)
                    {
                        mCombatCardManager.SetSlotPosition(mSlotIndex, new Vector3(mMaxDragX, y, 0));
                    }
                }

                mCombatCardManager.ShiftSlots(mSlotIndex, currentViewSpacePosition);

                // Refreshes every group index below GROUPS.COUNT after the slots shift.
                for (int i = 0; i < (int)CombatCardGroupManager.GROUPS.COUNT; i++)
                {
                    mCombatCardManager.UpdateCardPositionOnGroup(i);
                }
            }
        }

        /// <summary>
        /// Raised by the select-all action, passing this card's ship index to onCombatCardDoubleTap
        /// subscribers.
        /// </summary>
        private void LockSelect()
        {
            if (onCombatCardDoubleTap != null && !mDeadFlag)
            {
                onCombatCardDoubleTap(mShipIndex);
            }
        }

        /// <summary>
        /// Each helper compares the raw action with one GameInputMap action type.
        /// </summary>
        private bool IsSelectCombatCard(int action)
        {
            return action == (int)GameInputMap.ACTION_TYPE.SelectCombatCard;
        }

        private bool IsSelectAllCombatCards(int action)
        {
            return action == (int)GameInputMap.ACTION_TYPE.SelectAllCombatCards;
        }

        private bool IsPickUpCombatCard(int action)
        {
            return action == (int)GameInputMap.ACTION_TYPE.PickUpCombatCard;
        }

        private bool IsDragging(int action)
        {
            return action == (int)GameInputMap.ACTION_TYPE.DragCombatCard;
        }

        #region IKeyboardEvent implementation

        /// <summary>
        /// Keyboard input is not handled, so both methods return false.
        /// </summary>
        public bool OnKeyDown(KeyboardEvent k) { return false; }
        public bool OnKeyUp(KeyboardEvent k) { return false; }

        #endregion
    }
}
