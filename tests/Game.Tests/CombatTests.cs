using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Game;
using Game.Controllers;
using Game.Entity;
using Game.Entity.Combat;
using Game.Entity.Combat.CombatUI;
using Game.UIControllers.CombatHUD;
using Game.UIControllers.CombatHUD.Components;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.WhatsNew;
using game.combat.comms;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Display;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;
using DesktopTopRightController = UIControllers.PersistentBaseHUD.Components.Desktop.DesktopTopRightController;

namespace Game.Tests
{
	// Combat as RootView.RequestCombatView joins it on the stand-in's combat listener: battle "1" of
	// stubs/Server/data/battles.txt, the player's ships 1 and 2 against user 2's ships 11 and 12. The game boots as the
	// Player does (BootTests), with the prefabs that combat loads built in code: the ships' params prefabs, the combat
	// HUD with its ship cards and radar, the ships' action nodes.
	[Collection("Engine")]
	public class CombatTests : IDisposable
	{
		// the game's clock (Lib.Core.Utils.TimeManager, internal to the game), which a finished replay stops
		private static readonly FieldInfo TIME_SCALE = typeof(RootView).Assembly.GetType("Lib.Core.Utils.TimeManager").GetField("TimeScale", BindingFlags.Public | BindingFlags.Static);

		private readonly BootedGame mGame;
		/// <summary>
		/// TimeScale is a static that outlives the game, so it is saved before this test's game and
		/// put back in Dispose.
		/// </summary>
		private readonly object mTimeScale;

		public CombatTests()
		{
			mTimeScale = TIME_SCALE.GetValue(null);
			mGame = new BootedGame();
			// The prefabs are registered before any boot, since combat loads them at the join.
			// Their paths must match the ones the game asks for.
			WhatsNewPrefab(mGame.Prefabs);
			ShipPrefabs();
			Resources.AddAsset("UIAssets/Prefabs/ShipUI/CombatActionNode.prefab", ActionNodePrefab());
			Resources.AddAsset("UIAssets/Prefabs/CombatHUD/CombatHUD.prefab", CombatHudPrefab());
		}

		public void Dispose()
		{
			mGame.Dispose();
			TIME_SCALE.SetValue(null, mTimeScale);
		}

		// An alert's join (tapped twice: the second is ignored while the first is joining) brings up the battle's ships
		// where the server placed them. A tap on empty space moves the selected ships there, a tap on an enemy ship
		// attacks it: the server applies both orders, and the target is marked as targeted.
		[Fact]
		public void JoiningABattleShowsItsShipsAndTheServerAppliesTheOrdersGiven()
		{
			CombatView view = Join(false);
			// The join was requested twice but must reach the server once.
			Assert.Single(Messages("combat: join 1 2002"));
			Assert.Equal(RootView.ViewType.Combat, RootView.Inst.CurrentViewType);
			Ship one = view.GetShipFromServerId(1);
			Ship two = view.GetShipFromServerId(2);
			Ship enemy = view.GetShipFromServerId(11);
			Assert.Equal(view.Iso.serverToIsoCoords(-600, 200), two.Pos);
			Assert.Equal(view.Iso.serverToIsoCoords(600, -200), enemy.Pos);
			Assert.Equal("HUL_REB_ART_MET_04", two.ShipController.CurrentContext["type.type"]);
			Assert.True(view.IsShipSelected(one) && view.IsShipSelected(two), "the player's ships start selected");

			Tap(view.Iso.serverToIsoCoords(-200, 0));
			// The first order of the message is ship 1's move; Order reads each ship's coordinates
			// from the last command message.
			Assert.True(Until(delegate { return Messages("combat: command 1 move").Length == 1; }), mGame.Log);
			foreach (Ship ship in new[] { one, two })
			{
				string[] order = Order(ship.ServerIdInt, "move");
				Vector2 to = view.Iso.serverToIsoCoords(float.Parse(order[0]), float.Parse(order[1]));
				// Ships stop near the ordered point, not on it, so arrival is checked within 2
				// units.
				Assert.True(Until(delegate { return Vector2.Distance(ship.Pos, to) < 2f; }), "ship " + ship.ServerIdInt + " at " + ship.Pos + ", ordered to " + to);
			}

			Tap(enemy.Pos);
			// Both selected ships' orders go in one message, ship 1's first, joined by ", ".
			Assert.True(Until(delegate { return Messages("combat: command 1 attack 11, 2 attack 11").Length == 1; }), mGame.Log);
			Assert.True(Until(delegate { return Firing(one) && Firing(two); }), "the ships did not fire");
			Assert.False(Firing(enemy));
			Assert.Equal(11, two.PrimaryTargetId);
			Assert.True(enemy.IsBeingTargeted);
			Assert.Contains(Get<List<Ship.FxInstance3D>>(enemy, "mEffects3D"), e => e.IsSelectEffect);
			Assert.False(view.GetShipFromServerId(12).IsBeingTargeted);
		}

