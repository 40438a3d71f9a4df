/*
 * Builds the officers tab as rows in two tables, one for the leader and one for officers, one row
 * per member holding either rank. Rows are rebuilt when the tab opens and per member on each
 * reported rank change, and all are destroyed when it closes. Row buttons and the promote button
 * open a player picker or send rank commands to the server; rows are removed locally at once,
 * while new ones appear only through OnRankChanged.
 */
using System.Collections.Generic;
using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;

using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.Controllers.Alliance;

internal class OfficersTabContent : TabContent {
	
	[SerializeField]
	private GameObject RowPrefab;

	[SerializeField]
	private UITable LeaderTable;
	
	[SerializeField]
	private UITable OfficersTable;
	
	[SerializeField]
	private UIWidget ScrollView;
	
	[SerializeField]
	private ContextConditionalComponent PromoteButton;
	
	/// <summary>
	/// Row in LeaderTable; a new leader row replaces the old one.
	/// </summary>
	private OfficersRowController mLeader;
	/// <summary>
	/// Rows of both tables, the leader's included.
	/// </summary>
	private List<OfficersRowController> mRows = new List<OfficersRowController>();
	
	/// <summary>
	/// TabOpened calls this again on reopen; removing before adding keeps a single OnRankChanged
	/// subscription.
	/// </summary>
	private void Awake() {
		IEnumerable<AllianceMemberController> mmbrs = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceMemberController> ();
		List<AllianceMemberController> mmmbrs = new List<AllianceMemberController> (mmbrs);
		foreach (AllianceMemberController member in mmmbrs) {
			SetupMember (member);
		}
		RefreshTables ();
		RootView.Inst.AllianceControl.OnRankChanged -= OnRankChanged;
		RootView.Inst.AllianceControl.OnRankChanged += OnRankChanged;
	}
	
	private void RefreshTables() {
		OfficersTable.Reposition ();
		LeaderTable.Reposition ();
	}
	
	private void SetupMember(AllianceMemberController member) {
		// Dropping the member's old row first lets a rank change move them between tables or out
		// of both.
		PruneMembersList (member);
		// Only LEADER and OFFICER ranks get a row.
		if (member.Rank != AllianceRankController.DefaultLevels.MEMBER) {
			UITable table = null;
			bool isLeader = false;
			if (member.Rank == AllianceRankController.DefaultLevels.LEADER) {
				table = LeaderTable;
				isLeader = true;
			} else if (member.Rank == AllianceRankController.DefaultLevels.OFFICER) {
				table = OfficersTable;
			}
			if (table != null) {
				GameObject newRow = NGUITools.AddChild (table.gameObject, RowPrefab.gameObject);
				newRow.SetContext (member.FullContextStr);
				NGUITools.AdjustDepth(newRow, ScrollView.depth);
				OfficersRowController newRowController = newRow.GetComponent<OfficersRowController>();
				newRowController.OnRemove += OnRemoveClick;
				newRowController.OnStepDown += OnStepDownClick;
				newRowController.MemberLink = member;
				mRows.Add(newRowController);
				if (isLeader) {
					if (mLeader != null) {
						RemoveRow(mLeader);
					}
					mLeader = newRowController;
					PromoteButton.ForceFullRebind();
				}
			}
		}
	}
	
	private void PruneMembersList(AllianceMemberController member) {
		foreach (OfficersRowController rowController in mRows)
		{
			if(rowController.MemberLink == member) {
				RemoveRow(rowController);
				// The break is required: RemoveRow changes mRows, and continuing the foreach would
				// throw InvalidOperationException.
				break;
			}
		}
	}
	
	private void RemoveRow(OfficersRowController rowController) {
		mRows.Remove(rowController);
		NGUITools.Destroy(rowController.gameObject);
		NGUITools.Destroy(rowController);
	}
	
	public void OnStepDownClick(OfficersRowController c) {
			Singleton<UIManager>.Inst.QueueDialog("PlayerList", "UIAssets/Prefabs/Alliance/PlayerList.prefab", Call<GameObject>.Make(OnStepDownLoaded), RootView.LAYER_PRIMARY_DIALOGS, 0);
	}
	
