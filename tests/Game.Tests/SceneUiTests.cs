using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Game.Entity.Base;
using Game.UIControllers;
using Game.UIControllers.ChatDialog.Components;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.ContextMenu.Components;
using Game.UIControllers.TutorialBreadcrumb;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.WhatsNew;
using Lib.Core.Math;
using Lib.Engine.Components;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The in-scene UI, from the start as the Player runs it (BootTests), with the prefabs it loads built first: the context
	// menu that RootView.OnViewLoaded queues, opened by a tap on a module or on empty space in the sector map; the
	// banked-resource text over a mine; the tutorial breadcrumbs over the modules of a pending script trigger; the chat HUD.
	[Collection("Engine")]
	public class SceneUiTests : IDisposable
	{
		private readonly BootedGame mGame;

		public SceneUiTests()
		{
			mGame = new BootedGame();
		}

		public void Dispose()
		{
			mGame.Dispose();
		}

		// A tap on a module opens the context menu that RootView.OnViewLoaded queued, with the module's name and the buttons
		// of its state (mobilecontextmenudescriptor.txt), whose Info shows the module's rows; a tap on another module moves
		// it there, and a second tap on the same module closes it. A drag from the module under the menu moves the module,
		// its footprint under the finger. A button does its action on the base view: the lab's Research opens the research
		// dialog, and the menu closes.
		[Fact]
		public void ATapOnAModuleOpensItsContextMenuWhoseButtonActs()
		{
			// RootView.OnViewLoaded queues the context menu while the view loads, so its prefab
			// must be registered before the boot.
			ContextMenuPrefab(mGame.Prefabs);
			BaseView view = BootToBase();
			ContextMenuController menu = RootView.Inst.ContextMenu;
			// Find gives null if the boot's base has no module of that kind, and the taps below
			// would then fail on null.
			Module factory = view.Modules.Find(m => m.BaseModuleControl.Kind == "ShipFactory");
			Module lab = view.Modules.Find(m => m.BaseModuleControl.Kind == "Research");

			Tap(factory);
			Assert.True(menu.IsCurrentContextTarget(factory.Controller), "no menu on the ship factory");
			Assert.Equal("Ship Factory", menu.TitleLabel.GetComponent<UILabel>().text);
			Assert.Equal(new[] { "Info", "Build" }, Buttons(menu));
			// its Info opens the panel with the factory's own health, damaged as the server says (after an attack on the base)
			mGame.Server.SendBaseMessage("f 101 health 0.35");
			Click(MenuButton(menu, "Info"));
			string[] rows = null;
			Assert.True(Until(delegate { rows = Array.ConvertAll(menu.PanelInfo.GetComponentsInChildren<UILabel>(), l => l.text); return menu.InfoPanel.IsOpen && rows.Length == 1 && rows[0] == "Health: 35%"; }, 30), "rows: " + string.Join(" | ", rows));
			Tap(lab);
			Assert.True(menu.IsCurrentContextTarget(lab.Controller), "the menu did not move to the lab");
			Assert.Equal("Naval Research Lab", menu.TitleLabel.GetComponent<UILabel>().text);
			Assert.Equal(new[] { "Info", "Research" }, Buttons(menu));
			Tap(lab);
			Assert.Null(menu.CurrentContextTarget());
			Assert.Empty(Buttons(menu));
			// a drag from the module whose menu is open picks it up by touch, its footprint under the finger: red where it
			// overlaps the outpost; lifted over the free cells at 14,4, the 3x3 lab goes where its footprint is drawn
			view.ScrollCamera.LookAt(lab);
			Tap(lab);
			InputSimulator.SetMousePosition(Camera.main.WorldToScreenPoint(lab.ModuleCenterPointFromGridPosition()));
			InputSimulator.PressMouseButton(0);
			Frames(2);
			// Cell 12,12 overlaps the outpost, so the footprint turns red there. Cell 14,4 below
			// is free.
			DrawFingerTo(view, new Vector2(12, 12));
			Assert.Equal(Color32Utils.Red, lab.Footprint.CurrentDisplay.Color);
			DrawFingerTo(view, new Vector2(14, 4));
			InputSimulator.ReleaseMouseButton(0);
			// Exactly one move message: the red position on the way must not send a move of its
			// own.
			Assert.True(Until(delegate { return mGame.Count("base: c 103 m,14,4,") == 1; }, 30), "no move to 14,4: " + mGame.Log);

			view.ScrollCamera.LookAt(lab);
			Tap(lab);
			ContextMenuButton research = MenuButton(menu, "Research");
			Click(research);
			Assert.True(Until(delegate { return UIManager.Inst.GetDialogPackageWithTag("Research Lab") != null; }, 10), "no research dialog");
			Assert.Null(menu.CurrentContextTarget());
		}

		// Bank_All in a mine's context menu: the server banks its ore (the mine's event "b <amount>"), and
		// Module.OnResourcesBanked floats "+<amount>" over that mine in the colour of what it produces until the text's
		// animations end, and the ore bank's effects start. The other mine gets a text of its own; banking the first again
		// re-uses its text.
		[Fact]
		public void BankingAMineFloatsTheBankedOreOverIt()
		{
			ContextMenuPrefab(mGame.Prefabs);
			BankedResourceTextPrefab();
			BaseView view = BootToBase();
			List<Module> mines = view.Modules.FindAll(m => m.BaseModuleControl.Kind == "Production");
			Assert.Equal(2, mines.Count);

			BankedResourceTextComponent first = BankAll(mines[0]);
			UILabel label = first.GetComponentInChildren<UILabel>();
			// The banked amount, 250, is shown with a leading "+". Ore maps to red in
			// BankedResourceTextPrefab.
			Assert.Equal("+250", label.text);
			Assert.Equal(Color.red, label.color);
			// and the ore bank's effects start over the mine
			FxManager fx = Gfx.Inst.FxManager;
			// The effect descriptors and live objects are private to FxManager and are read by
			// reflection under these field names.
			FxObjectDescr oreBank = Get<Dictionary<string, FxObjectDescr>>(fx, "mObjectsDescrDictionary")["fxsystem/bank_anims/ore_bank_01"];
			Assert.Contains(Get<Dictionary<uint, FxObject>>(fx, "mObjectsDictionaryInternal").Values, o => o.Descr == oreBank);
			BankedResourceTextComponent second = BankAll(mines[1]);
			Assert.NotSame(first, second);
			// The text is found by the tag "ModuleResources_" + module id, so each mine has one
			// text, and banking it again returns the same component.
			Assert.Same(first, BankAll(mines[0]));
			// Both tweens last 1.5 s. Ninety frames leave room for them to finish and for
			// OnAnimatiatorComplete to hide both texts.
			Assert.True(Until(delegate { return !first.gameObject.activeSelf && !second.gameObject.activeSelf; }, 90), "the texts stayed");
		}

		// The base's pending script trigger for banking ore puts a breadcrumb over each ore mine
		// (BaseView.LoadContextTutorialBreadcrumb, as the base view loads); a tap on one opens that mine's context menu
		// with the breadcrumb on Bank_All, and banking fires the trigger: the server completes it and the mines'
		// breadcrumbs close. Banking again fires no trigger (the code skips a completed one). A server script's lock of all
		// input then keeps a tap on the mine from opening its menu.
		[Fact]
		public void BreadcrumbsOverTheMinesLeadToTheirTrigger()
		{
			ContextMenuPrefab(mGame.Prefabs);
			BankedResourceTextPrefab();
			BreadcrumbPrefab();
			BaseView view = BootToBase();
			TutorialBreadcrumbDialogController[] crumbs = null;
			Assert.True(Until(delegate
			{
				crumbs = UnityEngine.Object.FindObjectsOfType<TutorialBreadcrumbDialogController>();
				return crumbs.Length == 2 && Array.TrueForAll(crumbs, c => Get<UIWidget>(c, "BreadcrumbIcon").gameObject.activeSelf);
			}, 30), "no breadcrumbs over the mines");
			// Each breadcrumb keeps its module in a private field, and the two must be different
			// mines.
			Module mine = Get<Module>(crumbs[0], "mModule");
			Assert.Equal("Production", mine.BaseModuleControl.Kind);
			Assert.NotSame(mine, Get<Module>(crumbs[1], "mModule"));

			Frames(15);
			Click(Get<UIWidget>(crumbs[0], "BreadcrumbIcon"));
			ContextMenuController menu = RootView.Inst.ContextMenu;
			Assert.True(menu.IsCurrentContextTarget(mine.Controller), "the breadcrumb did not open the mine's menu");
			ContextMenuButton bank = MenuButton(menu, "Bank_All");
			Assert.True(Get<GameObject>(bank, "ScriptTriggerBreadcrumb").activeSelf);
			Click(bank);
			// A destroyed Unity object compares equal to null, so a breadcrumb that is destroyed
			// counts as closed, just like one that is hidden.
			Assert.True(Until(delegate { return Array.TrueForAll(crumbs, c => c == null || !c.gameObject.activeSelf); }, 30), "the breadcrumbs stayed");
			Assert.Single(mGame.Server.ReceivedMessages, m => m == "base: c 111 t,TUT_BANK_ORE");
			BankAll(mine);
			// Still only one trigger message after the second bank.
			Assert.Single(mGame.Server.ReceivedMessages, m => m.StartsWith("base: c 111 t,"));
			// a server script that locks the input (lockAllInput, as a tutorial step does): a tap on the mine opens no menu
			mGame.Server.SendBaseMessage("scr 1 1 b 1 lockAllInput");
			Tap(mine);
			Assert.Null(menu.CurrentContextTarget());
			mGame.Server.SendBaseMessage("scrd 1");
			// "scrd 1" ends script 1, and its input lock must be released with it.
			Assert.True(Until(delegate { return !UICamera.LockUIInput; }, 30), "the script's end left the input locked");
		}

		// A tap on empty space in the sector map (MetaView.EmptySpaceClick, the sector view as the HUD's Sector button
		// requests it) opens the empty-space menu at that point, whose Add_Bookmark bookmarks the point: the server's new
		// bookmark is on that map at that position. The same point again is refused (the duplicate-bookmark warning) and
		// nothing is sent.
		[Fact]
		public void ATapOnEmptySpaceInTheSectorOpensItsMenuWhoseBookmarkMarksThePoint()
		{
			ContextMenuPrefab(mGame.Prefabs);
			// PersistentBaseHUD.prefab, whose controller the map view gives its location
			HudPrefab(mGame.Prefabs);
			BootToBase();
			RootView.Inst.RequestMetaView(RootView.Inst.HomeSector);
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is SectorView && !RootView.Inst.LoadingScreen.IsEnabled; }, 300), "no sector view");
			SectorView sector = (SectorView)RootView.Inst.CurrentView;
			float x, y;
			// The map point 250,260 is turned into display coordinates, then into a screen point
			// through the game camera.
			sector.ToDisplayPos(250f, 260f, out x, out y);
			Vector3 point = GameObject.Find("GameCamera").GetComponent<Camera>().WorldToScreenPoint(new Vector3(x, y, 0));
			Tap(point);

			ContextMenuController menu = RootView.Inst.ContextMenu;
			Assert.True(menu.IsEmptySpaceMenu(), "no empty-space menu");
			Assert.Equal(new[] { "Move", "Warp", "Add_Bookmark" }, Buttons(menu));
			Click(MenuButton(menu, "Add_Bookmark"));
			BookmarkController bookmark = null;
			Assert.True(Until(delegate
			{
				bookmark = RootView.Inst.BaseControl.FindFirstObj<BookmarkController>();
				// A bookmark whose x is still 0 is not counted yet, so the wait goes on until its
				// position is set.
				return bookmark != null && bookmark.Pos.x > 0f;
			}, 30), "no bookmark");
			Assert.Equal(RootView.Inst.HomeSector, bookmark.MapId);
			Assert.True(Vector2.Distance(new Vector2(250f, 260f), bookmark.Pos) < 2f, "bookmarked at " + bookmark.Pos);
			Tap(point);
			Assert.True(menu.IsEmptySpaceMenu(), "no empty-space menu the second time");
			Click(MenuButton(menu, "Add_Bookmark"));
			Assert.True(Until(delegate { return UIManager.Inst.DialogPackageWithTagExists(RootView.Inst.GetErrorPopupTag("duplicatebookmarkfail")); }, 10), "no duplicate warning");
			// A single bookmark message in all: the duplicate is refused before anything is sent.
			Assert.Single(mGame.Server.ReceivedMessages, m => m.StartsWith("base: bm ", StringComparison.Ordinal));
		}

		// The connect joins the player to the chat channels of its home sector and planet, and RootView brings up the chat
		// HUD with the base: a line another player says on the sector channel shows on that channel's tab, not on the group
		// tab that is open. On the planet tab the player's own line goes out on that channel and comes back there. A line's
		// link opens its map: Ferrum, a planet of the home sector (its planets listed as its join ends; the join of the
		// sector behind the warp gate, waiting for that sector's list, released), and that sector.
		[Fact]
		public void ChatHudJoinsTheHomeChannelsAndShowsTheirLines()
		{
			ChatUIController chat = BootToChat();
			Assert.Equal(1, Context.Root["chat.Sector.connected"]);
			Assert.Equal(new[] { "100", "101" }, new[] { Context.Root["chat.Sector.id"], Context.Root["chat.Planet.id"] });

			HydraSays(mGame.Server, "chat client map_100 say 1002:Red_Baron:RB@0:1700000000@Meet at 200,15,-4");
			// Tab order, as these tests use it: 0 is the group, 1 the sector (map_100), 2 the
			// planet (map_101) and 3 the alliance.
			ChatTab sector = Get<ChatTab[]>(chat, "mTabs")[1];
			Assert.True(Until(delegate { return sector.MessageCount >= 2; }), "the line did not reach the chat");
			ChatRowController[] shown = VisibleRows(chat);
			Assert.DoesNotContain(shown, r => r.Text.Contains("Meet at"));

			TabControllerComponent.TabData[] tabs = Get<TabControllerComponent.TabData[]>(chat.GetComponentInChildren<TabControllerComponent>(), "Tabs");
			Click(tabs[1].TabButton);
			shown = VisibleRows(chat);
			ChatRowController line = Array.Find(shown, r => r.Text.Contains("Meet at"));
			Assert.True(line != null, "rows shown: " + string.Join(" | ", Array.ConvertAll(shown, r => r.Text)));
			// The sender's name is shown with the underscore as a space and the id appended: "Red
			// Baron-1002".
			Assert.Contains("Red Baron-1002", line.Text);
			Assert.Equal("200,15,-4", line.Hyperlink);

			Click(tabs[2].TabButton);
			Get<UIInput>(chat, "InputLabel").value = "Hello Hearth";
			chat.OnTextSubmit();
			Assert.True(Until(delegate { return Array.Exists(VisibleRows(chat), r => r.Text.Contains("Hello Hearth")); }), "the line did not come back; " + mGame.Log);
			Assert.Contains("base: chat base map_101 Hello Hearth", mGame.Server.ReceivedMessages);
			Assert.Contains("Commander-" + Config.Inst.USER_ID, Array.Find(VisibleRows(chat), r => r.Text.Contains("Hello Hearth")).Text);

			// The join of sector 200, the sector behind the warp gate, must go out before a link
			// to that sector can open.
			Assert.True(Until(delegate { return mGame.Count("sector: 200 x") > 0; }), "the join of 200 held; " + mGame.Log);
			HydraSays(mGame.Server, "chat client map_101 say 1002:Red_Baron:RB@0:1700000001@Ferrum at 102,500,300");
			Assert.True(Until(delegate { return Array.Exists(VisibleRows(chat), r => r.Text.Contains("Ferrum at")); }), "the line did not reach the chat");
			Click(Array.Find(VisibleRows(chat), r => r.Text.Contains("Ferrum at")));
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is PlanetView && ((PlanetView)RootView.Inst.CurrentView).MapId == 102 && !RootView.Inst.LoadingScreen.IsEnabled; }), "no Ferrum; " + mGame.Log);
			Click(tabs[1].TabButton);
			Click(Array.Find(VisibleRows(chat), r => r.Text.Contains("Meet at")));
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is SectorView && ((SectorView)RootView.Inst.CurrentView).MapId == 200 && !RootView.Inst.LoadingScreen.IsEnabled; }), "no sector 200; " + mGame.Log);
		}

		// The chat's other channels: joining an alliance joins its channel, where the player's line comes back, under the name
		// the player has just taken; a private line to a player there comes back private. The player ignores that player and
		// lists those ignored; on the group tab "/join" joins a group's channel, "/group" lists its members and "/leave"
		// leaves it. Leaving the alliance leaves its channel.
		[Fact]
		public void ChatChannelsFollowTheAllianceTheGroupAndTheName()
		{
			ChatUIController chat = BootToChat();
			TabControllerComponent.TabData[] tabs = Get<TabControllerComponent.TabData[]>(chat.GetComponentInChildren<TabControllerComponent>(), "Tabs");
			Func<string, ChatRowController> row = text => Array.Find(VisibleRows(chat), r => r.Text.Contains(text));
			Action<string> say = line => { Get<UIInput>(chat, "InputLabel").value = line; chat.OnTextSubmit(); };

			RootView.Inst.BaseComms.SendAllianceCommand(Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2BaseJoin("301"));
			// Context.Root gives an object. 1.Equals is false for null or a value of another type,
			// so the wait does not throw before the key is set.
			Assert.True(Until(delegate { return 1.Equals(Context.Root["chat.Alliance.connected"]); }), "not in the alliance's channel; " + mGame.Log);
			Assert.Equal("301", Context.Root["chat.Alliance.id"]);
			Click(tabs[3].TabButton);
			// The name changes before the line is said, so the echoed line must carry "Nova
			// Prime".
			RootView.Inst.BaseComms.ChangePlayerName("Nova Prime");
			say("Muster at Ferrum");
			Assert.True(Until(delegate { return row("Muster at Ferrum") != null; }), "the line did not come back; " + mGame.Log);
			Assert.Contains("Nova Prime-" + Config.Inst.USER_ID, row("Muster at Ferrum").Text);
			HydraSays(mGame.Server, "chat client aln_301 say 1002:Red_Baron:SW@0:1700000000@Hail");
			say("/pm 1002 Hold the line");
			Assert.True(Until(delegate { return row("Hold the line") != null; }), "the private line did not come back; " + mGame.Log);
			Assert.Contains(Get<ChatTab[]>(chat, "mTabs")[3].Messages, m => m.Body == "Hold the line" && m.Private);
			say("/ignore 1002");
			say("/list");
			Assert.True(Until(delegate { return row("End of the list") != null && row("You now ignore") != null; }), "no list of the ignored; " + mGame.Log);

			Click(tabs[0].TabButton);
			say("/join raiders");
			Assert.True(Until(delegate { return 1.Equals(Context.Root["chat.Group.connected"]); }), "not in the group; " + mGame.Log);
			say("/group");
			Assert.True(Until(delegate { return row("Nova Prime") != null; }), "no members listed; " + mGame.Log);
			say("/leave");
			Assert.True(Until(delegate { return 0.Equals(Context.Root["chat.Group.connected"]); }), "still in the group; " + mGame.Log);
			RootView.Inst.BaseComms.SendAllianceCommand(Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2BaseLeave());
			Assert.True(Until(delegate { return 0.Equals(Context.Root["chat.Alliance.connected"]); }), "still in the alliance's channel; " + mGame.Log);
		}

		// A tab's lines read in the order they were said: a click on the sector tab shows the lines said there meanwhile
		// oldest at the top, and a line said after that shows under the newest.
		[Fact]
		public void AChatTabShowsItsLinesOldestAtTheTop()
		{
			ChatUIController chat = BootToChat();
			ChatTab sector = Get<ChatTab[]>(chat, "mTabs")[1];
			// The tab may already hold lines, so the count is taken relative to this starting
			// value.
			int before = sector.MessageCount;
			HydraSays(mGame.Server, "chat client map_100 say 1002:Red_Baron:RB@0:1700000000@First");
			HydraSays(mGame.Server, "chat client map_100 say 1002:Red_Baron:RB@0:1700000001@Second");
			Assert.True(Until(delegate { return sector.MessageCount == before + 2; }), "the lines did not reach the chat");
			Click(Get<TabControllerComponent.TabData[]>(chat.GetComponentInChildren<TabControllerComponent>(), "Tabs")[1].TabButton);
			HydraSays(mGame.Server, "chat client map_100 say 1002:Red_Baron:RB@0:1700000002@Third");
			Func<string, ChatRowController> row = text => Array.Find(VisibleRows(chat), r => r.Text.Contains(text));
			Assert.True(Until(delegate { return row("Third") != null; }), "the new line is not shown");
			// Local y grows upward, so oldest-at-the-top means First > Second > Third.
			float[] y = Array.ConvertAll(new[] { "First", "Second", "Third" }, t => row(t).transform.localPosition.y);
			Assert.True(y[0] > y[1] && y[1] > y[2], "rows from the top: " + string.Join(" | ", Array.ConvertAll(VisibleRows(chat), r => r.Text)));
		}

		// The boot to the base view with the chat HUD up, in the home channels.
		private ChatUIController BootToChat()
		{
			ChatPrefab(mGame.Prefabs);
			WhatsNewPrefab(mGame.Prefabs);
			mGame.BootToBase();
			ChatUIController chat = null;
			// The planet channel is waited on as the last of the home channels to connect.
			Assert.True(Until(delegate { chat = UnityEngine.Object.FindObjectOfType<ChatUIController>(); return chat != null && 1.Equals(Context.Root["chat.Planet.connected"]); }), "no chat HUD in its channels; " + mGame.Log);
			return chat;
		}

		private static ChatRowController[] VisibleRows(ChatUIController chat)
		{
			// ToArray takes a snapshot, so rows the chat re-lays out later do not change what the
			// caller holds.
			return Get<List<ChatRowController>>(chat, "mVisibleRows").ToArray();
		}

		// The player's Bank_All on the module's context menu, and the banked-resource text over it.
		private BankedResourceTextComponent BankAll(Module module)
		{
			Tap(module);
			Click(MenuButton(RootView.Inst.ContextMenu, "Bank_All"));
			DialogPackage text = null;
			Assert.True(Until(delegate
			{
				text = UIManager.Inst.GetDialogPackageWithTag("ModuleResources_" + module.Id);
				// The package can exist before its dialog is built and shown, so all three are
				// checked.
				return text != null && text.Dialog != null && text.Dialog.gameObject.activeSelf;
			}, 30), "no banked text");
			return (BankedResourceTextComponent)text.Dialog;
		}

		// ---- the start, and the player's taps ----

		private BaseView BootToBase()
		{
			WhatsNewPrefab(mGame.Prefabs);
			// The context menu is waited on too, because RootView.OnViewLoaded only queues it.
			Assert.True(mGame.Boot(delegate { return BaseViewUp() && RootView.Inst.ContextMenu != null; }), "the base view did not come up");
			CloseWhatsNew(60);
			Frames(5);
			return (BaseView)RootView.Inst.CurrentView;
		}

		// A tap (the first finger) on the screen point over the module's centre.
		private static void Tap(Module module)
		{
			Tap(GameObject.Find("GameCamera").GetComponent<Camera>().WorldToScreenPoint(module.ModuleCenterPointFromGridPosition()));
		}

		// A tap on a screen point, apart from an earlier one (no double tap).
		private static void Tap(Vector3 screen)
		{
			// Fifteen frames apart from an earlier tap, so two taps in a row are not read as a
			// double tap.
			Frames(15);
			InputSimulator.SetMousePosition(screen);
			InputSimulator.PressMouseButton(0);
			Frames(2);
			InputSimulator.ReleaseMouseButton(0);
			Frames(3);
		}

		// The held finger drawn to the middle of the 3x3 cells at cell (the game camera's screen point), in two moves.
		private static void DrawFingerTo(GameView view, Vector2 cell)
		{
			// The lab's footprint is 3x3, so the finger is aimed at the centre of the 3x3 cells at
			// cell.
			Vector3 to = Camera.main.WorldToScreenPoint(view.Iso.cartGridToIsoCellCenter(cell, 3, 3));
			// A halfway stop gives the drag a move in between instead of one jump to the target.
			InputSimulator.SetMousePosition(Vector3.Lerp(Input.mousePosition, to, 0.5f));
			Frames(3);
			InputSimulator.SetMousePosition(to);
			Frames(3);
		}

		// ---- prefabs ----

		// BankedResourceText.prefab: the label, its two animations (rising and fading out), and the resources' colours.
		private void BankedResourceTextPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "BankedResourceText");
			root.AddComponent<UIWidget>();
			BankedResourceTextComponent text = root.AddComponent<BankedResourceTextComponent>();
			TweenPosition rise = root.AddComponent<TweenPosition>();
			rise.to = new Vector3(0, 60, 0);
			TweenAlpha fade = root.AddComponent<TweenAlpha>();
			fade.to = 0f;
			foreach (UITweener tween in new UITweener[] { rise, fade })
			{
				tween.duration = 1.5f;
				// Both tweens report their end to OnAnimatiatorComplete.
				tween.onFinished.Add(new EventDelegate(text, "OnAnimatiatorComplete"));
			}
			// Only Ore has a colour here. Any other resource falls back to DefaultColor, white.
			EditorStringColorPair ore = new EditorStringColorPair();
			ore.Key = "Ore";
			ore.Value = Color.red;
			Set(text, "Text", Child<UILabel>(root, "Text"));
			Set(text, "Animators", new UITweener[] { rise, fade });
			Set(text, "ResourceTypeToColor", new[] { ore });
			Set(text, "DefaultColor", Color.white);
			Resources.AddAsset("UIAssets/Prefabs/UI/BankedResourceText.prefab", root);
		}

		// ModuleBreadcrumbIcon.prefab: the icon, a button that opens the module's context menu.
		private void BreadcrumbPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "ModuleBreadcrumbIcon");
			root.AddComponent<UIPanel>();
			TutorialBreadcrumbDialogController crumb = root.AddComponent<TutorialBreadcrumbDialogController>();
			UISprite icon = Button(root, "Icon", crumb, "OnClickBreadcrumb").GetComponent<UISprite>();
			icon.width = 48;
			icon.height = 48;
			Set(crumb, "BreadcrumbIcon", icon);
			Resources.AddAsset("UIAssets/Prefabs/NUX/Breadcrumbs/ModuleBreadcrumbIcon.prefab", root);
		}
	}
}