		// The combat HUD: a card per ship of the player's (its name from the game data), the battle's time left; a card
		// selects its ship alone, the group keys' shift goes on to the next card's group (round to the first: the HUD has
		// more slots than ships), and the AI button hands the player's ships to the server's AI. The replay's pause
		// button does nothing in a live battle.
		[Fact]
		public void TheCombatHudShowsACardPerShipThatSelectsItAndTheAiButtonTurnsTheAiOn()
		{
			CombatView view = Join(false);
			CombatHUDController hud = UnityEngine.Object.FindObjectOfType<CombatHUDController>();
			CombatCard[] cards = Cards();
			// Cards() sorts by ShipIndex, so the names follow the ships' order.
			Assert.Equal(new[] { "Rancor", "Naginata" }, Array.ConvertAll(cards, c => c.transform.Find("Name").GetComponent<UILabel>().text));
			int left = TimeLeft(hud);
			// The text is m:ss read as seconds, so 9:59 gives 599.
			Assert.InRange(left, 1, 599);
			// Waiting for a smaller value shows that the timer runs.
			Assert.True(Until(delegate { return TimeLeft(hud) < left; }), "the time left stays at " + hud.mRemTimer.text);
			Assert.True(hud.mCommandButtons.activeSelf);
			hud.OnReplayPlayPauseButtonClick();
			// In a live battle the pause leaves the game's clock at 1.
			Assert.Equal(1f, (float)TIME_SCALE.GetValue(null));

			cards[1].OnCardSelect();
			Assert.False(view.IsShipSelected(view.GetShipFromServerId(1)));
			Assert.True(view.IsShipSelected(view.GetShipFromServerId(2)));
			Assert.True(cards[1].transform.Find("Selected").gameObject.activeSelf);
			Assert.False(cards[0].transform.Find("Selected").gameObject.activeSelf);
			CombatCardManager manager = UnityEngine.Object.FindObjectOfType<CombatCardManager>();
			manager.ShiftShipSelection(1);
			Assert.True(cards[0].transform.Find("Selected").gameObject.activeSelf);
			Assert.True(view.IsShipSelected(view.GetShipFromServerId(1)));

			hud.OnToggleAIClicked();
			Assert.True(Until(delegate { return Messages("combat: request aiMode 1").Length == 1; }), mGame.Log);
			Assert.True(Get<MultiStateButton>(hud, "mCombatAIButton").Selected);
			Assert.Equal(1, Context.Root["/dialog.combathud.aimode"]);
		}

		// A ship's action node dragged away sends the ship there and stays at the spot; dropped back on its own ship it
		// cancels the ship's action instead of moving it.
		[Fact]
		public void AShipsActionNodeSendsItWhereItIsDroppedAndCancelsOnItsShip()
		{
			CombatView view = Join(false);
			Ship two = view.GetShipFromServerId(2);
			CombatActionNode node = two.ActionNode;
			Cards()[1].OnCardSelect();
			Vector2 target = view.Iso.serverToIsoCoords(-300, 400);
			// NodeDrag takes a screen point, so the world target goes through the main camera.
			node.NodeDrag(Camera.main.WorldToScreenPoint(target));
			node.SetMoveTarget();
			Assert.True(Until(delegate { return Messages("combat: command 2 move -300 400").Length == 1; }), mGame.Log);
			Assert.True(Until(delegate { return Vector2.Distance(two.Pos, target) < 2f; }), "ship 2 at " + two.Pos);
			Assert.Equal(target, node.WorldPosition);
			// Only ship 2 was selected by its card, so ship 1 gets no move.
			Assert.Empty(Messages("combat: command 1 move"));

			node.NodeDrag(Camera.main.WorldToScreenPoint(two.Pos));
			node.SetMoveTarget();
			Assert.True(Until(delegate { return Messages("combat: command 2 cancel").Length == 1; }), mGame.Log);
			// Dropping on its own ship adds a cancel and no second move.
			Assert.Single(Messages("combat: command 2 move"));
		}

