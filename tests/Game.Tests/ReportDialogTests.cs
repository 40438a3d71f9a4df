using System;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.FWRetention;
using Game.UIControllers.Relocation;
using Game.UIControllers.WhatsNew;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Stubs.Server;
using UnityEngine;
using Xunit;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The report, leaderboard, relocation, retention and rate dialogs from their entries in the game as the Player starts
	// it (BootTests), with the prefabs they load built here the way the prefabs hold them.
	[Collection("Engine")]
	public class ReportDialogTests : IDisposable
	{
		private const float FRAME = 1f / 30f;
		private const string POPUP = "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab";

		private readonly StandInServer mServer;
		private readonly GameObject mPrefabs;

		public ReportDialogTests()
		{
			mServer = BootTests.StartFresh();
			// the fleets' combat clock starts with the game (a fresh process creates the manager at the boot)
			FleetManager.RecreateSingleton();
			mPrefabs = new GameObject("Prefabs");
			mPrefabs.SetActive(false);
		}

		public void Dispose()
		{
			BootTests.Stop(mServer);
			// the account the relocation test signs in with is not the next start's
			UserAccountManager.RecreateSingleton();
		}

		// The base's rate-game tracker starts its timer with "rgp <seconds> <response code>": a time that is not a number
		// is refused; with 0 the rate popup opens once the game is quiet (30 s after the last combat, which the game's
		// start counts as, and 5 s after the loading screen), and the event is marked read. "No thanks" ends the tracker.
		[Fact]
		public void RateGameTrackerOpensTheRatePopupOnceTheGameIsQuiet()
		{
			PopupPrefab("UIAssets/Prefabs/UI/Popups/FeaturePicturePopupDialog.prefab");
			BootToHud();
			mServer.SendBaseMessage("t 300 RateGameTracker");
			mServer.SendBaseMessage("v 300 rgp soon rc41");
			mServer.SendBaseMessage("v 300 rgp 0 rc42");
			Assert.True(Until(delegate { return RootView.Inst.RateGameControl != null; }), "no rate-game tracker");
			GenericPopupDialogController popup = null;
			Assert.True(FrameLoop.RunUntil(delegate { popup = UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>(); return popup != null; }, FRAME, 1200), "no rate popup");
			Assert.True(Until(delegate { return Received("base: c 300 r,rc42"); }), "the event was not marked read");
			Assert.Empty(Array.FindAll(mServer.ReceivedMessages, m => m.Contains("rc41")));
			Assert.NotNull(popup.transform.Find("Buttons/Table/ratenow"));
			Assert.NotNull(popup.transform.Find("Buttons/Table/remindlater"));

			Click(popup.transform.Find("Buttons/Table/nothanks"));
			Assert.True(Until(delegate { return Received("base: c 300 c"); }), "the tracker was not ended");
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>());
		}

		// The base's first-week retention (108, from its data) opens its dialog on the server's "fwr <time> <force>", its
		// timer from "fwrt": a row for each day with the day's ship, the prize panel on the focused day, the next day's
		// countdown and the later ones a day apart. The back key collects the rewards waiting (not those collected,
		// missed or to come) and closes it.
		[Fact]
		public void FirstWeekRetentionListsTheDaysAndCollectsTheWaitingReward()
		{
			Resources.AddAsset("UIAssets/Prefabs/FWRetention/FWRetDialog.prefab", RetentionPrefab());
			BootToHud();
			mServer.SendBaseMessage("v 108 fwrt 3600");
			mServer.SendBaseMessage("v 108 fwr 3600 0");
			FWRetController dialog = null;
			Assert.True(Until(delegate { dialog = UIManager.Inst.GetOpenDialogOfType<FWRetController>(); return dialog != null; }), "no retention dialog");
			FWRetItemController[] days = dialog.GetComponentsInChildren<FWRetItemController>();
			Assert.Equal(new[] { "Rancor", "Rancor", "Naginata", "Naginata" }, Array.ConvertAll(days, d => d.GetComponentInChildren<UILabel>().text));
			Assert.Equal("reward.1", dialog.mPrizeContext.Path);
			Context retention = Context.Root.Get("instances.base.108");
			Assert.InRange((float)retention["reward.2.timer.rem"], 3500f, 3600f);
			Assert.InRange((float)retention["reward.3.timer.rem"], 3500f + 86400f, 3600f + 86400f);

			UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
			Assert.True(Until(delegate { return (int)retention["reward.1.state"] == 1; }), string.Join(" | ", mServer.ReceivedMessages));
			Assert.Single(Array.FindAll(mServer.ReceivedMessages, m => m.StartsWith("base: c 108 r")));
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<FWRetController>());
		}

		// Relocation from the profile's button (RootView.QueryRelocate): the blocker while the server answers "qr", then the
		// main dialog, the free relocation available but no friend picked. The friend selector lists the friends (the
		// framework's list) on planets that take a relocation (the base's "fpl"); picked and confirmed, the friend is the
		// target and the free relocation is on. It asks to confirm ("prl"), the confirmation relocates next to the friend
		// ("rl"), and the video plays. Asked again with a fleet out (the server's "sr"), it fails with that reason.
		[Fact]
		public void RelocationNextToAFriendPlaysTheVideoAndFailsWithAFleetOut()
		{
			PopupPrefab("UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
			PopupPrefab("UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab");
			RelocationPrefabs();
			ChatPrefab(mPrefabs);
			BootToHud();
			// the player has signed in with Google (CodeMendTests signs in so): a guest has no friends to pick from
			UserAccountManager.Inst.CurrentAccountType = UserAccountManager.AccountType.GOOGLE;

			RootView.Inst.QueryRelocate();
			Assert.NotNull(UIManager.Inst.GetDialogPackageWithTag("RelocationBlocker"));
			RelocationController main = null;
			Assert.True(Until(delegate { main = UIManager.Inst.GetOpenDialogOfType<RelocationController>(); return main != null; }), "no relocation dialog");
			Assert.Null(UIManager.Inst.GetDialogPackageWithTag("RelocationBlocker"));
			Assert.False(main.mBtnRelocateFree.ButtonEnabled);
			Assert.False(main.mBtnRelocateInst.ButtonEnabled);

			Click(main.mBtnFriendSelector);
			FriendItem[] friends = null;
			Assert.True(Until(delegate { friends = UnityEngine.Object.FindObjectsOfType<FriendItem>(); return friends.Length == 2; }), string.Join(" | ", mServer.ReceivedMessages));
			Assert.Contains("base: fpl en_US 101,102", mServer.ReceivedMessages);
			FriendItem baron = Array.Find(friends, f => f.Id == "1002");
			UILabel baronName = baron.GetComponentInChildren<UILabel>();
			Assert.True(Until(delegate { return baronName.text == "Red_Baron"; }), "the friend's name: '" + baronName.text + "'");
			Click(baron.mButton);
			Click(UIManager.Inst.GetOpenDialogOfType<FriendSelectionController>().mConfirmButton);
			Assert.True(Until(delegate { return main.mBtnRelocateFree.ButtonEnabled; }), "the free relocation stayed off");
			Assert.Equal("1002", Context.Root["dialog.relocate.target.id"]);

			Click(main.mBtnRelocateFree);
			GenericPopupDialogController confirm = null;
			Assert.True(Until(delegate { confirm = Popup("GenericPopup_relocateconfirm"); return confirm != null && confirm.transform.Find("Buttons/Table/ok") != null; }), "no confirmation");
			object oldBase = RootView.Inst.CurrentView;
			Click(confirm.transform.Find("Buttons/Table/ok"));
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<RelocationVideo>() != null; }), string.Join(" | ", mServer.ReceivedMessages));
			Assert.Contains("base: rl 1002 101", mServer.ReceivedMessages);
			// the base view comes up again at the new place
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is BaseView && RootView.Inst.CurrentView != oldBase && !RootView.Inst.LoadingScreen.IsEnabled; }), "the base did not come back");

			mServer.SendBaseMessage("v -1 sr 0 0 0 0 en_US 0");
			GenericPopupDialogController failed = null;
			Assert.True(Until(delegate { failed = Popup("ErrorPopup_relocateinitfail"); return failed != null; }), "no failure");
			Assert.Equal("[/s.relocation_fail_fleet]", failed.ContentLabel.GetText());
		}

		// The leaderboard (RootView.OpenLeaderboard, as the HUD's medals button opens it) on its planet board: the
		// player's own row ("pl" query of the home planet's "lbrd"), then the board's top and the page of rows around
		// the player ("all"). The sector tab asks the home sector's board. Locate on an empty row does nothing; on a
		// player's row it finds that player's base and closes the board.
		[Fact]
		public void LeaderboardShowsThePlayersRowAndTheBoardsAndLocatesAPlayer()
		{
			Resources.AddAsset("UIAssets/Prefabs/Leaderboard/Leaderboard.prefab", LeaderboardPrefab());
			BootToHud();

			RootView.Inst.OpenLeaderboard();
			Context planet = Context.Root.Get("dialog.leaderboard.planet");
			Assert.True(Until(delegate { return 1.Equals(planet["rows.2.valid"]); }), string.Join(" | ", mServer.ReceivedMessages));
			Assert.Equal(new[] { "sector: 101 lbrd pl:2002:1", "sector: 101 lbrd all:2002:1:4" }, Array.FindAll(mServer.ReceivedMessages, m => m.Contains("lbrd")));
			Assert.Equal("Commander", planet["player.name"]);
			Assert.Equal(2, planet["player.rank"]);
			Assert.Equal("&#91;SW&#93;Red_Baron", planet["top.0.name"]);
			LeaderboardController board = UIManager.Inst.GetOpenDialogOfType<LeaderboardController>();
			LeaderboardRowController[] rows = board.transform.Find("Planet/Page").GetComponentsInChildren<LeaderboardRowController>();
			Assert.Equal(new object[] { "&#91;SW&#93;Red_Baron", "Commander", "Nova", null }, Array.ConvertAll(rows, r => r.CurrentContext["name"]));
			Assert.Equal(new object[] { 1, 1, 1, 0 }, Array.ConvertAll(rows, r => r.CurrentContext["valid"]));

			Click(board.transform.Find("Tabs/Sector"));
			Assert.True(Until(delegate { return 1.Equals(Context.Root["dialog.leaderboard.sector.rows.0.valid"]); }), string.Join(" | ", mServer.ReceivedMessages));
			Assert.Contains("sector: 100 lbrd pl:2002:1", mServer.ReceivedMessages);
			Assert.Equal(100, Context.Root["dialog.leaderboard.sector.player.lbid"]);

			rows = board.transform.Find("Sector/Page").GetComponentsInChildren<LeaderboardRowController>();
			rows[3].OnLocateButtonClick();
			rows[0].OnLocateButtonClick();
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<LeaderboardController>() == null && Received("base: lb "); }), "the board stayed open");
			Assert.Equal(new[] { "base: lb 1002" }, Array.FindAll(mServer.ReceivedMessages, m => m.StartsWith("base: lb ")));
		}

		private void BootToHud()
		{
			WhatsNewPrefab(mPrefabs);
			Assert.True(BootTests.Boot(mServer, delegate { return RootView.Inst.CurrentView is BaseView && !RootView.Inst.LoadingScreen.IsEnabled; }), "no base view");
			WhatsNewController notes = null;
			Assert.True(Until(delegate { notes = UIManager.Inst.GetOpenDialogOfType<WhatsNewController>(); return notes != null; }), "no What's new");
			notes.Close();
		}

		private bool Received(string prefix)
		{
			return Array.Exists(mServer.ReceivedMessages, m => m.StartsWith(prefix, StringComparison.Ordinal));
		}

		private static bool Until(Func<bool> condition)
		{
			return FrameLoop.RunUntil(condition, FRAME, 600, true);
		}

		// FWRetDialog.prefab: the days' grid under the retention's rewards, the day prefab with its ship's name, and the
		// prize panel.
		private GameObject RetentionPrefab()
		{
			GameObject root = Child(mPrefabs, "FWRetDialog");
			root.AddComponent<UIWidget>();
			FWRetController dialog = root.AddComponent<FWRetController>();
			dialog.IsDismissable = true;
			UIGrid grid = Child<UIGrid>(root, "Days");
			grid.gameObject.AddComponent<ContextPathComponent>().Path = "reward";
			Set(dialog, "mGrid", grid);
			GameObject day = Child(mPrefabs, "Day");
			day.AddComponent<UIWidget>();
			day.AddComponent<FWRetItemController>();
			ContextLabelComponent ship = Child<ContextLabelComponent>(day, "Ship");
			Set(ship, "SourceText", "[ship.name]");
			Set(ship, "DynamicBind", true);
			Set(dialog, "ItemPrefab", day);
			dialog.mPrizeContext = Child<ContextPathComponent>(root, "Prize");
			return root;
		}

		// The relocation's prefabs: the blocker with its message; Reloc_Main with the friend / random tabs and their
		// messages, the relocate buttons with their timers and the friend selector button; Reloc_FriendSelect with the
		// friends' container and its confirm and cancel buttons; a friend's row (its name, a selectable button); the video.
		private void RelocationPrefabs()
		{
			GameObject blocker = Child(mPrefabs, "RelocationBlocker");
			blocker.AddComponent<UIWidget>();
			blocker.AddComponent<CanRelocateBlockController>().mRelocateMessage = Child<UILabel>(blocker, "Message");
			Resources.AddAsset("UIAssets/Prefabs/Relocation/RelocationBlocker.prefab", blocker);

			GameObject root = Child(mPrefabs, "Reloc_Main");
			root.AddComponent<UIWidget>();
			RelocationController main = root.AddComponent<RelocationController>();
			main.IsDismissable = true;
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

			root = Child(mPrefabs, "Reloc_FriendSelect");
			root.AddComponent<UIWidget>();
			FriendSelectionController select = root.AddComponent<FriendSelectionController>();
			select.mFriendSelectionInstruction = Child<UILabel>(root, "Instruction");
			select.mScrollView = Child<UIScrollView>(root, "Scroll");
			select.mFriendContainer = Child(select.mScrollView.gameObject, "Friends");
			select.mConfirmButton = Button(root, "Confirm", select, "OnConfirmClick");
			select.mCancelButton = Button(root, "Cancel", select, "OnCancelSelectionClick");
			Resources.AddAsset("UIAssets/Prefabs/Relocation/Reloc_FriendSelect.prefab", root);

			root = Child(mPrefabs, "Reloc_FriendItem");
			root.AddComponent<UIWidget>();
			FriendItem friend = root.AddComponent<FriendItem>();
			friend.mContextPath = root.AddComponent<ContextPathComponent>();
			friend.mScroller = root.AddComponent<UIDragScrollView>();
			friend.mButton = Button(root, "Button", friend, "OnItemClick", "selected");
			ContextLabelComponent name = Child<ContextLabelComponent>(root, "Name");
			Set(name, "SourceText", "[name]");
			Set(name, "DynamicBind", true);
			Resources.AddAsset("UIAssets/Prefabs/Relocation/Reloc_FriendItem.prefab", root);

			root = Child(mPrefabs, "RelocationVideo");
			root.AddComponent<UIWidget>();
			root.AddComponent<RelocationVideo>();
			Resources.AddAsset("UIAssets/Prefabs/Relocation/RelocationVideo.prefab", root);
		}

		private static GenericPopupDialogController Popup(string tag)
		{
			DialogPackage package = UIManager.Inst.GetDialogPackageWithTag(tag);
			return package != null ? package.Dialog as GenericPopupDialogController : null;
		}

		// Leaderboard.prefab: the planet and sector boards, each bound to its context with its top three and its page
		// tables (and the page-flip table), and the tabs that switch them; a row is bound to its place in the board.
		private GameObject LeaderboardPrefab()
		{
			GameObject root = Child(mPrefabs, "Leaderboard");
			root.AddComponent<UIWidget>();
			LeaderboardController board = root.AddComponent<LeaderboardController>();
			board.IsDismissable = true;
			GameObject rowObject = Child(mPrefabs, "Row");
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
				viewObject.AddComponent<ContextPathComponent>().Path = "/dialog.leaderboard." + names[i].ToLowerInvariant();
				views[i] = viewObject.AddComponent<LeaderboardViewController>();
				Set(views[i], "MainController", board);
				Set(views[i], "TabName", names[i]);
				Set(views[i], "ViewType", i == 0 ? LeaderboardViewController.LeaderboardViewType.NormalPlanet : LeaderboardViewController.LeaderboardViewType.NormalSector);
				Set(views[i], "TopStretchWidgit", Child<UIWidget>(viewObject, "TopStretch"));
				Set(views[i], "TopTable", Table(viewObject, "Top", "top"));
				Set(views[i], "PageStretchWidgit", Child<UIWidget>(viewObject, "PageStretch"));
				Set(views[i], "PageTable", Table(viewObject, "Page", "rows"));
				Set(views[i], "PageFlipTable", Table(viewObject, "PageFlip", "rows"));
				Set(views[i], "ScrollView", Child<UIScrollView>(viewObject, "Scroll"));
				Set(views[i], "RowPrefab", row);
				Set(views[i], "NumRowsPerPage", 4);
				Set(views[i], "NumLinesToEndForNextQuery", 1);
				Set(views[i], "PlayerOffsetFromTop", 1);
				Set(views[i], "MinRankInMainList", 1);
				tabData[i] = new TabControllerComponent.TabData();
				tabData[i].Name = names[i];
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

		// GenericPopupDialog.prefab's shape (its other styles have the same): header, content, the button container with its
		// table, and the buttons' prefabs.
		private GameObject PopupPrefab(string path)
		{
			GameObject popup = Child(mPrefabs, "Popup");
			popup.AddComponent<UIPanel>();
			GenericPopupDialogController controller = popup.AddComponent<GenericPopupDialogController>();
			controller.ButtonContainer = Child(popup, "Buttons");
			Child<UITable>(controller.ButtonContainer, "Table");
			Child<UIAnchor>(controller.ButtonContainer, "Anchor");
			Child<UIStretch>(controller.ButtonContainer, "Stretch");
			controller.HeaderLabel = Child<UILabel>(popup, "Header");
			controller.ContentLabel = Child<ContextLabelComponent>(popup, "Content");
			Resources.AddAsset(path, popup);
			foreach (string kind in new[] { "GenericBlueButton", "GenericGoldButton", "RedButton" })
			{
				MultiStateButton buttonObject = Button(mPrefabs, kind, null, null);
				SimpleButton button = buttonObject.gameObject.AddComponent<SimpleButton>();
				button.PathComponent = buttonObject.gameObject.AddComponent<ContextPathComponent>();
				button.Button = buttonObject;
				Resources.AddAsset("UIAssets/Prefabs/GenericComponents/" + kind + ".prefab", button.gameObject);
			}
			return popup;
		}
	}
}
