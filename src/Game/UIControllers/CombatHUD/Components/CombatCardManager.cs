/*
 * Builds and drives the row of ship cards: Start makes one card per player ship, card j for ship j
 * in slot j, seeds groups from each ship's stored group and hooks card, tab and view events. Each
 * slot's Order picks which recorded home position it tweens to, and GetOrderedCardList and
 * SetCardsToThisOrder translate between row order and slots. Dragging reorders slots through
 * CollideWithCard and ShiftSlots; drops and group edits keep each group's cards adjacent via
 * AdjustOrder and mark group ends for tab anchoring. Selection flows both ways between cards and
 * view ships, and OnGroupChanged copies groups back to ship controllers.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Engine.Graphics;
using Game.Controllers;
using Game.Controllers.Combat;
using Game.Entity;
using Game.Entity.Combat;
using Lib.Core.Utils;
using System.Linq;
using Lib.Engine;
using Lib.Core;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardManager : MonoBehaviour
    {

        /// <summary>
        /// Instantiated once per player ship, as a child of that ship's slot.
        /// </summary>
        public GameObject mCombatCardPrefab;
        public UITable mLayoutTable;
        public CombatCardGroupManager mCombatCardGroups;
        /// <summary>
        /// If left empty, Start fills it from child CombatCardSlot components; only slots 0 to
        /// mMaxSlotIndex ever hold cards.
        /// </summary>
        public CombatCardSlot[] mSlots;

        //whether ships will be evenly spaced or will be snapped to slots
        public bool mCardSlotSnap = false;

        //whether ships can only be dragged horizontally
        public bool mCardFixedY = false;

        CombatController mCombatController;
        CombatView mCombatView;
        List<CombatShipController> mPlayerShips;
        /// <summary>
        /// Home local position of each slot as captured in Start, indexed by order: a slot whose
        /// Order is n tweens to mSlotPositions[n].
        /// </summary>
        List<Vector3> mSlotPositions;
        List<int> mSelectedCards;
        /// <summary>
        /// One card per player ship; card j was created with ship index j and slot index j, so list
        /// index, ship index and slot index are used interchangeably.
        /// </summary>
        List<CombatCard> mCombatCards;

        bool mIsDragging = false;
        public bool IsDragging
        {
            get
            {
                return mIsDragging;
            }
            // Starting a drag switches every enabled group tab to re-anchor each update so it
            // follows moving cards; clearing the flag changes nothing here, and the tabs go back
            // to anchor-on-enable in OnSlotCardTweenFinished.
            set
            {
                mIsDragging = value;
                for(int j = 0, jLength = mCombatCardGroups.mTabs.Length; j < jLength; ++j)
                {
                    if(mCombatCardGroups.mTabs[j].enabled && mIsDragging)
                    {
                        mCombatCardGroups.mTabs[j].SetAnchorOnUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Skipped while a drag is in progress so the tabs keep following the dragged card.
        /// </summary>
        void SetTabsAnchorOnEnable()
        {
            if(!mIsDragging)
            {
                for (int j = 0, jLength = mCombatCardGroups.mTabs.Length; j < jLength; ++j)
                {
                    if (mCombatCardGroups.mTabs[j].enabled)
                    {
                        mCombatCardGroups.mTabs[j].SetAnchorOnEnable();
                    }
                }
            }
        }
        /// <summary>
        /// Group of the most recent card selection; ShiftShipSelection steps away from this group,
        /// and it starts as NONE.
        /// </summary>
        CombatCardGroupManager.GROUPS mPreviousSelectionsGroup = CombatCardGroupManager.GROUPS.NONE;
        /// <summary>
        /// Index of the last slot holding a card (player ship count minus one); order and slot
        /// searches stop here.
        /// </summary>
        int mMaxSlotIndex;

        /// <summary>
        /// Left-to-right place of a slot in the row; the values 0 to 5 double as indices into
        /// mSlotPositions and into the ordered card list.
        /// </summary>
        public enum CARD_ORDER
        {
            FIRST,
            SECOND,
            THIRD,
            FOURTH,
            FIFTH,
            SIXTH,
            NONE
        }

        /// <summary>
        /// Order of the most recently selected card; starts at FIRST.
        /// </summary>
        CARD_ORDER mCurrentSelected;

        void Start()
        {
            mSlotPositions = new List<Vector3>();
            mSelectedCards = new List<int>();
            mCombatCards = new List<CombatCard>();

            // The table is switched off; from here on slot placement comes from each slot's Order
            // and its tween.
            mLayoutTable.enabled = false;

            if (Singleton<RootView>.Inst.CurrentView is CombatView)
            {
                mCombatView = Singleton<RootView>.Inst.CurrentView as CombatView;
            }

            Singleton<RootView>.Inst.SetHUDInCombatMode(true);
            if (Singleton<RootView>.Inst.CurrentController is CombatController)
            {
                mCombatController = Singleton<RootView>.Inst.CurrentController as CombatController;
                // Registers this instance on CombatView's static field.
                CombatView.combatCardManager = this;

                mPlayerShips = new List<CombatShipController>();
                List<CombatShipController> ships = mCombatController.Ships;
                foreach(CombatShipController cscr in ships)
                {
                    if(cscr.IsPlayerShip())
                    {
                        mPlayerShips.Add(cscr);
                    }
                }

                // With no player ships nothing is built, mCombatCards stays empty and the closing
                // OnGroupChanged call does nothing.
                if(mPlayerShips.Count != 0)
                {
                    if(mSlots == null || mSlots.Length == 0)
                    {
                        mSlots = GetComponentsInChildren<CombatCardSlot>();
                    }

                    // Captured before any tween runs, and slot n starts with Order n, so entry n
                    // becomes the home position of order n.
                    foreach(CombatCardSlot slot in mSlots)
                    {
                        mSlotPositions.Add(slot.transform.localPosition);
                    }

                    for (int j = 0, jLength = mSlots.Length; j < jLength; ++j)
                    {
                        //if there is a ship, then add a new card to the slot
                        if(j < mPlayerShips.Count)
                        {
                            GameObject cardGameObject = NGUITools.AddChild(mSlots[j].gameObject, mCombatCardPrefab);
                            CombatCard card = cardGameObject.GetComponent<CombatCard>();
                            if (card != null)
                            {
                                CombatShipController cscr = mPlayerShips[j];
                                // A ship with a negative GroupIndex starts in the group numbered
                                // after its slot, e.g. the third ship goes to group index 2.
                                int groupIndex = cscr.GroupIndex >= 0 ? cscr.GroupIndex : j;
                                // The ship's context string is passed without its
                                // "instances.combat." prefix.
                                card.Init(cscr.FullContextStr.Replace("instances.combat.", string.Empty), j, j, (CombatCardGroupManager.GROUPS)groupIndex, this, mCombatCardGroups);//each slot, group numbers at first are the slot numbers
                                mCombatCardGroups.AddShipToGroup((CombatCardGroupManager.GROUPS)groupIndex, j);
                                mSlots[j].Order = (CARD_ORDER)j;
                                mCombatCards.Add(card);

                                // Removing before adding keeps one subscription per handler even
                                // though this runs once per card.
                                CombatView.onShipSelectedInScene -= ToggleSelectShip;
                                CombatView.OnShipEscaped -= HandleOnShipEscaped;
                                CombatView.onShipSelectedInScene += ToggleSelectShip;
                                CombatView.OnShipEscaped += HandleOnShipEscaped;

                                if (Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == GfxQualitySettings.DeviceType.Tablet)
                                {
                                    card.Draggable = true;
                                }
                            }
                        }
                        else//else we have groups wiht nothing in them
                        {
                            // Slots beyond the ship count get no card, and the tab of the group
                            // with the same index is hidden.
                            mCombatCardGroups.EnableTabForGroup((CombatCardGroupManager.GROUPS)j, false);
                        }

                    }

                    // Group numbers here are 1-based: 1 to 6 map to group indices 0 to 5, and each
                    // call marks its group's end cards and anchors that group's tab.
                    for(int j = 0; j < 6; j ++)
                    {
                        UpdateCardPositionOnGroup(j + 1);
                    }
                    // Pulls each group's cards next to each other; the returned ship indices are
                    // used as card indices, valid because card j belongs to ship j.
                    for (int j = 0; j < 6; j++)
                    {
                        List<int> shipIndices = mCombatCardGroups.GetShipsInGroupList((CombatCardGroupManager.GROUPS)j);
                        foreach(int i in shipIndices)
                        {
                            AdjustOrder(mCombatCards[i].Group, mCombatCards[i]);
                        }
                    }

                    mCombatCardGroups.MaxGroups = (mPlayerShips.Count - 1);

                    mMaxSlotIndex = (mPlayerShips.Count - 1);

                    // The drag range runs in world x from the first slot to the last occupied one,
                    // e.g. with three ships cards move between slot 0 and slot 2.
                    float minDragX =  mSlots[0].gameObject.transform.position.x;
                    float maxDragX =  mSlots[mMaxSlotIndex].gameObject.transform.position.x;

                    for (int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
                    {
                        mCombatCards[j].MaxDragX = maxDragX;
                        mCombatCards[j].MinDragX = minDragX;
                    }
                    // These static events are removed again in OnDestroy.
                    CombatCard.onCombatCardClicked += SelectSingleShip;
                    CombatCard.onCombatCardDoubleTap += SelectAndCenterOnShip;
                    CombatCardGroupTab.onCombatCardTabClicked += SelectAllShipsInGroup;
                }
            }
            // Pushes card groups to the ship controllers; with no cards it is a no-op.
            OnGroupChanged();
        }

        /// <summary>
        /// The ship index from GetShipCardIndex is used directly as a card index; ships outside the
        /// player list give -1 and are ignored.
        /// </summary>
        void HandleOnShipEscaped(Ship ship)
        {
            int cardIndex = GetShipCardIndex(ship);

            if (cardIndex == -1)
                return;

            mCombatCards[cardIndex].OnShipEscape();
        }

        /// <summary>
        /// Detaches every static event handler hooked in Start so the static events no longer call
        /// into this destroyed component.
        /// </summary>
        void OnDestroy()
        {
            CombatCard.onCombatCardClicked -= SelectSingleShip;
            CombatCard.onCombatCardDoubleTap -= SelectAndCenterOnShip;
            CombatCardGroupTab.onCombatCardTabClicked -= SelectAllShipsInGroup;
            CombatView.onShipSelectedInScene -= ToggleSelectShip;
            CombatView.OnShipEscaped -= HandleOnShipEscaped;
        }

        /// <summary>
        /// Marks the card of a ship index and records its slot's order and group as the starting
        /// point for ShiftShipSelection; index is also read as a card index, relying on card j
        /// holding ship j.
        /// </summary>
        void ToggleSelectCardByShipIndex(int index, bool select)
        {
            for(int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                if(mCombatCards[j].ShipIndex == index)
                {
                    mCombatCards[j].ToggleSelect(select);
                    mCurrentSelected = mSlots[mCombatCards[index].SlotIndex].Order;
                    mPreviousSelectionsGroup = mCombatCards[index].Group;
                    return;
                }
            }
        }
        
        /// <summary>
        /// Returns the first other card whose centre lies inside the dragged card's rectangle at
        /// pos; both rectangles use the dragged card's collider size with the transform position as
        /// their minimum corner. E.g. size 2x3 at pos (0,0) and another card at (0.5,0.5): its
        /// centre (1.5,2) lies inside, so that card is returned.
        /// </summary>
        public CombatCard CollideWithCard(Vector3 pos, CombatCard c) 
        {
            if (mCombatCards[0] != null)
            {
                Vector3 dimensions = c.collider.bounds.size;
                Rect card = new Rect(pos.x, pos.y, dimensions.x, dimensions.y);
                for(int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
                {
                    if (mCombatCards[j].gameObject ==  c.gameObject)
                    {
                        continue;
                    }
                    //Check if the other card is overlapping our card.
                    Vector3 pos2 = mCombatCards[j].transform.position;
                    Rect rect2 = new Rect(pos2.x, pos2.y, dimensions.x, dimensions.y);
                    if (card.Contains(rect2.center))
                    {
                        return mCombatCards[j];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reorders slots live during a drag: slotIndex is the dragged card's slot and cardPos its
        /// world position.
        /// </summary>
        public void ShiftSlots(int slotIndex, Vector3 cardPos)
        {
            if (mSlots != null)
            {
                //Keep track of these values so we can determine which slot the card is overlapping.
                CombatCardSlot currentSlot = mSlots[slotIndex];
                UIWidget widget = currentSlot.GetComponent<UIWidget>();
                Vector3 slotPosition = currentSlot.transform.position;
                // Only the card's x is used; y comes from its slot, so a vertical drag offset does
                // not affect the overlap test.
                Rect rect1 = new Rect(cardPos.x, slotPosition.y, widget.width, widget.height);

                // Only occupied slots 0 to mMaxSlotIndex are tested.
                for (int j = 0, jLength = mMaxSlotIndex; j <= jLength; ++j)
                {
                    //we are checking all other card slots, not this one
                    if (j == slotIndex)
                    {
                        continue;
                    }
                    Vector3 otherSlotPos = mSlots[j].transform.position;
                    Rect rect2 = new Rect(otherSlotPos.x, otherSlotPos.y, widget.width, widget.height);

                    //Before we update, we need to make sure the new cardPos is actually overlapping
                    //with another Slot.
                    if (rect1.Overlaps(rect2))
                    {
                        //First, figure out which slot this current slot is overlapping, and
                        //check whether we are moving to the left or right
                        if ((currentSlot.Order > mSlots[j].Order && cardPos.x <= otherSlotPos.x) ||
                           (currentSlot.Order < mSlots[j].Order && cardPos.x >= otherSlotPos.x))
                        {
                            //cache the old values
                            int currentOrder = (int)currentSlot.Order;
 
                            //order of the slot getting switched - current order
                            int orderDifference = (int)currentSlot.Order - (int)mSlots[j].Order;

                            // A shift happens only once the card passes the other slot toward it.
                            // The dragged slot takes the other slot's order, and every slot
                            // between moves one step toward the gap. E.g. order 3 dragged onto
                            // order 1: difference 2; dragged gets 1, the loop moves order 2 to 3,
                            // and the other slot gets 3-(2-1)=2. Dragging 1 onto 3 mirrors this;
                            // for adjacent slots the loop is skipped and the pair swaps.
                            mSlots[slotIndex].Order = mSlots[j].Order;
 
                            //update all the slots in between the end points
                            for(int k = 0, kLength = Mathf.Abs(orderDifference) - 1; k < kLength; ++k)
                            {
                                // The card index from GetCardIndexBySlotOrder is used as a slot
                                // index, which holds because card j lives in slot j; the dragged
                                // slot already carries its new order, so the orders searched here
                                // are still unique.
                                int updateCardIndex = GetCardIndexBySlotOrder((CARD_ORDER)(orderDifference > 0 ? currentOrder - (k+1) : currentOrder + (k+1)));
                                int updateNewSlotIndex = orderDifference > 0 ? currentOrder - k : currentOrder+k;
                                mSlots[updateCardIndex].Order = (CARD_ORDER)updateNewSlotIndex;
                                mSlots[updateCardIndex].TweenToNewPositionFrom(mSlots[updateCardIndex].transform.localPosition,
                                                                mSlotPositions[updateNewSlotIndex]);
                            }

                            int otherSlotIndex = orderDifference > 0 ? currentOrder - (orderDifference - 1): currentOrder - (orderDifference + 1);
                            mSlots[j].Order = (CARD_ORDER)otherSlotIndex;
                            mSlots[j].TweenToNewPositionFrom(mSlots[j].transform.localPosition,
                                                        mSlotPositions[otherSlotIndex]);
                            // Without snapping the dragged slot stays where the drag left it and
                            // only the displaced slots move home.
                            if (mCardSlotSnap)
                            {
                                currentOrder = (int)mSlots[slotIndex].Order;
                                mSlots[slotIndex].TweenToNewPositionFrom(mSlots[slotIndex].transform.localPosition,
                                                            mSlotPositions[currentOrder]);
                            }

                            // At most one shift per call; further moves come from later calls
                            // during the drag.
                            return;
                        }
                    }
                }
            }
        }

        public void SetSlotPosition(int index, Vector3 position)
        {
            mSlots[index].transform.position = position;
        }

        public Transform GetSlotTransform(int index)
        {
            return mSlots[index].transform;
        }

        /// <summary>
        /// Decides which end of group the card at currentSlotIndex forms next to the card at
        /// colliderSlotIndex. Right of the collider it becomes RIGHT unless the card at order+1 is
        /// already in group, which makes it MIDDLE; otherwise it becomes LEFT unless the card at
        /// order-1 is in group.
        /// </summary>
        public CombatCard.CARD_GROUP_POS GetGroupRelativeCardPos(CombatCardGroupManager.GROUPS group, int currentSlotIndex, int colliderSlotIndex)
        {
            int order = (int)mSlots[currentSlotIndex].Order;
            int cardIndex = -1;
            bool groupTest = false;
            if (mSlots[currentSlotIndex].Order > mSlots[colliderSlotIndex].Order)
            {
                // order+1 is looked up only while it is an occupied order, since MaxGroups equals
                // player ship count minus one.
                if (order < mCombatCardGroups.MaxGroups)
                {
                    cardIndex = GetCardIndexBySlotOrder((CARD_ORDER)(order + 1));
                    if (cardIndex != -1 &&
                       mCombatCards[cardIndex].Group == group)
                    {
                        groupTest = true;
                    }

                }
                if (groupTest)
                {
                    return CombatCard.CARD_GROUP_POS.MIDDLE;
                }
                return CombatCard.CARD_GROUP_POS.RIGHT;
            }
            else
            {
                if ((int)mSlots[currentSlotIndex].Order > 0)
                {
                    cardIndex = GetCardIndexBySlotOrder((CARD_ORDER)(order - 1));
                    if (cardIndex != -1 &&
                       mCombatCards[cardIndex].Group == group)
                    {
                        groupTest = true;
                    }
                }
                if (groupTest)
                {
                    return CombatCard.CARD_GROUP_POS.MIDDLE;
                }
                return CombatCard.CARD_GROUP_POS.LEFT;
            }
        }
        
        public void UpdateTabAnchorsAdd(CombatCardGroupManager.GROUPS group, int slot, CombatCard.CARD_GROUP_POS pos)
        {
            mCombatCardGroups.UpdateTabAnchors(group, mSlots[slot].transform, pos);
        }
        
        /// <summary>
        /// When an end card of group leaves, its neighbour in the same group inherits that end; a
        /// MIDDLE card leaving changes no ends.
        /// </summary>
        public void UpdateTabAnchorsRemove(CombatCardGroupManager.GROUPS group, int slot, CombatCard.CARD_GROUP_POS pos)
        {
            if (pos == CombatCard.CARD_GROUP_POS.MIDDLE)
            {
                return;
            }

            int numbeInGroup = mCombatCardGroups.GetNumberInGroup(group);

            //First check previous slot.
            int order = (int)mSlots[slot].Order;
            int cardIndex = -1;
            if ((slot <= mMaxSlotIndex) && (slot > 0))
            {
                cardIndex = GetCardIndexBySlotOrder((CARD_ORDER)(order - 1));
                if (cardIndex != -1 && mCombatCards[cardIndex].Group == group)
                {
                    // With more than two members the neighbour takes pos, otherwise it gets NONE.
                    // E.g. a group at orders 2, 3, 4 losing its LEFT card at 2: the card at 3
                    // becomes LEFT; with only orders 2 and 3 it becomes NONE.
                    if (numbeInGroup > 2)
                    {
                        mCombatCards[cardIndex].CardGroupPos = pos;
                    }
                    else
                    {
                        mCombatCards[cardIndex].CardGroupPos = CombatCard.CARD_GROUP_POS.NONE;
                    }
                }

            }
            //Next check if next slot is occupied by the same group.
            if ((slot >= 0) && (slot < mMaxSlotIndex))
            {
                cardIndex = GetCardIndexBySlotOrder((CARD_ORDER)(order + 1));
                if (cardIndex != -1 && mCombatCards[cardIndex].Group == group &&
                   mCombatCards[cardIndex].Group == group)
                {
                    if (numbeInGroup > 2)
                    {
                        mCombatCards[cardIndex].CardGroupPos = pos;
                    }
                    else
                    {
                        mCombatCards[cardIndex].CardGroupPos = CombatCard.CARD_GROUP_POS.NONE;
                    }
                }
            }
        }

        /// <summary>
        /// Gives -1 when no occupied slot has that order or no card sits in the found slot.
        /// </summary>
        int GetCardIndexBySlotOrder(CARD_ORDER order)
        {
            return GetCardIndexBySlotIndex(GetSlotIndexByOrder(order));
        }

        /// <summary>
        /// Linear scan over occupied slots only; the first match wins.
        /// </summary>
        int GetSlotIndexByOrder(CARD_ORDER order)
        {
            for(int j = 0, jLength = mMaxSlotIndex; j <= jLength; ++j)
            {
                if (mSlots[j].Order == order)
                {
                    return j;
                }
            }
            return -1;
        }

        int GetCardIndexBySlotIndex(int slot)
        {
            for (int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                if (mCombatCards[j].SlotIndex == slot)
                {
                    return j;
                }
            }
            return -1;
        }

        //This function returns the group that is found to be in between this card and another to merge with.
        public CombatCardGroupManager.GROUPS SetDroppedCardSlotPosition(int index)
        {
            // Snaps the dropped slot to the home position of its current order, then inspects the
            // slots one order below and one above.
            if (index < mSlots.Length && index >= 0 && mSlots[index] != null)
            {
                int order = (int)mSlots[index].Order;
                 mSlots[index].TweenToNewPositionFrom(mSlots[index].transform.localPosition,
                                            mSlotPositions[order]);
                CombatCardGroupManager.GROUPS group = CombatCardGroupManager.GROUPS.NONE;
                // A group is returned only when both neighbours belong to it; a card at either end
                // of the row has one neighbour and gets NONE, as does a pair with different
                // groups. mCombatCards[j] is read as the card in slot j.
                for (int j = 0, jLength = mMaxSlotIndex; j <= jLength; ++j)
                {
                    if ((int)mSlots[j].Order == (int)mSlots[index].Order + 1 || 
                       (int)mSlots[j].Order == (int)mSlots[index].Order - 1 )
                    {
                        if(group == CombatCardGroupManager.GROUPS.NONE)
                        {
                            group = mCombatCards[j].Group;
                        }
                        else
                        {
                            if(group == mCombatCards[j].Group)
                            {
                                return mCombatCards[j].Group;
                            }
                            else
                            {
                                return CombatCardGroupManager.GROUPS.NONE;
                            }
                        }
                    }
                }
            }
            return CombatCardGroupManager.GROUPS.NONE;
        }

        /// <summary>
        /// The group's tab gets the negation: false while dragging, true after the drop.
        /// </summary>
        public void DraggingCard(CombatCardGroupManager.GROUPS group, bool dragging)
        {
            mCombatCardGroups.DraggingTabForGroup(group, !dragging);
        }

        public void EnableTabsInGroup(CombatCardGroupManager.GROUPS group, bool enable)
        {
            mCombatCardGroups.EnableTabForGroup(group, enable);
        }

        void SelectAllCards(bool select)
        {
            for (int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                mCombatCards[j].ToggleSelect(select);
            }
        }

        /// <summary>
        /// Other selections are cleared only when this ship is not yet selected, so a double tap on
        /// a ship already in a multi-selection keeps the rest selected.
        /// </summary>
        void SelectAndCenterOnShip(int shipIndex)
        {
            Ship ship =  mCombatView.GetEntityFromController(mPlayerShips[shipIndex]) as Ship;

            if ( !ship.IsSelected )
            {
                mCombatView.UnselectAllShips();
            }

            CentreOnShip(shipIndex);
        }

        /// <summary>
        /// Dead cards are skipped; otherwise the ship is selected in the view, its card marked and
        /// the view scrolled to it.
        /// </summary>
        void CentreOnShip(int shipIndex)
        {
            if (mCombatView != null && !mCombatCards[shipIndex].IsDead )
            {
                Ship ship = mCombatView.GetEntityFromController(mPlayerShips[shipIndex]) as Ship;
                mCombatView.SelectShip(ship, true, true);
                ToggleSelectCardByShipIndex(shipIndex, true);

                mCombatView.ScrollToShip(ship, true, 0.25f);
            }
        }

        /// <summary>
        /// Handler for the view's scene selection event; ships whose controller is not in the
        /// player list match nothing and are ignored.
        /// </summary>
        public void ToggleSelectShip(Ship s, bool select)
        {
            for(int j = 0, jLength = mPlayerShips.Count; j < jLength; ++j)
            {
                if(mPlayerShips[j] == s.Controller as CombatShipController)
                {
                    ToggleSelectCardByShipIndex(j, select);
                    return;
                }
            }
        }

        /// <summary>
        /// Index into mPlayerShips, which equals the card index; -1 for ships not in the player
        /// list.
        /// </summary>
        public int GetShipCardIndex(Ship s)
        {
            for(int j = 0; j < mPlayerShips.Count; j ++)
            {
                if(mPlayerShips[j] == s.Controller as CombatShipController)
                {
                    return j;
                }
            }
            return -1;
        }
     
        /// <summary>
        /// Clears every selection first, so a click leaves at most this ship selected; clicking a
        /// dead ship's card only clears. A shipIndex at or above the player ship count is ignored.
        /// </summary>
        void SelectSingleShip(int shipIndex)
        {
            if (mCombatView != null && shipIndex < mPlayerShips.Count  )
            {
                mCombatView.UnselectAllShips();
                SelectAllCards(false);
                if (!mCombatCards[shipIndex].IsDead)
                {
                    Ship ship = mCombatView.GetEntityFromController(mPlayerShips[shipIndex]) as Ship;
                    mCombatView.SelectShip(ship, true, true);
                    ToggleSelectCardByShipIndex(shipIndex, true);
                    mSelectedCards.Add(shipIndex);
                }
            }
        }

        /// <summary>
        /// Copies each card's group into its ship controller, notifying the view by server index
        /// only when it differs, and always gives the ship entity a 1-based group number, e.g.
        /// group index 2 becomes 3.
        /// </summary>
        public void OnGroupChanged()
        {
            for (int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                CombatShipController cscr = mPlayerShips[mCombatCards[j].ShipIndex];
                if (cscr.GroupIndex != (int)mCombatCards[j].Group)
                {
                    mCombatView.OnGroupChanged((int)cscr.ServerIndex, (int)mCombatCards[j].Group);
                    cscr.GroupIndex = (int)mCombatCards[j].Group;
                }
                Ship s = mCombatView.GetEntityFromController(cscr) as Ship;
                if (s != null)
                {
                    s.OnShipGroupChanged((int)mCombatCards[j].Group + 1);
                }
            }
        }
 
        /// <summary>
        /// Only group indices 0 to 5 are accepted; dead ships in the group are skipped by
        /// SelectShip.
        /// </summary>
        public void SelectAllShipsInGroup(CombatCardGroupManager.GROUPS group)
        {
            if ((int)group < 0 || (int)group > 5)
            {
                return;
            }
            mCombatView.UnselectAllShips();
            SelectAllCards(false);
            int[] indices = mCombatCardGroups.GetShipsInGroup(group);
            for (int j = 0, jLength = indices.Length; j < jLength; ++j)
            {
                SelectShip(indices[j]);
            }
        }

        /// <summary>
        /// Adds to the current selection without clearing it.
        /// </summary>
        void SelectShip(int shipIndex)
        {
            if (mCombatView != null && shipIndex < mPlayerShips.Count && 
                !mCombatCards[shipIndex].IsDead)
            {
                Ship ship = mCombatView.GetEntityFromController(mPlayerShips[shipIndex]) as Ship;
                mCombatView.SelectShip(ship, true, true);
                ToggleSelectCardByShipIndex(shipIndex, true);
                mSelectedCards.Add(shipIndex);
            }
        }

        /// <summary>
        /// groupNumber is 1-based and clamped to the card count, e.g. 7 with four cards gives group
        /// index 3.
        /// </summary>
        public void AddShipToGroup(Ship ship, int groupNumber)
        {
            if(groupNumber > mCombatCards.Count)
            {
                groupNumber = mCombatCards.Count;
            }
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupNumber - 1);
            if(group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }
            int shipCardIndex = GetShipCardIndex(ship);

            for(int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                if(mCombatCards[j].ShipIndex == shipCardIndex)
                {   
                    // A MIDDLE card changing group is first moved to the end of the row, so the
                    // remaining cards of its old group close up and stay adjacent.
                    if(mCombatCards[j].Group != group && mCombatCards[j].CardGroupPos == CombatCard.CARD_GROUP_POS.MIDDLE)
                    {
                        List<CombatCard> orderedCardList = GetOrderedCardList();
                        orderedCardList.Remove(mCombatCards[j]);
                        orderedCardList.Add(mCombatCards[j]);
                        SetCardsToThisOrder(orderedCardList);
                    }
                    // The card leaves its old group before joining the new one, then AdjustOrder
                    // moves it next to the new group's other cards.
                    mCombatCards[j].RemoveShipFromGroupAddToEmpty();
                    mCombatCards[j].RemoveAndAddShipFromToGroup(group);
                    AdjustOrder(group, mCombatCards[j]);
                }
            }
        }

        /// <summary>
        /// groupNumber is 1-based. Every card of the group is marked MIDDLE, then the highest order
        /// RIGHT and the lowest LEFT, and the group's tab is anchored to each card's slot. A lone
        /// card ends up LEFT because the LEFT assignment comes last.
        /// </summary>
        public void UpdateCardPositionOnGroup(int groupNumber)
        {
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupNumber - 1);
            if(group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }
            int minOrder = mCombatCards.Count;
            int minIndex = -1;
            int maxOrder = 0;
            int maxIndex = -1;
            for(int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                if(mCombatCards[j].Group == group)
                {
                    int slotOrder = (int)mSlots[mCombatCards[j].SlotIndex].Order;
                    if(slotOrder > maxOrder)
                    {
                        maxOrder = slotOrder;
                        maxIndex = j;
                    }
                    if(slotOrder < minOrder)
                    {
                        minOrder = slotOrder;
                        minIndex = j;
                    }
                    mCombatCards[j].CardGroupPos = CombatCard.CARD_GROUP_POS.MIDDLE;
                }
            }
            if(maxIndex != -1)
            {
                mCombatCards[maxIndex].CardGroupPos = CombatCard.CARD_GROUP_POS.RIGHT;
            }
            if(minIndex != -1)
            {
                mCombatCards[minIndex].CardGroupPos = CombatCard.CARD_GROUP_POS.LEFT;
            }

            for(int j = 0,jLength = mCombatCards.Count; j < jLength; ++j)
            {
                if(mCombatCards[j].Group == group)
                {
                    mCombatCardGroups.UpdateTabAnchors(group, mSlots[mCombatCards[j].SlotIndex].transform, mCombatCards[j].CardGroupPos);
                }
            }
        }

        /// <summary>
        /// Moves card next to the nearest other member of group in the row; nothing changes when
        /// the group has only this card or a member is already adjacent.
        /// </summary>
        public void AdjustOrder(CombatCardGroupManager.GROUPS group, CombatCard card)
        {
            bool shouldAdjust = true;
            CARD_ORDER order = mSlots[card.SlotIndex].Order;
            int count = 0;
            for(int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                CARD_ORDER searchCardOrder =  mSlots[mCombatCards[j].SlotIndex].Order;
                if(mCombatCards[j].Group == group)
                {
                    count++;
                    if((int)searchCardOrder - 1 == (int)order || 
                       (int)searchCardOrder + 1 == (int)order)
                    {
                        shouldAdjust = false;
                    }
                }
            }

            if(count <= 1 || !shouldAdjust)
            {
                return;
            }

            List<CombatCard> orderedCards = GetOrderedCardList();
            bool listAdjust = false;
            int setHere = -1;
            // Left search first. Trace with row A, B, C, where A is in group and C is card: A is
            // found at 0, setHere becomes 1 and then 0 after the removal adjustment, giving C, A,
            // B.
            if((int)order != 0)
            {
                for(int j = (int)order - 1; j >=  0; --j)
                {
                    if(orderedCards[j].Group == group)
                    {
                        listAdjust = true;
                        setHere = j+1;
                        break;
                    }
                }
            }
            // Right search only if nothing was found to the left. Trace with row C, B, A: A is
            // found at 2, setHere is 1, giving B, C, A.
            if(setHere == -1 && order != CARD_ORDER.SIXTH)
            {
                for(int j = (int)order + 1; j <=  5; ++j)
                {
                    if(orderedCards[j].Group == group)
                    {
                        setHere = j-1;
                        break;
                    }
                }
            }
            if(setHere == -1)
            {
                return;
            }
            orderedCards.Remove(card);
            if(listAdjust)
            {
                setHere--;
            }
            orderedCards.Insert(setHere, card);
            // Rewrites slot orders from the new list and tweens each moved slot to its new home.
            SetCardsToThisOrder(orderedCards);
        }

        /// <summary>
        /// Index n holds the card whose slot has Order n; this needs the orders to cover 0 to card
        /// count minus one with no repeats.
        /// </summary>
        public List<CombatCard> GetOrderedCardList()
        {
            List<CombatCard> orderedCards = new List<CombatCard>();
            for(int j = 0, jLength = mCombatCards.Count; j <  jLength; ++j)
            {
                orderedCards.Add(null);
            }
            for(int j = 0, jLength = mCombatCards.Count; j <  jLength; ++j)
            {
                orderedCards[(int)mSlots[mCombatCards[j].SlotIndex].Order] = mCombatCards[j];
            }
            return orderedCards;
        }

        /// <summary>
        /// The card at list index j gets order j and its slot tweens there; slots already at that
        /// order are not re-tweened.
        /// </summary>
        public void SetCardsToThisOrder(List<CombatCard> orderedCards)
        {
            for(int j = 0; j < orderedCards.Count; j ++)
            {
                CombatCardSlot slot = mSlots[orderedCards[j].SlotIndex];
                if((int)slot.Order != j)
                {
                    slot.Order =(CARD_ORDER)j;
                    slot.TweenToNewPositionFrom(slot.transform.localPosition,
                                                mSlotPositions[(int)slot.Order]);
                }
            }
        }

        /// <summary>
        /// groupNumber is 1-based; each card of the group is sent through
        /// RemoveShipFromGroupAddToEmpty and loses its end marker.
        /// </summary>
        public void EmptyGroup(int groupNumber)
        {
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupNumber - 1);
            if(group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }
            for(int j = 0, jLength = mCombatCards.Count; j < jLength; ++j)
            {
                if(mCombatCards[j].Group == group)
                {
                    mCombatCards[j].RemoveShipFromGroupAddToEmpty();
                    mCombatCards[j].CardGroupPos = CombatCard.CARD_GROUP_POS.NONE;
                }
            }
        }

        /// <summary>
        /// Makes ships the full membership of group (1-based groupNumber, clamped as in
        /// AddShipToGroup); the group's earlier members are snapshotted first, and those also in
        /// ships are marked -1.
        /// </summary>
        public void CreateGroup(List<Ship> ships, int groupNumber)
        {
            if(groupNumber > mCombatCards.Count)
            {
                groupNumber = mCombatCards.Count;
            }
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupNumber - 1);
            if(group == CombatCardGroupManager.GROUPS.NONE)
            {
                return;
            }
            int[] shipIndices = mCombatCardGroups.GetShipsInGroup(group);
            
            for (int j = 0, jLength = ships.Count; j <jLength; ++j)
            {
                AddShipToGroup(ships[j], groupNumber);
                int shipCardIndex = GetShipCardIndex(ships[j]);
                for(int k = 0; k < shipIndices.Length; k++)
                {
                    if(shipIndices[k] == shipCardIndex)
                    {
                        shipIndices[k] = -1; //this is because the group is not emptied immediately
                    }
                }
            }
            if(shipIndices.Length == 0)
            {
                return;
            }
            // Example: the group held ships 0 and 3 and ships holds 3 and 4; the snapshot becomes
            // 0, -1, so only ship 0 leaves the group and moves to the end of the row.
            List<CombatCard> orderedCards = GetOrderedCardList();
            //this sends all the old cards in an empty group to the end of the list,
            //without changing their order.

            for(int j = 0; j < shipIndices.Length; j ++ )
            {
                if(shipIndices[j] != -1)
                {
                    mCombatCards[shipIndices[j]].RemoveShipFromGroupAddToEmpty();
                    orderedCards.Remove(mCombatCards[shipIndices[j]]);
                    orderedCards.Add(mCombatCards[shipIndices[j]]);
                    SetCardsToThisOrder(orderedCards);
                }
            }
        }

        /// <summary>
        /// Steps mCurrentSelected by dir, wrapping over occupied orders, until it reaches a card
        /// whose group is neither the previous one nor NONE, taking at most one step per card. E.g.
        /// groups A, A, B, C at orders 0 to 3 with order 1 selected in A: dir +1 stops at order 2
        /// and selects B; dir -1 passes order 0, wraps to 3 and selects C.
        /// </summary>
        public void ShiftShipSelection(int dir)
        {
            CombatCardGroupManager.GROUPS group = mPreviousSelectionsGroup;
            for(int j = 0; ((group == mPreviousSelectionsGroup || group == CombatCardGroupManager.GROUPS.NONE) && 
                           j < mCombatCards.Count) ; j++ )
            {
                mCurrentSelected += dir;
                if ( (int)mCurrentSelected > mMaxSlotIndex )
                    mCurrentSelected = CARD_ORDER.FIRST;
                else if(mCurrentSelected < CARD_ORDER.FIRST)
                    mCurrentSelected = (CARD_ORDER)mMaxSlotIndex;
                int cardIndex = GetCardIndexBySlotOrder(mCurrentSelected);
                group = mCombatCards[cardIndex].Group;
            }

            // If every card is in the previous group the loop ends on it, and that group is
            // selected again.
            if(group != CombatCardGroupManager.GROUPS.NONE)
            {
                SelectAllShipsInGroup(group);
                mPreviousSelectionsGroup = group;
            }
        }

        public void OnSlotCardTweenFinished()
        {
            // Returns while any slot's tween is still enabled, so the tabs are re-anchored once,
            // after the last tween ends; SetTabsAnchorOnEnable also skips it during a drag.
            for(int j = 0,jLength = mSlots.Length; j < jLength; ++j)
            {
                if(mSlots[j].TweenIsRunning())
                {
                    //Only update anchors when all slots have finished updating.
                    return;
                }
            }
            SetTabsAnchorOnEnable();
        }
    }
}