		// A long press and a drag around a ship of the player's draws the lasso and selects the ship (a lasso around no
		// ship leaves the selection as it was); the radar shows the radar camera's picture, with the frame of the game
		// camera's view on it, which follows the camera.
		[Fact]
		public void TheLassoSelectsTheShipsItCirclesAndTheRadarFollowsTheCamera()
		{
			CombatView view = Join(false);
			Ship one = view.GetShipFromServerId(1);
			Ship two = view.GetShipFromServerId(2);
			Cards()[1].OnCardSelect();

			Lasso(view.Iso.serverToIsoCoords(0, 0));
			Release();
			// The lasso above went around (0, 0), where no ship stands.
			Assert.True(view.IsShipSelected(two) && !view.IsShipSelected(one), "a lasso around no ship changed the selection");
			Lasso(one.Pos);
			Assert.NotEmpty(Get<List<GfxShape>>(Get<Lasso>(view, "mLasso"), "mLines"));
			Release();
			Assert.True(view.IsShipSelected(one) && !view.IsShipSelected(two), "the lasso did not select ship 1 alone");

			RadarTexture radar = UnityEngine.Object.FindObjectOfType<RadarTexture>();
			Assert.Same(view.radarDisplay.renderTexture, radar.GetComponent<UITexture>().mainTexture);
			Transform frame = radar.CameraFrameDisplay.transform;
			Vector3 before = frame.localPosition;
			view.ScrollToShip(view.GetShipFromServerId(12), true);
			Assert.True(Until(delegate { return frame.localPosition.x > before.x + 10f; }), "the radar's frame stayed at " + before);
		}

		// The combat tutorial (CombatInitParams.IsTutorial) joins the battle in the tutorial's view and controller: the
		// tutorial hears the player's selections, and the AI button does nothing until the tutorial allows it.
		[Fact]
		public void TheCombatTutorialJoinsInTheTutorialViewWhereTheAiButtonWaitsForTheTutorial()
		{
			CombatTutorialView view = (CombatTutorialView)Join(true);
			Assert.IsType<CombatTutorialController>(RootView.Inst.CombatControl);
			List<Ship> selected = new List<Ship>();
			// Every ship the tutorial hears as selected is collected, in order.
			view.OnShipSelect += selected.Add;
			Cards()[1].OnCardSelect();
			// the selection of ship 2 alone: the others deselected first
			Assert.Same(view.GetShipFromServerId(2), selected[selected.Count - 1]);
			Assert.Contains(view.GetShipFromServerId(1), selected);

			CombatHUDController hud = UnityEngine.Object.FindObjectOfType<CombatHUDController>();
			hud.OnToggleAIClicked();
			// Ten frames give a request time to reach the server before asserting that none came.
			Frames(10);
			Assert.Empty(Messages("combat: request aiMode"));
			// as the tutorial's script function enableAIToggle allows it
			view.EnableAIToggle = true;
			hud.OnToggleAIClicked();
			Assert.True(Until(delegate { return Messages("combat: request aiMode 1").Length == 1; }), mGame.Log);
		}

