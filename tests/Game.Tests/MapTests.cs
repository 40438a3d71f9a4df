using System;
using System.Collections.Generic;
using System.Linq;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Meta;
using Game.Entity.Meta.MetaUI;
using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.ContextMenu.Components;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using UIControllers.PersistentBaseHUD.Components.Desktop;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The sector and planet maps as the player reaches them: booted as the Player boots (BootTests), the HUD's Sector and
	// Planet buttons, then the player's touches on the map (the tablet's first finger), with the stand-in server's
	// answers (stubs/Server/data/services.txt: the home sector 100; the home planet 101 with the player's fleets 101004
	// and 101007, two other players' fleets and a Vega fleet). The prefabs the maps load are built here as engine assets.
	[Collection("Engine")]
	public class MapTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test boots its own game and Dispose
		/// tears it down. The "Engine" collection keeps these tests from running in parallel with
		/// others in it, as RootView.Inst, FleetManager.Inst and Resources are shared.
		/// </summary>
		private readonly BootedGame mGame;
		private DesktopBottomRightController mViewButtons;

		public MapTests()
		{
			mGame = new BootedGame();
			// The prefabs are registered before any test boots, as the base view's HUD is built
			// from them when it comes up.
			HudPrefab(mGame.Prefabs, TopCentreCornerPrefab(), ViewButtonsCornerPrefab());
			Resources.AddAsset("GameAssets/GlobalParamsPrefab", GlobalParamsPrefab());
			WhatsNewPrefab(mGame.Prefabs);
		}

		public void Dispose()
		{
			mGame.Dispose();
		}

		// The HUD's Sector button opens the home sector with the server's star, two planets and warp gate drawn, and the
		// loading screen goes; pressed again on the home sector it only scrolls there (the map is not asked for again).
		// The Planet button opens the home planet with its bases, asteroid and fleets, the player's own fleet joined to
		// the base's fleet 108; the HUD names the map shown. The Base button brings the base back.
		[Fact]
		public void TheHudOpensTheSectorAndPlanetMapsWithTheServersObjects()
		{
			BootToHud();
			Press("Sector");
			SectorView sector = null;
			// The view turns current before the loading screen goes. Drawn is checked only once
			// both hold.
			Assert.True(Until(delegate { sector = RootView.Inst.CurrentView as SectorView; return sector != null && !RootView.Inst.LoadingScreen.IsEnabled; }), "no sector map");
			// Ids follow the server's order, each with its entity's type or "-" when it is not
			// drawn at its place, so a failure shows which object is off.
			Assert.Equal(new[] { "100001 MetaStar", "100002 MetaPlanet", "100003 MetaPlanet", "100004 WarpGate" }, Drawn(sector));
			Assert.True(Until(delegate { return HudLabel("Location").text == "100"; }), "location: " + HudLabel("Location").text);
			Press("Sector");
			Frames(10);
			Assert.Same(sector, RootView.Inst.CurrentView);
			// Exactly one request for the sector. A second press on the sector shown must not ask
			// for it again.
			Assert.Single(Array.FindAll(mGame.Server.ReceivedMessages, m => m == "sector: 100 n 100"));

			Press("Planet");
			PlanetView planet = OpenedPlanet();
			// The order is the server's, so 101010 comes before 101007.
			Assert.Equal(new[] { "101001 MetaBase", "101002 MetaBase", "101003 PlanetAsteroid", "101004 MetaFleet", "101005 MetaFleet", "101006 MetaFleet", "101010 MetaFleet", "101007 MetaFleet" }, Drawn(planet));
			Assert.True(Until(delegate { return HudLabel("Location").text == "101"; }), "location: " + HudLabel("Location").text);
			// The fleet manager keys fleets by the base's fleet ids: 108 is map fleet 101004 and
			// 109 is 101007.
			Assert.Equal("101004", FleetManager.Inst.GetFleetFromBaseId("108").MetaFleet.Id);
			Assert.Equal("101007", FleetManager.Inst.GetFleetFromBaseId("109").MetaFleet.Id);

			// the Base button brings the base view back, made again, with its power lines at the base's power distance
			Press("Base");
			// The field names are strings here, so renaming mPowerGrid or mPowerLines fails this
			// test only when it runs.
			Assert.True(Until(delegate { return BaseViewUp() && Get<List<Vector2>>(Get<PowerGrid>(RootView.Inst.CurrentView, "mPowerGrid"), "mPowerLines").Count > 0; }), "no base view with power lines");
		}

		// The player's name changed (as the profile's change sends it), the gateway drops and the disconnection message's OK
		// reconnects: the base's data names the player so, as the profile shows it, and the maps joined again list the
		// player's home planet on the sector, and the player's base and fleet on the planet, under that name.
		[Fact]
		public void TheMapsShowThePlayersNewNameAfterAReconnect()
		{
			PopupPrefabs(mGame.Prefabs);
			BootToHud();
			RootView.Inst.BaseComms.ChangePlayerName("Star Lord");
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay == "Star Lord"; }), mGame.Log);
			// This is counted before the disconnect, so the wait below needs a base view asked for
			// by the reconnect, not the one from the boot.
			int baseViews = mGame.Count("base: vb");
			global::Game.Game.Inst.OnCommsDisconnection("OnDisconnect", global::Game.Game.STANDARD_DISCONNECT_MESSAGE);
			SimpleButton ok = null;
			Assert.True(Until(delegate { return (ok = PopupButton(Popup("dc"), "ok")) != null; }), "no disconnection message");
			Click(ok.Button);
			Assert.True(Until(delegate { return BaseViewUp() && mGame.Count("base: vb") > baseViews; }), "no reconnection: " + mGame.Log);
			Assert.Equal("Star Lord", RootView.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay);

			CloseWhatsNew();
			HudUp();
			Press("Sector");
			SectorView sector = null;
			Assert.True(Until(delegate { sector = RootView.Inst.CurrentView as SectorView; return sector != null && !RootView.Inst.LoadingScreen.IsEnabled; }), "no sector map");
			// On the sector the name has its space as an underscore, "Star_Lord", while the
			// profile shows "Star Lord".
			Assert.Equal("Star_Lord", Find(sector, "100002").CurrentContext["ownerName"]);
			Press("Planet");
			PlanetView planet = OpenedPlanet();
			Assert.Equal(new[] { "Star_Lord", "Star_Lord" }, new[] { Find(planet, "101001").PlayerName, Find(planet, "101004").PlayerName });
		}

		// A tap on open space opens the space's menu; with no fleet selected its Move is disabled and sends nothing. A tap
		// on the player's fleet selects it (its own menu); Move from the space's menu then sends the fleet there, and the
		// fleet flies from where it idled as the server answers, and idles there once it has arrived.
		[Fact]
		public void ASelectedFleetMovesWhereThePlayerSendsIt()
		{
			ContextMenuController menu = PlanetWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;

			// (600, 450) is open space on the home planet. With no fleet selected, Move is listed
			// but disabled.
			Tap(planet, new Vector2(600, 450));
			Assert.Equal(new[] { "Move", "Warp", "Add_Bookmark" }, Buttons(menu));
			Assert.False(MenuButton(menu, "Move").IsEnabled);
			Click(MenuButton(menu, "Move"));
			Frames(10);
			// Sent adds "sector: ", so this checks that no command for map 101 went out at all.
			Assert.Null(Sent("101 c "));

			// (420, 320) is where fleet 101004 idles. Its base fleet id, 108, becomes the
			// selection.
			Tap(planet, new Vector2(420, 320));
			Assert.Equal("108", FleetManager.Inst.CurrentSelectedFleet.Id);
			Assert.Equal(new[] { "Info", "Manage_Docked_Fleet", "Recall", "Escort" }, Buttons(menu));
			Tap(planet, new Vector2(600, 450));
			Click(MenuButton(menu, "Move"));
			Assert.True(Until(delegate { return Sent("101 c 101004 m,") != null; }), mGame.Server.ReceivedMessages.Length + " messages");
			// Split on spaces and commas, "sector: 101 c 101004 m,600,450,101" gives "sector:",
			// "101", "c", "101004", "m", then x at 5, y at 6 and the map id at 7.
			string[] move = Sent("101 c 101004 m,").Split(' ', ',');
			Vector2 to = new Vector2(int.Parse(move[5]), int.Parse(move[6]));
			// The point sent comes from a screen touch, so it is only near the tapped map point.
			Assert.True(Vector2.Distance(to, new Vector2(600, 450)) < 10f, "sent to " + to);
			Assert.Equal("101", move[7]);
			global::Game.Controllers.Meta.MetaFleetController fleet = FleetManager.Inst.CurrentSelectedFleet.MetaFleet;
			// The fleet idled at x 420, so x above 440 shows it left toward 600 under "move".
			Assert.True(Until(delegate { return fleet.ActivityState == "move" && fleet.Pos.x > 440f; }), "the fleet did not move: " + fleet.Pos);
			// The longer limit leaves time for the whole flight.
			Assert.True(Until(delegate { return Vector2.Distance(fleet.Pos, to) < 1f; }, 150), "the fleet did not arrive: " + fleet.Pos);
			Assert.True(Until(delegate { return fleet.ActivityState == "idle"; }), "the fleet did not stop: " + fleet.ActivityState);
		}

		// The action node: a drag from the player's fleet pulls its node out, and where it is let go the fleet goes: to
		// open space it moves, onto the Vega fleet it attacks (the node's target takes the target's first action). A
		// drag from another player's fleet pulls no node and sends nothing.
		[Fact]
		public void TheFleetsActionNodeMovesOrAttacksWhereItIsDropped()
		{
			ContextMenuPrefab(mGame.Prefabs);
			Resources.AddAsset("UIAssets/Prefabs/UI/MetaHUD/MetaActionNode.prefab", ActionNodePrefab());
			PlanetView planet = BootToPlanet();
			MetaActionNode node = null;
			Assert.True(Until(delegate { node = Get<MetaActionNode>(planet, "mShipActionNode"); return node != null && RootView.Inst.ContextMenu != null; }), "no action node");

			// (432, 312) is another player's fleet. A drag from it must neither show the node nor
			// send a command.
			Drag(planet, new Vector2(432, 312), new Vector2(440, 300));
			Assert.False(node.Visible);
			Assert.Null(Sent("101 c "));

			// The drag from the player's fleet selects it and, dropped on empty space, moves it
			// there.
			Drag(planet, new Vector2(420, 320), new Vector2(430, 305));
			Assert.Equal("108", FleetManager.Inst.CurrentSelectedFleet.Id);
			Assert.True(Until(delegate { return Sent("101 c 101004 m,") != null; }), "no move: " + mGame.Log);
			string[] move = Sent("101 c 101004 m,").Split(' ', ',');
			Assert.True(Vector2.Distance(new Vector2(int.Parse(move[5]), int.Parse(move[6])), new Vector2(430, 305)) < 2f, "moved to " + move[5] + "," + move[6]);
			// After the drop the node is back in its Normal input state, ready for the next drag.
			Assert.Equal(MetaActionNode.INPUT_STATE.Normal, node.InputState);

			global::Game.Controllers.Meta.MetaFleetController fleet = FleetManager.Inst.CurrentSelectedFleet.MetaFleet;
			Assert.True(Until(delegate { return Vector2.Distance(fleet.Pos, new Vector2(430, 305)) < 1f; }), "the fleet did not arrive: " + fleet.Pos);
			// The drag starts from the fleet's new position, since it has moved. (411, 331) is on
			// the Vega fleet, so the drop sends "a,101006,f", an attack.
			Drag(planet, fleet.Pos, new Vector2(411, 331));
			Assert.True(Until(delegate { return Sent("101 c 101004 a,101006,f") != null; }), "no attack: " + mGame.Log);
			// After the drop the node still tracks the entity it was dropped on.
			Assert.Equal("101006", ((MetaObject)node.TrackingEntity).GetMetaObjectController.Id);
		}

		// A double tap where several objects lie opens the multi-select menu with a button for each (the player's base and
		// the three fleets beside it, named as their owners show them); a button selects its object, and the menu goes.
		// A double tap on open space, with nothing to choose between, opens no menu, and a tap there closes the list
		// unchosen. After the choice the map's taps open the menus of the objects tapped, on it and after a change of view.
		[Fact]
		public void ADoubleTapAmongObjectsListsThemToChooseFrom()
		{
			ContextMenuPrefab(mGame.Prefabs);
			Resources.AddAsset("UIAssets/Prefabs/UI/MultiObjectSelectMenu/MultiSelectMenu.prefab", MultiSelectMenuPrefab());
			Resources.AddAsset("UIAssets/Prefabs/GenericComponents/GenericBlueButtonThin.prefab", ThinButtonPrefab());
			PlanetView planet = BootToPlanet();
			MultiObjectSelectController select = null;
			Assert.True(Until(delegate { select = Get<MultiObjectSelectController>(planet, "mMultiObjectSelectMenu"); return select != null && RootView.Inst.ContextMenu != null; }), "no multi-select menu");

			// Open space holds nothing to choose between, so the list stays hidden.
			DoubleTap(planet, new Vector2(600, 450));
			Assert.False(select.Visible);

			// (418, 318) lies within reach of the player's base 101001 and the fleets 101004,
			// 101005 and 101006.
			DoubleTap(planet, new Vector2(418, 318));
			SimpleButton[] buttons = null;
			Assert.True(Until(delegate { buttons = select.GetComponentsInChildren<SimpleButton>(); return select.Visible && buttons.Length == 4; }), "no menu of four");
			// The buttons are named by object id and their order is not fixed, so they are sorted
			// before comparing.
			Assert.Equal(new[] { "101001", "101004", "101005", "101006" }, Array.ConvertAll(buttons, b => b.Button.name).OrderBy(n => n).ToArray());
			Assert.Equal("Fleet1 (5)", Array.Find(buttons, b => b.Button.name == "101004").LabelComponent.GetText());
			Assert.Equal("Vega Fleet", Array.Find(buttons, b => b.Button.name == "101006").LabelComponent.GetText());
			// Choosing a button hides the list and opens the chosen object's menu.
			Click(Array.Find(buttons, b => b.Button.name == "101005").Button);
			Assert.False(select.Visible);
			Assert.Equal("101005", RootView.Inst.ContextMenu.CurrentContextTarget().Id);
			Assert.Equal(new[] { "Info", "Attack", "Alliance" }, Buttons(RootView.Inst.ContextMenu));
			// the list again, left with a tap on open space instead of a choice, goes
			DoubleTap(planet, new Vector2(418, 318));
			Assert.True(Until(delegate { return select.Visible; }), "no list");
			Tap(planet, new Vector2(600, 450));
			Assert.False(select.Visible);
			// the map takes taps again: one on Red Baron's base opens its menu, and so does one on the player's fleet after
			// the sector's map and back
			Tap(planet, new Vector2(700, 200));
			// (700, 200) is the other player's base 101002.
			Assert.Equal("101002", RootView.Inst.ContextMenu.CurrentContextTarget().Id);
			Press("Sector");
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is SectorView && !RootView.Inst.LoadingScreen.IsEnabled; }), "no sector map");
			Press("Planet");
			// The map is made again after the sector, so this checks that taps still reach its
			// objects.
			Tap(OpenedPlanet(), new Vector2(420, 320));
			Assert.Equal("108", RootView.Inst.ContextMenu.CurrentContextTarget().Id);
		}

		// Each of the player's fleets on the map gets its effects overlay (other players' and Vega fleets none). The
		// selected fleet's selection rectangle shows over it, sized for the zoom; selecting the other fleet moves the
		// selection to that one. Tapping another player's fleet leaves the player's selection as it was.
		[Fact]
		public void TheSelectedFleetsEffectsShowOverIt()
		{
			Resources.AddAsset("UIAssets/Prefabs/UI/MetaHUD/FleetEffects.prefab", FleetEffectsPrefab());
			PlanetView planet = BootToPlanet();
			FleetEffectsController first = null;
			FleetEffectsController second = null;
			// Overlays exist only for the player's own fleets; the other fleets' entities have
			// none.
			Assert.True(Until(delegate { first = Effects(planet, "101004"); second = Effects(planet, "101007"); return first != null && second != null; }), "no fleet effects");
			Assert.Null(Effects(planet, "101005"));
			Assert.Null(Effects(planet, "101006"));
			// Both overlays stay hidden until a fleet is selected.
			Assert.False(first.gameObject.activeSelf || second.gameObject.activeSelf);

			Tap(planet, new Vector2(420, 320));
			Assert.True(first.gameObject.activeSelf);
			Assert.False(second.gameObject.activeSelf);
			// The width is DEFAULT_SIZE / (1 + zoom), cut to an int. For example, a size of 100 at
			// zoom 1 gives 50.
			Assert.Equal((int)(FleetEffectsController.DEFAULT_SIZE / (1f + planet.ScrollCamera.GetZoom())), first.SelectionRectangle.width);
			Vector3 over = ScreenPos(planet, new Vector2(420, 320));
			// The rectangle is placed by the UI camera and the fleet by the map's scroll camera,
			// so both are compared as screen points.
			Vector3 shown = UICamera.mainCamera.WorldToScreenPoint(first.SelectionRectangle.transform.position);
			Assert.True(Vector2.Distance(over, shown) < 2f, "the selection is at " + shown + ", the fleet at " + over);

			Tap(planet, new Vector2(520, 360));
			Assert.Equal("109", FleetManager.Inst.CurrentSelectedFleet.Id);
			Assert.False(first.gameObject.activeSelf);
			Assert.True(second.gameObject.activeSelf);
			// A tap on another player's fleet opens its menu but leaves 109 selected and its
			// overlay shown.
			Tap(planet, new Vector2(432, 312));
			Assert.Equal("109", FleetManager.Inst.CurrentSelectedFleet.Id);
			Assert.True(second.gameObject.activeSelf);
		}

		// The map's menus with the player's fleet selected: Attack on another player's fleet far above the fleet's level is
		// refused with the warning (nothing sent); Warp from the open space's menu warps the fleet there, and while its
		// warp drive cools down the space's Warp is disabled, with the reason, and sends nothing.
		[Fact]
		public void TheMapsMenusWarpTheFleetAndRefuseAnAttackAboveItsLevel()
		{
			PopupPrefabs(mGame.Prefabs);
			ContextMenuController menu = MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;

			Tap(planet, new Vector2(432, 312));
			Assert.Equal(new[] { "Info", "Attack", "Alliance" }, Buttons(menu));
			Click(MenuButton(menu, "Attack"));
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>() != null; }), "no warning");
			// "atkvf" tags the warning shown for an attack above the fleet's level.
			Assert.True(UIManager.Inst.DialogPackageWithTagExists(RootView.Inst.GetGenericPopupTag("atkvf")));
			UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>().Close();

			Tap(planet, new Vector2(600, 450));
			Click(MenuButton(menu, "Warp"));
			global::Game.Controllers.Meta.MetaFleetController fleet = FleetManager.Inst.CurrentSelectedFleet.MetaFleet;
			Assert.True(Until(delegate { return Vector2.Distance(fleet.Pos, new Vector2(600, 450)) < 10f; }), "the fleet did not warp: " + fleet.Pos);
			// Exactly one warp command went out for this warp.
			Assert.Single(Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith("sector: 101 c 101004 w,", StringComparison.Ordinal)));
			// (720, 520) is more open space. Its menu now shows Warp disabled while the drive
			// cools down.
			Tap(planet, new Vector2(720, 520));
			Assert.False(MenuButton(menu, "Warp").IsEnabled);
			Assert.Contains("Warp drive cooling down", Array.ConvertAll(menu.PanelInfo.GetComponentsInChildren<ContextLabelComponent>(true), l => l.GetText()));
			Click(MenuButton(menu, "Warp"));
			Frames(10);
			// Still one warp: the disabled Warp sent nothing more, and no attack went out.
			Assert.Single(Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith("sector: 101 c 101004 w,", StringComparison.Ordinal)));
			Assert.Null(Sent("101 c 101004 a,"));
		}

		// Any of the player's fleets takes the map's commands for the target picked: fleet 109, further off, moves from where
		// it idles to where the space's Move sends it, and its action node dropped on the Vega fleet attacks it from there.
		// Leaving the planet (the view's Leave_Planet, as a right click off the planet calls it) it warps out; the warp over,
		// it is off the planet and on the sector by the home planet. Ferrum's Enter takes it to Ferrum's map, whose join lists
		// it by the player's base, and the Recall of the player's base's menu on the home planet (the view's, for the fleet
		// selected) calls it home from there.
		[Fact]
		public void AnyOfThePlayersFleetsTakesTheMapsCommands()
		{
			ContextMenuPrefab(mGame.Prefabs);
			Resources.AddAsset("UIAssets/Prefabs/UI/MetaHUD/MetaActionNode.prefab", ActionNodePrefab());
			PlanetView planet = BootToPlanet();
			// Server answers come after a tenth of their delay, so flights and warps end within
			// the waits.
			mGame.Server.Options.AnswerDelayScale = 0.1;
			ContextMenuController menu = null;
			Assert.True(Until(delegate { menu = RootView.Inst.ContextMenu; return menu != null && Get<MetaActionNode>(planet, "mShipActionNode") != null; }), "no context menu");
			Tap(planet, new Vector2(520, 360));
			ProxyFleet proxy = FleetManager.Inst.CurrentSelectedFleet;
			global::Game.Controllers.Meta.MetaFleetController fleet = proxy.MetaFleet;
			Assert.Equal("101007", fleet.Id);
			Tap(planet, new Vector2(600, 450));
			Click(MenuButton(menu, "Move"));
			// Fleet 109 idled at x 520, so x above 525 shows it under way.
			Assert.True(Until(delegate { return fleet.ActivityState == "move" && fleet.Pos.x > 525f; }), "the fleet did not move: " + fleet.Pos);
			string[] move = Sent("101 c 101007 m,").Split(' ', ',');
			Vector2 to = new Vector2(int.Parse(move[5]), int.Parse(move[6]));
			Assert.True(Until(delegate { return Vector2.Distance(fleet.Pos, to) < 1f; }, 150), "the fleet did not arrive: " + fleet.Pos);

			Drag(planet, fleet.Pos, new Vector2(410, 331));
			Assert.True(Until(delegate { return Sent("101 c 101007 a,101006,f") != null; }), "no attack: " + mGame.Log);
			// The fleet closes in at (410, 330), by the Vega fleet, not at the drop point (410,
			// 331).
			Assert.True(Until(delegate { return Vector2.Distance(fleet.Pos, new Vector2(410, 330)) < 1f; }, 150), "the fleet did not close in: " + fleet.Pos);

			// Called on the view directly, as a right click off the planet would call it.
			planet.OnContextMenuClick(null, ContextMenuController.ContextButton.Leave_Planet);
			Assert.True(Until(delegate { return fleet.ActivityState == "warp"; }), "no warp out");
			// Read through the proxy, since the fleet's map controller is replaced when it changes
			// map. MapId 100 is the sector.
			Assert.True(Until(delegate { return proxy.MetaFleet != null && proxy.MetaFleet.MapId == 100; }), "not on the sector: " + proxy.BaseFleet.MetaId);
			Assert.Null(planet.GetMetaController.FindObj("101007"));
			Press("Sector");
			SectorView sector = null;
			Assert.True(Until(delegate { sector = RootView.Inst.CurrentView as SectorView; return sector != null && !RootView.Inst.LoadingScreen.IsEnabled; }), "no sector map");
			Assert.Contains("101007 MetaFleet", Drawn(sector));
			Tap(sector, Find(sector, "100003").Pos);
			Click(MenuButton(menu, "Enter"));
			// BaseFleet.MetaId follows the map the fleet is on: 102 on Ferrum, 0 once recalled.
			Assert.True(Until(delegate { return proxy.BaseFleet.MetaId == 102 && proxy.MetaFleet != null && proxy.MetaFleet.MapId == 102; }), "not on Ferrum: " + mGame.Log);
			Assert.Equal(new Vector2(400, 300), proxy.MetaFleet.Pos);
			Press("Planet");
			planet = OpenedPlanet();
			Tap(planet, new Vector2(400, 300));
			// Press("Planet") opens the home planet, where (400, 300) is the player's base 101001.
			// Its Recall acts on the selected fleet, wherever that fleet is.
			Assert.Equal("101001", menu.CurrentContextTarget().Id);
			Click(MenuButton(menu, "Recall"));
			Assert.True(Until(delegate { return proxy.MetaFleet == null && proxy.BaseFleet.MetaId == 0; }), "not recalled: " + mGame.Log);
			// The recall goes out under map 102, the map the fleet is on.
			Assert.NotNull(Sent("102 c 101007 rc"));
		}

		// The player's fleet recalled from its menu leaves the map and docks: docking, then ready at the base. Still
		// selected, it is launched by the space's Move: the base deploys it by the player's base, and it flies from there
		// to where the player sent it.
		[Fact]
		public void ARecalledFleetDocksAndTheMapsMoveLaunchesItAgain()
		{
			ContextMenuController menu = MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			// the server's ten seconds of docking pass in one
			mGame.Server.Options.AnswerDelayScale = 0.1;
			ProxyFleet proxy = FleetManager.Inst.CurrentSelectedFleet;
			Click(MenuButton(menu, "Recall"));
			Assert.True(Until(delegate { return proxy.MetaFleet == null && planet.GetMetaController.FindObj("101004") == null; }), "not recalled: " + mGame.Log);
			// Just after the recall the base fleet is "docking"; it becomes "ready" only once
			// docked.
			Assert.Equal("docking", proxy.BaseFleet.GetState());
			Assert.True(Until(delegate { return proxy.BaseFleet.GetState() == "ready"; }), "not docked: " + proxy.BaseFleet.GetState());

			Tap(planet, new Vector2(600, 450));
			Click(MenuButton(menu, "Move"));
			// A docked fleet is launched through the base, not the sector: "base: ry
			// lf,108,m,X,Y".
			Assert.True(Until(delegate { return mGame.Count("base: ry lf,108,m,") > 0; }), "no launch: " + mGame.Log);
			// Split on commas only, "base: ry lf", "108", "m", x, y, so x is at 3 and y at 4.
			string[] move = Array.Find(mGame.Server.ReceivedMessages, m => m.StartsWith("base: ry lf,108,m,", StringComparison.Ordinal)).Split(',');
			Vector2 to = new Vector2(int.Parse(move[3]), int.Parse(move[4]));
			Assert.True(Until(delegate { return proxy.MetaFleet != null && proxy.BaseFleet.GetState() == "deployed" && Vector2.Distance(proxy.MetaFleet.Pos, to) < 1f; }, 150), "the fleet did not fly: " + mGame.Log);
		}

		// Red Baron's base tapped with the player's fleet selected offers Info and Attack: Info asks the base for what is
		// there, and the menu shows the base's resources as its scan answers; Attack sends the fleet at the base.
		[Fact]
		public void AnotherPlayersBaseOffersItsResourcesAndAnAttack()
		{
			ContextMenuController menu = MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			Tap(planet, new Vector2(700, 200));
			Assert.Equal("101002", menu.CurrentContextTarget().Id);
			Assert.Equal(new[] { "Info", "Attack", "Alliance" }, Buttons(menu));
			Click(MenuButton(menu, "Info"));
			AssertInfoRows(menu, "Ore: 1500", "Rads: 200", "Zyn: 40");
			Click(MenuButton(menu, "Attack"));
			Assert.True(Until(delegate { return Sent("101 c 101004 a,101002,f") != null; }), "no attack: " + mGame.Log);
		}

		// The player's fleet's Manage on the map brings the base view back, with the repair yard opened at the fleet.
		[Fact]
		public void TheFleetsManageOpensTheRepairYardAtIt()
		{
			ContextMenuController menu = MapWithMenu();
			Click(MenuButton(menu, "Manage_Docked_Fleet"));
			Assert.True(Until(delegate { return BaseViewUp() && UIManager.Inst.GetDialogPackageWithTag("Repair Yard") != null; }), "no repair yard: " + mGame.Log);
		}

		// A fleet's Info opens the panel with its health and cargo: the player's fleet's, and (the panel kept open) those of
		// another player's fleet and of the Vega fleet, as the server gives them.
		[Fact]
		public void AFleetsInfoShowsItsHealthAndCargo()
		{
			ContextMenuController menu = MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			Click(MenuButton(menu, "Info"));
			AssertInfoRows(menu, "Health: 100%", "Cargo: 0/100");
			Tap(planet, new Vector2(432, 312));
			AssertInfoRows(menu, "Health: 100%", "Cargo: 0/100");
			// (408, 332) is the Vega fleet, whose cargo reads 0/0.
			Tap(planet, new Vector2(408, 332));
			Assert.Equal("101006", menu.CurrentContextTarget().Id);
			AssertInfoRows(menu, "Health: 100%", "Cargo: 0/0");
		}

		// The asteroid's Move sends the player's fleet to the asteroid. A bookmark the player puts on the map (the open
		// space's Add_Bookmark) offers Move and Dispose_Bookmark, which deletes it.
		[Fact]
		public void TheAsteroidsMoveAndABookmarksDispose()
		{
			ContextMenuController menu = MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			Tap(planet, new Vector2(250, 450));
			Click(MenuButton(menu, "Move"));
			// A tap on the asteroid sends its own point, 250,450, unrounded, with map 101.
			Assert.True(Until(delegate { return Sent("101 c 101004 m,250,450,101") != null; }), "no move: " + mGame.Log);

			Tap(planet, new Vector2(600, 450));
			Click(MenuButton(menu, "Add_Bookmark"));
			global::Game.Controllers.Base.BookmarkController bookmark = null;
			// The bookmark is found under the base's objects, for map 101.
			Assert.True(Until(delegate { bookmark = RootView.Inst.BaseControl.FindFirstObj<global::Game.Controllers.Base.BookmarkController>(); return bookmark != null && bookmark.MapId == 101; }), "no bookmark: " + mGame.Log);
			// the map shows the bookmark when it is opened again
			Press("Sector");
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is SectorView && !RootView.Inst.LoadingScreen.IsEnabled; }), "no sector map");
			Press("Planet");
			planet = OpenedPlanet();
			Assert.True(Until(delegate { return planet.GetEntityFromController(bookmark) != null; }), "the map shows no bookmark");
			Tap(planet, bookmark.Pos);
			Assert.Equal(new[] { "Move", "Dispose_Bookmark" }, Buttons(menu));
			Click(MenuButton(menu, "Dispose_Bookmark"));
			// Exactly one delete for the bookmark's id.
			Assert.True(Until(delegate { return mGame.Count("base: c " + bookmark.Id + " r") == 1; }), "no delete: " + mGame.Log);
			Assert.Null(RootView.Inst.BaseControl.FindFirstObj<global::Game.Controllers.Base.BookmarkController>());
		}

		// The player's fleet's action node dropped on the player's own base takes the base's primary action: the fleet is
		// recalled.
		[Fact]
		public void TheFleetsActionNodeDroppedOnItsBaseRecallsIt()
		{
			Resources.AddAsset("UIAssets/Prefabs/UI/MetaHUD/MetaActionNode.prefab", ActionNodePrefab());
			MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			Assert.True(Until(delegate { return Get<MetaActionNode>(planet, "mShipActionNode") != null; }), "no action node");
			// (402, 302) is on the player's base 101001. The drop there recalls the fleet and
			// sends no move.
			Drag(planet, new Vector2(420, 320), new Vector2(402, 302));
			Assert.True(Until(delegate { return Sent("101 c 101004 rc") != null; }), "no recall: " + mGame.Log);
			Assert.Null(Sent("101 c 101004 m,"));
		}

		// Red Baron's base offers Alliance, which shows his alliance.
		[Fact]
		public void AnotherPlayersBaseShowsHisAlliance()
		{
			ContextMenuController menu = MapWithMenu();
			Tap((PlanetView)RootView.Inst.CurrentView, new Vector2(700, 200));
			Click(MenuButton(menu, "Alliance"));
			Assert.True(Until(delegate { return UIManager.Inst.GetDialogPackageWithTag("AllianceInfoPopup") != null; }), "no alliance info");
		}

		// The player in an alliance (joined as the alliance dialog's join sends it), the fleet of Nova, who is in none,
		// offers an invite: its Alliance invites her (the base's "alli base invite"), and then reads that the invite went
		// out, and is off. Its Attack sends fleet 108 at her fleet, and once it has closed in both are in battle.
		[Fact]
		public void AnotherPlayersFleetWithNoAllianceIsInvited()
		{
			ContextMenuController menu = MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			// The join is sent as the alliance dialog's join would send it.
			RootView.Inst.BaseComms.SendAllianceCommand(Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2BaseJoin("301"));
			Assert.True(Until(delegate { return RootView.Inst.AllianceControl.IsInAlliance; }), "not in an alliance: " + mGame.Log);
			// (150, 250) is the fleet 101010, whose owner is in no alliance.
			Tap(planet, new Vector2(150, 250));
			Assert.Equal("101010", menu.CurrentContextTarget().Id);
			Assert.Equal(new[] { "Info", "Attack", "Alliance" }, Buttons(menu));
			ContextMenuButton alliance = MenuButton(menu, "Alliance");
			Assert.Equal("Invite", alliance.Label);
			Assert.True(alliance.IsEnabled);
			Click(alliance);
			Assert.True(Until(delegate { return mGame.Count("base: alli base invite 1003 Nova") == 1; }), "no invite: " + mGame.Log);
			Tap(planet, new Vector2(150, 250));
			alliance = MenuButton(menu, "Alliance");
			// After the invite the button reads "Invite sent" and is disabled, so a second invite
			// cannot go out.
			Assert.Equal("Invite sent", alliance.Label);
			Assert.False(alliance.IsEnabled);
			Click(MenuButton(menu, "Attack"));
			MetaObjectController fleet = FleetManager.Inst.CurrentSelectedFleet.MetaFleet;
			MetaObjectController target = Find(planet, "101010");
			Assert.True(Until(delegate { return fleet.ActivityState == "battle" && target.ActivityState == "battle"; }), "no battle: " + mGame.Log);
		}

		// The player's fleet's Escort, then a tap on the player's other fleet, sends the fleet to escort that one; once the
		// server has the escort, the fleet's menu offers Disband_Escort instead, which ends it, and Escort is back.
		[Fact]
		public void TheFleetsMenuStartsAnEscortAndDisbandsIt()
		{
			ContextMenuController menu = MapWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			Click(MenuButton(menu, "Escort"));
			Tap(planet, new Vector2(520, 360));
			Assert.True(Until(delegate { return Sent("101 c 101004 e,101007") != null; }), "no escort: " + mGame.Log);
			Tap(planet, new Vector2(420, 320));
			Assert.True(Until(delegate { return Buttons(menu).Contains("Disband_Escort"); }), "no Disband_Escort: " + string.Join(",", Buttons(menu)));
			Click(MenuButton(menu, "Disband_Escort"));
			Assert.True(Until(delegate { return Sent("101 c 101007 de") != null; }), "no disband: " + mGame.Log);
			Tap(planet, new Vector2(420, 320));
			Assert.True(Until(delegate { return Buttons(menu).SequenceEqual(new[] { "Info", "Manage_Docked_Fleet", "Recall", "Escort" }); }), "escorting still: " + string.Join(",", Buttons(menu)));
		}

		// An attack is a battle once the fleet has closed in. With no fleet selected the base's Attack sends nothing; fleet 108's
		// Attack on Red Baron's base puts both in battle, as the map lists them when it is joined again (the fleet's menu in
		// its battle state, with View), and the HUD's "fleet in combat" notification. Its click opens the combat view of that
		// battle, which plays to its end and brings the map back with both out of battle. Fleet 109's Attack on the Vega
		// fleet: the Vega fleet's View (Join, for the player's fleet is in it) opens its combat, whose end leaves the Vega
		// fleet destroyed, and its Collect sends the fleet to it with no battle: the fleet idles at the wreck.
		[Fact]
		public void AnAttackIsABattleThatTheCombatViewPlaysToItsEnd()
		{
			NotificationPanelPrefab(mGame.Prefabs);
			Resources.AddAsset("UIAssets/Prefabs/UI/HUD/NotificationItemWarning.prefab", WarningPrefab());
			ContextMenuController menu = PlanetWithMenu();
			PlanetView planet = (PlanetView)RootView.Inst.CurrentView;
			// The combat view connects to the gateway and combat ports of mGame.Server.
			global::Game.Config.Inst.SetServerPorts(mGame.Server.GatewayPort.ToString(), mGame.Server.CombatPort.ToString());
			// battle 1's 600 s pass in 18
			mGame.Server.Options.AnswerDelayScale = 0.03;
			Tap(planet, new Vector2(700, 200));
			Click(MenuButton(menu, "Attack"));
			Frames(30);
			// With no fleet selected, the base's Attack sends no sector command at all.
			Assert.Equal(0, mGame.Count("sector: 101 c "));

			// Fleet 108 is selected first, so the base's Attack then has a fleet to send.
			Tap(planet, new Vector2(420, 320));
			Tap(planet, new Vector2(700, 200));
			Click(MenuButton(menu, "Attack"));
			MetaObjectController fleet = FleetManager.Inst.CurrentSelectedFleet.MetaFleet;
			MetaObjectController target = Find(planet, "101002");
			Assert.True(Until(delegate { return fleet.ActivityState == "battle" && target.ActivityState == "battle"; }), "no battle: " + mGame.Log);
			Press("Base");
			Assert.True(Until(BaseViewUp), "no base view");
			Press("Planet");
			planet = OpenedPlanet();
			Assert.Equal("battle", Find(planet, "101002").ActivityState);
			Tap(planet, new Vector2(700, 200));
			// The fleet has closed in on the base, so a tap there gives the fleet's menu, in its
			// battle state with View.
			Assert.Equal("108", menu.CurrentContextTarget().Id);
			Assert.Equal(new[] { "Info", "Manage_Docked_Fleet", "Recall", "View" }, Buttons(menu));
			NotificationItem alert = null;
			Assert.True(Until(delegate { alert = UnityEngine.Object.FindObjectOfType<NotificationItem>(); return alert != null; }), "no notification");
			Assert.Equal("Fleet1", alert.Item.MessageTarget);
			Frames(30);
			alert.OnBarClick();
			// The first join of battle 1.
			planet = PlayedToItsEnd(1);
			Assert.Equal("idle", Find(planet, "101004").ActivityState);
			Assert.Equal("normal", Find(planet, "101002").GetCurrentContextMenuState());

			Tap(planet, new Vector2(520, 360));
			Assert.Equal("109", FleetManager.Inst.CurrentSelectedFleet.Id);
			Tap(planet, new Vector2(410, 330));
			Click(MenuButton(menu, "Attack"));
			fleet = FleetManager.Inst.CurrentSelectedFleet.MetaFleet;
			target = Find(planet, "101006");
			Assert.True(Until(delegate { return fleet.ActivityState == "battle" && target.ActivityState == "battle"; }), "no battle: " + mGame.Log);
			Tap(planet, new Vector2(410, 330));
			Assert.Equal(new[] { "Info", "Attack", "Join" }, Buttons(menu));
			Click(MenuButton(menu, "Join"));
			// The Vega battle is joined as battle 1 again, so this waits for the second join.
			planet = PlayedToItsEnd(2);
			target = Find(planet, "101006");
			Assert.Equal("destroyed", target.GetCurrentContextMenuState());
			Tap(planet, new Vector2(410, 330));
			Assert.Equal(new[] { "Info", "Collect" }, Buttons(menu));
			Click(MenuButton(menu, "Collect"));
			// Collect sends the same attack command as the earlier attack, hence a count of 2.
			Assert.True(Until(delegate { return mGame.Count("sector: 101 c 101007 a,101006,f") == 2; }), "no collect: " + mGame.Log);
			fleet = Find(planet, "101007");
			Assert.True(Until(delegate { return fleet.ActivityState == "idle" && Vector2.Distance(fleet.Pos, new Vector2(410, 330)) < 1f; }), "not idle at the wreck: " + fleet.ActivityState + " at " + fleet.Pos);
			Frames(60);
			// The fleet reached the wreck with no battle, and none starts later.
			Assert.NotEqual("battle", Find(planet, "101007").ActivityState);
			Assert.Equal("destroyed", target.GetCurrentContextMenuState());
		}

		// The combat view of battle 1 (joined for the count-th time), then the map, back at the battle's end.
		private PlanetView PlayedToItsEnd(int count)
		{
			// The join count tells this combat from the ones already played.
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is CombatView && mGame.Count("combat: join 1 ") == count; }), "no combat: " + mGame.Log);
			// The long limit covers the whole battle playing out.
			Assert.True(Until(delegate { return RootView.Inst.CurrentView is PlanetView && !RootView.Inst.LoadingScreen.IsEnabled; }, 900), "the battle did not end");
			return (PlanetView)RootView.Inst.CurrentView;
		}

		// the map's object of the id
		private static MetaObjectController Find(MetaView view, string id)
		{
			return (MetaObjectController)view.GetMetaController.FindObj(id);
		}

		// With no fleet selected, the sector's menus open the maps behind its objects: Ferrum's View_Planet opens Ferrum's
		// map; the HUD's Sector button brings the sector back from there, and the warp gate's View_Sector opens the sector 200
		// behind it.
		[Fact]
		public void TheSectorsMenusViewTheMapBehindAnObject()
		{
			ContextMenuPrefab(mGame.Prefabs);
			BootToHud();
			// Each row is the object's id, the menu button and the id of the map expected.
			foreach (string[] view in new[] { new[] { "100003", "View_Planet", "102" }, new[] { "100004", "View_Sector", "200" } })
			{
				Press("Sector");
				SectorView sector = null;
				Assert.True(Until(delegate { sector = RootView.Inst.CurrentView as SectorView; return sector != null && !RootView.Inst.LoadingScreen.IsEnabled && RootView.Inst.ContextMenu != null; }), "no sector map");
				// With no fleet selected, the menus offer views rather than fleet commands.
				Assert.Null(FleetManager.Inst.CurrentSelectedFleet);
				Tap(sector, Find(sector, view[0]).Pos);
				Click(MenuButton(RootView.Inst.ContextMenu, view[1]));
				Assert.True(Until(delegate { MetaView map = RootView.Inst.CurrentView as MetaView; return map != null && map.MapId == int.Parse(view[2]) && !RootView.Inst.LoadingScreen.IsEnabled; }), "no map " + view[2] + ": " + mGame.Log);
			}
		}

		// ---- the start: booted to the base view, What's new closed, the HUD's view buttons ----

		private void BootToHud()
		{
			mGame.BootToBase();
			HudUp();
		}

		// the HUD's view buttons, once the HUD is up (made again after a reconnect)
		private void HudUp()
		{
			// mViewButtons is taken anew here. Press uses the last one found, which must be the
			// HUD made after any reconnect.
			Assert.True(Until(delegate { mViewButtons = UnityEngine.Object.FindObjectOfType<DesktopBottomRightController>(); return mViewButtons != null; }), "no HUD");
		}

		private PlanetView BootToPlanet()
		{
			BootToHud();
			Press("Planet");
			return OpenedPlanet();
		}

		// The home planet with the context menu loaded.
		private ContextMenuController PlanetWithMenu()
		{
			ContextMenuPrefab(mGame.Prefabs);
			BootToPlanet();
			ContextMenuController menu = null;
			Assert.True(Until(delegate { menu = RootView.Inst.ContextMenu; return menu != null; }), "no context menu");
			return menu;
		}

		// The home planet with the context menu, the player's fleet 101004 selected by a tap (its menu open).
		private ContextMenuController MapWithMenu()
		{
			ContextMenuController menu = PlanetWithMenu();
			Tap((PlanetView)RootView.Inst.CurrentView, new Vector2(420, 320));
			Assert.Equal("108", FleetManager.Inst.CurrentSelectedFleet.Id);
			return menu;
		}

		// a click on one of the HUD's view buttons (Base, Planet, Sector)
		private void Press(string button)
		{
			Click(mViewButtons.transform.Find(button).GetComponent<UIButton>());
		}

		private PlanetView OpenedPlanet()
		{
			PlanetView planet = null;
			Assert.True(Until(delegate { planet = RootView.Inst.CurrentView as PlanetView; return planet != null && !RootView.Inst.LoadingScreen.IsEnabled; }), "no planet map");
			return planet;
		}

		// A touch of the first finger where the map shows pos, as the tablet delivers it, the map scrolled there first.
		private static void Tap(MetaView view, Vector2 pos)
		{
			// With no duration the view scrolls at once; the frames let the camera settle before
			// the point is projected.
			view.ScrollToCoordinates(pos, 0f);
			Frames(3);
			Vector3 screen = ScreenPos(view, pos);
			// A point off the screen would not reach the map, so the test fails here with its
			// position.
			Assert.True(screen.x >= 0 && screen.x < Screen.width && screen.y >= 0 && screen.y < Screen.height, pos + " is off the screen: " + screen);
			InputSimulator.SetMousePosition(screen);
			InputSimulator.PressMouseButton(0);
			// The press and release fall in different frames, so the map sees a touch with a down
			// and an up.
			Frames(2);
			InputSimulator.ReleaseMouseButton(0);
			// a while before the next touch (two within 0.4 s are a double tap)
			Frames(15);
		}

		// Two quick touches where the map shows pos.
		private static void DoubleTap(MetaView view, Vector2 pos)
		{
			view.ScrollToCoordinates(pos, 0f);
			Frames(3);
			InputSimulator.SetMousePosition(ScreenPos(view, pos));
			// One frame down and one up, twice, keeps both touches well within the double-tap
			// window.
			for (int i = 0; i < 2; i++)
			{
				InputSimulator.PressMouseButton(0);
				Frames(1);
				InputSimulator.ReleaseMouseButton(0);
				Frames(1);
			}
			Frames(3);
		}

		// The first finger pressed where the map shows from, drawn to where it shows to and lifted there.
		private static void Drag(MetaView view, Vector2 from, Vector2 to)
		{
			// Scrolling to the midpoint keeps both ends on the screen.
			view.ScrollToCoordinates((from + to) * 0.5f, 0f);
			Frames(3);
			Vector3 start = ScreenPos(view, from);
			Vector3 end = ScreenPos(view, to);
			InputSimulator.SetMousePosition(start);
			InputSimulator.PressMouseButton(0);
			Frames(2);
			// Six steps from 1/6 to 1 move the finger across and end exactly at the drop point.
			for (int i = 1; i <= 6; i++)
			{
				InputSimulator.SetMousePosition(Vector3.Lerp(start, end, i / 6f));
				Frames(1);
			}
			// The finger rests at the drop point before lifting, so the drop is read there.
			Frames(2);
			InputSimulator.ReleaseMouseButton(0);
			Frames(3);
		}

		private static Vector3 ScreenPos(MetaView view, Vector2 pos)
		{
			float x, y;
			view.ToDisplayPos(pos.x, pos.y, out x, out y);
			// ToDisplayPos turns map coordinates into the view's world space; the scroll camera
			// then projects them to the screen.
			return view.ScrollCamera.camera.WorldToScreenPoint(new Vector3(x, y, 0));
		}

		private string Sent(string prefix)
		{
			// Ordinal prefix match after "sector: ". Null when no such message was received.
			return Array.Find(mGame.Server.ReceivedMessages, m => m.StartsWith("sector: " + prefix, StringComparison.Ordinal));
		}

		// the menu's info panel, open, with these rows
		// the map's objects in the order the server sent them, each with the entity drawn for it (when it has its display
		// and was last drawn where the view shows its place)
		private static string[] Drawn(MetaView view)
		{
			return view.GetMetaController.AllObjects.ConvertAll(delegate(global::Game.Controllers.ObjectController c)
			{
				MetaObject entity = view.GetEntityFromController(c) as MetaObject;
				float x = 0f;
				float y = 0f;
				if (entity != null)
				{
					view.ToDisplayPos(entity.Pos.x, entity.Pos.y, out x, out y);
				}
				// An entity counts as drawn only with a display and its render position within 1
				// unit of its place.
				bool drawn = entity != null && entity.HasDisplay && Vector2.Distance(entity.RenderPos, new Vector2(x, y)) < 1f;
				return c.Id + " " + (drawn ? entity.GetType().Name : "-");
			}).ToArray();
		}

		// the effects overlay of a fleet's entity on the map
		private static FleetEffectsController Effects(MetaView view, string id)
		{
			// Only for fleets: the entity is cast to MetaFleet.
			return ((MetaFleet)view.GetEntityFromController(view.GetMetaController.FindObj(id))).mEffectsUI;
		}

		private static UILabel HudLabel(string name)
		{
			// The first UILabel with that object name, wherever it is in the scene.
			return Array.Find(UnityEngine.Object.FindObjectsOfType<UILabel>(), l => l.name == name);
		}

		// ---- engine assets: the prefabs the maps load ----

		// PersistentBaseHUD.prefab's top centre: the map's coordinates and name.
		private GameObject TopCentreCornerPrefab()
		{
			GameObject topCentre = mGame.Prefab("TopCentreCorner");
			DesktopTopCentreController centre = topCentre.AddComponent<DesktopTopCentreController>();
			centre.CoordinatesLabel = Child<UILabel>(topCentre, "Coordinates");
			centre.LocationLabel = Child<UILabel>(topCentre, "Location");
			return topCentre;
		}

		// PersistentBaseHUD.prefab's bottom right: the view buttons.
		private GameObject ViewButtonsCornerPrefab()
		{
			GameObject bottomRight = mGame.Prefab("BottomRightCorner");
			DesktopBottomRightController views = bottomRight.AddComponent<DesktopBottomRightController>();
			Set(views, "BaseButton", Button(bottomRight, "Base", views, "OnBaseButtonPress", "active"));
			Set(views, "PlanetButton", Button(bottomRight, "Planet", views, "OnPlanetButtonPress", "active"));
			Set(views, "SectorButton", Button(bottomRight, "Sector", views, "OnSectorButtonPress", "active"));
			GameObject tooltip = Child(bottomRight, "Tooltip");
			tooltip.AddComponent<UILabel>();
			Set(views, "mTooltipLabel", tooltip.AddComponent<TypeWriterTextComponent>());
			return bottomRight;
		}

		// a label bound to the context (ContextLabelComponent over UILabel, with its path)
		private static ContextLabelComponent LabelWidget(GameObject parent, string name)
		{
			GameObject go = Child(parent, name);
			go.AddComponent<UILabel>();
			go.AddComponent<ContextPathComponent>();
			return go.AddComponent<ContextLabelComponent>();
		}

		// MultiSelectMenu.prefab: the grid of buttons over its stretched background.
		private GameObject MultiSelectMenuPrefab()
		{
			GameObject root = mGame.Prefab("MultiSelectMenu");
			root.AddComponent<UIWidget>();
			MultiObjectSelectController menu = root.AddComponent<MultiObjectSelectController>();
			Set(menu, "mButtonGrid", Child<UIGrid>(root, "Grid"));
			Set(menu, "mBackgroundStretch", Child<UIStretch>(root, "Background"));
			return root;
		}

		// GenericBlueButtonThin.prefab: a button with its label bound to the context.
		private GameObject ThinButtonPrefab()
		{
			MultiStateButton state = Button(mGame.Prefabs, "GenericBlueButtonThin", null, null, "disabled");
			SimpleButton button = state.gameObject.AddComponent<SimpleButton>();
			button.Button = state;
			button.PathComponent = state.gameObject.AddComponent<ContextPathComponent>();
			button.LabelComponent = LabelWidget(state.gameObject, "Label");
			return state.gameObject;
		}

		// FleetEffects.prefab: the selection rectangle.
		private GameObject FleetEffectsPrefab()
		{
			GameObject root = mGame.Prefab("FleetEffects");
			root.AddComponent<UIWidget>();
			root.AddComponent<FleetEffectsController>().SelectionRectangle = Child<UISprite>(root, "Selection");
			return root;
		}

		// MetaActionNode.prefab: the node's sprite (move, attack or action icon).
		private GameObject ActionNodePrefab()
		{
			GameObject root = mGame.Prefab("MetaActionNode");
			root.AddComponent<UIWidget>();
			root.AddComponent<MetaActionNode>().NodeSprite = Child<UISprite>(root, "Icon");
			return root;
		}

		// NotificationItemWarning.prefab: a warning bar on the HUD (the fleet in combat), its message.
		private GameObject WarningPrefab()
		{
			GameObject root = mGame.Prefab("NotificationItemWarning");
			root.AddComponent<UIWidget>();
			NotificationItem item = root.AddComponent<NotificationItem>();
			// No icons, so the bar shows its message only.
			Set(item, "mIcons", new NotificationItem.StateIcons[0]);
			Set(item, "mMessageType", Child<UILabel>(root, "Type"));
			return root;
		}

		// GlobalParamsPrefab: the planet database the maps draw their star, planets and warp gate from.
		private GameObject GlobalParamsPrefab()
		{
			GameObject root = mGame.Prefab("GlobalParams");
			global::Game.GlobalParams globals = root.AddComponent<global::Game.GlobalParams>();
			globals.PlanetDatabase = new global::Game.GlobalParams.PlanetDatabaseParams();
			// One entry each for the planets, the star and the warp gate that the sector draws.
			globals.PlanetDatabase.Planets = new[]
			{
				new global::Game.GlobalParams.PlanetParams { Name = "Planet", MeshBase = "planet01", MeshPlanet = "planet01", MeshSmall = "planet01_LOD" },
				new global::Game.GlobalParams.PlanetParams { Name = "Star", SizeSmall = 300f },
				new global::Game.GlobalParams.PlanetParams { Name = "WarpGate_normal", SizeSmall = 100f }
			};
			return root;
		}
	}
}
