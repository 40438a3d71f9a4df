using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Game.Src.Game.Comms.Messages;
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Controllers.Base;
using Game.Entity;
using Game.Leaderboard;
using Game.UIControllers;
using Game.UIControllers.AllianceDialog;
using Game.UIControllers.AllianceDialog.Components;
using Game.UIControllers.AllianceDialog.Components.Edit;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.UIControllers.AllianceDialog.Components.Notices;
using Game.UIControllers.AllianceInfoDialog;
using Game.UIControllers.BuyCoins;
using Game.UIControllers.BuyCoins.Components;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.StoreDialog;
using Game.UIControllers.StoreDialog.Components.Blueprints;
using Game.UIControllers.StoreDialog.Components.Events;
using Game.UIControllers.StoreDialog.Components.ResourcesProtection;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.PlayerSettingsDialog.Components.Feed;
using Game.UIControllers.WhatsNew;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The store's tabs, the coin store and its new-user sale, and the alliance dialog with its model: each from the call
	// the game makes (the boot, RootView's spawn calls, the server's messages), with the stand-in server's answers and
	// prefabs built as they hold their widgets.
	[Collection("Engine")]
	public class StoreAllianceTests : IDisposable
	{
		private BootedGame mGame;
		private GameObject mPrefabs;
		private UiScene mScene;

		public void Dispose()
		{
			if (mScene != null)
			{
				mScene.Dispose();
			}
			if (mGame != null)
			{
				mGame.Dispose();
			}
			FrameLoop.Reset();
		}

		// After the boot (not in the tutorial, the base's data in) the game asks the framework whether the new-user sale
		// runs: it does, for a day, so the HUD's notifications show it with the time left, bound to the coin store's object,
		// and the Naginata's icon (the Google Play bonus ship).
		// A click while it is still sliding in is ignored; a click then opens the coin store (the base's "cs").
		[Fact]
		public void NewUserSaleShowsOnTheHudAndOpensTheCoinStore()
		{
			Boot();
			NotificationPanelPrefab(mPrefabs);
			Resources.AddAsset("UIAssets/Prefabs/UI/HUD/NotificationNUS.prefab", NusNotificationPrefab());
			mGame.BootToBase();

			NUSNotifController sale = null;
			Assert.True(Until(delegate { sale = UnityEngine.Object.FindObjectOfType<NUSNotifController>(); return sale != null; }), "no sale on the HUD");
			Assert.Equal(1, mGame.Count("framework: ", "GET credits/blocks/timer"));
			Assert.Equal(RootView.Inst.BuyCoinsController.FullContextStr, sale.mContextPathComponent.FullContextPath);
			Context coinStore = RootView.Inst.BuyCoinsController.CurrentContext;
			Assert.True(Until(delegate { float left; return coinStore.TryGetValue("nusTimeRem", out left) && left > 86000f && left <= 86400f; }), "no time left shown");
			Assert.Equal(1, coinStore["gpl_bonus"]);
			Assert.Equal(Context.Root["objects.HUL_REB_ART_MET_04.iconSprite"], coinStore["iconSprite"]);
			Assert.NotEqual(Context.Root["objects.HUL_REB_DPS_MET_01.iconSprite"], coinStore["iconSprite"]);

			sale.gameObject.SendMessage("OnBarClick", SendMessageOptions.RequireReceiver);
			Assert.Equal(0, mGame.Count("base: cs"));
			Frames(20);
			sale.gameObject.SendMessage("OnBarClick", SendMessageOptions.RequireReceiver);
			Assert.True(Until(delegate { return mGame.Count("base: cs") == 1; }), "the coin store was not asked for");
		}

		// The HUD's coins open the coin store (the base's "cs", whose answer "bc" brings the dialog): the five blocks from the
		// framework, with their coins and prices. Opening it again while it is open asks nothing more. A block bought goes to
		// the framework's payment start and to Google billing, which answers unpaid: the dialog stays, ready again, no
		// payment is posted and no coins are credited.
		[Fact]
		public void BuyCoinsListsTheBlocksAndAnUnpaidPurchaseCreditsNothing()
		{
			Boot();
			Resources.AddAsset("UIAssets/Prefabs/BuyCoins/BuyCoinsDialog.prefab", BuyCoinsPrefab());
			mGame.BootToBase();

			RootView.Inst.OpenBuyCoinsDialog();
			BuyCoinsItemController[] blocks = null;
			Assert.True(Until(delegate { blocks = UnityEngine.Object.FindObjectsOfType<BuyCoinsItemController>(); return blocks.Length == 5; }), "blocks listed: " + (blocks == null ? 0 : blocks.Length));
			RootView.Inst.OpenBuyCoinsDialog();
			Frames(10);
			Assert.Equal(1, mGame.Count("base: cs"));
			Context items = RootView.Inst.BuyCoinsController.CurrentContext.Get("coinItems");
			Assert.Equal(100, items["0.coins"]);
			Assert.Equal(8000, items["4.coins"]);
			Assert.Equal("49.99 USD", items["4.price"]);
			Assert.Equal(0, RootView.Inst.BuyCoinsController.CurrentContext["loading"]);

			Array.Sort(blocks, (a, b) => string.CompareOrdinal(a.name, b.name));
			Click(blocks[2].transform.Find("Buy").GetComponent<MultiStateButton>());
			Assert.Equal(1, RootView.Inst.BuyCoinsController.CurrentContext["processing"]);
			Assert.True(Until(delegate { return mGame.Count("framework: ", "PUT payment/google") == 1 && (int)RootView.Inst.BuyCoinsController.CurrentContext["processing"] == 0; }), mGame.Log);
			Assert.Contains("\"blockid\":\"3\"", Array.Find(mGame.Server.ReceivedMessages, m => m.Contains("PUT payment/google")));
			Frames(30);
			Assert.Equal(0, mGame.Count("framework: ", "POST payment/google"));
			Assert.NotNull(UIManager.Inst.GetOpenDialogOfType<BuyCoinsDialogController>());
		}

		// The HUD's blueprints button opens the store at its blueprints tab: the game data's loot table lists its two
		// blueprints under its name. The Naginata's, whose pieces the base holds two of three, is found: it shows them and
		// may be picked; the Rancor's is not, and its switch is off. Picked, the Naginata's details buy the missing piece:
		// the base completes the blueprint.
		[Fact]
		public void StoreBlueprintsTabListsTheLootTableAndCompletesOne()
		{
			mScene = new UiScene();
			mScene.ServerSays("t 120 GameFeatures", "i 120 events 1", "i 120 loot 1", "t 161 BLU_HUL_REB_ART_MET_04", "i 161 curPieces 2");
			Assert.True(mScene.Pump(delegate { return RootView.Inst.BaseControl.FindObj("161") != null && RootView.Inst.BaseControl.GameFeatures != null && RootView.Inst.BaseControl.GameFeatures.IsEnabled("loot"); }), "no base data");
			mPrefabs = mScene.Prefab("StorePrefabs");
			mScene.CachePrefab("UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", StorePrefab());

			RootView.Inst.SpawnStoreDialog("blueprints", string.Empty);
			Blueprint[] blueprints = null;
			Assert.True(mScene.Pump(delegate { blueprints = UnityEngine.Object.FindObjectsOfType<Blueprint>(); return blueprints.Length == 2; }), "no blueprints listed");
			mScene.Frames(15);
			Assert.Equal("Vega salvage", UnityEngine.Object.FindObjectOfType<BlueprintCategory>().mLabel.text);
			Blueprint naginata = Array.Find(blueprints, b => b.SwitchId == "objects.BLU_HUL_REB_ART_MET_04");
			Blueprint rancor = Array.Find(blueprints, b => b.SwitchId == "objects.BLU_HUL_REB_DPS_MET_01");
			Assert.Equal("Naginata Blueprint", Label(naginata, "Name").text);
			Assert.Equal("2", Label(naginata, "Pieces").text);
			Assert.True(naginata.BlueprintDiscovered);
			Assert.False(naginata.Undiscovered.activeSelf);
			Assert.False(rancor.BlueprintDiscovered);
			Assert.True(rancor.Undiscovered.activeSelf);
			Assert.False(rancor.Selected.ButtonEnabled);

			Click(naginata.Selected);
			BlueprintDetailsPanel details = UnityEngine.Object.FindObjectOfType<BlueprintDetailsPanel>();
			Assert.True(details != null && details.mContextPath.FullContextPath == "instances.base.161", "the Naginata's details are not shown");
			mScene.Frames(2);
			Click(details.transform.Find("Buy").GetComponent<MultiStateButton>());
			Assert.True(mScene.WaitReceived("base", "bp BLU_HUL_REB_ART_MET_04"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return naginata.BlueprintFinished; }), "the blueprint was not completed");
		}

		// The base's cargo event is on its way again (the server's new timers for it): the store opened before it starts
		// has no events tab. Once it starts the tab shows: a row per prize tier, the highest first, each tier open (the
		// event's prizes are not sequential), with the points the player has. When the event's shop closes the tab goes.
		// (The full start: the tab's store music needs the game's audio.)
		[Fact]
		public void StoreEventsTabShowsWhileTheEventsShopIsOpen()
		{
			Boot();
			Resources.AddAsset("UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", StorePrefab());
			mGame.BootToBase();
			foreach (string message in new[] { "i 141 points 250", "v 141 et 0.3 0 2 3" })
			{
				mGame.Server.SendBaseMessage(message);
			}
			Assert.True(Until(delegate { return RootView.Inst.EventController != null; }), "no event");

			RootView.Inst.SpawnStoreDialog(null, null);
			StoreDialogController store = null;
			Assert.True(Until(delegate { store = UIManager.Inst.GetOpenDialogOfType<StoreDialogController>(); return store != null; }), "no store");
			Tab events = store.mTabGroup.GetTabByString("event");
			Assert.False(events.gameObject.activeSelf);
			Assert.True(Until(delegate { return events.gameObject.activeSelf; }), "the events tab did not show");
			Frames(15);
			Click(events.mSelected);
			EventPrizeRowController[] rows = null;
			Assert.True(Until(delegate { rows = UnityEngine.Object.FindObjectsOfType<EventPrizeRowController>(); return rows.Length == 2; }), "no prize tiers");
			Array.Sort(rows, (a, b) => string.CompareOrdinal(a.name, b.name));
			Frames(2);
			Assert.Equal(new[] { "250", "100" }, Array.ConvertAll(rows, r => Label(r, "Cost").text));
			Assert.Equal(new[] { "1", "1" }, Array.ConvertAll(rows, r => Label(r, "Unlocked").text));
			Assert.Equal("250", Label(UnityEngine.Object.FindObjectOfType<EventTabContent>(), "Points").text);

			Assert.True(Until(delegate { return !events.gameObject.activeSelf; }), "the events tab stayed after the shop closed");
			Assert.Null(RootView.Inst.EventController);
		}

		// The HUD's resources button opens the store at its resources tab, which asks the base for the store's items ("s"):
		// the protection package among them. Bought, it protects the player's base.
		[Fact]
		public void StoreResourcesTabBuysTheProtectionPackage()
		{
			Boot();
			Resources.AddAsset("UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", StorePrefab());
			mGame.BootToBase();

			RootView.Inst.SpawnStoreDialog("resources", string.Empty);
			PurchaseStoreButton protection = null;
			Assert.True(Until(delegate { protection = UnityEngine.Object.FindObjectOfType<PurchaseStoreButton>(); return protection != null && RootView.Inst.BaseControl.FindFirstObj<StoreController>().IsOpen; }), "no store items; " + mGame.Log);
			Click(protection.transform.Find("Buy").GetComponent<MultiStateButton>());
			Assert.True(Until(delegate { return 1.Equals(RootView.Inst.BaseControl.PlayerInfo.CurrentContext["protection"]); }), "the base is not protected; " + mGame.Log);
			Assert.Contains("base: c 107 p,3", mGame.Server.ReceivedMessages);
		}

		// The alliance model from the alliance service's messages: joining alliance 301 sets the base's alliance, and the
		// alliance's objects fill the model: its description and announcement, its ranks with their permissions (those of a
		// public alliance), the members sorted by rank and medals, the player's own member (a plain member: no permission,
		// leave but no kick on others), the officers counted, the top player. A message for another alliance does not touch
		// it. The leader promotes the player: officers kick but do not change ranks, so Vex's row offers a kick and no
		// promotion, and the base's alliance data reaches the player's new rank; the alliance turns private and its officers
		// lose the kick.
		[Fact]
		public void AllianceModelFollowsRanksAndPermissions()
		{
			mScene = new UiScene();
			mScene.ServerSays("t 160 BaseAlliance", "s 160 allianceId 0");
			AllianceController alliance = RootView.Inst.AllianceControl;
			Assert.True(mScene.Pump(delegate { return alliance.BaseAlliance != null; }), "no base alliance");
			Assert.False(alliance.IsInAlliance);

			RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseJoin("301"));
			Assert.True(mScene.Pump(delegate { return alliance.FullDataRecieved; }), mScene.Log);
			Assert.Equal("301", alliance.AllianceId);
			AllianceMemberController user = alliance.FindUserMember();
			Assert.Equal("Commander", user.CurrentContext["name"]);
			Assert.Equal(AllianceRankController.DefaultLevels.MEMBER, user.Rank);
			Assert.False(user.FindRank().HasPermission(AllianceRankController.Permissions.INVITE));
			List<AllianceMemberController> members = new List<AllianceMemberController>(alliance.FindAllObjectsOf<AllianceMemberController>());
			members.Sort();
			Assert.Equal(new[] { "Red_Baron", "Lyra", "Commander", "Vex" }, members.ConvertAll(m => (string)m.CurrentContext["name"]).ToArray());
			AllianceMemberController vex = members[3];
			Assert.Equal(0, vex.CurrentContext["ui.canKick"]);
			Assert.Equal(1, user.CurrentContext["ui.canLeave"]);
			Context info = Context.Root.Get("instances.alliance.info");
			Assert.Equal("Star_Wardens", info["name"]);
			Assert.Equal(new object[] { "Veterans of sector 100", "Muster at Ferrum" }, new[] { info["description"], info["announce"] });
			Assert.Equal(1, info["officers"]);
			Assert.Equal("Red_Baron", info["topPlayer.name"]);
			Assert.Equal("4", info["averageLevel"]);
			Assert.Equal(2, Context.Root["instances.base.BaseAlliance.current.player.rankLink.level"]);

			string me = Config.Inst.USER_ID;
			mScene.HydraSays("alli client msg 302 s," + me + ",rank,2");
			mScene.Frames(5);
			Assert.Equal(AllianceRankController.DefaultLevels.MEMBER, user.Rank);
			mScene.HydraSays("alli client msg 301 s," + me + ",rank,3", "alli client msg 301 vp," + NowMs() + ",1,Officer,Commander,|," + me + ",ar,3,1");
			Assert.True(mScene.Pump(delegate { return user.Rank == AllianceRankController.DefaultLevels.OFFICER; }), "no promotion");
			Assert.True(user.FindRank().HasPermission(AllianceRankController.Permissions.KICK));
			Assert.Equal(1, vex.CurrentContext["ui.canKick"]);
			Assert.Equal(0, vex.CurrentContext["ui.canPromote"]);
			Assert.Equal(0, members[0].CurrentContext["ui.canKick"]);
			Assert.Equal(2, info["officers"]);
			Assert.Equal(1, Context.Root["instances.base.BaseAlliance.current.player.rankLink.level"]);

			mScene.HydraSays("alli client msg 301 i,1,public,0");
			Assert.True(mScene.Pump(delegate { return !user.FindRank().HasPermission(AllianceRankController.Permissions.KICK); }), "the private ranks do not apply");
			Assert.True(user.FindRank().HasPermission(AllianceRankController.Permissions.INVITE));
		}

		// Not in an alliance, the dialog opens at the join tab: the alliances of the home planet are listed (full ones left
		// out), the private Dark Nebula among them. The name and tag filters search for what is typed (words and all), from
		// two letters on: one letter leaves the search button off and asks nothing. A search finds the alliances whose name
		// (or tag) holds the words, none for words that no alliance has. The private alliance's row asks to join, and the
		// player is told the request went out. Joining the public Star Wardens from its row brings the alliance's data, and
		// the dialog turns to the member tabs at its overview, whose Leaderboards opens the board over the dialog.
		[Fact]
		public void AllianceJoinTabSearchesAndJoinsAPublicAlliance()
		{
			AllianceScene();
			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_JOIN);
			AllianceJoinContent join = null;
			Assert.True(mScene.Pump(delegate { join = UnityEngine.Object.FindObjectOfType<AllianceJoinContent>(); return join != null; }), "no join tab");
			Assert.True(mScene.WaitReceived("base", "alli base find_planet 0 4 0 49"), mScene.Log);
			Context rows = Context.Root.Get("alliancejoin.rows");
			Assert.True(mScene.Pump(delegate { return (int)rows["1.valid"] == 1; }), "no alliances of the planet listed");
			Assert.Equal("Star_Wardens", rows["0.name"]);
			Assert.Equal("Iron_Fleet", rows["1.name"]);
			Assert.Equal(new object[] { "Dark_Nebula", 0 }, new[] { rows["2.name"], rows["2.public"] });

			TabGroupManager filters = Get<TabGroupManager>(join, "mSearchFilters");
			mScene.Frames(15);
			Click(filters.GetTabByString("search_name").mSelected);
			UIInput search = Get<UIInput>(join, "mSearchField");
			MultiStateButton searchButton = Get<MultiStateButton>(join, "mSearchButton");
			Assert.True(search.gameObject.activeSelf);
			Assert.Equal(0, rows["0.valid"]);
			search.Insert("Quiet Harbor");
			Click(searchButton);
			Assert.True(mScene.WaitReceived("base", "alli base find_name 0 1 Quiet Harbor"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return 0.Equals(Context.Root["alliancejoin.loading"]); }), "the search was not answered");
			Assert.Equal(0, rows["0.valid"]);

			// the private alliance found by its tag asks to join from its row
			Click(filters.GetTabByString("search_tag").mSelected);
			search.Insert("DN");
			Click(searchButton);
			Assert.True(mScene.WaitReceived("base", "alli base find_tag 0 1 DN"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return (int)rows["0.valid"] == 1; }), "no alliance found by tag");
			Assert.Equal(new object[] { "Dark_Nebula", 0 }, new[] { rows["0.name"], rows["1.valid"] });
			AllianceSearchRowController row = Array.Find(UnityEngine.Object.FindObjectsOfType<AllianceSearchRowController>(), r => r.name == "0000");
			row.OnJoinButtonClick();
			Assert.True(mScene.WaitReceived("base", "alli base ask 305"), mScene.Log);
			ClosePopup(RootView.Inst.GetGenericPopupTag("ALLI_REQ_INVITE"), "ok");

			mScene.Frames(15);
			Click(filters.GetTabByString("search_name").mSelected);
			search.Insert("S");
			Assert.False(searchButton.ButtonEnabled);
			join.SearchByNameOrTag();
			search.Insert("tar W");
			Assert.True(searchButton.ButtonEnabled);
			Click(searchButton);
			Assert.True(mScene.WaitReceived("base", "alli base find_name 0 1 Star W"), mScene.Log);
			Assert.False(mScene.Received("base", "alli base find_name 0 1 S "), mScene.Log);
			Assert.True(mScene.Pump(delegate { return (int)rows["0.valid"] == 1; }), "no alliance found by name");
			Assert.Equal(new object[] { "Star_Wardens", 0 }, new[] { rows["0.name"], rows["1.valid"] });
			row.OnJoinButtonClick();
			Assert.True(mScene.WaitReceived("base", "alli base join 301"), mScene.Log);
			TabContent overview = null;
			Assert.True(mScene.Pump(delegate { overview = Find("OverviewTabContent"); return overview != null; }), "no overview");
			mScene.Frames(5);
			AllianceDialogController dialog = RootView.Inst.AllianceUI;
			Assert.False(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_JOIN).gameObject.activeSelf);
			Assert.True(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_ROSTER).gameObject.activeSelf);
			Assert.Equal("Star_Wardens", Label(overview, "Name").text);
			Assert.Equal("Red_Baron", Get<ContextLabelComponent>(overview, "TopPlayer").GetComponent<UILabel>().text);

			// the alliance board (from the overview) asks for the alliance's own row, then its top three
			List<LeaderboardResponse> boards = new List<LeaderboardResponse>();
			LeaderboardRequestManager.Inst.RequestAllianceLeaderboardByAlliance("301", 1, Call<LeaderboardResponse>.Make(boards.Add));
			LeaderboardRequestManager.Inst.RequestAllianceLeaderboard(1, 3, Call<LeaderboardResponse>.Make(boards.Add));
			Assert.True(mScene.Pump(delegate { return boards.Count == 2; }), "the boards were not answered; " + mScene.Log);
			Assert.Equal(0, boards[0].FindUser("301"));

			// the overview's Leaderboards (and the HUD's), on the alliance dialog's layer and sub-priority, opens the board
			// over that dialog, which comes back once the board closes and is not opened again: its roster lists each member
			// once
			GameObject board = Prefab("Leaderboard");
			board.AddComponent<UIWidget>();
			board.AddComponent<LeaderboardController>();
			mScene.CachePrefab("UIAssets/Prefabs/Leaderboard/Leaderboard.prefab", board);
			Click(overview.transform.Find("Leaderboards").GetComponent<UIButton>());
			LeaderboardController leaderboard = null;
			Assert.True(mScene.Pump(delegate { leaderboard = UIManager.Inst.GetOpenDialogOfType<LeaderboardController>(); return leaderboard != null; }), "no board");
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<AllianceDialogController>());
			leaderboard.Close();
			Assert.True(mScene.Pump(delegate { return UIManager.Inst.GetOpenDialogOfType<AllianceDialogController>() == dialog; }), "the alliance dialog did not come back");
			RootView.Inst.OpenLeaderboard();
			Assert.True(mScene.Pump(delegate { leaderboard = UIManager.Inst.GetOpenDialogOfType<LeaderboardController>(); return leaderboard != null; }), "no board from the HUD");
			leaderboard.Close();
			Assert.True(mScene.Pump(delegate { return UIManager.Inst.GetOpenDialogOfType<AllianceDialogController>() == dialog; }), "the alliance dialog did not come back");
			mScene.Frames(15);
			Click(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_ROSTER).mSelected);
			Assert.True(mScene.Pump(delegate { return UnityEngine.Object.FindObjectsOfType<RosterRowController>().Length > 0; }), "no roster");
			mScene.Frames(15);
			string[] names = Array.ConvertAll(UnityEngine.Object.FindObjectsOfType<RosterRowController>(), r => Label(r, "Name").text);
			Assert.Equal(RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceMemberController>().Count(), names.Length);
			Assert.Equal(names.Length, names.Distinct().Count());
			Assert.Single(UnityEngine.Object.FindObjectsOfType<AllianceDialogController>());
		}

		// A member of Star Wardens opens the roster: its four members by rank and medals, each row offering what the player
		// may do there (a plain member kicks nobody and leaves from his own row). Locating the leader asks the base for her
		// base; leaving within the hour after joining is refused with a popup and nothing is sent. The officers tab holds the
		// leader and the officer. The feed tab shows the alliance's events, newest first, and asks for the older ones, which
		// come in below them. After the hour the player leaves the alliance.
		[Fact]
		public void AllianceMemberTabsShowRosterOfficersAndFeed()
		{
			AllianceScene();
			RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseJoin("301"));
			Assert.True(mScene.Pump(delegate { return RootView.Inst.AllianceControl.FullDataRecieved; }), mScene.Log);
			mScene.CachePrefab("UIAssets/Prefabs/UI/Dialogs/PlayerSettings/PlayerFeedItem.prefab", FeedItemPrefab());

			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_ROSTER);
			TabContent roster = null;
			Assert.True(mScene.Pump(delegate { roster = Find("RosterTabContent"); return roster != null; }), "no roster");
			List<RosterRowController> rows = Get<List<RosterRowController>>(roster, "mRows");
			mScene.Frames(15);
			Assert.Equal(new[] { "Red_Baron", "Lyra", "Commander", "Vex" }, rows.ConvertAll(r => Label(r, "Name").text).ToArray());
			Assert.Equal("Leader", Label(rows[0], "Rank").text);
			Assert.All(rows, r => Assert.False(r.transform.Find("Actions/Kick").gameObject.activeSelf));
			Assert.Equal(new[] { false, false, true, false }, rows.ConvertAll(r => r.transform.Find("Actions/Leave").gameObject.activeSelf).ToArray());
			rows[0].OnLocateClick();
			Assert.True(mScene.WaitReceived("base", "lb 1002"), mScene.Log);
			rows[2].OnLeaveClick();
			ClosePopup(RootView.Inst.GetErrorPopupTag("ALLI_CANNOT_LEAVE"), "ok");
			Assert.False(mScene.Received("base", "alli base leave"), mScene.Log);

			AllianceDialogController dialog = RootView.Inst.AllianceUI;
			Click(dialog.mTabGroup.GetTabByString("officers").mSelected);
			TabContent officers = null;
			Assert.True(mScene.Pump(delegate { officers = Find("OfficersTabContent"); return officers != null; }), "no officers tab");
			mScene.Frames(5);
			Assert.Equal("Red_Baron", Label(Get<UITable>(officers, "LeaderTable"), "Name").text);
			Assert.Equal(new[] { "Lyra" }, Array.ConvertAll(Get<UITable>(officers, "OfficersTable").GetComponentsInChildren<OfficersRowController>(), r => Label(r, "Name").text));

			Click(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_FEED).mSelected);
			Assert.True(mScene.WaitReceived("base", "alli base feed 1700000000000"), mScene.Log);
			FeedItem[] feed = null;
			Assert.True(mScene.Pump(delegate { feed = UnityEngine.Object.FindObjectsOfType<FeedItem>(); return feed.Length == 5; }), "feed items: " + (feed == null ? 0 : feed.Length));
			Array.Sort(feed, (a, b) => b.transform.localPosition.y.CompareTo(a.transform.localPosition.y));
			string[] messages = Array.ConvertAll(feed, f => f.mMessage.GetComponent<UILabel>().text);
			Assert.Equal("Commander joined the alliance.", messages[0]);
			Assert.Equal("Red Baron created the alliance Star Wardens.", messages[3]);
			Assert.Equal("The alliance is now public.", messages[4]);

			// the hour passed, the confirmed leave takes the player out of the alliance
			FrameLoop.RunFrame(3601f);
			Click(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_ROSTER).mSelected);
			Assert.True(mScene.Pump(delegate { roster = Find("RosterTabContent"); return roster != null && (rows = Get<List<RosterRowController>>(roster, "mRows")).Count == 4; }), "no roster");
			rows.Find(r => Label(r, "Name").text == "Commander").OnLeaveClick();
			ClosePopup(RootView.Inst.GetGenericPopupTag("leaveconfirm"), "ok");
			Assert.True(mScene.Pump(delegate { return "0".Equals(Context.Root["instances.base.BaseAlliance.allianceId"]) && 0.Equals(Context.Root["instances.base.BaseAlliance.busy"]); }), "still in the alliance; " + mScene.Log);
		}

		// A Star Warden votes on the inactive leader from the roster; the leader hands the lead over to him (the alliance
		// service sends the ranks). Leading now, he promotes Vex to officer and kicks Lyra, who is gone from the roster
		// opened again, whose rows show the new ranks, then chooses Red Baron as the new leader and steps down to officer,
		// as their rows show.
		[Fact]
		public void AllianceRosterVotesPromotesKicksAndHandsOverTheLead()
		{
			AllianceScene();
			AllianceController alliance = RootView.Inst.AllianceControl;
			RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseJoin("301"));
			Assert.True(mScene.Pump(delegate { return alliance.FullDataRecieved; }), mScene.Log);
			Func<string, AllianceMemberController> member = id => alliance.FindAllObjectsOf<AllianceMemberController>().FirstOrDefault(m => m.PlayerId == id);
			string me = Config.Inst.USER_ID;
			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_ROSTER);
			List<RosterRowController> rows = null;
			Assert.True(mScene.Pump(delegate { TabContent roster = Find("RosterTabContent"); return roster != null && (rows = Get<List<RosterRowController>>(roster, "mRows")).Count == 4; }), "no roster");
			rows[2].OnVoteYesClick();
			Assert.True(mScene.Pump(delegate { return 1.Equals(member(me).CurrentContext["vote"]); }), "the vote did not take; " + mScene.Log);

			mScene.HydraSays("alli client msg 301 s,1002,rank,3", "alli client msg 301 s," + me + ",rank,2");
			Assert.True(mScene.Pump(delegate { return member(me).Rank == AllianceRankController.DefaultLevels.LEADER; }), "no lead");
			rows.Find(r => Label(r, "Name").text == "Vex").OnPromoteButtonClick();
			Assert.True(mScene.WaitReceived("base", "alli base rank 1004 3"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return member("1004").Rank == AllianceRankController.DefaultLevels.OFFICER; }), "Vex was not promoted");
			rows.Find(r => Label(r, "Name").text == "Lyra").OnKickButtonClick();
			Assert.True(mScene.Pump(delegate { return member("1007") == null; }), "Lyra is still a member; " + mScene.Log);
			RootView.Inst.AllianceUI.Close();
			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_ROSTER);
			Assert.True(mScene.Pump(delegate { TabContent roster = Find("RosterTabContent"); return roster != null && roster.gameObject.activeInHierarchy && (rows = Get<List<RosterRowController>>(roster, "mRows")).Count > 0; }), "no roster");
			mScene.Frames(15);
			Assert.Equal(new[] { "Commander", "Red_Baron", "Vex" }, rows.ConvertAll(r => Label(r, "Name").text).OrderBy(n => n).ToArray());
			Func<string, string> rank = name => Label(rows.Find(r => Label(r, "Name").text == name), "Rank").text;
			Assert.Equal(new[] { "Leader", "Officer", "Officer" }, new[] { rank("Commander"), rank("Red_Baron"), rank("Vex") });

			rows.Find(r => Label(r, "Name").text == "Red_Baron").OnChooseButtonClick();
			Assert.True(mScene.WaitReceived("base", "alli base leader 1002"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return member("1002").Rank == AllianceRankController.DefaultLevels.LEADER && member(me).Rank == AllianceRankController.DefaultLevels.OFFICER; }), "the lead was not handed over");
			Assert.Equal(new[] { "Officer", "Leader" }, new[] { rank("Commander"), rank("Red_Baron") });
		}

		// The leader of the alliance just created (the server's answer to creating it) opens the notices: the announcement
		// and the notices are hers to change. A longer announcement goes out and comes back as the alliance's, whole with its
		// comma and braces; a notice goes out in base64 with the time of the one it replaces and comes back as the
		// alliance's notices. The feed tab asks for the events before those the creation brought: there are none. From the
		// overview the edit dialog shows the description given at the creation, comma and all, and takes a new one (braces
		// and all) and privacy at once; the alliance's own tag is taken; a one-letter name is too short and leaves the paid
		// accept off, a longer one (and a new tag) is checked with the alliance manager, then the paid accept renames the
		// alliance, whose new name is taken from then on. The alliance manager's info on the alliance (its popup) has what
		// she gave it, and its one member; its feed has nothing dated before its creation.
		[Fact]
		public void AllianceLeaderEditsNoticesAndTheAlliance()
		{
			AllianceScene();
			RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseCreate(AllianceMessage.AllianceDetails("StarGuard", "SG", true, "Guards of Stars, by invite")));
			Assert.True(mScene.Pump(delegate { return RootView.Inst.AllianceControl.FullDataRecieved; }), mScene.Log);
			mScene.CachePrefab("UIAssets/Prefabs/Alliance/Edit.prefab", EditPrefab());
			mScene.CachePrefab("UIAssets/Prefabs/UI/Popups/AllianceInfoDialog.prefab", AllianceInfoPrefab());
			mScene.CachePrefab("UIAssets/Prefabs/UI/Dialogs/PlayerSettings/PlayerFeedItem.prefab", FeedItemPrefab());

			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_NOTICES);
			AllianceNoticesContent notices = null;
			Assert.True(mScene.Pump(delegate { notices = UnityEngine.Object.FindObjectOfType<AllianceNoticesContent>(); return notices != null; }), "no notices");
			UIInput announce = Get<UIInput>(notices, "mAnnounce");
			UIInput notice = Get<UIInput>(notices, "mNotice");
			MultiStateButton changeAnnounce = Get<MultiStateButton>(notices, "mChangeAnnounce");
			MultiStateButton changeNotice = Get<MultiStateButton>(notices, "mChangeNotice");
			Assert.Equal("Welcome to StarGuard", announce.value);
			Assert.False(announce.readOnly || notice.readOnly);
			Assert.False(changeAnnounce.ButtonEnabled);
			announce.Insert(", rally {tonight}");
			Assert.True(changeAnnounce.ButtonEnabled);
			Click(changeAnnounce);
			Assert.True(mScene.WaitReceived("base", "alli base announce Welcome to StarGuard, rally {tonight}"), mScene.Log);
			Context info = Context.Root.Get("instances.alliance.info");
			Assert.True(mScene.Pump(delegate { return (string)info["announce"] == "Welcome to StarGuard, rally {tonight}"; }), "the announcement did not come back");
			notice.Insert("Shields up at night");
			Click(changeNotice);
			Assert.True(mScene.WaitReceived("base", "alli base notice 0 U2hpZWxkcyB1cCBhdCBuaWdodA=="), mScene.Log);
			Assert.True(mScene.Pump(delegate { return (string)info["notices"] == "Shields up at night"; }), "the notice did not come back");
			Assert.False(changeNotice.ButtonEnabled);

			AllianceDialogController dialog = RootView.Inst.AllianceUI;
			mScene.Frames(15);
			Click(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_FEED).mSelected);
			Assert.True(mScene.WaitReceived("base", "alli base feed "), mScene.Log);
			mScene.Frames(15);
			Click(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_OVERVIEW).mSelected);
			TabContent overview = null;
			Assert.True(mScene.Pump(delegate { overview = Find("OverviewTabContent"); return overview != null && overview.gameObject.activeInHierarchy; }), "no overview");
			Click(overview.transform.Find("Edit").GetComponent<MultiStateButton>());
			AllianceEditContent edit = null;
			Assert.True(mScene.Pump(delegate { edit = UIManager.Inst.GetOpenDialogOfType<AllianceEditContent>(); return edit != null; }), "no edit dialog");
			MultiStateButton accept = Get<MultiStateButton>(edit, "mAccept");
			MultiStateButton acceptCost = Get<MultiStateButton>(edit, "mAcceptCost");
			Assert.Equal("StarGuard", Get<UIInput>(edit, "mName").defaultText);
			Assert.Equal("Guards of Stars, by invite", Get<UIInput>(edit, "mDescription").defaultText);
			Get<UIInput>(edit, "mDescription").Insert("Rally {tonight}, gate 200");
			Click(Get<MultiStateButton>(edit, "mPublic"));
			Assert.True(accept.ButtonEnabled);
			Click(accept);
			Assert.True(mScene.WaitReceived("base", "alli base public 0"), mScene.Log);
			Assert.True(mScene.Received("base", "alli base desc Rally {tonight}, gate 200"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return (string)info["description"] == "Rally {tonight}, gate 200" && 0.Equals(info["public"]); }), "the description and privacy did not take");

			UIInput tag = Get<UIInput>(edit, "mTag");
			tag.Insert("SG");
			Assert.True(mScene.Pump(delegate { return "unavailable".Equals(Context.Root["allianceedit.tag.state"]); }), "the alliance's own tag was not taken");
			tag.value = string.Empty;
			UIInput name = Get<UIInput>(edit, "mName");
			name.Insert("S");
			Assert.Equal("short", Context.Root["allianceedit.name.state"]);
			Assert.False(acceptCost.ButtonEnabled);
			name.Insert("tar Guards");
			tag.Insert("SGX");
			Assert.True(mScene.WaitReceived("hydra", "alliance_manager alli mngr check_name " + Config.Inst.USER_ID + " Star Guards"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return acceptCost.gameObject.activeSelf && acceptCost.ButtonEnabled; }), "the name was not taken as available");
			Click(acceptCost);
			Assert.True(mScene.WaitReceived("base", "alli base name Star Guards:SGX"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return (string)info["name"] == "Star Guards" && (string)info["tag"] == "SGX"; }), "the alliance was not renamed");
			name.value = string.Empty;
			name.Insert("Star Guards");
			Assert.True(mScene.Pump(delegate { return "unavailable".Equals(Context.Root["allianceedit.name.state"]); }), "the alliance's own name was not taken");

			RootView.Inst.AddAllianceInfoPopup(RootView.Inst.AllianceControl.AllianceId, null);
			AllianceInfoDialogController popup = null;
			Assert.True(mScene.Pump(delegate { popup = UIManager.Inst.GetOpenDialogOfType<AllianceInfoDialogController>(); return popup != null && popup.transform.Find("Info").gameObject.activeSelf; }), "no info on the alliance");
			Assert.Equal(new[] { "Star Guards", "1", "Rally {tonight}, gate 200" }, new[] { Label(popup, "Name").text, Label(popup, "Members").text, Label(popup, "Description").text });
			// (the answers since the feed's request came after its answer, on the same connection)
			long created = long.Parse((string)Context.Root["instances.base.BaseAlliance.joinTime"]);
			List<FeedItemPackage> feed = Get<List<FeedItemPackage>>(RootView.Inst.AllianceControl.FeedManager, "mPackages");
			Assert.Contains(feed, f => f.Message == "Commander created the alliance StarGuard.");
			Assert.All(feed, f => Assert.True(f.TimeStamp >= created, f.Message));
		}

		// Three alliances have invited the player (the base's invites): the invitations tab lists them with what the alliance
		// manager says of each, marks the new ones viewed, and shows the one from an alliance that no longer exists as such.
		// A row's info popup shows its alliance's own description. Refusing Iron Fleet's and accepting the others go to the
		// base as the invites' commands: the gone alliance's join is refused with a popup, and the private Dark Nebula's
		// accepted invite makes the player one of its members.
		[Fact]
		public void AllianceInvitationsTabListsInvitesAndAnswersThem()
		{
			AllianceScene();
			mScene.CachePrefab("UIAssets/Prefabs/UI/Popups/AllianceInfoDialog.prefab", AllianceInfoPrefab());
			mScene.ServerSays("t 109 AllianceIncomingInvite", "s 109 alliance 305", "i 109 viewed 0", "t 111 AllianceIncomingInvite",
				"s 111 alliance 302", "i 111 viewed 1", "t 112 AllianceIncomingInvite", "s 112 alliance 304", "i 112 viewed 0");
			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_INVITATIONS);
			InviteRowController[] rows = null;
			Assert.True(mScene.Pump(delegate { rows = UnityEngine.Object.FindObjectsOfType<InviteRowController>(); return rows.Length == 3; }), "no invites listed");
			Context invites = Context.Root.Get("instances.base");
			Assert.True(mScene.Pump(delegate { return (string)invites["111.info.name"] == "Iron_Fleet" && (string)invites["109.info.name"] == "Dark_Nebula" && (int)invites["112.info.exists"] == 0; }), mScene.Log);
			Assert.Equal(1, invites["109.info.exists"]);
			Assert.True(mScene.WaitReceived("base", "c 112 vw"), mScene.Log);
			Assert.True(mScene.Received("base", "c 109 vw"));
			Assert.False(mScene.Received("base", "c 111 vw"));
			Assert.Equal("Miners of Ferrum", InviteInfo(Array.Find(rows, r => r.InviteId == "111")));
			Assert.Equal("By invitation only", InviteInfo(Array.Find(rows, r => r.InviteId == "109")));

			// (the rows are those the tab holds as the accepts leave it: the join that answers the last closes the tab)
			List<InviteRowController> left = Get<List<InviteRowController>>(Find("InviteTabContent"), "mRows");
			Array.Find(rows, r => r.InviteId == "111").OnRejectButtonClick();
			Assert.True(mScene.WaitReceived("base", "c 111 c"), mScene.Log);
			Array.Find(rows, r => r.InviteId == "112").OnAcceptButtonClick();
			Assert.True(mScene.WaitReceived("base", "c 112 y"), mScene.Log);
			ClosePopup(RootView.Inst.GetErrorPopupTag("ALLI_JOIN_FAILED"), "ok");
			Assert.False(RootView.Inst.AllianceControl.IsInAlliance);
			Array.Find(rows, r => r.InviteId == "109").OnAcceptButtonClick();
			Assert.Empty(left);
			Assert.True(mScene.WaitReceived("base", "c 109 y"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return RootView.Inst.AllianceControl.AllianceId == "305" && RootView.Inst.AllianceControl.FullDataRecieved; }), "not in the alliance; " + mScene.Log);
			List<AllianceMemberController> members = new List<AllianceMemberController>(RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceMemberController>());
			members.Sort();
			Assert.Equal(new[] { "Umbra", "Commander" }, members.ConvertAll(m => (string)m.CurrentContext["name"]).ToArray());
		}

		// The leader of a new alliance has the requests tab open when two players ask to join (the alliance service sends
		// their requests): both are listed, and the HUD is told. Accepting Vex invites him, and he becomes a member; Nova's is
		// ignored. Neither request is there when the tab is opened again.
		[Fact]
		public void AllianceRequestsTabInvitesOrIgnoresThoseWhoAsk()
		{
			AllianceScene();
			RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseCreate(AllianceMessage.AllianceDetails("StarGuard", "SG", true)));
			Assert.True(mScene.Pump(delegate { return RootView.Inst.AllianceControl.FullDataRecieved; }), mScene.Log);
			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_REQUESTS);
			Assert.True(mScene.Pump(delegate { return Find("InvitationRequestTabContent") != null; }), "no requests tab");

			string msg = "alli client msg " + RootView.Inst.AllianceControl.AllianceId + " ";
			mScene.HydraSays(msg + "t,20,AllianceInvite", msg + "s,20,source,1004", msg + "s,20,target,1004", msg + "s,20,targetName,Vex", msg + "v,20,ivr",
				msg + "t,21,AllianceInvite", msg + "s,21,source,1003", msg + "s,21,target,1003", msg + "s,21,targetName,Nova");
			InvitationRequestRowController[] rows = null;
			Assert.True(mScene.Pump(delegate { rows = UnityEngine.Object.FindObjectsOfType<InvitationRequestRowController>(); return rows.Length == 2; }), "no requests listed");
			mScene.Frames(2);
			Assert.Equal(new[] { "Nova", "Vex" }, Array.ConvertAll(rows, r => Label(r, "Name").text).OrderBy(n => n).ToArray());
			Assert.Contains(RootView.Inst.NotificationManager.Items, n => n.ID.StartsWith("Alliance.allireq") && n.MessageTarget == "Vex");

			InvitationRequestRowController nova = Array.Find(rows, r => Label(r, "Name").text == "Nova");
			Array.Find(rows, r => r != nova).OnAcceptButtonClick();
			Assert.True(RootView.Inst.AllianceControl.HasUserInvitedPlayer("1004"));
			Assert.True(mScene.WaitReceived("base", "alli base invite 1004 Vex"), mScene.Log);
			nova.OnDeclineButtonClick();
			Assert.True(mScene.WaitReceived("base", "alli base ignore 1003"), mScene.Log);
			mScene.Frames(2);
			Assert.Empty(UnityEngine.Object.FindObjectsOfType<InvitationRequestRowController>());
			AllianceController alliance = RootView.Inst.AllianceControl;
			Assert.True(mScene.Pump(delegate { return alliance.FindAllObjectsOf<AllianceMemberController>().Any(m => m.PlayerId == "1004") && !alliance.FindAllObjectsOf<AllianceRequestController>().Any(); }), "Vex is no member, or a request stayed");
			RootView.Inst.AllianceUI.Close();
			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_REQUESTS);
			Assert.True(mScene.Pump(delegate { TabContent requests = Find("InvitationRequestTabContent"); return requests != null && requests.gameObject.activeInHierarchy; }), "no requests tab");
			mScene.Frames(2);
			Assert.Empty(UnityEngine.Object.FindObjectsOfType<InvitationRequestRowController>());
		}

		// RootView's alliance info popup asks the alliance manager about the alliance and shows it; not in an alliance, the
		// player may join: joining the public Star Wardens closes it. An alliance that no longer exists shows nothing to
		// join. Now a member, the info of another alliance comes without the join button.
		[Fact]
		public void AllianceInfoPopupShowsAnAllianceAndJoinsIt()
		{
			AllianceScene();
			mScene.CachePrefab("UIAssets/Prefabs/UI/Popups/AllianceInfoDialog.prefab", AllianceInfoPrefab());
			RootView.Inst.AddAllianceInfoPopup("304", null);
			AllianceInfoDialogController gone = null;
			Assert.True(mScene.Pump(delegate { gone = UIManager.Inst.GetOpenDialogOfType<AllianceInfoDialogController>(); return gone != null; }), "no popup");
			Assert.True(mScene.WaitReceived("hydra", "alliance_manager alli mngr get_full " + Config.Inst.USER_ID + " 304"), mScene.Log);
			mScene.Frames(10);
			Assert.False(gone.transform.Find("Info").gameObject.activeSelf);
			Assert.False(Get<SimpleButton>(gone, "mJoinButton").gameObject.activeSelf);
			gone.Close();

			RootView.Inst.AddAllianceInfoPopup("301", null);
			AllianceInfoDialogController popup = null;
			Assert.True(mScene.Pump(delegate { popup = UIManager.Inst.GetOpenDialogOfType<AllianceInfoDialogController>(); return popup != null && popup != gone; }), "no popup");
			Assert.True(mScene.WaitReceived("hydra", "alliance_manager alli mngr get_full " + Config.Inst.USER_ID + " 301"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return popup.transform.Find("Info").gameObject.activeSelf; }), "no info shown");
			Assert.Equal("Star_Wardens", Label(popup, "Name").text);
			Assert.Equal("12", Label(popup, "Members").text);
			Assert.False(popup.transform.Find("Loading").gameObject.activeSelf);
			SimpleButton join = Get<SimpleButton>(popup, "mJoinButton");
			Assert.True(join.gameObject.activeSelf);
			Click(join.Button);
			Assert.True(mScene.WaitReceived("base", "alli base join 301"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return UIManager.Inst.GetOpenDialogOfType<AllianceInfoDialogController>() == null && RootView.Inst.AllianceControl.FullDataRecieved; }), "still open");

			RootView.Inst.AddAllianceInfoPopup("302", null);
			Assert.True(mScene.Pump(delegate { popup = UIManager.Inst.GetOpenDialogOfType<AllianceInfoDialogController>(); return popup != null && popup.transform.Find("Info").gameObject.activeSelf; }), "no second popup");
			Assert.Equal("Iron_Fleet", Label(popup, "Name").text);
			Assert.False(Get<SimpleButton>(popup, "mJoinButton").gameObject.activeSelf);
		}

		private static string NowMs()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
		}

		// The base's data that the alliance dialog reads: the alliances feature, the player's level, the base's alliance
		// (none) and the home planet.
		private void AllianceScene()
		{
			mScene = new UiScene();
			mScene.ServerSays("t 120 GameFeatures", "i 120 alliances 1", "t 110 PlayerInfo", "i 110 level 25", "t 160 BaseAlliance",
				"s 160 allianceId 0", "mid 101 400 300 1000 600 Planet;");
			Assert.True(mScene.Pump(delegate { return RootView.Inst.PlayerLevel == 25 && RootView.Inst.HomePlanet == 101 && RootView.Inst.AllianceControl.BaseAlliance != null; }), "no base data");
			mPrefabs = mScene.Prefab("AlliancePrefabs");
			PopupPrefabs(mPrefabs, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", "UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab");
			mScene.CachePrefab("UIAssets/Prefabs/Alliance/Alliance.prefab", AlliancePrefab());
		}

		// the dialog's tab contents that the game keeps internal, by class name
		private static TabContent Find(string className)
		{
			return (TabContent)UnityEngine.Object.FindObjectOfType(typeof(TabContent).Assembly.GetType(className));
		}

		// The popup of that tag opens; the player presses its button.
		private void ClosePopup(string tag, string button)
		{
			SimpleButton pressed = null;
			Assert.True(mScene.Pump(delegate
			{
				DialogPackage package = UIManager.Inst.GetDialogPackageWithTag(tag);
				return (pressed = PopupButton(package == null ? null : package.Dialog as GenericPopupDialogController, button)) != null;
			}), "no popup " + tag);
			Click(pressed.Button);
			Assert.True(mScene.Pump(delegate { return UIManager.Inst.GetDialogPackageWithTag(tag) == null; }), "the popup stayed");
		}

		// The info popup of an invite's row (its alliance's basic info, then the extra the alliance manager gives) shows the
		// alliance's description; the player closes it.
		private string InviteInfo(InviteRowController row)
		{
			row.OnInfoButtonClick();
			AllianceInfoDialogController popup = null;
			Assert.True(mScene.Pump(delegate { popup = UIManager.Inst.GetOpenDialogOfType<AllianceInfoDialogController>(); return popup != null && popup.transform.Find("Info").gameObject.activeSelf; }), "no info on the alliance");
			string description = Label(popup, "Description").text;
			popup.Close();
			Assert.True(mScene.Pump(delegate { return UIManager.Inst.GetOpenDialogOfType<AllianceInfoDialogController>() == null; }), "the popup stayed");
			return description;
		}

		private static UILabel Label(Component parent, string name)
		{
			return Array.Find(parent.GetComponentsInChildren<UILabel>(true), l => l.name == name);
		}

		// ---- the start as the Player runs it (BootTests), the prefabs it loads built first ----

		private void Boot()
		{
			mGame = new BootedGame();
			mPrefabs = mGame.Prefabs;
			WhatsNewPrefab(mPrefabs);
		}

		private GameObject Prefab(string name)
		{
			return Child(mPrefabs, name);
		}

		// ---- widgets as the prefabs hold them ----

		// ConstructDialog.prefab: the store with its tab group (level one): the blueprints and resources tabs build their
		// content from their prefabs; the events tab shows while an event runs.
		private GameObject StorePrefab()
		{
			GameObject root = Prefab("ConstructDialog");
			root.AddComponent<UIPanel>();
			StoreDialogController store = root.AddComponent<StoreDialogController>();
			store.IsDismissable = true;
			TabGroupManager tabGroup = TabGroup(root, "Tabs", TabGroupManager.TabGroupLevel.First);
			GameObject content = Child(root, "Content");
			Tab events = Tab(tabGroup, "event", store, content, EventsPrefab());
			events.gameObject.SetActive(false);
			tabGroup.mTabs = new Tab[] { Tab(tabGroup, "blueprints", store, content, BlueprintsPrefab()), events, Tab(tabGroup, "resources", store, content, ResourcesPrefab()) };
			store.mTabGroup = tabGroup;
			Set(store, "mTabGroupGrid", tabGroup.mLayouGrid);
			Set(store, "mEventTab", events.gameObject);
			return root;
		}

		// the blueprints tab: the "completable only" switch, the categories' list (a category per loot table, a switch per
		// blueprint in it) and the selected blueprint's details with its buy button.
		private GameObject BlueprintsPrefab()
		{
			GameObject root = Prefab("BlueprintsTab");
			root.AddComponent<UIWidget>();
			BlueprintsTabController tab = root.AddComponent<BlueprintsTabController>();
			tab.mCompletableBlueprintsSwitch = Button(root, "Completable", null, null, "selected");
			tab.mContentAnchor = Child<UIAnchor>(root, "Anchor");

			GameObject detailsObject = Child(root, "Details");
			detailsObject.SetActive(false);
			BlueprintDetailsPanel details = detailsObject.AddComponent<BlueprintDetailsPanel>();
			details.mContextPath = detailsObject.AddComponent<ContextPathComponent>();
			details.mContextBlueprint = details.mContextPath;
			details.mStatsList = Child<StatsList>(detailsObject, "Stats");
			details.mStatsList.mRootDialog = root;
			details.mStatsList.mContextPath = details.mStatsList.gameObject.AddComponent<ContextPathComponent>();
			details.mStatsList.mStatsTable = Child<UITable>(details.mStatsList.gameObject, "Table");
			Set(Child<ContextLabelComponent>(detailsObject, "Name"), "SourceText", "[type.name]");
			Button(detailsObject, "Buy", details, "BuyBlueprint");

			BlueprintCategoryManager list = Child<BlueprintCategoryManager>(root, "Categories");
			list.mSwitchList = Child<UITable>(list.gameObject, "Table");
			list.mScrollView = Child<UIScrollView>(list.gameObject, "ScrollView");
			list.mDetailsPanelPath = details.mContextPath;
			list.mSelectBlueprint = Child(root, "SelectBlueprint");
			list.mDetails = detailsObject;
			list.mSelectDefault = false;

			GameObject category = Prefab("BlueprintCategory");
			category.AddComponent<UIWidget>();
			BlueprintCategory categoryController = category.AddComponent<BlueprintCategory>();
			categoryController.mLabel = Child<UILabel>(category, "Label");
			categoryController.mCollapseTween = category.AddComponent<TweenHeight>();
			categoryController.mFadeTween = category.AddComponent<TweenAlpha>();
			BlueprintGroup group = Child<BlueprintGroup>(category, "Blueprints");
			Set(group, "mLayoutTable", Child<UITable>(group.gameObject, "Table"));
			Set(group, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			Set(group, "mSwitchPrefab", BlueprintPrefab());
			Set(group, "mCategory", categoryController);
			Set(group, "mBackgroundWidget", Child<UIWidget>(group.gameObject, "Background"));
			categoryController.mSwitchGroup = group;
			list.mCategoryPrefab = category;
			tab.mListManager = list;
			return root;
		}

		// the resources tab, bound to the store's object: its content (shown once the store's items are in), the loading
		// sprite, and the protection package (the store's item) with its buy button.
		private GameObject ResourcesPrefab()
		{
			GameObject root = Prefab("ResourcesTab");
			root.AddComponent<UIWidget>();
			ResourcesTabContent tab = root.AddComponent<ResourcesTabContent>();
			tab.mContextPath = root.AddComponent<ContextPathComponent>();
			tab.mContextPath.Path = "instances.base.Store";
			tab.mContent = Child(root, "Content");
			tab.mLoadingSprite = Child(root, "Loading");
			GameObject package = Child(tab.mContent, "Protection");
			PurchaseStoreButton buy = package.AddComponent<PurchaseStoreButton>();
			buy.mContextPath = package.AddComponent<ContextPathComponent>();
			buy.mContextPath.Path = "obj.StoreProtection";
			Button(package, "Buy", buy, "OnPurchaseClick");
			return root;
		}

		// the events tab: the player's points and the prize tiers, a row per tier (one prefab for a tier of one prize, one
		// for two) with its cost and whether it is open.
		private GameObject EventsPrefab()
		{
			GameObject root = Prefab("EventsTab");
			root.AddComponent<UIWidget>();
			root.AddComponent<ContextPathComponent>().Path = "instances.base.Event";
			EventTabContent events = root.AddComponent<EventTabContent>();
			Bound(root, "Points", "[points]");
			GameObject table = Child(root, "Prizes");
			table.AddComponent<ContextPathComponent>().Path = "prizes";
			Set(events, "ItemTable", table.AddComponent<UITable>());
			Set(events, "SingleRewardRow", PrizeRowPrefab("SingleReward"));
			Set(events, "DoubleRewardRow", PrizeRowPrefab("DoubleReward"));
			return root;
		}

		private GameObject PrizeRowPrefab(string name)
		{
			GameObject root = Prefab(name);
			root.AddComponent<UIWidget>();
			EventPrizeRowController row = root.AddComponent<EventPrizeRowController>();
			Set(row, "Path", root.AddComponent<ContextPathComponent>());
			Set(Child<ContextLabelComponent>(root, "Cost"), "SourceText", "[type.cost]");
			Bound(root, "Unlocked", "[tierUnlocked]");
			Button(root, "Background", row, "OnClickBackground");
			return root;
		}

		// a blueprint's switch: its name, the pieces found (bound to the base's blueprint once it is found) and the
		// undiscovered mark.
		private GameObject BlueprintPrefab()
		{
			GameObject root = Prefab("Blueprint");
			root.AddComponent<UIWidget>();
			ContextPathComponent path = root.AddComponent<ContextPathComponent>();
			Blueprint blueprint = root.AddComponent<Blueprint>();
			Set(Child<ContextLabelComponent>(root, "Name"), "SourceText", "[name]");
			GameObject pieces = Child(root, "PiecesFound");
			Bound(pieces, "Pieces", "[curPieces]");
			Set(blueprint, "mPiecesFoundPath", pieces.AddComponent<ContextPathComponent>());
			Set(blueprint, "mSwitchButton", Child(root, "SwitchButton"));
			Set(blueprint, "mUndiscovered", Child(root, "Undiscovered"));
			Set(blueprint, "mSelected", Button(root, "Switch", blueprint, "OnSwitchClicked", "selected"));
			Set(blueprint, "mSwitchContextPath", path);
			Set(blueprint, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			return root;
		}

		// Alliance.prefab: the dialog's tabs (level one): those of a player without an alliance (create, join,
		// invitations) and those of a member, each building its content from its prefab.
		private GameObject AlliancePrefab()
		{
			GameObject root = Prefab("Alliance");
			root.AddComponent<UIPanel>();
			AllianceDialogController dialog = root.AddComponent<AllianceDialogController>();
			dialog.IsDismissable = true;
			TabGroupManager tabGroup = TabGroup(root, "Tabs", TabGroupManager.TabGroupLevel.First);
			tabGroup.mSelectDefaultTab = false;
			GameObject content = Child(root, "Content");
			string[] ids = { AllianceDialogController.TAB_CREATE, AllianceDialogController.TAB_JOIN, AllianceDialogController.TAB_INVITATIONS,
				AllianceDialogController.TAB_OVERVIEW, AllianceDialogController.TAB_ROSTER, "officers", AllianceDialogController.TAB_REQUESTS,
				AllianceDialogController.TAB_FEED, AllianceDialogController.TAB_NOTICES };
			GameObject[] contents = { null, JoinPrefab(), InvitesPrefab(), OverviewPrefab(), RosterPrefab(), OfficersPrefab(), RequestsPrefab(), FeedPrefab(),
				NoticesPrefab() };
			tabGroup.mTabs = new Tab[ids.Length];
			for (int i = 0; i < ids.Length; i++)
			{
				tabGroup.mTabs[i] = Tab(tabGroup, ids[i], dialog, content, contents[i]);
			}
			dialog.mTabGroup = tabGroup;
			Set(dialog, "TabManager", tabGroup);
			Set(dialog, "BusyScreen", Child<UIWidget>(root, "Busy"));
			return root;
		}

		// the join tab: the search filters (level two: home planet, home sector, name, tag), the search field and button,
		// the switch that leaves full alliances out, and the result pages (rows of the context "alliancejoin.rows").
		private GameObject JoinPrefab()
		{
			GameObject root = Prefab("AllianceJoin");
			root.AddComponent<UIWidget>();
			root.AddComponent<ContextPathComponent>().Path = "alliancejoin";
			AllianceJoinContent join = root.AddComponent<AllianceJoinContent>();
			TabGroupManager filters = TabGroup(root, "Filters", TabGroupManager.TabGroupLevel.Second);
			string[] ids = { "search_planet", "search_sector", "search_name", "search_tag" };
			filters.mTabs = Array.ConvertAll(ids, id => Tab(filters, id));
			Set(join, "mSearchFilters", filters);
			Set(join, "mInputValidator", root.AddComponent<AllianceInputValidator>());
			Set(join, "mSearchField", DialogTests.Input(root, "Search"));
			Set(join, "mSearchButton", Button(root, "SearchButton", join, "SearchByNameOrTag"));
			Set(join, "mFilterFull", Button(root, "FilterFull", null, null, "selected"));

			GameObject pages = Child(root, "Pages");
			AllianceSearchController search = pages.AddComponent<AllianceSearchController>();
			UITable page = Child<UITable>(pages, "Page");
			page.gameObject.AddComponent<ContextPathComponent>().Path = "rows";
			UITable flip = Child<UITable>(pages, "FlipPage");
			flip.gameObject.AddComponent<ContextPathComponent>().Path = "rows";
			Set(search, "MainController", join);
			Set(search, "PageStretchWidgit", Child<UIWidget>(pages, "Stretch"));
			Set(search, "PageTable", page);
			Set(search, "PageFlipTable", flip);
			Set(search, "ScrollView", Child<UIScrollView>(pages, "ScrollView"));
			Set(search, "NumRowsPerPage", 3);
			Set(search, "NumLinesToEndForNextQuery", 1);
			Set(join, "mSearchController", search);

			GameObject row = Prefab("AllianceSearchRow");
			row.AddComponent<UIWidget>();
			row.AddComponent<UIStretch>();
			row.AddComponent<ContextPathComponent>();
			AllianceSearchRowController rowController = row.AddComponent<AllianceSearchRowController>();
			Bound(row, "Name", "[name]");
			Button(row, "Join", rowController, "OnJoinButtonClick");
			Button(row, "Info", rowController, "OnInfoButtonClick");
			Set(join, "RowPrefab", rowController);
			return root;
		}

		// the overview tab: the alliance's name and tag, its top player, and the leave, edit and leaderboards buttons.
		private GameObject OverviewPrefab()
		{
			GameObject root = Prefab("AllianceOverview");
			root.AddComponent<UIWidget>();
			root.AddComponent<ContextPathComponent>().Path = "/instances.base.BaseAlliance.current.info";
			TabContent overview = (TabContent)root.AddComponent("OverviewTabContent");
			Set(Child<ContextLabelComponent>(root, "Name"), "SourceText", "[name]");
			Set(Child<ContextLabelComponent>(root, "Tag"), "SourceText", "[tag]");
			ContextLabelComponent top = Child<ContextLabelComponent>(root, "TopPlayer");
			Set(top, "SourceText", "[topPlayer.name]");
			Set(overview, "TopPlayer", top);
			Button(root, "Leave", overview, "OnLeaveButtonClick");
			Button(root, "Edit", overview, "OnEditButtonClick");
			Button(root, "Leaderboards", overview, "OnOpenLeaderboards");
			return root;
		}

		// the roster tab: a row per member with its name and rank, its action buttons (kick shown where the player may kick,
		// leave on the player's own row) and those that pick a new leader.
		private GameObject RosterPrefab()
		{
			GameObject root = Prefab("AllianceRoster");
			root.AddComponent<UIWidget>();
			TabContent roster = (TabContent)root.AddComponent("RosterTabContent");
			Set(roster, "Table", Child<UITable>(root, "Table"));
			Set(roster, "ScrollView", Child<UIWidget>(root, "ScrollView"));
			Set(roster, "ScrollBar", Child<UIScrollBar>(root, "ScrollBar"));

			GameObject row = Prefab("RosterRow");
			row.AddComponent<UIWidget>();
			row.AddComponent<ContextPathComponent>();
			RosterRowController controller = row.AddComponent<RosterRowController>();
			Set(Child<ContextLabelComponent>(row, "Name"), "SourceText", "[name]");
			Set(Child<ContextLabelComponent>(row, "Rank"), "SourceText", "[rankLink.name]");
			UIWidget actions = Child<UIWidget>(row, "Actions");
			MultiStateButton kick = Button(actions.gameObject, "Kick", controller, "OnKickButtonClick");
			MultiStateButton leave = Button(actions.gameObject, "Leave", controller, "OnLeaveClick");
			Button(actions.gameObject, "Promote", controller, "OnPromoteButtonClick");
			Button(actions.gameObject, "Demote", controller, "OnDemoteButtonClick");
			Button(actions.gameObject, "Locate", controller, "OnLocateClick");
			ShownWhen(row, "[ui.canKick]", kick.gameObject);
			ShownWhen(row, "[ui.canLeave]", leave.gameObject);
			UIWidget newLeader = Child<UIWidget>(row, "NewLeader");
			Button(newLeader.gameObject, "Choose", controller, "OnChooseButtonClick");
			Button(newLeader.gameObject, "Cancel", controller, "OnCancelClick");
			Set(controller, "KickButton", kick.GetComponent<UIButton>());
			Set(controller, "ButtonWidget", actions);
			Set(controller, "ButtonNewLeader", newLeader);
			Set(controller, "ButtonStepDown", Button(row, "StepDown", controller, "OnStepDownButtonClick"));
			Set(roster, "RowPrefab", row);
			return root;
		}

		// a label that follows its context's value as it changes (the data comes after the row is made)
		private static void Bound(GameObject parent, string name, string source)
		{
			ContextLabelComponent label = Child<ContextLabelComponent>(parent, name);
			Set(label, "SourceText", source);
			Set(label, "DynamicBind", true);
		}

		// target shown while the flag in the row's context is 1
		private static void ShownWhen(GameObject row, string flag, GameObject target)
		{
			ContextConditionalEnabledComponent shown = row.AddComponent<ContextConditionalEnabledComponent>();
			ContextConditionBool condition = new ContextConditionBool();
			condition.ContextValue1 = flag;
			condition.Condition = ContextConditionType.Equals;
			condition.ContextValue2 = "1";
			condition.Value = true;
			Set(shown, "Conditions", new ContextConditionBool[] { condition });
			Set(shown, "Targets", new UnityEngine.Object[] { target });
			Set(shown, "Default", false);
		}

		// the officers tab: the leader's table and the officers', a row each with its name, and the promote button.
		private GameObject OfficersPrefab()
		{
			GameObject root = Prefab("AllianceOfficers");
			root.AddComponent<UIWidget>();
			TabContent officers = (TabContent)root.AddComponent("OfficersTabContent");
			Set(officers, "LeaderTable", Child<UITable>(root, "LeaderTable"));
			Set(officers, "OfficersTable", Child<UITable>(root, "OfficersTable"));
			Set(officers, "ScrollView", Child<UIWidget>(root, "ScrollView"));
			Set(officers, "PromoteButton", Button(root, "Promote", officers, "OnPromotePlayerClick").gameObject.AddComponent<ContextConditionalEnabledComponent>());
			GameObject row = Prefab("OfficersRow");
			row.AddComponent<UIWidget>();
			row.AddComponent<ContextPathComponent>();
			OfficersRowController controller = row.AddComponent<OfficersRowController>();
			Set(Child<ContextLabelComponent>(row, "Name"), "SourceText", "[name]");
			Button(row, "Remove", controller, "OnRemoveButtonClick");
			Button(row, "StepDown", controller, "OnStepDownButtonClick");
			Set(officers, "RowPrefab", row);
			return root;
		}

		// the feed tab: the alliance's feed list (its items from PlayerFeedItem.prefab) and its scroll bar.
		private GameObject FeedPrefab()
		{
			GameObject root = Prefab("AllianceFeed");
			root.AddComponent<UIWidget>();
			TabContent feed = (TabContent)root.AddComponent("Game.UIControllers.AllianceDialog.Components.FeedTabContent");
			PlayerFeedController list = Child<PlayerFeedController>(root, "Feed");
			list.mFeedRoot = Child(list.gameObject, "Items");
			Set(feed, "mFeedController", list);
			Set(feed, "mFeedScroll", Child<UIScrollBar>(root, "ScrollBar"));
			return root;
		}

		// PlayerFeedItem.prefab: a feed line's message and time, faded in.
		private GameObject FeedItemPrefab()
		{
			GameObject root = Prefab("PlayerFeedItem");
			root.AddComponent<UIWidget>();
			FeedItem item = root.AddComponent<FeedItem>();
			item.mMessage = Child<UILabel>(root, "Message").gameObject;
			item.mTimeStamp = Child<UILabel>(root, "Time").gameObject;
			item.mTweenContainer = Child<UIWidget>(root, "Tween");
			item.mTweenAlpha = item.mTweenContainer.gameObject.AddComponent<TweenAlpha>();
			item.mIcons = new FeedItem.StateIcons[0];
			return root;
		}

		// the invitations tab: a row per invite with the inviting alliance's name, its "new" mark, and the accept, refuse
		// and info buttons.
		private GameObject InvitesPrefab()
		{
			GameObject root = Prefab("AllianceInvites");
			root.AddComponent<UIWidget>();
			TabContent invites = (TabContent)root.AddComponent("InviteTabContent");
			Set(invites, "mTable", Child<UITable>(root, "Table"));
			Set(invites, "mRowDepth", Child<UIWidget>(root, "Depth"));
			GameObject row = Prefab("InviteRow");
			row.AddComponent<UIWidget>();
			row.AddComponent<ContextPathComponent>();
			InviteRowController controller = row.AddComponent<InviteRowController>();
			Set(controller, "mNewInvite", Child(row, "New"));
			Bound(row, "Name", "[info.name]");
			Button(row, "Accept", controller, "OnAcceptButtonClick");
			Button(row, "Refuse", controller, "OnRejectButtonClick");
			Button(row, "Info", controller, "OnInfoButtonClick");
			Set(invites, "mRowPrefab", row);
			return root;
		}

		// the requests tab: a row per player asking to join, with the name and the accept and decline buttons.
		private GameObject RequestsPrefab()
		{
			GameObject root = Prefab("AllianceRequests");
			root.AddComponent<UIWidget>();
			TabContent requests = (TabContent)root.AddComponent("InvitationRequestTabContent");
			Set(requests, "Table", Child<UITable>(root, "Table"));
			Set(requests, "ScrollView", Child<UIWidget>(root, "ScrollView"));
			GameObject row = Prefab("RequestRow");
			row.AddComponent<UIWidget>();
			row.AddComponent<ContextPathComponent>();
			InvitationRequestRowController controller = row.AddComponent<InvitationRequestRowController>();
			Bound(row, "Name", "[targetName]");
			Button(row, "Accept", controller, "OnAcceptButtonClick");
			Button(row, "Decline", controller, "OnDeclineButtonClick");
			Set(requests, "RowPrefab", row);
			return root;
		}

		// AllianceInfoDialog.prefab: the alliance's info (name, members, description) shown once it has come, the loading
		// mark until then, and the join and close buttons.
		private GameObject AllianceInfoPrefab()
		{
			GameObject root = Prefab("AllianceInfoDialog");
			root.AddComponent<UIPanel>();
			root.AddComponent<ContextPathComponent>().Path = "allianceinfo";
			AllianceInfoDialogController popup = root.AddComponent<AllianceInfoDialogController>();
			popup.IsDismissable = true;
			GameObject info = Child(root, "Info");
			Bound(info, "Name", "[info.name]");
			Bound(info, "Members", "[info.members]");
			Bound(info, "Description", "[info.description]");
			Set(popup, "mInfoContainer", info);
			Set(popup, "mLoading", Child(root, "Loading"));
			Set(popup, "mJoinButton", PopupSimpleButton(root, "Join", popup, "Join"));
			Set(popup, "mCloseButton", PopupSimpleButton(root, "Close", popup, "Close"));
			return root;
		}

		private static SimpleButton PopupSimpleButton(GameObject parent, string name, MonoBehaviour target, string method)
		{
			GameObject go = Child(parent, name);
			SimpleButton button = go.AddComponent<SimpleButton>();
			button.PathComponent = go.AddComponent<ContextPathComponent>();
			button.Button = Button(go, "Button", target, method);
			return button;
		}

		// the notices tab: the announcement and the notices, each with its change and cancel buttons.
		private GameObject NoticesPrefab()
		{
			GameObject root = Prefab("AllianceNotices");
			root.AddComponent<UIWidget>();
			AllianceNoticesContent notices = root.AddComponent<AllianceNoticesContent>();
			Set(notices, "mInputValidator", root.AddComponent<AllianceInputValidator>());
			UIInput notice = DialogTests.Input(root, "Notice");
			notice.label.maxLineCount = 6;
			Set(notices, "mAnnounce", DialogTests.Input(root, "Announce"));
			Set(notices, "mNotice", notice);
			GameObject announceButtons = Child(root, "AnnounceButtons");
			GameObject noticeButtons = Child(root, "NoticeButtons");
			Set(notices, "mAnnounceButtons", announceButtons);
			Set(notices, "mNoticeButtons", noticeButtons);
			Set(notices, "mChangeAnnounce", Button(announceButtons, "Change", notices, "OnAnnounceAccept"));
			Set(notices, "mCancelAnnounce", Button(announceButtons, "Cancel", notices, "OnAnnounceCancel"));
			Set(notices, "mChangeNotice", Button(noticeButtons, "Change", notices, "OnNoticeAccept"));
			Set(notices, "mCancelNotice", Button(noticeButtons, "Cancel", notices, "OnNoticeCancel"));
			return root;
		}

		// Edit.prefab: name, tag and description inputs with the validator and the availability feedback, the public switch
		// (a toggle), and the accept buttons (free, and paid for a new name or tag).
		private GameObject EditPrefab()
		{
			GameObject root = Prefab("AllianceEdit");
			root.AddComponent<UIPanel>();
			AllianceEditContent edit = root.AddComponent<AllianceEditContent>();
			edit.IsDismissable = true;
			Set(edit, "mInputValidator", root.AddComponent<AllianceInputValidator>());
			UIInput name = DialogTests.Input(root, "Name");
			UIInput tag = DialogTests.Input(root, "Tag");
			Set(edit, "mName", name);
			Set(edit, "mTag", tag);
			Set(edit, "mDescription", DialogTests.Input(root, "Description"));
			Set(edit, "mInputColliders", new Collider[] { name.GetComponent<Collider>(), tag.GetComponent<Collider>() });
			MultiStateButton publicSwitch = Button(root, "Public", null, null, "selected");
			Set(publicSwitch, "isSwitch", true);
			Set(publicSwitch, "isToggle", true);
			Set(edit, "mPublic", publicSwitch);
			Set(edit, "mAccept", Button(root, "Accept", edit, "EditAlliance"));
			Set(edit, "mAcceptCost", Button(root, "AcceptCost", edit, "EditAlliance"));
			Set(edit, "mCheckDelay", 0.1f);
			Set(edit, "mNameFeedback", DialogTests.Feedback(root, "allianceedit.name"));
			Set(edit, "mTagFeedback", DialogTests.Feedback(root, "allianceedit.tag"));
			return root;
		}

		// NotificationNUS.prefab: the sale's bar (clicked through NGUI's message) bound to the coin store's object, with its
		// time left.
		private GameObject NusNotificationPrefab()
		{
			GameObject root = Prefab("NotificationNUS");
			root.AddComponent<UIWidget>();
			NUSNotifController sale = root.AddComponent<NUSNotifController>();
			sale.mContextPathComponent = root.AddComponent<ContextPathComponent>();
			Set(sale, "mIcons", new NotificationItem.StateIcons[0]);
			Set(sale, "mMessageType", Child<UILabel>(root, "Type"));
			Set(Child<ContextLabelComponent>(root, "TimeLeft"), "SourceText", "[nusTimeRem]");
			return root;
		}

		// BuyCoinsDialog.prefab: the grid of coin blocks (one item prefab each, its buy button), the status line and the
		// bonus offer sections.
		private GameObject BuyCoinsPrefab()
		{
			GameObject root = Prefab("BuyCoinsDialog");
			root.AddComponent<UIPanel>();
			BuyCoinsDialogController dialog = root.AddComponent<BuyCoinsDialogController>();
			dialog.IsDismissable = true;
			Set(dialog, "ItemGrid", Child<UIGrid>(root, "Grid"));
			Set(dialog, "StatusLabel", Child<UILabel>(root, "Status"));
			Set(dialog, "BonusOfferSection", Child(root, "Bonus"));
			Set(dialog, "BonusOfferSectionGPL", Child(root, "BonusGPL"));
			GameObject item = Prefab("BuyCoinsItem");
			item.AddComponent<UIWidget>();
			item.AddComponent<ContextPathComponent>();
			BuyCoinsItemController controller = item.AddComponent<BuyCoinsItemController>();
			Set(controller, "BonusGoldOffsetContainer", Child<UIWidget>(item, "Gold"));
			Set(controller, "BonusGoldOffsetAmount", 20);
			Set(Child<ContextLabelComponent>(item, "Coins"), "SourceText", "[coins]");
			Button(item, "Buy", controller, "OnPurchaseButtonClick");
			Set(dialog, "ItemPrefab", item);
			return root;
		}
	}
}