		// A stored replay (from the replay bucket under AWS_ROOT_URL) plays the battle with its recorded orders to the
		// end, and its quit button goes back to the base; a replay the bucket does not hold brings up the failure popup. A
		// battle the combat server does not have takes the loading screen down again.
		[Fact]
		public void AReplayPlaysTheRecordedBattleAndAMissingOneSaysSo()
		{
			Boot();
			// Replays are fetched from the maintenance listener's /aws path, bucket
			// "battlereplays".
			global::Game.Config.Inst.SetAWS("", "", "127.0.0.1:" + mGame.Server.MaintenancePort + "/aws", "battlereplays");
			// The failure popup needs its prefab before "replay-2" fails.
			Resources.AddAsset("UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", PopupPrefab());
			RootView.Inst.RequestCombatReplayView("replay-1");
			CombatView view = null;
			Assert.True(Until(delegate { view = RootView.Inst.CurrentView as CombatView; return view != null && view.IsReplay && !RootView.Inst.LoadingScreen.IsEnabled; }), "no replay view");
			// In a replay no ship is the player's.
			Assert.False(view.GetShipFromServerId(1).ShipController.IsPlayerShip());
			// replay-1's orders: ship 1 moves to (-200, -200), ship 12 to (200, 200)
			Assert.True(Until(delegate { return view.ReplayController.IsFinished; }, 600), "the replay did not finish");
			Assert.True(Vector2.Distance(view.Iso.serverToIsoCoords(-200, -200), view.GetShipFromServerId(1).Pos) < 2f);
			Assert.True(Vector2.Distance(view.Iso.serverToIsoCoords(200, 200), view.GetShipFromServerId(12).Pos) < 2f);

			UnityEngine.Object.FindObjectOfType<CombatHUDController>().OnReplayQuitButtonClick();
			Assert.True(Until(BaseViewUp), "the replay's quit did not go back to the base");
			// The finished replay stopped the game's clock; quitting must set it back to 1.
			Assert.Equal(1f, (float)TIME_SCALE.GetValue(null));

			RootView.Inst.RequestCombatReplayView("replay-2");
			GenericPopupDialogController popup = null;
			Assert.True(Until(delegate { popup = UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>(); return popup != null; }), "no failure popup");
			Assert.Equal(Context.Root.Process("[/s.dialog_battleReplayFail_title]"), popup.HeaderLabel.text);
			Assert.IsType<BaseView>(RootView.Inst.CurrentView);
			Assert.False(RootView.Inst.LoadingScreen.IsEnabled);

			// a battle the combat server does not have: it closes the connection at the join, and the loading screen goes
			RootView.Inst.RequestCombatView("2", "0,0");
			// The trailing space keeps this prefix from matching the join of another battle whose
			// id starts with 2.
			Assert.True(Until(delegate { return Messages("combat: join 2 ").Length == 1 && !RootView.Inst.LoadingScreen.IsEnabled; }), "the loading screen stayed for battle 2: " + mGame.Log);
		}

		// A combat server that accepts the connection and closes it at once: the join finds it closed, and the loading screen
		// goes, each time.
		[Fact]
		public void ACombatServerThatClosesAtOnceEndsTheLoading()
		{
			Boot();
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint
			// below.
			TcpListener closing = new TcpListener(IPAddress.Loopback, 0);
			closing.Start();
			int accepted = 0;
			Task.Run(delegate
			{
				// Stopping the listener in finally makes AcceptTcpClient throw, which ends this
				// loop.
				while (true)
				{
					closing.AcceptTcpClient().Close();
					// The count is raised on a pool thread and read by the test's frames, hence
					// Interlocked.
					Interlocked.Increment(ref accepted);
				}
			});
			try
			{
				// Only this test points the combat port at the closing listener; Boot had set the
				// real one.
				global::Game.Config.Inst.SetServerPorts(mGame.Server.GatewayPort.ToString(), ((IPEndPoint)closing.LocalEndpoint).Port.ToString());
				// Ten joins in a row: each one must end its own loading, not just the first.
				for (int i = 1; i <= 10; i++)
				{
					RootView.Inst.RequestCombatView("1", "0,0");
					Assert.True(Until(delegate { return accepted == i && RootView.Inst.BattleComms == null && !RootView.Inst.LoadingScreen.IsEnabled; }), "the loading screen stayed at join " + i);
				}
			}
			finally
			{
				closing.Stop();
			}
		}

