/*
 * Lists pending requests to join the alliance, one row per AllianceRequestController found on the
 * alliance controller, each row bound to that request's context. Rows are rebuilt whenever the tab
 * opens, emptied when it closes, and appended when the controller reports a new request. Accepting
 * a row sends an invite to the requesting player and declining sends an ignore; either way the row
 * is destroyed and the table repositioned.
 */
using Game.UIControllers.AllianceDialog.Components;
using UnityEngine;
using Lib.Core.Utils;
using Game.UIControllers.Common.Tab;
using Game.Entity;
using Game.UIControllers.Common;
using System.Collections.Generic;
using Game.Controllers.Alliance;
using Lib.Engine.GameData;
using Assets.Game.Src.Game.Comms.Messages;

class InvitationRequestTabContent : TabContent
{
    [SerializeField]
    private GameObject RowPrefab;
    [SerializeField]
    private UITable Table;
    [SerializeField]
    private UIWidget ScrollView;

    /// <summary>
    /// Rows currently built, so they can be found and removed.
    /// </summary>
    public List<InvitationRequestRowController> mRows = new List<InvitationRequestRowController>();

    private void Start()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent += TabOpened;
        }
        Singleton<RootView>.Inst.AllianceControl.OnRequestCreated += NewRequestAdded;
        UpdateRows();
    }

    private void OnDestroy()
    {
        if (mTab != null) mTab.OnTabOpenedEvent -= TabOpened;
        Singleton<RootView>.Inst.AllianceControl.OnRequestCreated -= NewRequestAdded;
    }

    public void NewRequestAdded(AllianceRequestController c)
    {
        AddRow(c);
        Table.Reposition();
    }

    private void AddRow(AllianceRequestController request)
    {
        // The row is parented under the table and bound to the request's context path, and its
        // widget depths are offset by the scroll view's depth.
        GameObject rowObj = NGUITools.AddChild(Table.gameObject, RowPrefab.gameObject);
        rowObj.SetContext(request.FullContextStr);
        NGUITools.AdjustDepth(rowObj, ScrollView.depth);
        InvitationRequestRowController controller = rowObj.GetComponent<InvitationRequestRowController>();
        // The row's button events come back here with the row as their argument.
        controller.OnAccept += OnAcceptRequest;
        controller.OnDecline += OnDeclineRequest;
        mRows.Add(controller);
    }

    private void UpdateRows()
    {
        IEnumerable<AllianceRequestController> requests = Singleton<RootView>.Inst.AllianceControl.FindAllObjectsOf<AllianceRequestController>();
        foreach (AllianceRequestController c in requests)
        {
            AddRow(c);
        }
        Table.Reposition();
    }

    public void OnAcceptRequest(InvitationRequestRowController c)
    {
        string target;
        string targetName;
        // The invite is sent only when both the player id and the display name are in the row's
        // context; without them the row is still removed.
        if (c.CurrentContext.TryGetValue("target", out target) &&
             c.CurrentContext.TryGetValue("targetName", out targetName))
        {
            // The alliance controller is told about the invite before the command goes to the
            // base.
            Singleton<RootView>.Inst.AllianceControl.OnPlayerInvited(target);
            Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseInvite(target, targetName));
        }
        mRows.Remove(c);
        NGUITools.Destroy(c.gameObject);
        NGUITools.Destroy(c);
        Table.Reposition();
    }

    public void OnDeclineRequest(InvitationRequestRowController c)
    {
        string target;
        if (c.CurrentContext.TryGetValue("target", out target))
        {
            Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseIgnoreRequest(target));
        }

        mRows.Remove(c);
        NGUITools.Destroy(c.gameObject);
        NGUITools.Destroy(c);
        Table.Reposition();
    }

    private void RemoveRow(InvitationRequestRowController rowController)
    {
        mRows.Remove(rowController);
        NGUITools.Destroy(rowController.gameObject);
        NGUITools.Destroy(rowController);
    }

    private void RemoveRows()
    {
        // RemoveRow takes the row out of mRows, so removing index 0 repeatedly empties the list;
        // the table's child list is cleared as well before repositioning.
        while (mRows.Count > 0)
        {
            RemoveRow(mRows[0]);
        }
        mRows.Clear();
        Table.children.Clear();
        Table.Reposition();
    }

    /// <summary>
    /// Opening the tab rebuilds from scratch, so rows already present are not added twice.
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

    private void Update()
    {

    }
}