	private void OnStepDownLoaded(GameObject dialog) {
		Game.AlliancePlayerPicker.AllianceDialog.AlliancePlayerPicker dlg = dialog.GetComponent<Game.AlliancePlayerPicker.AllianceDialog.AlliancePlayerPicker>();
		dlg.Init (true, false);
		dlg.OnPickPlayerClick += OnNewLeaderClicked;
	}

	/// <summary>
	/// The old leader's row is dropped at once; a leader row returns only when OnRankChanged runs
	/// SetupMember.
	/// </summary>
	public void OnNewLeaderClicked(string playerId) {
		RootView.Inst.BaseComms.SendAllianceCommand (Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2BaseChangeLeader (playerId));
		if (mLeader != null) {
			RemoveRow(mLeader);
		}
		OfficersTable.Reposition ();
	}

	public void OnRemoveClick(OfficersRowController c) {
		string playerId;
		// A demote is sent for each rank whose Level is MEMBER, with its Id parsed as an int; the
		// row is removed even if the context has no playerId.
		if (c.CurrentContext.TryGetValue("playerId", out playerId)) {
			IEnumerable<AllianceRankController> pOfRanks = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();
			List<AllianceRankController> pOfRscs = new List<AllianceRankController> (pOfRanks);
			foreach (AllianceRankController rank in pOfRscs) {
				// Demote this player to a member
				if(rank.Level == AllianceRankController.DefaultLevels.MEMBER)
				{
					RootView.Inst.BaseComms.SendAllianceCommand (Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2BaseChangeRank(playerId, int.Parse(rank.Id)));
				}
			}
		}
		RemoveRow(c);
		OfficersTable.Reposition();
	}
	
	private void OnDestroy() {
		if (mTab != null) {
			mTab.OnTabOpenedEvent -= TabOpened;
		}
		if (RootView.Inst.AllianceControl != null) {
			RootView.Inst.AllianceControl.OnRankChanged -= OnRankChanged;
		}
	}
	
	/// <summary>
	/// Opening reruns Awake to rebuild every row; closing destroys them, empties both tables and
	/// stops listening for rank changes until the next open.
	/// </summary>
	private void TabOpened(Tab t, bool opened) {
		if (opened) {
			Awake();
		} else {
			// RemoveRow takes index 0 out of mRows each pass, so the loop ends once the list is
			// empty.
			while(mRows.Count > 0) {
				OfficersRowController first = mRows[0];
				RemoveRow(first);
				first = null;
			}
			mRows.Clear();
			OfficersTable.children.Clear();
			OfficersTable.Reposition();
			LeaderTable.children.Clear();
			LeaderTable.Reposition();
			RootView.Inst.AllianceControl.OnRankChanged -= OnRankChanged;
		}
	}

	public void OnRankChanged(AllianceMemberController member) {
		SetupMember (member);
		RefreshTables ();
	}
	
	/// <summary>
	/// mTab comes from TabContent; the subscription is removed in OnDestroy.
	/// </summary>
	private void Start () {
		if (mTab != null) {
			mTab.OnTabOpenedEvent += TabOpened;
		}
	}
	
	private void Update () {
	}

	public void OnPromotePlayerClick() {
		Singleton<UIManager>.Inst.QueueDialog("PlayerList", "UIAssets/Prefabs/Alliance/PlayerList.prefab", Call<GameObject>.Make(OnPromoteDialogLoaded), RootView.LAYER_PRIMARY_DIALOGS, 0);
	}
	
	private void OnPromoteDialogLoaded(GameObject dialog) {
		Game.AlliancePlayerPicker.AllianceDialog.AlliancePlayerPicker dlg = dialog.GetComponent<Game.AlliancePlayerPicker.AllianceDialog.AlliancePlayerPicker>();
		dlg.Init (true, true);
		dlg.OnPickPlayerClick += OnPromotePlayerClicked;
	}
	
	/// <summary>
	/// Sends a promote command for each rank whose Level is OFFICER; no row is added here.
	/// </summary>
	public void OnPromotePlayerClicked(string playerId) {
			IEnumerable<AllianceRankController> pOfRanks = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRankController>();
			List<AllianceRankController> pOfRscs = new List<AllianceRankController> (pOfRanks);
			foreach (AllianceRankController rank in pOfRscs) {
				if(rank.Level == AllianceRankController.DefaultLevels.OFFICER)
				{
					RootView.Inst.BaseComms.SendAllianceCommand (Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2BaseChangeRank(playerId, int.Parse(rank.Id)));
				}
			}
	}
}
