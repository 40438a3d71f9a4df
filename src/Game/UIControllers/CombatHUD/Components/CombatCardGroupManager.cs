/*
 * Tracks six card groups of ship indices and keeps each group's tab in the HUD in step with its
 * membership. Start builds the groups and binds group i to tab i, so every other method must run
 * after it. Adds and removes switch a tab between its solo and grouped look at the one-member
 * threshold. Every lookup goes through the dictionary, so NONE and COUNT, which are never added,
 * throw KeyNotFoundException if passed in.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Game.UIControllers.CombatHUD.Components
{
    public class CombatCardGroupManager : MonoBehaviour 
    {
        /// <summary>
        /// NONE is the result of AddToEmptyGroup when no group is free, and COUNT is a size marker;
        /// neither gets a CombatCardGroup.
        /// </summary>
        public enum GROUPS {FIRST = 0, SECOND = 1, THIRD = 2, FOURTH = 3, FIFTH = 4, SIXTH = 5, NONE = 6, COUNT = 7};
        
        public GameObject mTabCollection;
        public CombatCardGroupTab[] mTabs;
        
        private Dictionary<GROUPS, CombatCardGroup> mGroups;
        /// <summary>
        /// Start adds one per group it builds, so after Start this holds six plus any value set
        /// through MaxGroups beforehand.
        /// </summary>
        private int mMaxGroups = 0;
        
        public int MaxGroups { get{ return this.mMaxGroups; } set { this.mMaxGroups = value;}}
    
        private void Start()
        {
            this.mGroups = new Dictionary<GROUPS, CombatCardGroup>();
            // With no tabs assigned in the inspector, children of mTabCollection are collected,
            // including inactive ones.
            if(mTabs == null || mTabs.Length == 0){
                this.mTabs = this.mTabCollection.GetComponentsInChildren<CombatCardGroupTab>(true);
            }
            int n = this.mTabs.Length;
            for(int i =0; i < n ; ++i){
                this.mTabs[i].EnableTab(false);
            }
            // Group i is bound to mTabs[i], so at least six tabs are needed or this loop throws
            // IndexOutOfRangeException.
            for(int i = (int)GROUPS.FIRST; i <= (int)GROUPS.SIXTH; ++i){
                CombatCardGroup newGroup = new CombatCardGroup();
                newGroup.Init((GROUPS)i, this.mTabs[i]);
                this.mGroups.Add((GROUPS)i, newGroup);
                this.mMaxGroups++;
            }
        }
        public bool AddShipToGroup(GROUPS group, int shipIndex){
            this.mGroups[group].addMember(shipIndex);
            this.mGroups[group].EnableTabForGroup(true);
            // At two or more members the tab switches to its grouped look; RemoveShipFromGroup
            // switches it back at one or fewer.
            if(this.mGroups[group].MemberCount() > 1){
                this.mGroups[group].UpdateSoloTab(false);
            }
            return this.mGroups[group].MemberCount() > 0;
        }
        
        public bool RemoveShipFromGroup(GROUPS group, int shipIndex){
            this.mGroups[group].RemoveMember(shipIndex);
            if(this.mGroups[group].MemberCount() <= 1){
                this.mGroups[group].UpdateSoloTab(true);
            }
            return this.mGroups[group].MemberCount() > 0;
        }
        
        public void UpdateTabAnchors(GROUPS group, Transform t, CombatCard.CARD_GROUP_POS pos){
            this.mGroups[group].updateTabAnchorTarget(t, pos);
        }
        
        /// <summary>
        /// This returns the first group with no members that the dictionary enumeration reaches,
        /// and unlike AddShipToGroup it does not enable or resize that group's tab.
        /// </summary>
        public GROUPS AddToEmptyGroup(int shipIndex, Transform t = null){
            foreach(KeyValuePair<GROUPS, CombatCardGroup> item in this.mGroups)
            {
                if(item.Value.MemberCount() == 0){
                    item.Value.addMember(shipIndex);
                    return item.Key;
                }
            } 
            return GROUPS.NONE;
        }
        
        public void DraggingTabForGroup(GROUPS group, bool enable)
        {
            // Only a group with exactly one member has its tab toggled during a drag.
            if(this.mGroups[group].MemberCount() == 1){
                this.mGroups[group].EnableTabForGroup(enable);
            }
        }
        
        public void EnableTabForGroup(GROUPS group, bool enable)
        {
            this.mGroups[group].EnableTabForGroup(enable);
        }
        
        public int[] GetShipsInGroup(GROUPS group){
            return this.mGroups[group].MembersArray();
        }
        
        public List<int> GetShipsInGroupList(GROUPS group){
            return this.mGroups[group].Members();
        }
        
        public int GetNumberInGroup(GROUPS group){
            return this.mGroups[group].Members().Count;
        }
    }
}
