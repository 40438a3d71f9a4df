/*
 * Tab page listing the player's alliance invites, one InviteRowController per
 * BaseAllianceInviteController known to the base controller. Rows are rebuilt when the tab opens,
 * cleared when it closes, and appended when the static new-invite event fires. Building a row
 * initializes it with the invite and alliance ids, and tells the base the invite was viewed if it
 * had not been. Accepting or rejecting sends the matching base command, removes the row and
 * disposes the invite controller; the info button opens a popup whose callback can remove a row by
 * invite id.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Game.Entity;
using Game.UIControllers.Common.Tab;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Lib.Core.Process;
using Game.Controllers;
using Game.Controllers.Alliance;
using Assets.Game.Src.Game.Comms.Messages;

class InviteTabContent : TabContent
{
    [SerializeField]
    private GameObject mRowPrefab;
    [SerializeField]
    private UIWidget mRowDepth;
    [SerializeField]
    private UITable mTable;

    private List<InviteRowController> mRows = new List<InviteRowController>();

    private void Start()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent += TabOpened;
        }
        BaseAllianceInviteController.OnNewAllianceInvite += OnNewAllianceInvite;
        UpdateRows();
    }

    private void OnDestroy()
    {
        BaseAllianceInviteController.OnNewAllianceInvite -= OnNewAllianceInvite;
    }

    private void OnNewAllianceInvite(BaseAllianceInviteController invite)
    {
        AddRow(invite);
        mTable.Reposition();
        NGUITools.BringForward(mTable.gameObject);
    }

    private void AddRow(BaseAllianceInviteController inviteController)
    {
        // The row is bound to the invite's context before Init, because Init reads and writes
        // through that context.
        GameObject rowObj = NGUITools.AddChild(mTable.gameObject, mRowPrefab.gameObject);
        rowObj.SetContext(inviteController.FullContextStr);

        InviteRowController controller = rowObj.GetComponent<InviteRowController>();
        controller.Init(inviteController.Id, inviteController.AllianceId);

        controller.OnAccept += OnAcceptInvite;
        controller.OnReject += OnRejectInvite;
        controller.OnInfo += OnAllianceInfo;
        mRows.Add(controller);

        // Widget depths are offset by mRowDepth's depth after the row is set up.
        NGUITools.AdjustDepth(rowObj, mRowDepth.depth);

        // Only invites not yet marked as viewed are reported to the base.
        if (!inviteController.Viewed)
        {
            Singleton<RootView>.Inst.BaseComms.AllianceInviteViewed(inviteController.Id);
        }
    }

    private void RemoveRow(InviteRowController rowController)
    {
        mRows.Remove(rowController);
        NGUITools.Destroy(rowController.gameObject);
        NGUITools.Destroy(rowController);
    }

    /// <summary>
    /// Disposes the base's invite controller for this id if it still exists; an unknown id is
    /// ignored.
    /// </summary>
    private void RemoveInvite(string inviteId)
    {
        BaseAllianceInviteController inviteController = Singleton<RootView>.Inst.BaseControl.FindObj<BaseAllianceInviteController>(inviteId);
        if (inviteController != null)
        {
            inviteController.Dispose();
        }
    }

    /// <summary>
    /// The command is sent before the row and the invite controller are removed, because the id is
    /// read from the row.
    /// </summary>
    public void OnAcceptInvite(InviteRowController rowController)
    {
        string id = rowController.InviteId;
        Singleton<RootView>.Inst.BaseComms.AcceptAllianceInvite(id);
        RemoveRow(rowController);
        RemoveInvite(id);
        mTable.Reposition();
    }

    /// <summary>
    /// Returns right after the match, because RemoveRow changes mRows and continuing a foreach over
    /// a modified List would throw. If no row has the id, nothing happens.
    /// </summary>
    public void OnInviteAcceped(string inviteId)
    {
        foreach (InviteRowController rowController in mRows)
        {
            if (rowController.InviteId == inviteId)
            {
                RemoveRow(rowController);
                RemoveInvite(inviteId);
                mTable.Reposition();
                return;
            }
        }
    }

    public void OnRejectInvite(InviteRowController rowController)
    {
        string id = rowController.InviteId;
        Singleton<RootView>.Inst.BaseComms.RejectAllianceInvite(id);
        RemoveRow(rowController);
        RemoveInvite(id);
        mTable.Reposition();
    }

    /// <summary>
    /// The popup opens only once info has arrived; a click before the reply, or for a missing
    /// alliance, does nothing.
    /// </summary>
    public void OnAllianceInfo(InviteRowController rowController)
    {
        if (rowController.AllianceInfo != null)
        {
            Singleton<RootView>.Inst.AddAllianceInfoPopup(
                rowController.AllianceId,
                Call<string>.Make(OnInviteAcceped),
                rowController.AllianceInfo);
        }
    }

    private void UpdateRows()
    {
        IEnumerable<BaseAllianceInviteController> invites = 
           Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BaseAllianceInviteController>();
        foreach (BaseAllianceInviteController i in invites)
        {
            AddRow(i);
        }
        mTable.Reposition();
        NGUITools.BringForward(mTable.gameObject);
    }

    /// <summary>
    /// RemoveRow shrinks mRows on each pass, so removing index 0 repeatedly empties the list; the
    /// table's own child list is then cleared before repositioning.
    /// </summary>
    private void RemoveRows()
    {
        while (mRows.Count > 0)
        {
            RemoveRow(mRows[0]);
        }
        mRows.Clear();
        mTable.children.Clear();
        mTable.Reposition();
    }

    /// <summary>
    /// Opening the tab rebuilds from scratch, so rows are not duplicated; closing it destroys them
    /// all.
    /// </summary>
    private void TabOpened(Tab t, bool opened)
    {
        if (opened)
        {
            RemoveRows();
            UpdateRows();
        }
        else
        {
            RemoveRows();
        }
    }
}
