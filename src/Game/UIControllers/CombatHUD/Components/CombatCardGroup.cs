/*
 * Keeps the ship indexes that belong to one combat card group, together with the tab widget that
 * labels the group. Init binds the group id and tab and must run before the tab methods, which
 * call mTab directly. The membership methods create their lists on demand and ignore duplicate
 * adds and removals of absent ships. Callers get the live member list from Members or a copy from
 * MembersArray.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardGroup
    {
        private CombatCardGroupManager.GROUPS mGroup;

        private List<int> mMemberShipIndexes;

        private CombatCardGroupTab mTab;

        private int mLeftMostSlotIndex;
        private int mRightMostSlotIndex;

        private List<int> mMemberSlotIndexes;//I want this to be in the order that the cards appear on screen

        public void Init(CombatCardGroupManager.GROUPS g, CombatCardGroupTab tab)
        {
            if (mMemberShipIndexes == null)
            {
                mMemberShipIndexes = new List<int>();
            }
            if (mMemberSlotIndexes == null)
            {
                mMemberSlotIndexes = new List<int>();
            }
            mGroup = g;
            mTab = tab;
            mTab.Group = g;
        }

        public CombatCardGroupManager.GROUPS Group
        {
            get
            {
                return mGroup;
            }
        }

        public void addMember(int shipIndex)
        {
            if (mMemberShipIndexes == null)
            {
                mMemberShipIndexes = new List<int>();
            }
            if (mMemberSlotIndexes == null)
            {
                mMemberSlotIndexes = new List<int>();
            }

            // The Contains check keeps each ship in the list at most once, so repeated adds change
            // nothing.
            if (!mMemberShipIndexes.Contains(shipIndex))
            {
                mMemberShipIndexes.Add(shipIndex);
            }
        }

        /// <summary>
        /// LEFT moves the tab's left-most anchor to t, RIGHT the right-most anchor, and NONE both.
        /// MIDDLE or a null transform changes nothing.
        /// </summary>
        public void updateTabAnchorTarget(Transform t, CombatCard.CARD_GROUP_POS position = CombatCard.CARD_GROUP_POS.NONE)
        {
            if (t != null)
            {
                if (position == CombatCard.CARD_GROUP_POS.LEFT)
                {
                    mTab.UpdateLeftMostAnchorTarget(t);
                }
                else if (position == CombatCard.CARD_GROUP_POS.RIGHT)
                {
                    mTab.UpdateRightMostAnchorTarget(t);
                }
                else if (position == CombatCard.CARD_GROUP_POS.NONE)
                {
                    mTab.UpdateRightMostAnchorTarget(t);
                    mTab.UpdateLeftMostAnchorTarget(t);
                }
            }
        }

        public void RemoveMember(int shipIndex)
        {
            // Does nothing before the lists exist, and ignores a ship that is not in the group.
            if (mMemberShipIndexes == null || mMemberSlotIndexes == null)
            {
                return;
            }
            if (mMemberShipIndexes.Contains(shipIndex))
            {
                mMemberShipIndexes.Remove(shipIndex);
            }
        }

        public void EnableTabForGroup(bool enable)
        {
            mTab.EnableTab(enable);
        }

        public void UpdateSoloTab(bool solo)
        {
            mTab.UpdateHeightForSoloGroups(solo);
        }

        /// <summary>
        /// Init or addMember must have run first, because the list is created there.
        /// </summary>
        public int MemberCount()
        {
            return mMemberShipIndexes.Count;
        }

        public int[] MembersArray()
        {
            return mMemberShipIndexes.ToArray();
        }

        /// <summary>
        /// Returns the list itself, so a caller's edits change the group's membership; MembersArray
        /// returns a copy.
        /// </summary>
        public List<int> Members()
        {
            return mMemberShipIndexes;
        }
    }
}