		// The HUD's exit-combat button, shown in combat only, leaves the battle for the player's home planet (the combat
		// HUD's replay quit button does nothing in a live battle).
		[Fact]
		public void TheExitCombatButtonLeavesTheBattleForTheHomePlanet()
		{
			// The corner is registered before the boot, so the HUD that the boot builds holds the
			// exit button.
			HudPrefab(mGame.Prefabs, ExitCombatCornerPrefab());
			Boot();
			DesktopTopRightController corner = null;
			Assert.True(Until(delegate { corner = UnityEngine.Object.FindObjectOfType<DesktopTopRightController>(); return corner != null; }), "no HUD");
			GameObject exit = Get<MultiStateButton>(corner, "ExitCombatButton").gameObject;
			Assert.False(exit.activeSelf);
			// The game is already booted, so Join only joins.
			Join(false, false);
			Assert.True(exit.activeSelf);
			UnityEngine.Object.FindObjectOfType<CombatHUDController>().OnReplayQuitButtonClick();
			Frames(10);
			Assert.Equal(RootView.ViewType.Combat, RootView.Inst.CurrentViewType);

			Click(exit.GetComponent<UIButton>());
			Assert.True(Until(delegate { return RootView.Inst.CurrentViewType == RootView.ViewType.Planet && !RootView.Inst.LoadingScreen.IsEnabled; }), "not on the home planet: " + RootView.Inst.CurrentViewType);
			Assert.Equal(101, RootView.Inst.MetaInitParams.MapId);
			Assert.False(exit.activeSelf);
			Assert.Null(RootView.Inst.CombatControl);
		}

		// ---- the start as the Player runs it, and the player's input ----

		private void Boot()
		{
			mGame.BootToBase();
			// BootTests.Boot leaves the combat port unset, so it is given after the boot.
			global::Game.Config.Inst.SetServerPorts(mGame.Server.GatewayPort.ToString(), mGame.Server.CombatPort.ToString());
		}

		// Boots and joins battle 1 (as the tutorial) as an alert tapped twice does, and waits for its ships and HUD.
		private CombatView Join(bool tutorial, bool boot = true)
		{
			if (boot)
			{
				Boot();
			}
			RootView.Inst.RequestCombatView("1", "0,0", isTutorial: tutorial);
			// This second request, made while the first is joining, must be ignored.
			RootView.Inst.RequestCombatView("1", "0,0", isTutorial: tutorial);
			CombatView view = null;
			Assert.True(Until(delegate
			{
				view = RootView.Inst.CurrentView as CombatView;
				// Ship 12, ship 2's action node and both cards come last, so the wait covers the
				// whole battle being built.
				return view != null && view.GetShipFromServerId(12) != null && view.GetShipFromServerId(2).ActionNode != null
					&& Cards().Length == 2 && !RootView.Inst.LoadingScreen.IsEnabled;
			}), "no combat view; " + mGame.Log);
			// the cards start on the next frame
			Frames(2);
			return view;
		}

		// the battle's time left (m:ss) that the HUD shows, in seconds
		private static int TimeLeft(CombatHUDController hud)
		{
			string[] time = hud.mRemTimer.text.Split(':');
			// For example, "4:05" gives 4 × 60 + 5 = 245.
			return int.Parse(time[0]) * 60 + int.Parse(time[1]);
		}

		private static CombatCard[] Cards()
		{
			CombatCard[] cards = UnityEngine.Object.FindObjectsOfType<CombatCard>();
			// FindObjectsOfType gives no set order; sorting makes cards[i] follow the ships'
			// order.
			Array.Sort(cards, (a, b) => a.ShipIndex.CompareTo(b.ShipIndex));
			return cards;
		}

		// A tap of the first finger at a point of the world.
		private static void Tap(Vector2 world)
		{
			InputSimulator.SetMousePosition(Camera.main.WorldToScreenPoint(world));
			InputSimulator.PressMouseButton(0);
			// The button is held for two frames; the ten frames after the release let the game act
			// on the tap.
			Frames(2);
			InputSimulator.ReleaseMouseButton(0);
			Frames(10);
		}

		// A long press beside the point, then a drag around it.
		private static void Lasso(Vector2 world)
		{
			Vector3 centre = Camera.main.WorldToScreenPoint(world);
			InputSimulator.SetMousePosition(centre + new Vector3(100, 0, 0));
			InputSimulator.PressMouseButton(0);
			// The button is held in place for 40 frames (about 1.3 s) before any move, for the
			// long press.
			Frames(40);
			for (int i = 1; i <= 20; i++)
			{
				// Twenty steps of π/10 (18°) make one full circle of 100 px radius, ending at the
				// start point.
				float angle = i * Mathf.PI / 10f;
				InputSimulator.SetMousePosition(centre + new Vector3(100 * Mathf.Cos(angle), 100 * Mathf.Sin(angle), 0));
				Frames(1);
			}
		}

