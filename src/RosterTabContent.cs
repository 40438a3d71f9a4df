/*
 * Builds and maintains the alliance roster as a table of rows, one per member, and turns row
 * button events into alliance commands sent to the base. Rows are built when the component starts
 * and when the tab opens, and torn down when the tab closes or the component is destroyed. While
 * the object is active, the rows track member creation and removal events. mRows holds the live
 * rows, and changes to them end with a Table reposition. Step-down and cancel switch all rows into
 * or out of new-leader picking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Newtonsoft.Json;

using Lib.Core.Utils;
using Lib.Core.Process;


using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Entity;
using Assets.Game.Src.Game.Comms.Messages;
using Game.Controllers.Alliance;
using Game.UIControllers.Common.Tab;


class RosterTabContent : TabContent
{
    [SerializeField]
	private GameObject RowPrefab;
	
    [SerializeField]
	private UITable Table;
	
    [SerializeField]
	private UIWidget ScrollView;

    [SerializeField]
    private UIScrollBar ScrollBar;

    /// <summary>
    /// Rows are kept in creation order; index 0 is the first row added, which the member handlers
    /// treat specially.
    /// </summary>
    public List<RosterRowController> mRows = new List<RosterRowController>();

    private void Start()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent += new Tab.TabSelected(TabOpened);
        }
        // These subscriptions last for the component's lifetime and are removed in OnDestroy
        // behind a null check on AllianceControl.
        RootView.Inst.AllianceControl.OnMemberCreated += NewMemberAdded;
        RootView.Inst.AllianceControl.OnMemberRemoved += MemberRemoved;

        UpdateRows();
    }

    private void OnDestroy()
    {

        if (mTab != null)
        {
            mTab.OnTabOpenedEvent -= new Tab.TabSelected(TabOpened);
        }
        if (RootView.Inst.AllianceControl != null)
        {
            RootView.Inst.AllianceControl.OnMemberCreated -= NewMemberAdded;
            RootView.Inst.AllianceControl.OnMemberRemoved -= MemberRemoved;
        }

        RemoveRows();
    }

    public void NewMemberAdded(AllianceMemberController c)
    {
        // Events that arrive while the object is inactive are ignored; the next rebuild on tab
        // open picks those members up.
        if(this.gameObject.activeSelf)
        {
            // Once a second member arrives there is more than one row, so the first row's
            // step-down button is enabled. MemberRemoved disables it again when only one row is
            // left.
            if (mRows.Count > 0)
            {
                mRows[0].SetButtonWidget(true);
            }
            AddRow(c);
            Table.Reposition();
        }
    }

    private void MemberRemoved(AllianceMemberController c)
    {
        if (this.gameObject.activeSelf)
        {
            // Rows are matched by member reference. A member with no row changes nothing except
            // the single-row check.
            RosterRowController row = mRows.Find(r => r.Member == c);
            if (row != null)
            {
                RemoveRow(row);
                Table.Reposition();
            }
            if (mRows.Count == 1)
            {
                mRows[0].SetButtonWidget(false);
            }
        }
    }

    private void AddRow(AllianceMemberController member)
    {
        GameObject go = NGUITools.AddChild(Table.gameObject, RowPrefab.gameObject);
        // The context path binds the row's labels and the playerId that the handlers read.
        go.SetContext(member.FullContextStr);
        NGUITools.AdjustDepth(go, ScrollView.depth);
        RosterRowController control = go.GetComponent<RosterRowController>();
        control.OnKick += OnKickClick;
        control.OnPromote += OnPromoteClick;
        control.OnDemote += OnDemoteClick;
        control.OnStepDown += OnStepDownButtonClick;
        control.OnChoose += OnNewLeaderClicked;
        control.OnVoteYes += OnVoteYesClick;
        control.OnVoteNo += OnVoteNoClick;
        control.OnLeave += OnLeaveClick;
        control.OnLocate += OnLocateButtonClick;
        control.OnCancel += OnCancelClick;
        control.Member = member;
        mRows.Add(control);
    }

    private void UpdateRows()
    {
        var members = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceMemberController>();

        var membersList = new List<AllianceMemberController>(members);
        // Sorting uses the member type's own comparison, so row order follows it rather than
        // discovery order.
        membersList.Sort();
        foreach (AllianceMemberController member in membersList)
        {
            AddRow(member);
        }
        Table.Reposition();
    }

    public void OnKickClick(RosterRowController c)
    {
        string userid;
        if (c.CurrentContext.TryGetValue("playerId", out userid))
        {
            RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseKick(userid));
        }
        // The row is removed right after sending, without waiting for a member-removed event.
        mRows.Remove(c);
        NGUITools.Destroy(c.gameObject);
        NGUITools.Destroy(c);
        Table.Reposition();
    }

    public void OnPromoteClick(RosterRowController c)
    {
        string userid;
        if (c.CurrentContext.TryGetValue("playerId", out userid))
        {
            var levels = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();

            // Every rank whose level is OFFICER gets a change-rank command with its Id converted
            // to int; if there is no such rank, nothing is sent.
            foreach (AllianceRankController level in levels)
            {
                if (level.Level == AllianceRankController.DefaultLevels.OFFICER)
                {
                    RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeRank(userid, Convert.ToInt32(level.Id)));
                }
            }

        }
    }

    public void OnDemoteClick(RosterRowController c)
    {
        string userid;
        if (c.CurrentContext.TryGetValue("playerId", out userid))
        {
            var levels = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();
            List<AllianceRankController> levelArr = new List<AllianceRankController>(levels);
            foreach (AllianceRankController level in levelArr)
            {
                if (level.Level == AllianceRankController.DefaultLevels.MEMBER)
                {
                    RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeRank(userid, Convert.ToInt32(level.Id)));
                }
            }
        }
    }

    public void OnVoteYesClick(RosterRowController c)
    {
        // The vote is not tied to the row clicked; only the yes or no choice is sent.
        RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseVoteInactiveLeader(true));
    }

    public void OnVoteNoClick(RosterRowController c)
    {
        RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseVoteInactiveLeader(false));
    }

    public void OnLeaveClick(RosterRowController c)
    {
        float rem = 0;
        // Same guard as the overview tab, but the error uses the priority popup. For example, rem
        // 5 blocks leaving, while a missing or zero timer allows it.
        if (Context.Root.TryGetValue("instances.base.BaseAlliance.leaveTimer.rem", out rem) && rem > 0)
        {
            RootView.Inst.AddPriorityErrorPopupDialog("ALLI_CANNOT_LEAVE", "[/s.dialog_atkv_title]", "[/s.alliance_cannnot_leave_message]", GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false);
        }
        else
        {
            var b = new GenericPopupDialogController.ButtonSetup[2];
            b[0] = new GenericPopupDialogController.ButtonSetup();
            b[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            b[0].label = "[/s.ok:U]";
            b[0].id = "ok";
            b[0].contextpath = String.Empty;

            b[1] = new GenericPopupDialogController.ButtonSetup();
            b[1].buttonType = GenericPopupDialogController.ButtonType.Red;
            b[1].label = "[/s.contextbutton_cancel:U]";
            b[1].id = "cancel";
            b[1].contextpath = String.Empty;
            RootView.Inst.AddPopupDialog( "leaveconfirm", "[/s.alliance_confirm_title]", "[/s.alliance_confirm_message]", b, Call<GameObject>.Make(OnLeaveConfirmAction), true, false);
        }

    }
    private void OnLeaveConfirmAction(GameObject g)
    {
        if (g.name == "ok")
        {
            RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseLeave());
            Context.Root["instances.base.BaseAlliance.busy"] = 1;
        }
    }

    public void OnStepDownButtonClick(RosterRowController c)
    {
        // Step-down puts every row into pick mode, so any row's choose button can name the new
        // leader; cancel or a successful pick restores the normal buttons.
        SetButtonStatus(true);
    }

    public void OnCancelClick(RosterRowController c)
    {
        SetButtonStatus(false);
    }

    public void OnNewLeaderClicked(RosterRowController c)
    {
        string userid;
        // Without a playerId, no command is sent and the rows stay in pick mode.
        if (c.CurrentContext.TryGetValue("playerId", out userid))
        {
            RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeLeader(userid));
            SetButtonStatus(false);
        }

    }

    public void OnLocateButtonClick(RosterRowController c)
    {
        string userid;
        if (c.CurrentContext.TryGetValue("playerId", out userid))
        {
            RootView.Inst.BaseComms.LocatePlayerBaseById(userid);
        }
    }

    private void SetButtonStatus(bool show)
    {
        foreach (var row in mRows)
        {
            row.ShowPickButtons(show);
        }
    }

    private void RemoveRow(RosterRowController rowController)
    {
        rowController.Destroy();
        mRows.Remove(rowController);
        NGUITools.Destroy(rowController.gameObject);
        NGUITools.Destroy(rowController);
    }

    private void RemoveRows()
    {
        // RemoveRow shrinks the list on each pass, so taking index 0 until the list is empty
        // removes every row.
        while (mRows.Count > 0)
        {
            RemoveRow(mRows[0]);
        }
        mRows.Clear();
        // Clearing the table's children list keeps Reposition from laying out the rows just
        // removed.
        Table.children.Clear();
        Table.Reposition();
    }

	private void TabOpened(Tab t, bool opened)
	{
        // The scroll bar is reset to 0 on both open and close, before the rows are rebuilt or
        // removed.
        ScrollBar.value = 0f;
        ScrollBar.ForceUpdate();

		if(opened)
		{
            UpdateRows();
        }
		else
		{
            RemoveRows();
        }
	}
	
	private void Update()
	{
	}
}
