/*
 * Drives an alliance overview tab: it refreshes a top-player label whenever the tab opens, runs a
 * leave flow guarded by a leave timer, and queues the edit and leaderboard dialogs. The tab
 * subscription made in Start is removed in OnDestroy using an equal delegate. Leaving asks for
 * confirmation first; once confirmed, it sends the leave command and marks the alliance busy in
 * the shared context.
 */
using System;
using UnityEngine;

using Newtonsoft.Json;

using Lib.Core.Utils;
using Lib.Core.Process;


using Lib.Engine.GameData;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Entity;
using Assets.Game.Src.Game.Comms.Messages;
using Game.Controllers.Alliance;
using Game.UIControllers.Common.Tab;

class OverviewTabContent : TabContent
{
    [SerializeField]
	private Lib.Engine.Components.ContextLabelComponent TopPlayer;


    private void Start()
    {
        if (mTab != null)
        {
            mTab.OnTabOpenedEvent += new Tab.TabSelected(TabOpened);
        }
    }

    public void OnLeaveButtonClick()
    {
        float rem = 0;
        // A missing timer value, or one of zero or less, lets the player leave. For example, rem
        // 30 shows the cannot-leave error, while rem 0 shows the confirm dialog.
        if (Context.Root.TryGetValue("instances.base.BaseAlliance.leaveTimer.rem", out rem) && rem > 0)
        {
            RootView.Inst.AddErrorPopupDialog("ALLI_CANNOT_LEAVE", "[/s.dialog_atkv_title]", "[/s.alliance_cannnot_leave_message]", GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue), null, true, false);
        }
        else
        {
		   var b = new GenericPopupDialogController.ButtonSetup[]{
                new GenericPopupDialogController.ButtonSetup(){buttonType = GenericPopupDialogController.ButtonType.GenBlue, label = "[/s.ok:U]", id = "ok", contextpath = String.Empty},
                new GenericPopupDialogController.ButtonSetup(){buttonType = GenericPopupDialogController.ButtonType.Red, label = "[/s.contextbutton_cancel:U]", id = "cancel", contextpath = String.Empty}
            };
            RootView.Inst.AddPopupDialog( "leaveconfirm", "[/s.alliance_confirm_title]", "[/s.alliance_confirm_message]", b, Call<GameObject>.Make(OnLeaveConfirmAction), true, false);
        }
    }

    private void OnLeaveConfirmAction(GameObject g)
    {
        // The callback receives the clicked button's object. Only the one named "ok", matching the
        // confirm button's id, acts, so choosing cancel does nothing.
        if (g.name == "ok")
        {
            RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseLeave());
            // Busy is set in the shared context right after the leave command is sent.
            Context.Root["instances.base.BaseAlliance.busy"] = 1;
        }
    }

    public void OnEditButtonClick()
    {
        UIManager.Inst.QueueDialog("PlayerList", "UIAssets/Prefabs/Alliance/Edit.prefab", Call<GameObject>.Make(OnEditLoaded), RootView.LAYER_PRIMARY_DIALOGS);
    }

    public void OnOpenLeaderboards()
    {
        UIManager.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/Leaderboard/Leaderboard.prefab", Call<GameObject>.Make(delegate(GameObject g)
        {
            // The dialog is set up for the alliance board only after its prefab has loaded.
            g.GetComponent<LeaderboardController>().Init("Alliance");
        }), RootView.LAYER_PRIMARY_DIALOGS, 10);
    }

    private void OnEditLoaded(GameObject dialog)
    {

    }

    private void Awake()
    {
    }

    private void OnDestroy()
    {
        if (mTab != null)
        {
            // Removing a newly built delegate works because delegates compare equal by target and
            // method.
            mTab.OnTabOpenedEvent -= new Tab.TabSelected(TabOpened);
        }
    }

    private void TabOpened(Tab t, bool opened)
    {
        if (opened)
        {
            // Refresh is followed by a full rebind, so the label shows current data each time the
            // tab is opened.
            TopPlayer.RefreshContext();
            TopPlayer.ForceFullRebind();
        }
    }
}