		private static void Release()
		{
			InputSimulator.ReleaseMouseButton(0);
			Frames(10);
		}

		private static bool Firing(Ship ship)
		{
			// TrueForAll is true for an empty list, so a ship with no components counts as firing.
			return ship.ShipController.Components.TrueForAll(c => Get<ComponentState.FireStatus>(c, "mCurrentState") == ComponentState.FireStatus.PERFORM);
		}

		private string[] Messages(string prefix)
		{
			return Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith(prefix, StringComparison.Ordinal));
		}

		// The coordinates of a ship's last order of a kind that the combat listener received ("<ship> move <x> <y>").
		private string[] Order(int ship, string kind)
		{
			string[] commands = Messages("combat: command ");
			// Only the last command message is read; its orders are split on ", ". For example,
			// "combat: command 1 move 5 6, 2 move 7 8" gives ship 2's move as 7, 8.
			foreach (string order in commands[commands.Length - 1].Substring("combat: command ".Length).Split(", "))
			{
				string[] tokens = order.Split(' ');
				if (tokens[0] == ship.ToString() && tokens[1] == kind)
				{
					return new[] { tokens[2], tokens[3] };
				}
			}
			// The throw happens when the last command holds no order of that kind for the ship.
			throw new InvalidOperationException("no " + kind + " order for ship " + ship + ": " + mGame.Log);
		}

		// ---- the prefabs combat loads ----

		// The hulls' params prefabs (GameAssets/<descriptor's folder>/params.prefab): the Ship entity and its clickable size.
		private void ShipPrefabs()
		{
			foreach (string hull in new[] { "rancor", "naginata" })
			{
				GameObject go = mGame.Prefab(hull);
				ShipParams parameters = go.AddComponent<ShipParams>();
				parameters.EntityClass = "Ship";
				parameters.ClickableSize = 80f;
				// Each hull's params prefab goes under the rebel ships' folder with the hull's
				// name.
				Resources.AddAsset("GameAssets/ships/rebel/" + hull + "/params.prefab", go);
			}
		}

		// CombatActionNode.prefab: the node's sprite, its collider and the arrow that turns to the ship.
		private GameObject ActionNodePrefab()
		{
			GameObject go = mGame.Prefab("CombatActionNode");
			go.AddComponent<UIWidget>();
			go.AddComponent<BoxCollider>();
			CombatActionNode node = go.AddComponent<CombatActionNode>();
			node.NodeSprite = Child<UISprite>(go, "Node");
			Set(node, "RotateTarget", Child(go, "Arrow").transform);
			return go;
		}

