/*
 * Drives the alliance dialog's tabs. It splits the tab group into creation tabs (create, join,
 * invitations) and member tabs, shows one set depending on whether the context holds a valid
 * alliance id, and picks the starting tab. While in an alliance it subscribes to basic alliance
 * info and sends a request for it. Replies for the current alliance id write the rank into the
 * shared context. Init fills the tab lists that AllianceCreated and RefreshTabs later toggle and
 * sort.
 */
using Lib.Core.Process;
using Lib.Engine.Entity.UI.UIManagement;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Entity;
using Assets.Game.Src.Game.Comms.Messages;
using Lib.Engine.Components;
using Lib.Core.Logging;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;

namespace Game.UIControllers.AllianceDialog
{
  public class AllianceDialogController : DialogController
  {

    public const string TAB_REQUESTS = "requests";
    public const string TAB_CREATE = "create";
    public const string TAB_JOIN = "join";
    public const string TAB_INVITATIONS = "invitations";
    public const string TAB_OVERVIEW = "overview";
    public const string TAB_ROSTER = "roster";
    public const string TAB_FEED = "feed";
    public const string TAB_NOTICES = "notices";

    public TabGroupManager mTabGroup;

    [SerializeField]
    private RosterRowController RowPrefab;
    [SerializeField]
    private UITable PageTable;
    [SerializeField]
    private RosterViewController View;
    [SerializeField]
    private TabGroupManager TabManager;
    [SerializeField]
    private UIWidget BusyScreen;

    private bool mAllianceCreated = false;
    private string mAllianceId;
    private List<Tab> mCreationTabs = new List<Tab>();
    private List<Tab> mMemberTabs = new List<Tab>();

    /// <summary>
    /// Tabs are sorted into the two lists before any Enable call, because those calls walk only
    /// these lists. A desiredTab outside the visible set is ignored. With no alliance and a null
    /// tab, player level 15 starts on join and level 25 on create; inside an alliance it falls back
    /// to overview.
    /// </summary>
    public void Init(string desiredTab = null, int playerLevel = 0)
    {

      mTabGroup.Init();

      foreach (Tab tab in mTabGroup.mTabs) {
	if (tab.mTabId == TAB_CREATE || tab.mTabId == TAB_JOIN || tab.mTabId == TAB_INVITATIONS) {
	  mCreationTabs.Add(tab);
	} else {
	  mMemberTabs.Add(tab);
	}
      }

      mTabGroup.SelectDefaultTabBool = false;
      if ((string)Context.Root["instances.base.BaseAlliance.allianceId"] == BaseAllianceController.INVALID_ALLIANCE_ID)
	{
	  // Not in alliance 
	  if (desiredTab == TAB_CREATE || desiredTab == TAB_JOIN || desiredTab == TAB_INVITATIONS) {
	    mTabGroup.StartTab = desiredTab;
	  } else {
	    mTabGroup.StartTab = playerLevel < 20 ? TAB_JOIN : TAB_CREATE;
	  }

	  mAllianceCreated = false;
	  EnableCreateTabs(true);
	  EnableMemberTabs(false);
	}
      else
	{
	  // In alliance
	  if (desiredTab == TAB_REQUESTS || desiredTab == TAB_OVERVIEW || desiredTab == TAB_ROSTER || desiredTab == TAB_FEED || desiredTab == TAB_NOTICES) {
	    mTabGroup.StartTab = desiredTab;
	  } else {
	    mTabGroup.StartTab = TAB_OVERVIEW;
	  }

	  mAllianceCreated = true;
	  EnableCreateTabs(false);
	  EnableMemberTabs(true);
	  GetBasicData ();
	}
      
      RefreshTabs();
    }

    public void ArrayEnabledSet(bool enabled)
    {
	mTabGroup.SortTabs();
    }

    private void EnableCreateTabs(bool enable) {
      foreach (Tab tab in mCreationTabs) {
	NGUITools.SetActive(tab.gameObject, enable);
      }
    }

    private void EnableMemberTabs(bool enable) {
      foreach (Tab tab in mMemberTabs) {
	NGUITools.SetActive(tab.gameObject, enable);
      }
    }
    
    /// <summary>
    /// Swaps the visible tab sets to match the new membership. On true it also requests basic info;
    /// on false it detaches the info handler, so replies are no longer written into the context.
    /// RefreshTabs runs before the tab is selected, so the requests tab's visibility and the sort
    /// order are settled first.
    /// </summary>
    public void AllianceCreated(bool created, string tab) {

      mAllianceCreated = created;
      if (created) {
	EnableCreateTabs(false);
	EnableMemberTabs(true);
	GetBasicData();
      } else {
	EnableCreateTabs(true);
	EnableMemberTabs(false);

	RootView.Inst.AllianceControl.OnBasicAllianceInfo -= OnAllianceInfo;
      }
      RefreshTabs();
      mTabGroup.SelectTabByString(tab);
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
      // Detaches the handler added in GetBasicData, so the alliance controller stops calling into
      // the destroyed dialog.
      RootView.Inst.AllianceControl.OnBasicAllianceInfo -= OnAllianceInfo;
    }
	
    /// <summary>
    /// Replies for any other alliance id are ignored. The rank is written only if the info context
    /// already exists; the context update is forced whenever the id matches.
    /// </summary>
    private void OnAllianceInfo(string allianceId, AllianceInfoBasic info)
    {
      if (mAllianceId == allianceId) {
	string dataPath = AllianceController.INSTANCE_CONTEXT_PATH + ".info";
	Context context = Context.Root.Get(dataPath);
	if (context != null) {
	  context["rank"] = info.mRank;
	}
	gameObject.ForceUpdateContext();
      }
    }

    /// <summary>
    /// Does nothing unless an alliance is set. The handler is attached before the request goes out,
    /// and the id is stored so OnAllianceInfo can match the reply to it.
    /// </summary>
    public void GetBasicData() {

      if (mAllianceCreated) {
	RootView.Inst.AllianceControl.OnBasicAllianceInfo += OnAllianceInfo;
	mAllianceId = RootView.Inst.AllianceControl.AllianceId;
	RootView.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetBasic(Config.Inst.USER_ID, mAllianceId));
      }
    }
    
    /// <summary>
    /// The requests tab is shown only in an alliance with a rank level of 1 or lower. If the rank
    /// level is absent from the context, its visibility is left unchanged. Sorting runs every time,
    /// so the order follows any tab just shown or hidden.
    /// </summary>
    public void RefreshTabs() {

      float rankLevel;
	
      if (Context.Root.TryGetValue("instances.base.BaseAlliance.current.player.rankLink.level",
				   out rankLevel)) {
	Tab t = mTabGroup.GetTabByString(TAB_REQUESTS);
	if (mAllianceCreated && rankLevel <= 1f) {
	  NGUITools.SetActive(t.gameObject, true);
	} else {
	  NGUITools.SetActive(t.gameObject, false);
	}
      }

      mTabGroup.SortTabs();
    }
  }

}
