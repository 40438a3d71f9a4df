using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

/// <summary>
/// The leaderboard dialog: one LeaderboardViewController per tab (planet, sector, alliance), which
/// build their rows through NewRow. A row's locate button finds the player's base on the map, its
/// info button opens the alliance's info popup.
/// </summary>
public class LeaderboardController : DialogController
{
	private static Logger log = Log.GetLoggerForClass(typeof(LeaderboardController));

	[SerializeField] private TabControllerComponent Tabs;
	[SerializeField] private LeaderboardViewController[] Views = new LeaderboardViewController[0];
	[SerializeField] private GameObject AllianceTabButton;

	private bool mInitialised;
	private bool mAlliancesHidden;
	private LeaderboardViewController mActiveView;

	/// <summary>Builds the views once and opens the tab of the given name ("Planet", "Sector", "Alliance").</summary>
	public void Init(string tabName)
	{
		if (!mInitialised)
		{
			mInitialised = true;
			for (int i = 0; i < Views.Length; i++)
			{
				Views[i].Init();
			}
			if (Tabs != null)
			{
				Tabs.OnTabEnabled += OnTabEnabled;
			}
		}

		if (mAlliancesHidden && IsAllianceTab(tabName))
		{
			tabName = FirstPlayerTabName();
		}

		if (Tabs != null)
		{
			Tabs.SetTab(tabName);
		}
		OnTabEnabled(tabName);
	}

	/// <summary>Makes a row of a view's list under the given table, bound to the context path given.</summary>
	public LeaderboardRowController NewRow(LeaderboardRowController rowPrefab, GameObject parent, GameObject stretchContainer, string name, string context)
	{
		GameObject rowObj = NGUITools.AddChild(parent, rowPrefab.gameObject);
		rowObj.name = name;

		UIStretch stretch = rowObj.GetComponent<UIStretch>();
		if (stretch != null)
		{
			stretch.container = stretchContainer;
			stretch.UpdateNow();
		}

		rowObj.SetContext(context);

		LeaderboardRowController row = rowObj.GetComponent<LeaderboardRowController>();
		row.OnLocate += OnRowLocate;
		row.OnInfo += OnRowInfo;
		return row;
	}

	/// <summary>The player has no alliance feature: take the alliance tab away.</summary>
	public void HideAlliances()
	{
		mAlliancesHidden = true;
		if (AllianceTabButton != null)
		{
			AllianceTabButton.SetActive(false);
		}
		if (mActiveView != null && IsAllianceTab(mActiveView.GetTabName()))
		{
			Init(FirstPlayerTabName());
		}
	}

	private void OnTabEnabled(string tabName)
	{
		LeaderboardViewController view = FindView(tabName);
		if (view == null || view == mActiveView)
		{
			return;
		}
		if (mActiveView != null)
		{
			mActiveView.DeactivateView();
		}
		mActiveView = view;
		mActiveView.ActivateView();
	}

	private void OnRowLocate(LeaderboardRowController row)
	{
		string playerId;
		if (!row.CurrentContext.TryGetValue("id", out playerId) || string.IsNullOrEmpty(playerId) || playerId == "0")
		{
			return;
		}
		log.Info("Locate base of player ", playerId);
		Singleton<RootView>.Inst.BaseComms.LocatePlayerBaseById(playerId);
		Close();
	}

	private void OnRowInfo(LeaderboardRowController row)
	{
		string allianceId;
		if (!row.CurrentContext.TryGetValue("allianceId", out allianceId) || string.IsNullOrEmpty(allianceId))
		{
			return;
		}
		Singleton<RootView>.Inst.AddAllianceInfoPopup(allianceId, null);
	}

	private LeaderboardViewController FindView(string tabName)
	{
		for (int i = 0; i < Views.Length; i++)
		{
			if (Views[i].GetTabName() == tabName)
			{
				return Views[i];
			}
		}
		return null;
	}

	private bool IsAllianceTab(string tabName)
	{
		LeaderboardViewController view = FindView(tabName);
		return view != null && view.GetViewType() == LeaderboardViewController.LeaderboardViewType.Alliance;
	}

	private string FirstPlayerTabName()
	{
		for (int i = 0; i < Views.Length; i++)
		{
			if (Views[i].GetViewType() != LeaderboardViewController.LeaderboardViewType.Alliance)
			{
				return Views[i].GetTabName();
			}
		}
		return string.Empty;
	}

	protected override void OnDestroy()
	{
		if (Tabs != null)
		{
			Tabs.OnTabEnabled -= OnTabEnabled;
		}
		base.OnDestroy();
	}
}