		// CombatHUD.prefab: the timers, the command buttons with the AI button, the radar, and the ship cards: the group
		// tabs, six card slots and the card (its ship's name, health and selection).
		private GameObject CombatHudPrefab()
		{
			GameObject go = mGame.Prefab("CombatHUD");
			go.AddComponent<UIPanel>();
			CombatHUDController hud = go.AddComponent<CombatHUDController>();
			hud.mRemTimer = Child<UILabel>(go, "Timer");
			hud.mReplayTimerLabel = Child<UILabel>(go, "ReplayTimer");
			hud.mCombatCountdownTimer = Child(go, "Countdown");
			hud.mCountdownTimerLabel = Child<UILabel>(hud.mCombatCountdownTimer, "Label");
			hud.mCommandButtons = Child(go, "Commands");
			// The buttons start hidden; a live battle must show them.
			hud.mCommandButtons.SetActive(false);
			Set(hud, "mCombatAIButton", Button(hud.mCommandButtons, "AI", hud, "OnToggleAIClicked", "selected"));

			GameObject radarFrame = Child(go, "RadarFrame");
			radarFrame.AddComponent<UIWidget>();
			GameObject radarTexture = Child(radarFrame, "Radar");
			radarTexture.AddComponent<UITexture>().width = 150;
			RadarTexture radar = radarTexture.AddComponent<RadarTexture>();
			radar.CameraFrameDisplay = Child<UISprite>(radarTexture, "CameraFrame").gameObject;

			// the group tabs start before the cards that join them
			CombatCardGroupManager groups = Child<CombatCardGroupManager>(go, "Groups");
			groups.mTabCollection = Child(groups.gameObject, "Tabs");
			// There are six tabs, one for each of the six slots built with them below.
			groups.mTabs = new CombatCardGroupTab[6];
			GameObject cards = Child(go, "Cards");
			cards.AddComponent<ContextPathComponent>().Path = "/instances.combat";
			CombatCardManager manager = cards.AddComponent<CombatCardManager>();
			manager.mLayoutTable = Child<UITable>(cards, "Table");
			manager.mCombatCardGroups = groups;
			manager.mSlots = new CombatCardSlot[6];
			// One index pairs tab i with slot i.
			for (int i = 0; i < 6; i++)
			{
				CombatCardGroupTab tab = Child<CombatCardGroupTab>(groups.mTabCollection, "Tab" + i);
				tab.mButton = tab.gameObject.AddComponent<UIButton>();
				tab.mBGSprite = Child<UISprite>(tab.gameObject, "Background");
				tab.mWidget = tab.mBGSprite;
				tab.mGroupLabel = Child<UILabel>(tab.gameObject, "Number");
				tab.mTweenHeight = tab.gameObject.AddComponent<TweenHeight>();
				groups.mTabs[i] = tab;
				CombatCardSlot slot = Child<CombatCardSlot>(cards, "Slot" + i);
				slot.gameObject.AddComponent<UIWidget>();
				// The slots stand 120 apart: slot 0 at x = −300, slot 5 at x = 300.
				slot.transform.localPosition = new Vector3(-300 + 120 * i, -300, 0);
				slot.mTween = slot.gameObject.AddComponent<TweenPosition>();
				manager.mSlots[i] = slot;
			}

			GameObject card = mGame.Prefab("CombatCard");
			card.AddComponent<UIWidget>();
			card.AddComponent<BoxCollider>();
			CombatCard combatCard = card.AddComponent<CombatCard>();
			Set(combatCard, "mContextPathComponent", card.AddComponent<ContextPathComponent>());
			Set(combatCard, "mSelectedIndicator", Child<UISprite>(card, "Selected"));
			Set(combatCard, "mDead", Child<UISprite>(card, "Dead"));
			Set(combatCard, "mEscaped", Child<UISprite>(card, "Escaped"));
			Set(combatCard, "mHealthBarGroup", Child<UISprite>(card, "HealthGroup"));
			Set(combatCard, "mShieldBarGroup", Child<UISprite>(card, "ShieldGroup"));
			Set(combatCard, "mHealthBar", Child<UISprite>(card, "Health"));
			Set(combatCard, "mPositionTween", card.AddComponent<TweenPosition>());
			Set(combatCard, "mGroupLabel", Child<UILabel>(card, "Group"));
			ContextLabelComponent name = Child<ContextLabelComponent>(card, "Name");
			// The label reads the name from the card's context, which gives "Rancor" for ship 1.
			Set(name, "SourceText", "[type.name]");
			Set(name, "DynamicBind", true);
			// The card prefab stays under the inactive holder, and FindObjectsOfType skips
			// inactive objects. Cards() therefore counts only the instantiated cards.
			manager.mCombatCardPrefab = card;
			return go;
		}

		// PersistentBaseHUD.prefab's top-right corner, which holds the exit-combat button.
		private GameObject ExitCombatCornerPrefab()
		{
			GameObject corner = mGame.Prefab("TopRightCorner");
			DesktopTopRightController controller = corner.AddComponent<DesktopTopRightController>();
			Set(controller, "ExitCombatButton", Button(corner, "ExitCombat", controller, "OnExitCombatPress"));
			return corner;
		}

		// GenericPopupDialog.prefab: header and body labels, and the button container with its table, anchor and stretch.
		private GameObject PopupPrefab()
		{
			GameObject go = mGame.Prefab("GenericPopupDialog");
			go.AddComponent<UIPanel>();
			PopupWidgets(go.AddComponent<GenericPopupDialogController>());
			return go;
		}
	}
}
