using System;
using System.IO;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.BattleReportDialog;
using Game.UIControllers.BattleReportDialog.Components;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.EventPointsSplash;
using Game.UIControllers.FWRetention;
using Game.UIControllers.Relocation;
using Game.UIControllers.StoreDialog;
using Game.UIControllers.StoreDialog.Components.Events;
using Game.UIControllers.WhatsNew;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Stubs.Server;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The report, leaderboard, relocation, retention and rate dialogs from their entries in the game as the Player starts
	// it (BootTests), with the prefabs they load built here the way the prefabs hold them.
	[Collection("Engine")]
	public class ReportDialogTests : IDisposable
	{
		private readonly BootedGame mGame;

		public ReportDialogTests()
		{
			// Every test boots its own game, and Dispose tears it down, so no dialog or context
			// carries over.
			mGame = new BootedGame();
			// the boot opens What's new (the server has release notes)
			WhatsNewPrefab(mGame.Prefabs);
		}

		public void Dispose()
		{
			mGame.Dispose();
			// the account the relocation test signs in with is not the next start's
			UserAccountManager.RecreateSingleton();
		}

		// The base's battle results (its answer to "bl"): a battle's report, asked as the recent attackers' button asks it
		// ("c <battle> g"), comes as the base's "blu" event to RootView.LoadBattleLog, the player under its name now (after
		// a name change). Red Baron's raid: lost, no stars, the base's modules and the raider's ships listed, the replay and
		// locate buttons there (a human enemy); locate closes it, and the view goes to the raider's base. The player's raid
		// on the Raiders (a bot): won with three stars, no replay.
		[Fact]
		public void BattleReportsWithAndWithoutStars()
		{
			// The prefab is registered before the boot, so it is there when the report is spawned.
			Resources.AddAsset("UIAssets/Prefabs/UI/Dialogs/BattleReportDialog.prefab", BattleReportPrefab());
			mGame.BootToBase();
			// This waits for the base's battle log to hold battle 502, which means the "bl" answer
			// has arrived before details are asked.
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.FindObj("502") != null; }), "no battle log");
			// The name is changed before the report is asked for, so the report must show the new
			// name, with the space stored as an underscore.
			RootView.Inst.BaseComms.ChangePlayerName("Star Lord");
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay == "Star Lord"; }), mGame.Log);

			RootView.Inst.BaseComms.RequestBattleLogDetails("501");
			BattleResultDialogController report = null;
			Assert.True(Until(delegate { report = UIManager.Inst.GetOpenDialogOfType<BattleResultDialogController>(); return report != null; }), "no report");
			// The context is fetched once and read again for the second report: each report
			// rewrites the same node.
			Context result = Context.Root.Get(BattleResultDialogController.BATTLE_RESULT_CONTEXT);
			Assert.Equal(0, result["outcome"]);
			Assert.Equal(0, result["stars"]);
			Assert.Equal("replay-1", result["replay"]);
			// The names are compared as the context stores them, escaped.
			Assert.Equal("&#91;SW&#93;Red_Baron", result["attacker.name"]);
			Assert.Equal("Star_Lord", result["player.name"]);
			Transform player = report.transform.Find("Player");
			// This wait is not asserted; it gives the bound labels time to fill, and the next
			// assert fails if they never do.
			Until(delegate { return Names(player)[0].Length > 0; });
			Assert.Equal(new[] { "Outpost", "Ship Factory" }, Names(player));
			Assert.Equal(new[] { "Rancor", "Naginata" }, Names(report.transform.Find("Enemy")));
			MultiStateButton replay = Get<MultiStateButton>(report, "ViewSurvellanceButton");
			MultiStateButton locate = Get<MultiStateButton>(report, "LocateEnemyButton");
			Assert.True(replay.gameObject.activeSelf);
			Click(locate);
			// Locate asks the base for the raider's base ("lb 1002"), and the report must have
			// closed by then.
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<BattleResultDialogController>() == null && mGame.Count("base: lb 1002") > 0; }), "the report stayed open");
			// The loading screen must be gone before the next request, or the second report opens
			// over a view change.
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is PlanetView && !RootView.Inst.LoadingScreen.IsEnabled; }), "the view did not go to the raider's base");

			RootView.Inst.BaseComms.RequestBattleLogDetails("502");
			Assert.True(Until(delegate { report = UIManager.Inst.GetOpenDialogOfType<BattleResultDialogController>(); return report != null; }), "no second report");
			Assert.Equal(1, result["outcome"]);
			Assert.Equal(3, result["stars"]);
			// A bot battle has no replay, so the replay value is empty and its button is hidden.
			Assert.Equal(string.Empty, result["replay"]);
			player = report.transform.Find("Player");
			Until(delegate { return Names(player)[0].Length > 0; });
			Assert.Equal(new[] { "Naginata" }, Names(player));
			Assert.False(Get<MultiStateButton>(report, "ViewSurvellanceButton").gameObject.activeSelf);
			Assert.False(Get<MultiStateButton>(report, "LocateEnemyButton").gameObject.activeSelf);
		}

		// After battle 1 (the combat listener's log of it, RootView.LoadBattleLog as the map view calls it) the base's "pg"
		// gives the event points it won: closing the report shows them (RootView.ShowEventPointsDialog), and the splash
		// goes by itself. The store's events tab lists the cargo event's prizes (the base's event, the game data's prizes)
		// by tier; choosing the dearer pair's prize is refused (150 points), the 100-point prize is claimed; then the
		// points left convert to resources once confirmed.
		[Fact]
		public void EventPointsSplashChooseRewardAndConvertResources()
		{
			Resources.AddAsset("UIAssets/Prefabs/UI/Dialogs/BattleReportDialog.prefab", BattleReportPrefab());
			Resources.AddAsset("UIAssets/Prefabs/UI/Popups/EventsPointSplash.prefab", SplashPrefab());
			Resources.AddAsset("UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", EventStorePrefab());
			Resources.AddAsset("UIAssets/Prefabs/UI/Popups/EventChooseReward.prefab", ChooseRewardPrefab());
			PopupPrefabs(mGame.Prefabs, "UIAssets/Prefabs/UI/Popups/EventConfirmResources.prefab");
			mGame.BootToBase();

			// This is the log the combat listener would send for battle 1, with the player's id
			// and name filled in.
			RootView.Inst.LoadBattleLog(BattleLog("1"), "1");
			BattleResultDialogController report = null;
			Assert.True(Until(delegate { report = UIManager.Inst.GetOpenDialogOfType<BattleResultDialogController>(); return report != null; }), "no report");
			Assert.Equal(2, Context.Root["dialog.battleResult.stars"]);
			// The points arrive after the report is open and are held by it until it closes.
			mGame.Server.SendBaseMessage("pg 1 150");
			// This reads the private callback: closing the report before the points reach it would
			// show no splash.
			Assert.True(Until(delegate { return Get<object>(report, "mPointsCallback") != null; }), "the points did not reach the report");
			report.Close();
			EventPointsSplashDialogController splash = null;
			Assert.True(Until(delegate { splash = UIManager.Inst.GetOpenDialogOfType<EventPointsSplashDialogController>(); return splash != null; }), "no points splash");
			UILabel points = splash.GetComponentInChildren<UILabel>();
			// The label is typed out a character at a time, so the test waits for the full text.
			Assert.True(Until(delegate { return points.text == "+150"; }), "points shown: " + points.text);
			// The splash closes by itself after the 1 s CloseTimer set in SplashPrefab.
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<EventPointsSplashDialogController>() == null; }), "the splash stayed");

			RootView.Inst.SpawnStoreDialog("events", null);
			EventPrizeRowController[] tiers = null;
			Assert.True(Until(delegate { tiers = UnityEngine.Object.FindObjectsOfType<EventPrizeRowController>(); return tiers.Length == 2; }), "no prizes");
			// FindObjectsOfType gives no set order, so the rows are sorted by name; the asserted
			// paths pin which tier each row is.
			Array.Sort(tiers, (a, b) => string.CompareOrdinal(a.name, b.name));
			Assert.Equal(new[] { "2", "1" }, Array.ConvertAll(tiers, t => Get<ContextPathComponent>(t, "Path").Path));
			EventChooseRewardPopup choose = ChooseReward(tiers[0]);
			// Index 1 is the two-prize layout (ChooseRewardPrefab gives layout i exactly i + 1
			// prizes).
			EventChooseRewardPopup.PrizeUISetup pair = Get<EventChooseRewardPopup.PrizeUISetup[]>(choose, "ComponentSetup")[1];
			Assert.True(pair.RootObject.activeSelf);
			Assert.Equal(new[] { "2", "3" }, Array.ConvertAll(pair.Items, i => i.ContextPath.Path));
			// This prize costs 150 points and is refused; the assert below shows that no claim is
			// sent for it.
			Click(pair.Items[0].ClaimButton);
			choose = ChooseReward(tiers[1]);
			Click(Get<EventChooseRewardPopup.PrizeUISetup[]>(choose, "ComponentSetup")[0].Items[0].ClaimButton);
			Context cargoEvent = Context.Root.Get("instances.base.141");
			// 150 points less the 100-point prize claimed leaves 50.
			Assert.True(Until(delegate { return 1.Equals(cargoEvent["prizes.1.claimed"]) && 50.Equals(cargoEvent["points"]); }), mGame.Log);
			// Exactly one claim was sent, for prize 1, so the refused choice sent nothing.
			Assert.Equal(new[] { "base: c 141 cz,1" }, Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith("base: c 141 cz")));

			Click(UnityEngine.Object.FindObjectOfType<EventTabContent>().transform.Find("Convert"));
			GenericPopupDialogController confirm = null;
			Assert.True(Until(delegate { confirm = UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>(); return confirm != null && confirm.transform.Find("Buttons/Table/ok") != null; }), "no conversion to confirm");
			// The conversion's cost is in place before the confirmation is clicked.
			Assert.Equal(500, cargoEvent["refund.Ore.cost"]);
			Click(confirm.transform.Find("Buttons/Table/ok"));
			// After the confirmed conversion no points are left.
			Assert.True(Until(delegate { return 0.Equals(cargoEvent["points"]); }), mGame.Log);
		}

		// The battle log the end of the battle gives the player (the combat listener's data, as it sends it).
		private static string BattleLog(string battle)
		{
			// Lines have the form "log|<battle>|<data>": "log|" is four characters, so the search
			// from index 4 finds the bar after the battle id. With "log|1|abc", IndexOf gives 5
			// and Substring gives "abc". If no line matches, line is null and Substring throws.
			string line = Array.Find(File.ReadAllLines(new StandInServerOptions().BattlesFile), l => l.StartsWith("log|" + battle + "|"));
			return line.Substring(line.IndexOf('|', 4) + 1).Replace("{player}", "2002").Replace("{name}", "Commander");
		}

		private EventChooseRewardPopup ChooseReward(EventPrizeRowController tier)
		{
			Click(tier.transform.Find("Background"));
			EventChooseRewardPopup popup = null;
			Assert.True(Until(delegate { popup = UIManager.Inst.GetOpenDialogOfType<EventChooseRewardPopup>(); return popup != null; }), "no reward to choose");
			return popup;
		}

		// The names in a side's details table of the report.
		private static string[] Names(Transform side)
		{
			// The label texts are returned in the table's child order.
			return Array.ConvertAll(side.GetComponentsInChildren<ContextLabelComponent>(), l => l.GetComponent<UILabel>().text);
		}

		// The base's rate-game tracker starts its timer with "rgp <seconds> <response code>": a time that is not a number
		// is refused; with 0 the rate popup opens once the game is quiet (30 s after the last combat, which the game's
		// start counts as, and 5 s after the loading screen), and the event is marked read. "No thanks" ends the tracker.
		[Fact]
		public void RateGameTrackerOpensTheRatePopupOnceTheGameIsQuiet()
		{
			PopupPrefabs(mGame.Prefabs, "UIAssets/Prefabs/UI/Popups/FeaturePicturePopupDialog.prefab");
			mGame.BootToBase();
			// Event 400 becomes the tracker; "soon" is refused, and only the 0 timer with code
			// rc42 starts it.
			mGame.Server.SendBaseMessage("t 400 RateGameTracker");
			mGame.Server.SendBaseMessage("v 400 rgp soon rc41");
			mGame.Server.SendBaseMessage("v 400 rgp 0 rc42");
			Assert.True(Until(delegate { return RootView.Inst.RateGameControl != null; }), "no rate-game tracker");
			GenericPopupDialogController popup = null;
			// This run is longer than Until's, because the popup waits out the quiet time after
			// the game's start.
			Assert.True(FrameLoop.RunUntil(delegate { popup = UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>(); return popup != null; }, FRAME, 1200), "no rate popup");
			Assert.True(Until(delegate { return mGame.Count("base: c 400 r,rc42") > 0; }), "the event was not marked read");
			// The refused timer's code is never acknowledged.
			Assert.Empty(Array.FindAll(mGame.Server.ReceivedMessages, m => m.Contains("rc41")));
			Assert.Equal("RATE THE GAME", popup.HeaderLabel.text);
			Assert.NotNull(popup.transform.Find("Buttons/Table/ratenow"));
			Assert.NotNull(popup.transform.Find("Buttons/Table/remindlater"));

			Click(popup.transform.Find("Buttons/Table/nothanks"));
			// "No thanks" ends the tracker on the server ("c 400 c") and closes the popup.
			Assert.True(Until(delegate { return mGame.Count("base: c 400 c") > 0; }), "the tracker was not ended");
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>());
		}

		// The base's first-week retention (140, from its data) opens its dialog on the server's "fwr <time> <force>", its
		// timer from "fwrt": a row for each day with the day's ship, the prize panel on the focused day, the next day's
		// countdown and the later ones a day apart. The back key collects the rewards waiting (not those collected,
		// missed or to come) and closes it. Opened as forced, it does not close until a day is collected.
		[Fact]
		public void FirstWeekRetentionListsTheDaysAndCollectsTheWaitingReward()
		{
			Resources.AddAsset("UIAssets/Prefabs/FWRetention/FWRetDialog.prefab", RetentionPrefab());
			mGame.BootToBase();
			// The timer comes before the opening message.
			mGame.Server.SendBaseMessage("v 140 fwrt 3600");
			mGame.Server.SendBaseMessage("v 140 fwr 3600 0");
			FWRetController dialog = null;
			Assert.True(Until(delegate { dialog = UIManager.Inst.GetOpenDialogOfType<FWRetController>(); return dialog != null; }), "no retention dialog");
			FWRetItemController[] days = dialog.GetComponentsInChildren<FWRetItemController>();
			// There is one row per day of the base's data, each row showing its ship.
			Assert.Equal(new[] { "Rancor", "Rancor", "Naginata", "Naginata" }, Array.ConvertAll(days, d => d.GetComponentInChildren<UILabel>().text));
			// The prize panel binds to day 1, the focused day.
			Assert.Equal("reward.1", dialog.mPrizeContext.Path);
			Context retention = Context.Root.Get("instances.base.140");
			// The countdown started at 3600 s; the lower bound allows up to 100 s of test run. Day
			// 3 is a day (86400 s) later.
			Assert.InRange((float)retention["reward.2.timer.rem"], 3500f, 3600f);
			Assert.InRange((float)retention["reward.3.timer.rem"], 3500f + 86400f, 3600f + 86400f);

			// The key is held across frames so that a frame's update sees it down before it is
			// released.
			InputSimulator.PressKey(KeyCode.Escape);
			FrameLoop.RunUntil(delegate { return false; }, FRAME, 2);
			InputSimulator.ReleaseKey(KeyCode.Escape);
			// State 1 is what a collected day shows here; state 2 is what a waiting day shows (set
			// by "i" below).
			Assert.True(Until(delegate { return (int)retention["reward.1.state"] == 1; }), mGame.Log);
			// Only the waiting day is collected: one collect message.
			Assert.Single(Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith("base: c 140 r")));
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<FWRetController>());

			// forced ("fwr <time> 1"), the dialog must be collected from: its close leaves it open
			mGame.Server.SendBaseMessage("v 140 fwr 3600 1");
			FWRetController forced = OpenDialog<FWRetController>(dialog);
			forced.Close();
			Assert.Same(forced, UIManager.Inst.GetOpenDialogOfType<FWRetController>());
			// until a day is collected (day 2, now waiting, from its row)
			mGame.Server.SendBaseMessage("i 140 reward.2.state 2");
			forced.GetComponentsInChildren<FWRetItemController>()[2].OnCollectClick();
			Assert.True(Until(delegate { return (int)retention["reward.2.state"] == 1 && UIManager.Inst.GetOpenDialogOfType<FWRetController>() == null; }), "the forced dialog stayed open after its collect");
		}

		// Relocation from the profile's button (RootView.QueryRelocate): the blocker while the server answers "qr", then the
		// main dialog, the free relocation available but no friend picked. The friend selector lists the friends (the
		// framework's list) on planets that take a relocation (the base's "fpl"); picked and confirmed, the friend is the
		// target and the free relocation is on. It asks to confirm ("prl"), the confirmation relocates next to the friend
		// ("rl"), and the video plays. Asked again with a fleet out (the server's "sr"), it fails with that reason.
		[Fact]
		public void RelocationNextToAFriendPlaysTheVideoAndFailsWithAFleetOut()
		{
			PopupPrefabs(mGame.Prefabs, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", "UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab");
			RelocationPrefabs();
			ChatPrefab(mGame.Prefabs);
			mGame.BootToBase();
			// the player has signed in with Google (EntryFlowTests signs in so): a guest has no friends to pick from
			UserAccountManager.Inst.CurrentAccountType = UserAccountManager.AccountType.GOOGLE;

			RootView.Inst.QueryRelocate();
			// The blocker is up right after the query, before the server's "qr" answer.
			Assert.NotNull(UIManager.Inst.GetDialogPackageWithTag("RelocationBlocker"));
			RelocationController main = null;
			Assert.True(Until(delegate { main = UIManager.Inst.GetOpenDialogOfType<RelocationController>(); return main != null; }), "no relocation dialog");
			Assert.Null(UIManager.Inst.GetDialogPackageWithTag("RelocationBlocker"));
			// Both relocate buttons stay off until a friend is picked.
			Assert.False(main.mBtnRelocateFree.ButtonEnabled);
			Assert.False(main.mBtnRelocateInst.ButtonEnabled);

			Click(main.mBtnFriendSelector);
			FriendItem[] friends = null;
			Assert.True(Until(delegate { friends = UnityEngine.Object.FindObjectsOfType<FriendItem>(); return friends.Length == 2; }), mGame.Log);
			Assert.Contains("base: fpl en_US 101,102", mGame.Server.ReceivedMessages);
			// Friends are found by id, since FindObjectsOfType gives no set order.
			FriendItem baron = Array.Find(friends, f => f.Id == "1002");
			UILabel baronName = baron.GetComponentInChildren<UILabel>();
			// The name is bound a frame or more after the row appears, so the test waits for it.
			Assert.True(Until(delegate { return baronName.text == "Red_Baron"; }), "the friend's name: '" + baronName.text + "'");
			Click(baron.mButton);
			Click(UIManager.Inst.GetOpenDialogOfType<FriendSelectionController>().mConfirmButton);
			Assert.True(Until(delegate { return main.mBtnRelocateFree.ButtonEnabled; }), "the free relocation stayed off");
			// The confirmed pick becomes the relocation target.
			Assert.Equal("1002", Context.Root["dialog.relocate.target.id"]);

			Click(main.mBtnRelocateFree);
			GenericPopupDialogController confirm = null;
			Assert.True(Until(delegate { confirm = Popup("GenericPopup_relocateconfirm"); return confirm != null && confirm.transform.Find("Buttons/Table/ok") != null; }), "no confirmation");
			// The old view is kept to prove that a new base view is built, not the old one reused.
			object oldBase = RootView.Inst.CurrentView;
			Click(confirm.transform.Find("Buttons/Table/ok"));
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<RelocationVideo>() != null; }), mGame.Log);
			Assert.Contains("base: rl 1002 101", mGame.Server.ReceivedMessages);
			// the base view comes up again at the new place
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is BaseView && RootView.Inst.CurrentView != oldBase && !RootView.Inst.LoadingScreen.IsEnabled; }), "the base did not come back");

			// The server's refusal of the next relocation, in the state the failure popup reports.
			mGame.Server.SendBaseMessage("v -1 sr 0 0 0 0 en_US 0");
			GenericPopupDialogController failed = null;
			Assert.True(Until(delegate { failed = Popup("ErrorPopup_relocateinitfail"); return failed != null; }), "no failure");
			Assert.Equal("Bring your fleets home first.", failed.ContentLabel.GetComponent<UILabel>().text);
		}

		// The leaderboard (RootView.OpenLeaderboard, as the HUD's medals button opens it) on its planet board: the
		// player's own row ("pl" query of the home planet's "lbrd"), then the board's top and the page of rows around
		// the player ("all"). The sector tab asks the home sector's board. Locate on an empty row does nothing; on a
		// player's row it finds that player's base, closes the board, and the view goes there. Nova's base, on no map the
		// maps show, can't be reached: the view stays, and a popup says so. The player's own row finds the player's base;
		// after a name change it holds the new name.
		[Fact]
		public void LeaderboardShowsThePlayersRowAndTheBoardsAndLocatesAPlayer()
		{
			Resources.AddAsset("UIAssets/Prefabs/Leaderboard/Leaderboard.prefab", LeaderboardPrefab());
			PopupPrefabs(mGame.Prefabs);
			mGame.BootToBase();

			RootView.Inst.OpenLeaderboard();
			Context planet = Context.Root.Get("dialog.leaderboard.planet");
			// The test waits for the page to fill before reading the board.
			Assert.True(Until(delegate { return 1.Equals(planet["rows.2.valid"]); }), mGame.Log);
			// The queries run in this order: the player's row first, then the page; the 4 is
			// NumRowsPerPage from the prefab.
			Assert.Equal(new[] { "sector: 101 lbrd pl:2002:1", "sector: 101 lbrd all:2002:1:4" }, Array.FindAll(mGame.Server.ReceivedMessages, m => m.Contains("lbrd")));
			Assert.Equal("Commander", planet["player.name"]);
			Assert.Equal(2, planet["player.rank"]);
			Assert.Equal("&#91;SW&#93;Red_Baron", planet["top.0.name"]);
			LeaderboardController board = UIManager.Inst.GetOpenDialogOfType<LeaderboardController>();
			LeaderboardRowController[] rows = board.transform.Find("Planet/Page").GetComponentsInChildren<LeaderboardRowController>();
			// Three players fill a page of four, so the last row is empty: no name, and valid 0.
			Assert.Equal(new object[] { "&#91;SW&#93;Red_Baron", "Commander", "Nova", null }, Array.ConvertAll(rows, r => r.CurrentContext["name"]));
			Assert.Equal(new object[] { 1, 1, 1, 0 }, Array.ConvertAll(rows, r => r.CurrentContext["valid"]));

			Click(board.transform.Find("Tabs/Sector"));
			Assert.True(Until(delegate { return 1.Equals(Context.Root["dialog.leaderboard.sector.rows.0.valid"]); }), mGame.Log);
			Assert.Contains("sector: 100 lbrd pl:2002:1", mGame.Server.ReceivedMessages);
			// The sector board is board 100, the home planet's board 101.
			Assert.Equal(100, Context.Root["dialog.leaderboard.sector.player.lbid"]);

			rows = board.transform.Find("Sector/Page").GetComponentsInChildren<LeaderboardRowController>();
			// The empty row is clicked first; the single "lb" message asserted below shows it
			// asked nothing.
			rows[3].OnLocateButtonClick();
			rows[0].OnLocateButtonClick();
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<LeaderboardController>() == null && mGame.Count("base: lb ") > 0; }), "the board stayed open");
			Assert.Equal(new[] { "base: lb 1002" }, Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith("base: lb ")));
			// the view goes to the base: the home planet, at Red Baron's base
			PlanetView view = null;
			Assert.True(Until(delegate { view = RootView.Inst.CurrentView as PlanetView; return view != null && !RootView.Inst.LoadingScreen.IsEnabled; }), "no planet map");
			Assert.Equal(101, view.MapId);
			// Red Baron's base is at (700, 200); the view is allowed within 1 unit of it.
			Assert.True(Vector2.Distance(view.ScrollCamera.CurrentGamePos, new Vector2(700, 200)) < 1f, "the view is at " + view.ScrollCamera.CurrentGamePos);

			RootView.Inst.OpenLeaderboard();
			// Reopening gives a new board, so its rows are looked up and awaited again.
			board = OpenDialog<LeaderboardController>(board);
			rows = board.transform.Find("Planet/Page").GetComponentsInChildren<LeaderboardRowController>();
			Assert.True(Until(delegate { return "Nova".Equals(rows[2].CurrentContext["name"]); }), mGame.Log);
			rows[2].OnLocateButtonClick();
			Assert.True(Until(delegate { return BootedGame.Popup("LOCATE_FAILED") != null; }), "no popup: " + mGame.Log);
			Assert.Contains("base: lb 1003", mGame.Server.ReceivedMessages);
			// A failed locate keeps the same view object and position.
			Assert.Same(view, RootView.Inst.CurrentView);
			Assert.True(Vector2.Distance(view.ScrollCamera.CurrentGamePos, new Vector2(700, 200)) < 1f, "the view is at " + view.ScrollCamera.CurrentGamePos);

			// the player's own row finds the player's base
			BootedGame.Popup("LOCATE_FAILED").Close();
			RootView.Inst.OpenLeaderboard();
			board = OpenDialog<LeaderboardController>(board);
			rows = board.transform.Find("Planet/Page").GetComponentsInChildren<LeaderboardRowController>();
			Assert.True(Until(delegate { return "Commander".Equals(rows[1].CurrentContext["name"]); }), mGame.Log);
			rows[1].OnLocateButtonClick();
			// The player's base is at (400, 300).
			Assert.True(Until(delegate { return Vector2.Distance(view.ScrollCamera.CurrentGamePos, new Vector2(400, 300)) < 1f; }), "the view is at " + view.ScrollCamera.CurrentGamePos);
			Assert.Contains("base: lb 2002", mGame.Server.ReceivedMessages);
			Assert.Null(BootedGame.Popup("LOCATE_FAILED"));

			// the name changed (as the profile sends it), the board shows the player's row under the new name
			RootView.Inst.BaseComms.ChangePlayerName("Star Lord");
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay == "Star Lord"; }), mGame.Log);
			RootView.Inst.OpenLeaderboard();
			board = OpenDialog<LeaderboardController>(board);
			rows = board.transform.Find("Planet/Page").GetComponentsInChildren<LeaderboardRowController>();
			// The board stores the space as an underscore, as the report does.
			Assert.True(Until(delegate { return "Star_Lord".Equals(rows[1].CurrentContext["name"]); }), "the row: " + rows[1].CurrentContext["name"]);
		}

		// BattleReportDialog.prefab: the replay and locate buttons, each side's details (a table of rows with a unit's
		// name) and the salvage's blueprint.
		private GameObject BattleReportPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "BattleReportDialog");
			root.AddComponent<UIWidget>();
			BattleResultDialogController report = root.AddComponent<BattleResultDialogController>();
			report.IsDismissable = true;
			Set(report, "ViewSurvellanceButton", Button(root, "Replay", report, "OnViewSurveillanceButton"));
			Set(report, "LocateEnemyButton", Button(root, "Locate", report, "OnLocateEnemyButton"));
			// The row is kept outside the dialog as a template the tables copy; under a side it
			// would be counted by Names.
			GameObject row = Child(mGame.Prefabs, "DetailsRow");
			row.AddComponent<UIWidget>();
			ContextLabelComponent name = Child<ContextLabelComponent>(row, "Name");
			// The label takes its text from its row's "name" and follows changes to that value.
			Set(name, "SourceText", "[name]");
			Set(name, "DynamicBind", true);
			foreach (string side in new[] { "Player", "Enemy" })
			{
				GameObject details = Child(root, side);
				details.AddComponent<ContextPathComponent>();
				PlayerBattleResultDetails table = details.AddComponent<PlayerBattleResultDetails>();
				Set(table, "RowPrefab", row);
				Set(table, "Table", Child<UITable>(details, "Table"));
				Set(report, side + "Details", table);
			}
			Set(report, "SalvageTween", Child<UIPlayTween>(root, "Salvage"));
			Set(report, "BlueprintAnimation", Child(root, "BlueprintAnimation"));
			Set(report, "BlueprintPath", Child<ContextPathComponent>(root, "Blueprint"));
			Set(report, "BlueprintLabel", Child<ContextLabelComponent>(root, "BlueprintName"));
			return root;
		}

		// EventsPointSplash.prefab: the points typed out, then a short stay.
		private GameObject SplashPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "EventsPointSplash");
			root.AddComponent<UIWidget>();
			EventPointsSplashDialogController splash = root.AddComponent<EventPointsSplashDialogController>();
			UILabel label = Child<UILabel>(root, "Points");
			Set(splash, "PointsLabel", label.gameObject.AddComponent<TypeWriterTextComponent>());
			// The 1 s stay ends the splash by itself; the test's wait for it to go depends on it.
			Set(splash, "CloseTimer", 1f);
			return root;
		}

		// ConstructDialog.prefab with its events tab (shown while an event runs), whose content lists the prizes' tiers,
		// one row or a pair a tier, each row opening the choice of its prizes, and the button that converts the points left.
		private GameObject EventStorePrefab()
		{
			GameObject root = Child(mGame.Prefabs, "ConstructDialog");
			root.AddComponent<UIWidget>();
			StoreDialogController store = root.AddComponent<StoreDialogController>();
			TabGroupManager tabGroup = TabGroup(root, "Tabs", TabGroupManager.TabGroupLevel.First);
			Tab events = Tab(tabGroup, "events", store, Child(root, "Content"));
			// The tab starts hidden; the store shows it while an event runs.
			events.gameObject.SetActive(false);
			tabGroup.mTabs = new Tab[] { events };
			store.mTabGroup = tabGroup;
			Set(store, "mTabGroupGrid", tabGroup.mLayouGrid);
			Set(store, "mEventTab", events.gameObject);

			GameObject content = Child(mGame.Prefabs, "EventTabContent");
			content.AddComponent<UIWidget>();
			EventTabContent tiers = content.AddComponent<EventTabContent>();
			Set(tiers, "ItemTable", Child<UITable>(content, "Tiers"));
			Set(tiers, "SingleRewardRow", PrizeRowPrefab("SingleRewardRow"));
			Set(tiers, "DoubleRewardRow", PrizeRowPrefab("DoubleRewardRow"));
			Button(content, "Convert", tiers, "OnClickConvertResources");
			events.mContentPrefab = content;
			return root;
		}

		private GameObject PrizeRowPrefab(string name)
		{
			GameObject row = Child(mGame.Prefabs, name);
			row.AddComponent<UIWidget>();
			EventPrizeRowController controller = row.AddComponent<EventPrizeRowController>();
			Set(controller, "Path", row.AddComponent<ContextPathComponent>());
			Button(row, "Background", controller, "OnClickBackground");
			return row;
		}

		// EventChooseReward.prefab: a layout for a tier of one prize and one for a pair, each prize with its context and
		// claim button.
		private GameObject ChooseRewardPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "EventChooseReward");
			root.AddComponent<UIWidget>();
			EventChooseRewardPopup popup = root.AddComponent<EventChooseRewardPopup>();
			popup.IsDismissable = true;
			// Layout i has i + 1 prizes: 0 is the single prize, 1 the pair.
			EventChooseRewardPopup.PrizeUISetup[] setups = new EventChooseRewardPopup.PrizeUISetup[2];
			for (int i = 0; i < setups.Length; i++)
			{
				setups[i] = new EventChooseRewardPopup.PrizeUISetup();
				setups[i].RootObject = Child(root, "Prizes" + (i + 1));
				setups[i].Items = new EventChooseRewardPopup.PrizeComponents[i + 1];
				for (int j = 0; j <= i; j++)
				{
					GameObject item = Child(setups[i].RootObject, "Prize" + j);
					setups[i].Items[j] = new EventChooseRewardPopup.PrizeComponents();
					setups[i].Items[j].ContextPath = item.AddComponent<ContextPathComponent>();
					setups[i].Items[j].ClaimButton = Child<UIEventTrigger>(item, "Claim");
					// An empty array: these prizes have no prerequisites.
					setups[i].Items[j].PrereqItems = new global::Game.UIControllers.ShipFactory.Components.PrerequisiteItem[0];
				}
			}
			Set(popup, "ComponentSetup", setups);
			return root;
		}

		// FWRetDialog.prefab: the days' grid under the retention's rewards, the day prefab with its ship's name, and the
		// prize panel.
		private GameObject RetentionPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "FWRetDialog");
			root.AddComponent<UIWidget>();
			FWRetController dialog = root.AddComponent<FWRetController>();
			dialog.IsDismissable = true;
			UIGrid grid = Child<UIGrid>(root, "Days");
			// Days bind under "reward", so day N reads reward.N, the paths the test checks.
			grid.gameObject.AddComponent<ContextPathComponent>().Path = "reward";
			Set(dialog, "mGrid", grid);
			GameObject day = Child(mGame.Prefabs, "Day");
			day.AddComponent<UIWidget>();
			day.AddComponent<FWRetItemController>();
			ContextLabelComponent ship = Child<ContextLabelComponent>(day, "Ship");
			Set(ship, "SourceText", "[ship.name]");
			Set(ship, "DynamicBind", true);
			Set(dialog, "ItemPrefab", day);
			// This is the panel whose path the test expects to be "reward.1".
			dialog.mPrizeContext = Child<ContextPathComponent>(root, "Prize");
			return root;
		}

		// The relocation's prefabs: the blocker with its message; Reloc_Main with the friend / random tabs and their
		// messages, the relocate buttons with their timers and the friend selector button; Reloc_FriendSelect with the
		// friends' container and its confirm and cancel buttons; a friend's row (its name, a selectable button); the video.
		private void RelocationPrefabs()
		{
			GameObject blocker = Child(mGame.Prefabs, "RelocationBlocker");
			blocker.AddComponent<UIWidget>();
			blocker.AddComponent<CanRelocateBlockController>().mRelocateMessage = Child<UILabel>(blocker, "Message");
			Resources.AddAsset("UIAssets/Prefabs/Relocation/RelocationBlocker.prefab", blocker);

			GameObject root = Child(mGame.Prefabs, "Reloc_Main");
			root.AddComponent<UIWidget>();
			RelocationController main = root.AddComponent<RelocationController>();
			main.IsDismissable = true;
			// Tabs start in their "unselected" state.
			main.mFriendTab = Button(root, "FriendTab", main, "OnFriendTabSelect", "unselected");
			main.mRandomTab = Button(root, "RandomTab", main, "OnRandomTabSelect", "unselected");
			main.mMessageFriend = Child<UILabel>(root, "FriendMessage");
			main.mMessageRandom = Child<UILabel>(root, "RandomMessage");
			main.mBtnRelocateFree = Button(root, "Free", main, "OnRelocateFreeClick");
			main.mBtnRelocateInst = Button(root, "Instant", main, "OnRelocateInstClick");
			main.mBtnFriendSelector = Button(root, "SelectFriend", main, "OnFriendSelectorClick");
			main.mFreeButtonTimer = Child<UILabel>(main.mBtnRelocateFree.gameObject, "Timer");
			main.mInstButtonTimer = Child<UILabel>(main.mBtnRelocateInst.gameObject, "Timer");
			main.mAvatar = Child(root, "Avatar");
			Resources.AddAsset("UIAssets/Prefabs/Relocation/Reloc_Main.prefab", root);

			root = Child(mGame.Prefabs, "Reloc_FriendSelect");
			root.AddComponent<UIWidget>();
			FriendSelectionController select = root.AddComponent<FriendSelectionController>();
			select.mFriendSelectionInstruction = Child<UILabel>(root, "Instruction");
			select.mScrollView = Child<UIScrollView>(root, "Scroll");
			select.mFriendContainer = Child(select.mScrollView.gameObject, "Friends");
			select.mConfirmButton = Button(root, "Confirm", select, "OnConfirmClick");
			select.mCancelButton = Button(root, "Cancel", select, "OnCancelSelectionClick");
			Resources.AddAsset("UIAssets/Prefabs/Relocation/Reloc_FriendSelect.prefab", root);

			root = Child(mGame.Prefabs, "Reloc_FriendItem");
			root.AddComponent<UIWidget>();
			FriendItem friend = root.AddComponent<FriendItem>();
			friend.mContextPath = root.AddComponent<ContextPathComponent>();
			friend.mScroller = root.AddComponent<UIDragScrollView>();
			friend.mButton = Button(root, "Button", friend, "OnItemClick", "selected");
			ContextLabelComponent name = Child<ContextLabelComponent>(root, "Name");
			Set(name, "SourceText", "[name]");
			Set(name, "DynamicBind", true);
			Resources.AddAsset("UIAssets/Prefabs/Relocation/Reloc_FriendItem.prefab", root);

			root = Child(mGame.Prefabs, "RelocationVideo");
			root.AddComponent<UIWidget>();
			root.AddComponent<RelocationVideo>();
			Resources.AddAsset("UIAssets/Prefabs/Relocation/RelocationVideo.prefab", root);
		}

		private static GenericPopupDialogController Popup(string tag)
		{
			DialogPackage package = UIManager.Inst.GetDialogPackageWithTag(tag);
			// This is null when no dialog has the tag or the tagged dialog is not a generic popup.
			return package != null ? package.Dialog as GenericPopupDialogController : null;
		}

		// Leaderboard.prefab: the planet and sector boards, each bound to its context with its top three and its page
		// tables (and the page-flip table), and the tabs that switch them; a row is bound to its place in the board.
		private GameObject LeaderboardPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "Leaderboard");
			root.AddComponent<UIWidget>();
			LeaderboardController board = root.AddComponent<LeaderboardController>();
			board.IsDismissable = true;
			GameObject rowObject = Child(mGame.Prefabs, "Row");
			rowObject.AddComponent<UIWidget>();
			rowObject.AddComponent<ContextPathComponent>();
			LeaderboardRowController row = rowObject.AddComponent<LeaderboardRowController>();

			TabControllerComponent tabs = Child<TabControllerComponent>(root, "Tabs");
			string[] names = { "Planet", "Sector" };
			TabControllerComponent.TabData[] tabData = new TabControllerComponent.TabData[names.Length];
			LeaderboardViewController[] views = new LeaderboardViewController[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				GameObject viewObject = Child(root, names[i]);
				// The views bind to the contexts the test reads, dialog.leaderboard.planet and
				// dialog.leaderboard.sector.
				viewObject.AddComponent<ContextPathComponent>().Path = "/dialog.leaderboard." + names[i].ToLowerInvariant();
				views[i] = viewObject.AddComponent<LeaderboardViewController>();
				Set(views[i], "MainController", board);
				Set(views[i], "TabName", names[i]);
				Set(views[i], "ViewType", i == 0 ? LeaderboardViewController.LeaderboardViewType.NormalPlanet : LeaderboardViewController.LeaderboardViewType.NormalSector);
				Set(views[i], "TopStretchWidgit", Child<UIWidget>(viewObject, "TopStretch"));
				Set(views[i], "TopTable", Table(viewObject, "Top", "top"));
				Set(views[i], "PageStretchWidgit", Child<UIWidget>(viewObject, "PageStretch"));
				// The page and the page flip share "rows", and the top table uses "top", each
				// under its view's context.
				Set(views[i], "PageTable", Table(viewObject, "Page", "rows"));
				Set(views[i], "PageFlipTable", Table(viewObject, "PageFlip", "rows"));
				Set(views[i], "ScrollView", Child<UIScrollView>(viewObject, "Scroll"));
				Set(views[i], "RowPrefab", row);
				// Four rows a page gives the ":4" in the "all" query and the four page rows the
				// test reads.
				Set(views[i], "NumRowsPerPage", 4);
				Set(views[i], "NumLinesToEndForNextQuery", 1);
				Set(views[i], "PlayerOffsetFromTop", 1);
				Set(views[i], "MinRankInMainList", 1);
				tabData[i] = new TabControllerComponent.TabData();
				tabData[i].Name = names[i];
				// No target is given here; the trigger added next sends the click to the tab
				// controller.
				tabData[i].TabButton = Button(tabs.gameObject, names[i], null, null);
				tabData[i].TabButton.gameObject.AddComponent<UIEventTrigger>().onClick.Add(new EventDelegate(tabs, "OnTabButtonClick"));
				tabData[i].TabView = viewObject;
			}
			Set(tabs, "Tabs", tabData);
			Set(tabs, "SelectedTab", string.Empty);
			Set(board, "Tabs", tabs);
			Set(board, "Views", views);
			return root;
		}

		private static UITable Table(GameObject parent, string name, string path)
		{
			UITable table = Child<UITable>(parent, name);
			table.gameObject.AddComponent<ContextPathComponent>().Path = path;
			return table;
		}
	}
}
