/*
 * Builds a pick list of alliance members, one row per member under a table, and can skip the
 * leader or anyone not of member rank. When a row is picked, it reports that row's playerId
 * through OnPickPlayerClick and then closes. Init must run to fill the list, and each row's OnPick
 * is routed back to OnPickClick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Entity;

namespace Game.AlliancePlayerPicker.AllianceDialog
{
    public class AlliancePlayerPicker : DialogController
    {
        [SerializeField]
        private GameObject RowPrefab;

        [SerializeField]
        private UITable  Table;

        [SerializeField]
        private UIWidget ScrollView;

        public event Action<string> OnPickPlayerClick;

        public void Init(bool noLeader, bool onlyMembers)
        {
            var members = RootView.Inst.AllianceControl.FindAllObjectsOf<global::Game.Controllers.Alliance.AllianceMemberController>();
            var membersList = new List<global::Game.Controllers.Alliance.AllianceMemberController>(members);
            foreach (global::Game.Controllers.Alliance.AllianceMemberController member in membersList)
            {
                // Both filters can apply together. With onlyMembers true, the rank check already
                // excludes the leader, and it excludes officers too.
                if (noLeader && member.Rank == global::Game.Controllers.Alliance.AllianceRankController.DefaultLevels.LEADER)
                {
                    continue;
                }

                if (onlyMembers && member.Rank != global::Game.Controllers.Alliance.AllianceRankController.DefaultLevels.MEMBER)
                {
					continue;
				}

                // Each row is cloned under the table and bound to the member's context path, so
                // its labels and playerId resolve. Its depth is shifted by the scroll view's depth
                // so it draws inside that view.
                GameObject go = NGUITools.AddChild(Table.gameObject, RowPrefab.gameObject);
                go.SetContext(member.FullContextStr);
                NGUITools.AdjustDepth(go, ScrollView.depth);
                var pick = go.GetComponent<PlayerItemRowController>();
                pick.OnPick += OnPickClick;
            }
            // Reposition lays out the new children once, after every row has been added.
            Table.Reposition();
        }

        public void OnPickClick(PlayerItemRowController c)
        {
            string userid;
            // A row whose context lacks playerId raises no event, but the dialog still closes.
            if (c.CurrentContext.TryGetValue("playerId", out userid))
            {
                if (OnPickPlayerClick != null)
                {
                    OnPickPlayerClick(userid);
                }
            }
            Close();
        }
    }
}
