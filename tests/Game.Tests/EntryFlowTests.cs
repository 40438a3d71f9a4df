using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.FleetTabs;
using Game.UIControllers.FleetTabs.Components;
using Game.UIControllers.WhatsNew;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// Jobs whose parts meet only when run from their entry: the account selection after a logout, the HUD's coin
	// counter, the fleet tabs' numbers. Those that need the game's own boot (a view, Game's disconnect and login) start
	// as the Player does (BootTests), with the prefabs they load in the DataManager's cache.
	[Collection("Engine")]
	public class EntryFlowTests : IDisposable
	{
		/// <summary>
		/// Added as a resource before the boot, not through mGame's prefabs.
		/// </summary>
		private const string PLAY_NOW_PATH = "UIAssets/Prefabs/AccountLinking/Mobile-PlayNowDialog.prefab";

		private BootedGame mGame;

		public void Dispose()
		{
			// mGame is set only by Boot, and Dispose also runs for a test that failed before it.
			if (mGame != null)
			{
				mGame.Dispose();
			}
			FrameLoop.Reset();
		}

		// Game.Logout reloads to the account selection: the play-now dialog, no new login until the player picks. Play
		// now signs in a guest; log in opens the Google sign-in, whose answer (through the scene's GameClientManager, as
		// the Android activity sends it) signs in with Google; a sign-in cancelled there comes back to the selection.
		// Each login comes back to the base view. (The dialog's code has these two choices only: its Facebook and
		// Belvora icons are fields that nothing reads; those sign-ins are the account linking's.)
		[Fact]
		public void LogoutOpensAccountSelectionThatSignsInAsGuestOrWithGoogle()
		{
			Boot();
			Resources.AddAsset(PLAY_NOW_PATH, PlayNowPrefab());
			Assert.True(mGame.Boot(BaseViewUp), "no base view");

			PlayNowDialogController dialog = LogoutToAccountSelection();
			// Still one authentication, the boot's: the logout starts no login until the player
			// picks.
			Assert.Equal(1, mGame.Count("gateway: AUTHENTICATE"));
			// the dialog is disabled until pressed: its buttons reach it by message, as NGUI's button message sends it
			dialog.gameObject.SendMessage("OnPlayNowPressed", SendMessageOptions.RequireReceiver);
			// 2 counts the boot's guest login and the one play now starts with the same token.
			Assert.True(Until(delegate { return mGame.Count("gateway: AUTHENTICATE GUEST guest_token") == 2 && BaseViewUp(); }), mGame.Log);
			// The account selection is gone once the base view is back.
			Assert.Null(UnityEngine.Object.FindObjectOfType<PlayNowDialogController>());

			// a sign-in the player backs out of (the host's cancel) comes back to the account selection
			dialog = LogoutToAccountSelection();
			dialog.gameObject.SendMessage("OnLoginPress", SendMessageOptions.RequireReceiver);
			Assert.True(Until(delegate { return UserAccountManager.Inst.ExternalLoginActivityOpen; }), "the Google sign-in did not open");
			GameObject host = GameObject.Find("GameClientManager");
			// Sent to the scene's host object by name, as the Android side sends its answers.
			host.SendMessage("CancelWebLogin", null, SendMessageOptions.RequireReceiver);
			// The dialog is assigned inside the predicate, so it is the new selection's dialog
			// after the cancel.
			Assert.True(Until(delegate { return (dialog = UnityEngine.Object.FindObjectOfType<PlayNowDialogController>()) != null; }), "no account selection after the cancel");
			dialog.gameObject.SendMessage("OnLoginPress", SendMessageOptions.RequireReceiver);
			Assert.True(Until(delegate { return UserAccountManager.Inst.ExternalLoginActivityOpen; }), "the Google sign-in did not open again");
			host.SendMessage("OnGooglePlusLoginComplete", "google-id-token", SendMessageOptions.RequireReceiver);
			// 1: the cancelled sign-in sent nothing to the gateway; only the completed one did.
			Assert.True(Until(delegate { return mGame.Count("gateway: AUTHENTICATE GOOGLE_PLAY_GAMES id_token") == 1 && BaseViewUp(); }), mGame.Log);
			Assert.Equal(UserAccountManager.AccountType.GOOGLE, UserAccountManager.Inst.CurrentAccountType);
		}

		// The base's coins come with its data (the boot's; "hs" ends it and brings up the HUD): the corner's label bound
		// to them shows them, and follows when the server sets them again.
		[Fact]
		public void HudCoinLabelFollowsTheBasesCoins()
		{
			Boot();
			// The HUD with the coins corner is built before the boot, which loads it once "hs"
			// ends the base data.
			HudPrefab(mGame.Prefabs, CoinsCornerPrefab());
			WhatsNewPrefab(mGame.Prefabs);
			mGame.BootToBase();
			ContextLabelComponent coins = null;
			Assert.True(Until(delegate { coins = UnityEngine.Object.FindObjectOfType<ContextLabelComponent>(); return coins != null; }), "no HUD");
			UILabel label = coins.GetComponent<UILabel>();
			// 250 comes with the boot's base data.
			Assert.True(Until(delegate { return label.text == "250"; }), "coins shown: '" + label.text + "'");

			// A later base message; the label follows it with no reload of the HUD.
			mGame.Server.SendBaseMessage("i 110 count 1250");
			Assert.True(Until(delegate { return label.text == "1250"; }), "coins shown: '" + label.text + "'");
		}

		// The base's fleets, a tab each: SelectFleetTab takes the number key pressed (CommonView hands on
		// InputManager.LastNumKey), so 1 and 2 (the key itself) select the first and second fleet through their tabs, and 0
		// selects none. A fleet selected opens its context menu with its name and level: the fourth, Orion, at level 1. A
		// docked fleet's menu offers what its state allows, and turns as the state changes: a fleet with no ships left is
		// empty, and one that gets a ship again docked.
		[Fact]
		public void SelectFleetTabSelectsTheFleetOfItsNumber()
		{
			Boot();
			Resources.AddAsset("UIAssets/Prefabs/UI/FleetTabs/FleetTabGroup.prefab", FleetTabGroupPrefab());
			WhatsNewPrefab(mGame.Prefabs);
			ContextMenuPrefab(mGame.Prefabs);
			// the boot to the base view: its What's new is over the HUD until the player closes it
			mGame.BootToBase();
			// the base's four fleets come with its data
			Assert.True(Until(delegate { return UnityEngine.Object.FindObjectsOfType<FleetTabController>().Length == 4; }), "no fleet tabs");

			// 0 selects no fleet.
			RootView.Inst.SelectFleetTab(0);
			Assert.Null(FleetManager.Inst.CurrentSelectedFleet);
			// the fleet manager's order: the fleets out on the map join it first
			RootView.Inst.SelectFleetTab(1);
			Assert.Equal("108", FleetManager.Inst.CurrentSelectedFleet.BaseFleet.Id);
			// the number key itself, with the keys a desktop has (GameInputMap.Init there): the key 2 reaches the view as
			// SelectFleetTab with InputManager.LastNumKey 2
			GameInputMap.PopulateDesktopSchemeHere();
			InputSimulator.PressKey(KeyCode.Alpha2);
			// The key is held for two frames before its release.
			Frames(2);
			InputSimulator.ReleaseKey(KeyCode.Alpha2);
			Assert.Equal(2, Lib.Engine.Event.InputManager.Inst.LastNumKey);
			Assert.Equal("109", FleetManager.Inst.CurrentSelectedFleet.BaseFleet.Id);
			// Selecting through the number key also opens that fleet's tab.
			Assert.True(RootView.Inst.FleetTabs.FindTabForFleet(FleetManager.Inst.CurrentSelectedFleet).IsOpen);

			RootView.Inst.SelectFleetTab(4);
			Assert.Equal("201", FleetManager.Inst.CurrentSelectedFleet.BaseFleet.Id);
			global::Game.UIControllers.ContextMenu.ContextMenuController menu = RootView.Inst.ContextMenu;
			UILabel title = menu.TitleLabel.GetComponent<UILabel>();
			// The title is filled in a later frame, hence the wait.
			Assert.True(Until(delegate { return title.text == "Orion"; }), "the menu's title: " + title.text);
			Assert.Equal("1", menu.LevelLabel.GetComponent<UILabel>().text);

			// Orion, docked and damaged: its Repair repairs it at the yard, and the open menu turns to the repair's; Cancel
			// leaves it damaged, Instant (after another Repair) docked at full health, and Launch launches it
			Assert.Equal(new[] { "Info", "Repair", "Launch", "Manage_Docked_Fleet" }, Buttons(menu));
			// its Info: its health (a fleet in the base has no cargo capacity)
			Click(MenuButton(menu, "Info"));
			AssertInfoRows(menu, "Health: 40%");
			string[] repairing = { "Cancel", "Instant", "Manage_Docked_Fleet" };
			// the menu offers these buttons (those that stay from the state before keep their places)
			Func<string[], bool> offers = delegate(string[] buttons) { return Buttons(menu).OrderBy(b => b).SequenceEqual(buttons.OrderBy(b => b)); };
			Click(MenuButton(menu, "Repair"));
			// Exactly one repair command, and the open menu has turned to the repair's buttons.
			Assert.True(Until(delegate { return mGame.Count("base: c 102 f,201,0") == 1 && offers(repairing); }), "no repair: " + string.Join(",", Buttons(menu)));
			Click(MenuButton(menu, "Cancel"));
			Assert.True(Until(delegate { return mGame.Count("base: c 102 c,repairfleet") == 1 && Buttons(menu).Contains("Repair"); }), "no cancel: " + string.Join(",", Buttons(menu)));
			Click(MenuButton(menu, "Repair"));
			Assert.True(Until(delegate { return offers(repairing); }), "no repair: " + string.Join(",", Buttons(menu)));
			Click(MenuButton(menu, "Instant"));
			Assert.True(Until(delegate { return mGame.Count("base: c 102 a,repairfleet") == 1 && offers(new[] { "Info", "Launch", "Manage_Docked_Fleet" }); }), "not repaired: " + string.Join(",", Buttons(menu)));
			// its only ship taken out in the fleet manager, Orion is empty: the fleet manager is all its menu offers; the ship
			// put back, it is docked and launches from its menu
			BaseFleetController orion = RootView.Inst.BaseControl.FindObj<BaseFleetController>("201");
			orion.RemoveShipFromFleet("102", "201", "0", "302");
			Assert.True(Until(delegate { return offers(new[] { "Manage_Docked_Fleet" }); }), "not empty: " + string.Join(",", Buttons(menu)));
			orion.AddShipToFleet("102", "201", "0", "312");
			Assert.True(Until(delegate { return offers(new[] { "Info", "Launch", "Manage_Docked_Fleet" }); }), "not refilled: " + string.Join(",", Buttons(menu)));
			Click(MenuButton(menu, "Launch"));
			Assert.True(Until(delegate { return mGame.Count("base: ry lf,201") == 1; }), "no launch: " + mGame.Log);
			// the docked Vega: one ship taken out, it still launches; the other too, its menu offers the fleet manager only
			RootView.Inst.SelectFleetTab(3);
			Assert.True(Until(delegate { return title.text == "Vega" && offers(new[] { "Info", "Launch", "Manage_Docked_Fleet" }); }), "the menu: " + title.text + " " + string.Join(",", Buttons(menu)));
			BaseFleetController vega = RootView.Inst.BaseControl.FindObj<BaseFleetController>("200");
			vega.RemoveShipFromFleet("102", "200", "0", "302");
			Assert.True(Until(delegate { return mGame.Count("base: c 102 e,200,0,302") == 1; }), mGame.Log);
			// Frames for any late change to show; the menu must still offer the docked buttons
			// after them.
			Frames(10);
			Assert.True(offers(new[] { "Info", "Launch", "Manage_Docked_Fleet" }), string.Join(",", Buttons(menu)));
			vega.RemoveShipFromFleet("102", "200", "1", "302");
			Assert.True(Until(delegate { return offers(new[] { "Manage_Docked_Fleet" }); }), "not empty: " + string.Join(",", Buttons(menu)));
		}

		/// <summary>
		/// Logs out and waits for the account selection's dialog, returning it.
		/// </summary>
		private PlayNowDialogController LogoutToAccountSelection()
		{
			global::Game.Game.Inst.Logout();
			PlayNowDialogController dialog = null;
			Assert.True(Until(delegate { dialog = UnityEngine.Object.FindObjectOfType<PlayNowDialogController>(); return dialog != null; }), "no account selection");
			return dialog;
		}

		// ---- the start as the Player runs it (BootTests), the prefabs it loads built first ----

		private void Boot()
		{
			mGame = new BootedGame();
		}

		// ---- widgets as the prefabs hold them ----

		// the play-now dialog with its panel (faded out on a choice)
		private GameObject PlayNowPrefab()
		{
			GameObject root = mGame.Prefab("PlayNow");
			root.AddComponent<UIWidget>();
			PlayNowDialogController dialog = root.AddComponent<PlayNowDialogController>();
			Set(dialog, "PlayNowPanel", Child<UIPanel>(root, "Panel"));
			return root;
		}

		// PersistentBaseHUD.prefab's top-left corner, with the coins label bound to the base's coins.
		private GameObject CoinsCornerPrefab()
		{
			GameObject corner = mGame.Prefab("TopLeftCorner");
			corner.AddComponent<global::UIControllers.PersistentBaseHUD.Components.Desktop.DesktopTopLeftController>();
			GameObject coins = Child(corner, "Coins");
			coins.AddComponent<UILabel>();
			ContextLabelComponent label = coins.AddComponent<ContextLabelComponent>();
			// The leading "/" reads from the root whatever context path lies above the label.
			Set(label, "SourceText", "[/instances.base.Coins.count]");
			// Bound, so the label follows the later write of 1250.
			Set(label, "DynamicBind", true);
			return corner;
		}

		// FleetTabGroup.prefab: the tray with its table, anchors and stretches, and the tab prefab with a style per state.
		private GameObject FleetTabGroupPrefab()
		{
			GameObject root = mGame.Prefab("FleetTabGroup");
			root.AddComponent<UIWidget>();
			FleetTabGroupController group = root.AddComponent<FleetTabGroupController>();
			GameObject tray = Child(root, "Tray");
			group.MinimiseTween = tray.AddComponent<TweenPosition>();
			group.FleetTabTable = Child<UITable>(tray, "Table");
			UIStretch background = Child<UIStretch>(tray, "Background");
			background.gameObject.AddComponent<UISprite>();
			Set(group, "BackgroundStretch", background);
			Set(group, "BackgroundAnchor", background.gameObject.AddComponent<UIAnchor>());
			Set(group, "CentreAnchor", Child<UIAnchor>(tray, "Centre"));
			Set(group, "CentreStretch", Child<UIStretch>(tray, "CentreStretch"));
			Set(group, "TopBorderAnchor", Child<UIAnchor>(tray, "TopBorder"));
			Set(group, "BottomBorderAnchor", Child<UIAnchor>(tray, "BottomBorder"));

			GameObject tab = mGame.Prefab("FleetTab");
			tab.AddComponent<UIWidget>();
			tab.AddComponent<ContextPathComponent>();
			FleetTabController controller = tab.AddComponent<FleetTabController>();
			controller.TabOpenTween = tab.AddComponent<TweenHeight>();
			controller.TabOpenAlpha = tab.AddComponent<TweenAlpha>();
			controller.ContentContainer = Child(tab, "Content");
			controller.HealthBar = Child<ContextFilledSpriteProgressComponent>(tab, "Health");
			controller.JoinButton = Child(tab, "Join");
			// One style per TabStates value, each on a child named after its state with a
			// "Selected" sprite: a new state gets its style here without change.
			Array states = Enum.GetValues(typeof(FleetTabController.TabStates));
			controller.StateList = new FleetTabController.StatePair[states.Length];
			for (int i = 0; i < states.Length; i++)
			{
				controller.StateList[i] = new FleetTabController.StatePair();
				controller.StateList[i].Key = (FleetTabController.TabStates)states.GetValue(i);
				controller.StateList[i].Style = Child<FleetTabStyle>(tab, controller.StateList[i].Key.ToString());
				controller.StateList[i].Style.SelectedSprite = Child<UISprite>(controller.StateList[i].Style.gameObject, "Selected");
			}
			group.FleetTabPrefab = tab;
			return root;
		}
	}
}
