using System;
using System.Linq;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.CancelProcessConfirmationDialog;
using Game.UIControllers.Common;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.Common.GetResourcesComponent;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.FleetManagerDialogV2;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Game.UIControllers.HullSelector;
using Game.UIControllers.HullSelector.Components;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.ShipFactoryDialog;
using Game.UIControllers.ShipFactoryDialog.Components;
using Game.UIControllers.ShipFactoryHullSelectorDialog;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using UIControllers.Breadcrumb;
using UIControllers.PersistentBaseHUD.Components.Desktop;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The ship factory's and the repair yard's dialogs, from the start as the Player runs it (BootTests): the base's hulls,
	// ships and fleets come with its data (stubs/Server/data/services.txt), the dialogs open from the HUD's and the
	// dialogs' own handlers, over prefabs built here the way the prefabs hold them.
	[Collection("Engine")]
	public class FleetDialogTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own BootedGame, ended in
		/// Dispose. The Engine collection runs these tests one at a time with the other engine
		/// tests.
		/// </summary>
		private readonly BootedGame mGame;

		public FleetDialogTests()
		{
			mGame = new BootedGame();
			// the boot opens What's new (the server has release notes)
			WhatsNewPrefab(mGame.Prefabs);
		}

		public void Dispose()
		{
			mGame.Dispose();
		}

		// The HUD's ship factory button (on while the factory is powered and idle) opens the hull selector over the
		// factory's hull types: the Rancor, which the base may build, and the Naginata, not yet researched, whose
		// double-click builds nothing. The Rancor is picked: the server's edit instance of it opens the ship factory. A
		// laser goes into a weapon slot, and the build is ordered: the factory works on the edit instance, which the server
		// makes a Rancor with the laser at the build's end. The new ship is free: the repair yard's hull selector puts it
		// into Vega's free slot, and Vega launches with it.
		[Fact]
		public void HudHullSelectorOpensTheFactoryOnTheHullPicked()
		{
			// The HUD and every dialog's prefab are registered before BootToBase, since they are
			// loaded by path from then on.
			HudPrefab(mGame.Prefabs, BuildButtonsCornerPrefab());
			Resources.AddAsset("UIAssets/Prefabs/ShipFactoryDialog/SFHullSelectorDialog.prefab", HullSelectorPrefab());
			Resources.AddAsset("UIAssets/Prefabs/ShipFactoryDialog/ShipFactoryDialog.prefab", ShipFactoryPrefab());
			Resources.AddAsset("UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", FleetManagerPrefab());
			Resources.AddAsset("UIAssets/Prefabs/HullSelector/HullSelectorDialog.prefab", HullSelectorDialogPrefab());
			RancorLayoutPrefabs();
			mGame.BootToBase();
			// the server's minutes pass as seconds
			mGame.Server.Options.AnswerDelayScale = 1.0 / 60;

			MultiStateButton shipFactory = null;
			// Array.Find returns null until the HUD has the button, so Until polls until the
			// button is found and enabled.
			Assert.True(Until(delegate { shipFactory = Array.Find(UnityEngine.Object.FindObjectsOfType<MultiStateButton>(), b => b.name == "ShipFactory"); return shipFactory != null && shipFactory.ButtonEnabled; }), "no ship factory button");
			Click(shipFactory);
			ShipFactoryHullSelectorDialogController dialog = null;
			Assert.True(Until(delegate { dialog = UIManager.Inst.GetOpenDialogOfType<ShipFactoryHullSelectorDialogController>(); return dialog != null; }), "no hull selector");
			// clicks 0.4 s apart are single clicks
			Frames(15);
			ContextSwitch[] hulls = dialog.GetComponentsInChildren<ContextSwitch>();
			// The switches' order isn't fixed, so they are compared sorted. Each entry is the
			// hull's id and its switch state.
			Assert.Equal(new[] { "300 normal", "301 unavailable" }, hulls.Select(h => h.Controller.Id + " " + h.Selected.CurrentState).OrderBy(h => h));

			ContextSwitch naginata = hulls.First(h => h.Controller.Id == "301");
			// Two clicks with no frames between them make a double-click.
			Click(naginata.Selected);
			Click(naginata.Selected);
			Frames(5);
			// Ordinal StartsWith on "base: c 101 e" catches an edit request for any hull, so the
			// double-click on the unavailable Naginata must send none at all. The Rancor's own
			// request later is "base: c 101 e,300".
			Assert.DoesNotContain(mGame.Server.ReceivedMessages, m => m.StartsWith("base: c 101 e", StringComparison.Ordinal));

			// The same wait as before the first clicks, so the Rancor's click isn't taken together
			// with the Naginata's as a double-click.
			Frames(15);
			Click(hulls.First(h => h.Controller.Id == "300").Selected);
			Click(Get<MultiStateButton>(dialog.GetComponentInChildren<SFHullSelectorStatsPanel>(), "mBuildButton"));
			// The factory, 101, asks the server for an edit instance of hull 300.
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c 101 e,300"); }), mGame.Log);
			ShipFactoryDialogController factory = null;
			Assert.True(Until(delegate { factory = UIManager.Inst.GetOpenDialogOfType<ShipFactoryDialogController>(); return factory != null; }), "no ship factory");
			string hull;
			// TryGetValue leaves hull null when the path is absent, so a missing hull shows as a
			// failed Equal, not an exception.
			Lib.Engine.GameData.Context.Root.TryGetValue(Get<ContextPathComponent>(factory, "mBuildShipPathComponent").FullContextPath + ".type.type", out hull);
			Assert.Equal("HUL_REB_DPS_MET_01", hull);

			string edit = LaserAndBuild(factory);
			ModuleController factoryModule = (ModuleController)RootView.Inst.BaseControl.FindObj("101");
			Assert.True(Until(delegate { return factoryModule.GetCurrentStateTag() == "conship"; }), mGame.Log);
			// For a new build, the factory works on the edit instance, not on a ship id.
			Assert.Equal(edit, factoryModule.CurrentContext["constructingId"]);
			// The edit instance exists as a ship object from the order on, but without the laser
			// until the build ends.
			Assert.False(RootView.Inst.BaseControl.FindObj<BaseShipController>(edit).GetShipEquipment().ContainsKey("BW_00"), "the laser before the build's end");

			// the build's ten minutes pass (ten seconds): the ship is made, with the laser
			BaseShipController ship = null;
			// FindObj can return null until the server makes the ship, hence the null check inside
			// the poll.
			Assert.True(Until(delegate { ship = RootView.Inst.BaseControl.FindObj<BaseShipController>(edit); return ship != null && ship.IsAvailableShip && ship.GetShipEquipment().ContainsKey("BW_00"); }), mGame.Log);
			Assert.Equal("HUL_REB_DPS_MET_01", ship.CurrentContext["type.type"]);
			Assert.Equal("WEA_LASER_01", ship.GetShipEquipment()["BW_00"].CurrentContext["type.type"]);

			// the factory's process ends in the model too (its ten minutes)
			FrameLoop.RunFrame(600f);
			Assert.True(Until(delegate { return factoryModule.GetCurrentStateTag() == "idle"; }), mGame.Log);
			FleetDetails details = YardAtFleet("200");
			HullSelectorController selector = SlotHullSelector(details, 2);
			// true includes inactive switches. Whether a ship is listed shows only in
			// activeInHierarchy: ships in a fleet stay inactive until the in-fleet switch is on.
			Assert.True(selector.GetComponentsInChildren<Hull>(true).First(h => h.SwitchId == edit).gameObject.activeInHierarchy, "the new ship is not free");
			JoinSlot(selector, details, "200", 2, edit);
			Assert.True(ship.IsInFleet, "the new ship is still free in Vega");
			Click(details.mFleetStatus.mLaunchButton);
			BaseFleetController vega = RootView.Inst.BaseControl.FindObj<BaseFleetController>("200");
			Assert.True(Until(delegate { return vega.GetState() == "deployed"; }), mGame.Log);
			Assert.Contains("base: ry lf,200", mGame.Server.ReceivedMessages);
			// Index 2 is the slot the ship was put into.
			Assert.Same(ship, vega.getFleetShips()[2]);
		}

		// The repair yard opened at the damaged fleet (as the fleet's context menu opens it) lists the base's fleets
		// and the ships in their slots. The damaged fleet is repaired; launching it while it repairs is refused (its
		// launch button is off); the other fleet is launched. The repair's time passed, the server tells the fleet
		// ready: the yard opened at it again launches it.
		[Fact]
		public void RepairYardListsFleetsRepairsOneAndLaunchesAnother()
		{
			Resources.AddAsset("UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", FleetManagerPrefab());
			mGame.BootToBase();
			// the server's minutes pass as seconds
			mGame.Server.Options.AnswerDelayScale = 1.0 / 60;

			RootView.Inst.SpawnRepairYardAtFleetRoot("201");
			FleetManagerControllerV2 dialog = null;
			Assert.True(Until(delegate { dialog = UIManager.Inst.GetOpenDialogOfType<FleetManagerControllerV2>(); return dialog != null; }), "no repair yard");
			FleetDetails details = dialog.mFleetDetailsPanel;
			// The yard opens before it is bound to the fleet, so the shown path is polled.
			Assert.True(Until(delegate { return details.mContextPath.Path == "instances.base.201"; }), "the fleet shown: " + details.mContextPath.Path);
			string[] fleets = Array.ConvertAll(dialog.mFleetTabGroupManager.mTabs, t => t.mTabId);
			// The tabs come in the data's order, not sorted.
			Assert.Equal(new[] { "200", "201", "108", "109" }, fleets);
			// There are always six entries, with null for an empty slot.
			Assert.Equal(new[] { "312", null, null, null, null, null }, Ships(details));
			Assert.Equal("Orion", details.mFleetNameInput.value);
			FleetDetailsPanelV2 status = details.mFleetStatus;
			Assert.True(status.mDamagedPanel.activeSelf);

			Click(status.mDamagedPanel.GetComponentInChildren<UIButton>());
			// The repair is ordered from the repair yard, 102, for fleet 201.
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c 102 f,201,0"); }), mGame.Log);
			Assert.True(Until(delegate { return status.mRepairOverlay.activeSelf; }), "no repair under way");
			Click(status.mLaunchButton);
			// Ten frames give a launch click time to reach the server. Only after this wait does
			// the absence of "ry lf,201" show that the launch was refused.
			Frames(10);
			Assert.DoesNotContain("base: ry lf,201", mGame.Server.ReceivedMessages);

			Click(dialog.mFleetTabGroupManager.mTabs[0].mSelected);
			Assert.True(Until(delegate { return details.mContextPath.Path == "instances.base.200"; }), "the fleet shown: " + details.mContextPath.Path);
			Assert.Equal(new[] { "310", "311", null, null, null, null }, Ships(details));
			Assert.True(status.mReadyPanel.activeSelf);
			Click(status.mLaunchButton);
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: ry lf,200"); }), mGame.Log);
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.FindObj<BaseFleetController>("200").GetState() == "deployed"; }), "not launched");
			// A launch closes the repair yard.
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<FleetManagerControllerV2>());

			// five minutes pass: the yard's process ends in the model, the server's answer ends the repair
			FrameLoop.RunFrame(300f);
			BaseFleetController orion = RootView.Inst.BaseControl.FindObj<BaseFleetController>("201");
			Assert.True(Until(delegate { return orion.GetState() == "ready"; }), "the repair did not end: " + orion.GetState());
			// Assert.Equal compares the boxed values, so this holds only if the context stores
			// health as the float 1. A double 1.0 there would fail.
			Assert.Equal(1f, orion.CurrentContext["health"]);
			// The model's yard goes back to idle after the 300 seconds.
			Assert.Equal("idle", ((ModuleController)RootView.Inst.BaseControl.FindObj("102")).GetCurrentStateTag());
			RootView.Inst.SpawnRepairYardAtFleetRoot("201");
			// After launching, no yard is open, so none is passed as the one open before.
			dialog = OpenDialog<FleetManagerControllerV2>(null);
			Assert.True(Until(delegate { return dialog.mFleetDetailsPanel.mContextPath.Path == "instances.base.201"; }), "the fleet shown: " + dialog.mFleetDetailsPanel.mContextPath.Path);
			status = dialog.mFleetDetailsPanel.mFleetStatus;
			Assert.True(Until(delegate { return status.mReadyPanel.activeSelf && status.mLaunchButton.ButtonEnabled; }), "the repaired fleet can't launch");
			Click(status.mLaunchButton);
			Assert.True(Until(delegate { return orion.GetState() == "deployed"; }), mGame.Log);
			Assert.Contains("base: ry lf,201", mGame.Server.ReceivedMessages);
		}

		// In the repair yard (opened as the ship factory's return opens it), a click on a free slot of the fleet opens the
		// hull selector with the ships by hull: those already in a fleet are left out until the player shows them. The
		// free Rancor goes into the slot. A ship taken out of the fleet is free, and goes into another fleet's slot.
		[Fact]
		public void FleetSlotHullSelectorPutsAFreeShipInTheSlot()
		{
			Resources.AddAsset("UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", FleetManagerPrefab());
			Resources.AddAsset("UIAssets/Prefabs/HullSelector/HullSelectorDialog.prefab", HullSelectorDialogPrefab());
			mGame.BootToBase();

			((BaseView)RootView.Inst.CurrentView).SpawnRepairYardAtFleet("200", null);
			FleetManagerControllerV2 fleets = null;
			Assert.True(Until(delegate { fleets = UIManager.Inst.GetOpenDialogOfType<FleetManagerControllerV2>(); return fleets != null; }), "no repair yard");
			FleetDetails details = fleets.mFleetDetailsPanel;
			Assert.True(Until(delegate { return details.mContextPath.Path == "instances.base.200"; }), "the fleet shown: " + details.mContextPath.Path);
			Frames(15);

			HullSelectorController selector = SlotHullSelector(details, 2);
			Hull[] hulls = selector.GetComponentsInChildren<Hull>(true);
			Assert.Equal(new[] { "310", "311", "312", "313" }, hulls.Select(h => h.SwitchId).OrderBy(id => id));
			// Of the four, only 313 is free. 310 and 311 are in Vega and 312 in Orion, so they
			// stay hidden.
			Assert.Equal(new[] { "313" }, hulls.Where(h => h.gameObject.activeInHierarchy).Select(h => h.SwitchId));
			// The switch is clicked twice, showing all four ships and then hiding them again, so
			// JoinSlot runs on the default list. Frames(2) lets the list redraw after each click.
			Click(selector.mInFleetSwitch);
			Frames(2);
			Assert.Equal(4, hulls.Count(h => h.gameObject.activeInHierarchy));
			Click(selector.mInFleetSwitch);
			Frames(2);

			JoinSlot(selector, details, "200", 2, "313");
			// Joining a slot closes the selector.
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<HullSelectorController>());

			// the ship taken out of the fleet (the Fleet button of its details) is free, as 313 was: it goes into Orion
			Click(details.mSlots[0].mSelected);
			Assert.True(Until(delegate { return details.mShipStatus.mFleetButton.ButtonEnabled; }), "the ship can't leave the fleet");
			Click(details.mShipStatus.mFleetButton);
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c 102 e,200,0,302") && Ships(details)[0] == null; }), mGame.Log);
			// The yard is closed first, and the closed dialog is passed as the yard open before,
			// as YardAtFleet takes it.
			fleets.Close();
			details = YardAtFleet("201", fleets);
			selector = SlotHullSelector(details, 1);
			hulls = selector.GetComponentsInChildren<Hull>(true);
			// (among the hulls taken out of a fleet lately too)
			Assert.Equal(new[] { "310", "310" }, hulls.Where(h => h.gameObject.activeInHierarchy).Select(h => h.SwitchId));
			JoinSlot(selector, details, "201", 1, "310");
		}

		// A slot's hull selector opened while the factory builds a Rancor (ordered as the factory's Build orders it) lists the
		// free ships, the Rancor among them as building, and the back key closes it. The build is cancelled from the
		// Rancor's details in the selector: the selector opened again lists no Rancor.
		[Fact]
		public void ASlotsHullSelectorListsTheShipBuildingUntilItsBuildIsCancelled()
		{
			Resources.AddAsset("UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", FleetManagerPrefab());
			Resources.AddAsset("UIAssets/Prefabs/HullSelector/HullSelectorDialog.prefab", HullSelectorDialogPrefab());
			CancelPopupPrefab(mGame.Prefabs);
			PopupPrefabs(mGame.Prefabs);
			mGame.BootToBase();
			string rancor = mGame.BuildRancor().Id;
			ModuleController factory = (ModuleController)RootView.Inst.BaseControl.FindObj("101");

			FleetDetails details = YardAtFleet("200");
			HullSelectorController selector = SlotHullSelector(details, 2);
			Hull[] hulls = selector.GetComponentsInChildren<Hull>(true);
			// Both sides are sorted because the Rancor's id can come before or after 313.
			Assert.Equal(new[] { "313", rancor }.OrderBy(id => id), hulls.Where(h => h.gameObject.activeInHierarchy).Select(h => h.SwitchId).OrderBy(id => id));
			Hull building = hulls.First(h => h.SwitchId == rancor);
			Assert.True(building.Refitting, "the Rancor is not shown building");
			Assert.Equal("refitting", building.Selected.CurrentState);
			BackKey();
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<HullSelectorController>() == null; }), "the back key left the selector open");

			// clicks 0.4 s apart are single clicks
			Frames(15);
			selector = SlotHullSelector(details, 2);
			Click(selector.GetComponentsInChildren<Hull>(true).First(h => h.SwitchId == rancor).Selected);
			ShipDetailsPanel ship = selector.mHullList.mShipDetails;
			Assert.True(Until(delegate { return ship.mRefitting.gameObject.activeInHierarchy; }), "the Rancor's details are not its build's");
			Click(ship.mRefitting.transform.Find("Cancel").GetComponent<MultiStateButton>());
			CancelProcessConfirmationDialogController confirm = OpenDialog<CancelProcessConfirmationDialogController>(null);
			SimpleButton yes = null;
			Assert.True(Until(delegate { yes = PopupButton(confirm, "yes"); return yes != null; }), "no yes");
			Click(yes.Button);
			Assert.True(Until(delegate { return factory.GetCurrentStateTag() == "idle"; }), mGame.Log);
			// The cancel ends the factory's conship process.
			Assert.Contains("base: c 101 c,conship", mGame.Server.ReceivedMessages);
			selector.Close();
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<HullSelectorController>() == null; }), "the selector stayed open");
			// The same wait as between clicks, so the slot's click reopening the selector isn't
			// paired with an earlier one.
			Frames(15);
			selector = SlotHullSelector(details, 2);
			// Searched among inactive switches too: the cancelled Rancor is not listed at all, not
			// just hidden.
			Assert.DoesNotContain(rancor, selector.GetComponentsInChildren<Hull>(true).Select(h => h.SwitchId));
		}

		// Refit pressed in a slot's hull selector on a free ship opens the ship factory over the selector; its Build orders
		// the refit, and the selector is back, with the ship refitting.
		[Fact]
		public void RefitInASlotsHullSelectorOpensTheFactoryOverIt()
		{
			Resources.AddAsset("UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", FleetManagerPrefab());
			Resources.AddAsset("UIAssets/Prefabs/HullSelector/HullSelectorDialog.prefab", HullSelectorDialogPrefab());
			Resources.AddAsset("UIAssets/Prefabs/ShipFactoryDialog/ShipFactoryDialog.prefab", ShipFactoryPrefab());
			RancorLayoutPrefabs();
			mGame.BootToBase();
			FleetDetails details = YardAtFleet("200");
			HullSelectorController selector = SlotHullSelector(details, 2);
			Hull free = selector.GetComponentsInChildren<Hull>(true).First(h => h.SwitchId == "313");
			Click(free.Selected);
			ShipDetailsPanel ship = selector.mHullList.mShipDetails;
			Assert.True(Until(delegate { return ship.mRefitButton.ButtonEnabled; }), "no refit");
			Click(ship.mRefitButton);
			ShipFactoryDialogController factory = OpenDialog<ShipFactoryDialogController>(null);
			// While the factory is open, the selector stays open but inactive.
			Assert.True(factory.gameObject.activeInHierarchy && !selector.gameObject.activeInHierarchy, "the factory is not over the selector");

			LaserAndBuild(factory);
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<ShipFactoryDialogController>() == null; }), "the factory stayed open");
			Assert.True(Until(delegate { return selector.gameObject.activeInHierarchy; }), "the selector is not back");
			// The selector that comes back is the same instance, not a new one.
			Assert.Same(selector, UIManager.Inst.GetOpenDialogOfType<HullSelectorController>());
			// The Hull captured before the refit is still the one listed, now marked refitting.
			Assert.True(free.Refitting, "the ship is not shown refitting");
		}

		// The selected ship's refit in the repair yard opens the ship factory on the server's refit instance of the ship:
		// its hull's slots, and the researched items by kind (weapons, armor). The refit can't be ordered before the
		// layout changes; a laser goes into a weapon slot, and the laser 2 (researched first) into the other, and the refit
		// is ordered: the factory works on the ship, and at the refit's end the server puts the lasers on it.
		[Fact]
		public void ShipRefitEquipsALaserAndOrdersTheRefit()
		{
			Resources.AddAsset("UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", FleetManagerPrefab());
			Resources.AddAsset("UIAssets/Prefabs/ShipFactoryDialog/ShipFactoryDialog.prefab", ShipFactoryPrefab());
			RancorLayoutPrefabs();
			mGame.BootToBase();
			// the lab's lasers researched at once, as the research dialog's instant orders them (laser 1, and the laser 2
			// that needs it)
			RootView.Inst.BaseComms.BuildVia("103", "RES_WEA_LASER_01", true);
			RootView.Inst.BaseComms.BuildVia("103", "RES_WEA_LASER_02", true);
			// 1.Equals compares with the boxed value, so cur must be the int 1. Laser 2 is awaited
			// because it is ordered after laser 1, which it needs.
			Assert.True(Until(delegate { return 1.Equals(Lib.Engine.GameData.Context.Root["objects.RES_WEA_LASER_02.cur"]); }), mGame.Log);

			RootView.Inst.SpawnRepairYardAtFleetRoot("200");
			FleetManagerControllerV2 fleets = null;
			Assert.True(Until(delegate { fleets = UIManager.Inst.GetOpenDialogOfType<FleetManagerControllerV2>(); return fleets != null; }), "no repair yard");
			FleetDetails details = fleets.mFleetDetailsPanel;
			Assert.True(Until(delegate { return Ships(details)[0] == "310"; }), "slots: " + string.Join(",", Ships(details)));
			Frames(15);
			Click(details.mSlots[0].mSelected);
			ShipDetailsPanel ship = details.mShipStatus;
			Assert.True(Until(delegate { return ship.mRefitButton.ButtonEnabled; }), "no refit");
			Click(ship.mRefitButton);
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c 101 f,310"); }), mGame.Log);
			ShipFactoryDialogController factory = null;
			Assert.True(Until(delegate { factory = UIManager.Inst.GetOpenDialogOfType<ShipFactoryDialogController>(); return factory != null; }), "no ship factory");
			HullSlot[] slots = null;
			// The Rancor's layout has four placeholders, so its four slots mean the layout has
			// loaded.
			Assert.True(Until(delegate { slots = factory.GetComponentsInChildren<HullSlot>(); return slots.Length == 4; }), "the hull's slots");
			Assert.Equal(new[] { "AM_00", "BW_00", "BW_01", "HI_00" }, slots.Select(h => h.SlotId).OrderBy(id => id));
			// Two frames for the item tabs to appear after the slots.
			Frames(2);
			CategoryFilterTab[] kinds = factory.GetComponentsInChildren<CategoryFilterTab>();
			// Tabs come only for the kinds that have researched items. There are none for shields,
			// though the hull has an HI slot.
			Assert.Equal(new[] { TBarHelper.CATEGORY_FILTERS.Weapons, TBarHelper.CATEGORY_FILTERS.Armor }, kinds.Select(t => t.Filter));
			Assert.Equal(new[] { "WEA_LASER_01", "WEA_LASER_02" }, ListedItems(factory).Select(i => i.Id));
			Click(kinds[1].mButton);
			Frames(2);
			Assert.Equal(new[] { "ARM_PLATE_01" }, ListedItems(factory).Select(i => i.Id));

			// the refit is off until the layout changes
			MultiStateButton refit = Get<MultiStateButton[]>(factory, "mBuildButtons")[0];
			Click(refit);
			// Frames pass before checking, so a Build that did send would already show here.
			Frames(5);
			// Build sends " y,0" on the edited instance. No such message means the press did
			// nothing while the layout was unchanged.
			Assert.DoesNotContain(mGame.Server.ReceivedMessages, m => m.EndsWith(" y,0"));

			// a laser into the second weapon slot (picking the slot opens the weapons)
			Click(slots.First(h => h.SlotId == "BW_01"));
			Frames(2);
			ListedItems(factory).First(i => i.Id == "WEA_LASER_01").OnInputChanged(11);
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Any(m => m.EndsWith(" e,BW_01,WEA_LASER_01")); }), mGame.Log);
			Assert.True(Until(delegate { return refit.ButtonEnabled; }), "the refit can't be ordered");
			// and the laser 2 into the first
			Click(slots.First(h => h.SlotId == "BW_00"));
			Frames(2);
			ListedItems(factory).First(i => i.Id == "WEA_LASER_02").OnInputChanged(11);
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Any(m => m.EndsWith(" e,BW_00,WEA_LASER_02")); }), mGame.Log);
			// the refit's minute passes in three seconds
			mGame.Server.Options.AnswerDelayScale = 1.0 / 20;
			Click(refit);
			// The refit's equip also went to an edit instance, and the refit is ordered on that
			// id. The factory then reports the ship itself, 310, as constructing, not the edit id.
			// A new build is different: it reports the edit id.
			string edit = mGame.Server.ReceivedMessages.First(m => m.EndsWith(" e,BW_01,WEA_LASER_01")).Split(' ')[2];
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c " + edit + " y,0"); }), mGame.Log);
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<ShipFactoryDialogController>());

			// the factory at work on the ship, which has its laser at the refit's end
			BaseShipController rancor = RootView.Inst.BaseControl.FindObj<BaseShipController>("310");
			ModuleController shipFactory = (ModuleController)RootView.Inst.BaseControl.FindObj("101");
			// The factory enters conship only once the refit order is answered.
			Assert.True(Until(delegate { return shipFactory.GetCurrentStateTag() == "conship"; }), mGame.Log);
			// With a refit, constructingId is the ship's own id. With a build
			// (HudHullSelectorOpensTheFactoryOnTheHullPicked), it is the edit instance's id.
			Assert.Equal("310", shipFactory.CurrentContext["constructingId"]);
			// The lasers stay off the ship until the refit's minute has passed.
			Assert.False(rancor.GetShipEquipment().ContainsKey("BW_01"), "the laser before the refit's end");
			Assert.True(Until(delegate { return rancor.GetShipEquipment().ContainsKey("BW_01"); }), mGame.Log);
			Assert.Equal("WEA_LASER_01", rancor.GetShipEquipment()["BW_01"].CurrentContext["type.type"]);
			Assert.Equal("WEA_LASER_02", rancor.GetShipEquipment()["BW_00"].CurrentContext["type.type"]);
		}

		// the Rancor's slot layout in the ship factory, and its slots' prefabs
		private void RancorLayoutPrefabs()
		{
			// The layout path is keyed by the hull's type.type (HUL_REB_DPS_MET_01, checked in the
			// first test). Each slot path must match the name the layout's placeholder loads,
			// character for character.
			Resources.AddAsset("UIAssets/Prefabs/HullLayouts/Flipped/HUL_REB_DPS_MET_01.prefab", HullLayoutPrefab(TBarHelper.SLOT_TYPE.BW, TBarHelper.SLOT_TYPE.BW, TBarHelper.SLOT_TYPE.AM, TBarHelper.SLOT_TYPE.HI));
			Resources.AddAsset("UIAssets/Prefabs/HullSlots/WeaponSlot _BW.prefab", HullSlotPrefab(TBarHelper.SLOT_TYPE.BW));
			Resources.AddAsset("UIAssets/Prefabs/HullSlots/ArmorSlot.prefab", HullSlotPrefab(TBarHelper.SLOT_TYPE.AM));
			Resources.AddAsset("UIAssets/Prefabs/HullSlots/ShieldSlot.prefab", HullSlotPrefab(TBarHelper.SLOT_TYPE.HI));
		}

		// a laser into the Rancor's first weapon slot in the factory (picking the slot opens the weapons), then its Build,
		// once the changed layout lets it order: the edit instance ordered
		private string LaserAndBuild(ShipFactoryDialogController factory)
		{
			HullSlot[] slots = null;
			Assert.True(Until(delegate { slots = factory.GetComponentsInChildren<HullSlot>(); return slots.Length == 4; }), "the hull's slots");
			Frames(2);
			Click(slots.First(h => h.SlotId == "BW_00"));
			Frames(2);
			ListedItems(factory).First(i => i.Id == "WEA_LASER_01").OnInputChanged(11);
			MultiStateButton build = Get<MultiStateButton[]>(factory, "mBuildButtons")[0];
			Assert.True(Until(delegate { return build.ButtonEnabled; }), "the build can't be ordered");
			// The third space-separated word of the equip message is the edit instance's id, as in
			// "base: c <id> e,BW_00,WEA_LASER_01". First throws if that message isn't there yet,
			// so it is read only after the wait on Build.
			string edit = mGame.Server.ReceivedMessages.First(m => m.EndsWith(" e,BW_00,WEA_LASER_01")).Split(' ')[2];
			Click(build);
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c " + edit + " y,0"); }), mGame.Log);
			return edit;
		}

		// the items the factory's list shows
		private static ItemSlotTypeByContext[] ListedItems(ShipFactoryDialogController factory)
		{
			return factory.GetComponentInChildren<ItemScrollerManager>().mLayoutGrid.GetComponentsInChildren<ItemSlotTypeByContext>();
		}

		private static string[] Ships(FleetDetails details)
		{
			// Null for an empty slot, else the id of the ship's controller.
			return Array.ConvertAll(details.mSlots, s => s.Occupied == null ? null : s.Occupied.Controller.Id);
		}

		// the repair yard opened at the fleet (as the fleet's context menu opens it), once it shows the fleet (previous: the
		// yard open before)
		private static FleetDetails YardAtFleet(string fleet, FleetManagerControllerV2 previous = null)
		{
			RootView.Inst.SpawnRepairYardAtFleetRoot(fleet);
			FleetDetails details = OpenDialog<FleetManagerControllerV2>(previous).mFleetDetailsPanel;
			Assert.True(Until(delegate { return details.mContextPath.Path == "instances.base." + fleet; }), "the fleet shown: " + details.mContextPath.Path);
			// The same wait as between clicks, so the caller's first click on a slot counts as a
			// single click.
			Frames(15);
			return details;
		}

		// the hull selector that a slot of the fleet's details opens
		private static HullSelectorController SlotHullSelector(FleetDetails details, int slot)
		{
			Click(details.mSlots[slot].mSelected);
			HullSelectorController selector = OpenDialog<HullSelectorController>(null);
			// A few frames for the selector to fill its hull list.
			Frames(5);
			return selector;
		}

		// the selector's ship into the fleet's slot, by the Fleet button of its details
		private void JoinSlot(HullSelectorController selector, FleetDetails details, string fleet, int slot, string ship)
		{
			Click(selector.GetComponentsInChildren<Hull>(true).First(h => h.SwitchId == ship).Selected);
			ShipDetailsPanel shipDetails = selector.mHullList.mShipDetails;
			Assert.True(Until(delegate { return shipDetails.mFleetButton.ButtonEnabled; }), ship + " can't join the fleet");
			Click(shipDetails.mFleetButton);
			// The message carries fleet, slot and ship in that order. The wait also covers the
			// slot showing the ship.
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c 102 e," + fleet + "," + slot + "," + ship) && Ships(details)[slot] == ship; }), mGame.Log);
		}

		// ---- widgets as the prefabs hold them ----

		// PersistentBaseHUD.prefab's bottom-left corner (store, ship factory and blueprint buttons).
		private GameObject BuildButtonsCornerPrefab()
		{
			GameObject corner = mGame.Prefab("BottomLeftCorner");
			DesktopBottomLeftController buttons = corner.AddComponent<DesktopBottomLeftController>();
			Set(buttons, "mStoreButton", Button(corner, "Store", buttons, "OnStoreButtonPress"));
			Set(buttons, "mShipFactoryButton", Button(corner, "ShipFactory", buttons, "OnShipFactoryButtonPress"));
			Set(buttons, "mBlueprintButton", Button(corner, "Blueprints", buttons, "OnBlueprintsButtonPress"));
			Set(buttons, "mTooltipLabel", Child<UILabel>(corner, "Tooltip").gameObject.AddComponent<TypeWriterTextComponent>());
			BreadcrumbCounterController count = Child<BreadcrumbCounterController>(corner, "BuildCount");
			Set(count, "CounterLabel", count.gameObject.AddComponent<UILabel>());
			Set(buttons, "mBuildBreadcrumb", count);
			return corner;
		}

		// FleetManagerDialogV2.prefab: the fleet tabs, and the selected fleet's details: its six ship slots, its name, and
		// the fleet and ship tabs with the fleet's status panel (repair, launch, recall) and the selected ship's panel.
		private GameObject FleetManagerPrefab()
		{
			GameObject root = mGame.Prefab("FleetManagerDialogV2");
			root.AddComponent<UIPanel>();
			FleetManagerControllerV2 dialog = root.AddComponent<FleetManagerControllerV2>();
			dialog.IsDismissable = true;

			GameObject detailsObject = Child(root, "FleetDetails");
			FleetDetails details = detailsObject.AddComponent<FleetDetails>();
			details.mContextPath = detailsObject.AddComponent<ContextPathComponent>();
			details.mBindComponent = detailsObject.AddComponent<ContextBindDispatchComponent>();
			details.mFleetNameInput = Child<UIInput>(detailsObject, "Name");
			details.mLaunchedFleetBar = Child(detailsObject, "Launched");
			details.mCurrXP = Child<UILabel>(detailsObject, "XP");
			details.mBar = Child<UISprite>(detailsObject, "XPBar");
			details.mItemPrefab = ShipItemPrefab();

			// the fleet and ship tabs, and their panels
			details.mDetailsTabs = TabGroup(detailsObject, "DetailsTabs", TabGroupManager.TabGroupLevel.Third);
			details.mFleetStatus = FleetStatusPanel(detailsObject, dialog, details);
			details.mShipStatus = ShipPanel(detailsObject, dialog);
			details.mDetailsTabs.mTabs = new Tab[]
			{
				PanelTab(details.mDetailsTabs, "fleet", details.mFleetStatus.gameObject),
				PanelTab(details.mDetailsTabs, "ship", details.mShipStatus.gameObject)
			};

			// the six slots
			details.mSlotsManager = TabGroup(detailsObject, "Slots", TabGroupManager.TabGroupLevel.Second);
			// No slot is selected on opening, so a slot's selector or ship panel opens only on a
			// click.
			details.mSlotsManager.mSelectDefaultTab = false;
			details.mSlots = new FleetSlotV2[6];
			for (int i = 0; i < details.mSlots.Length; i++)
			{
				FleetSlotV2 slot = Child<FleetSlotV2>(details.mSlotsManager.gameObject, "Slot" + i);
				slot.gameObject.AddComponent<UIWidget>();
				// The states the slot's button can show. A state not named here can't be set on
				// it.
				slot.mSelected = Button(slot.gameObject, "Button", slot, "OnTabClicked", "selected", "empty", "docked", "dockedanddestroyed", "repairing");
				slot.mLabel = new UILabel[0];
				slot.mLevel = TabGroupManager.TabGroupLevel.Second;
				slot.mTabGroupManager = details.mSlotsManager;
				slot.mShipFleetDetailsTabManger = details.mDetailsTabs;
				slot.mShipDetails = details.mShipStatus;
				slot.mAddIcon = Child<UISprite>(slot.gameObject, "Add");
				// Slot i gets the FLEET_SLOTS value i, so the enum's first six values must be the
				// slots in order.
				slot.mSlotId = (TBarHelper.FLEET_SLOTS)i;
				slot.mDialog = dialog;
				details.mSlots[i] = slot;
			}
			// The group's tabs are the same array as mSlots, so an index into either means the
			// same slot.
			details.mSlotsManager.mTabs = details.mSlots;

			// the fleet tabs
			FleetManagerTabGroup tabs = Child<FleetManagerTabGroup>(root, "FleetTabs");
			tabs.mLayouGrid = tabs.gameObject.AddComponent<UIGrid>();
			tabs.mLevel = TabGroupManager.TabGroupLevel.First;
			tabs.mSelectDefaultTab = true;
			tabs.mFleetDetails = details;
			tabs.mTabPrefab = FleetTabPrefab();
			dialog.mFleetTabGroupManager = tabs;
			dialog.mFleetDetailsPanel = details;
			return root;
		}

		private static Tab PanelTab(TabGroupManager group, string id, GameObject content)
		{
			Tab tab = Tab(group, id);
			tab.mTabContent = content;
			return tab;
		}

		// the fleet's status: the damaged panel (repair buttons), the deployed panel (recall) and the ready panel (launch)
		private static FleetDetailsPanelV2 FleetStatusPanel(GameObject parent, DialogController dialog, FleetDetails details)
		{
			FleetDetailsPanelV2 panel = Child<FleetDetailsPanelV2>(parent, "FleetStatus");
			panel.mContextPath = panel.gameObject.AddComponent<ContextPathComponent>();
			panel.mParentDialog = dialog;
			panel.mFleetController = details;
			panel.mHeading = Child(panel.gameObject, "Heading");
			panel.mRepairOverlay = Child(panel.gameObject, "RepairOverlay");
			panel.mDamagedPanel = Child(panel.gameObject, "Damaged");
			Button(panel.mDamagedPanel, "Repair", panel, "OnRepairClick");
			Button(panel.mDamagedPanel, "RepairInstant", panel, "OnRepairInstantClick");
			panel.mDeployedPanel = Child(panel.gameObject, "Deployed");
			panel.mRecallButton = Button(panel.mDeployedPanel, "Recall", panel, "OnRecallClick");
			panel.mReadyPanel = Child(panel.gameObject, "Ready");
			panel.mLaunchButton = Button(panel.mReadyPanel, "Launch", panel, "OnLaunchClick");
			return panel;
		}

		// the selected ship: its paper doll and its refit, scrap and fleet buttons
		private static ShipDetailsPanel ShipPanel(GameObject parent, DialogController dialog)
		{
			GameObject panelObject = Child(parent, "ShipStatus");
			// The object stays inactive while the panel's fields are filled, because Unity runs
			// Awake of a component added to an inactive object only once it is activated. The
			// panel then starts with all its fields set; reactivating it before the last field is
			// set would start it with nulls.
			panelObject.SetActive(false);
			ShipDetailsPanel panel = panelObject.AddComponent<ShipDetailsPanel>();
			panel.mContextPath = panelObject.AddComponent<ContextPathComponent>();
			panel.mParentDialog = dialog;
			panel.mButtonGroup = Child(panelObject, "Buttons");
			panel.mRefitButton = Button(panel.mButtonGroup, "Refit", panel, "OnRefitClick");
			panel.mScrapButton = Button(panel.mButtonGroup, "Scrap", panel, "OnScrapClick");
			panel.mFleetButton = Button(panel.mButtonGroup, "Fleet", panel, "OnFleetClick");
			panel.mInfo = Child(panelObject, "Info");
			panel.mFleetBind = Child<ContextPathComponent>(panelObject, "FleetId");
			panel.mFleetButtonBind = Child<ContextPathComponent>(panelObject, "FleetButton");
			panel.mPaperDollContainer = Child<UIWidget>(panelObject, "PaperDoll");
			panel.mRefitting = Child<ContextPathComponent>(panelObject, "Refitting");
			Button(panel.mRefitting.gameObject, "Cancel", panel, "OnCancelRefitClick");
			// Activation comes after the last field, which is when the ship panel's Awake runs.
			panelObject.SetActive(true);
			return panel;
		}

		// a fleet's tab: its name and state, bound to the fleet
		private GameObject FleetTabPrefab()
		{
			GameObject root = mGame.Prefab("FleetTab");
			root.AddComponent<UIWidget>();
			FleetManagerFleetTab tab = root.AddComponent<FleetManagerFleetTab>();
			tab.mPath = root.AddComponent<ContextPathComponent>();
			tab.mContextPath = tab.mPath;
			tab.mBindUpdate = root.AddComponent<ContextBindDispatchComponent>();
			tab.mSelected = Button(root, "Button", tab, "OnTabClicked", "selected");
			tab.mButton = Button(root, "State", null, null, "docked", "dockedanddestroyed", "repairing", "empty");
			tab.mLabel = new UILabel[0];
			tab.mLevel = TabGroupManager.TabGroupLevel.First;
			tab.mRepairing = Child<ContextPathComponent>(root, "Repairing");
			tab.mHealthBarObject = Child(root, "Health");
			tab.mJoinButton = Child<SimpleButton>(root, "Join");
			tab.mDetailInfo = Child(root, "Info");
			return root;
		}

		// a ship in a fleet's slot
		private GameObject ShipItemPrefab()
		{
			GameObject root = mGame.Prefab("ShipItem");
			root.AddComponent<UIWidget>();
			ShipItemV2 item = root.AddComponent<ShipItemV2>();
			item.mContextPath = root.AddComponent<ContextPathComponent>();
			item.mIcon = Child<UISprite>(root, "Icon");
			item.mHealthBar = Child(root, "Health");
			return root;
		}

		// HullSelectorDialog.prefab: the ships by hull category, the "in fleet" switch, and the selected ship's panel.
		private GameObject HullSelectorDialogPrefab()
		{
			GameObject root = mGame.Prefab("HullSelectorDialog");
			root.AddComponent<UIPanel>();
			HullSelectorController dialog = root.AddComponent<HullSelectorController>();
			// a toggle: the switch changes state, then the button's handler reads it
			dialog.mInFleetSwitch = Button(root, "InFleet", null, null, "selected");
			Set(dialog.mInFleetSwitch, "isSwitch", true);
			Set(dialog.mInFleetSwitch, "isToggle", true);
			dialog.mInFleetSwitch.gameObject.AddComponent<UIButton>().onClick.Add(new EventDelegate(dialog, "ToggleShowInFleet"));
			dialog.mContentAnchor = Child<UIAnchor>(root, "Content");
			HullCategoryManager hulls = Child<HullCategoryManager>(root, "Hulls");
			hulls.mSwitchList = Child<UITable>(hulls.gameObject, "Table");
			hulls.mDetailsPanelPath = hulls.gameObject.AddComponent<ContextPathComponent>();
			hulls.mScrollView = Child<UIScrollView>(hulls.gameObject, "Scroll");
			hulls.mDialog = dialog;
			hulls.mDialogController = dialog;
			hulls.mSelectDefault = false;
			hulls.mSelectShip = Child(root, "SelectShip");
			hulls.mNoAvail = Child(root, "NoneAvailable");
			hulls.mDetails = Child(root, "Details");
			hulls.mShipDetails = ShipPanel(hulls.mDetails, dialog);
			hulls.mCategoryPrefab = HullCategoryPrefab();
			dialog.mHullList = hulls;
			return root;
		}

		// a hull category: its label and the group of its ships
		private GameObject HullCategoryPrefab()
		{
			GameObject root = mGame.Prefab("HullCategory");
			root.AddComponent<UIWidget>();
			HullCategory category = root.AddComponent<HullCategory>();
			category.mLabel = Child<UILabel>(root, "Label");
			category.mFadeTween = root.AddComponent<TweenAlpha>();
			category.mCollapseTween = root.AddComponent<TweenHeight>();
			HullGroup group = Child<HullGroup>(root, "Ships");
			Set(group, "mLayoutTable", Child<UITable>(group.gameObject, "Table"));
			Set(group, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			Set(group, "mCategory", category);
			Set(group, "mBackgroundWidget", Child<UIWidget>(group.gameObject, "Background"));
			Set(group, "mSwitchPrefab", HullPrefab());
			category.mSwitchGroup = group;
			return root;
		}

		// a ship's switch: its state, health and fleet
		private GameObject HullPrefab()
		{
			GameObject root = mGame.Prefab("Hull");
			root.AddComponent<UIWidget>();
			Hull hull = root.AddComponent<Hull>();
			Set(hull, "mSelected", Button(root, "Switch", hull, "OnSwitchClicked", "selected", "docked", "dockedanddestroyed", "refitting", "out"));
			Set(hull, "mSwitchContextPath", root.AddComponent<ContextPathComponent>());
			Set(hull, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			Set(hull, "mScroller", root.AddComponent<UIDragScrollView>());
			hull.mHealthBar = Child(root, "Health");
			hull.mFleetID = Child(root, "FleetId");
			hull.mRefittingIcon = Child(root, "Refitting");
			return root;
		}

		// ShipFactoryDialog.prefab: the edited hull with its slots, the items by kind (tabs) and category, the build (refit)
		// buttons, off until the layout changes.
		private GameObject ShipFactoryPrefab()
		{
			GameObject root = mGame.Prefab("ShipFactoryDialog");
			root.AddComponent<UIPanel>();
			ShipFactoryDialogController dialog = root.AddComponent<ShipFactoryDialogController>();
			GameObject hull = Child(root, "Hull");
			Set(dialog, "mBuildShipPathComponent", hull.AddComponent<ContextPathComponent>());
			ContextBindDispatchComponent changed = hull.AddComponent<ContextBindDispatchComponent>();
			// The factory learns of a layout change through this binding, which is what enables
			// Build and Instant.
			Set(changed, "BindString", "[changed]");
			Set(changed, "DynamicBind", true);
			Set(dialog, "mChangedListener", changed);
			Set(dialog, "mBuildRefitLabel", Child<UILabel>(root, "Title"));
			Set(dialog, "mGetResourcesComponent", Child<GetResourcesComponent>(root, "GetResources"));
			MultiStateButton build = Button(root, "Build", dialog, "OnBuildPressed");
			MultiStateButton instant = Button(root, "Instant", dialog, "OnInstantPressed");
			// Both order buttons start off. The [changed] bind above turns them on once the layout
			// changes.
			build.ButtonEnabled = false;
			instant.ButtonEnabled = false;
			Set(dialog, "mBuildButtons", new[] { build, instant });

			GameObject tbar = Child(root, "TBar");
			DoubleTBarController items = tbar.AddComponent<DoubleTBarController>();
			Set(items, "mItemPrefab", EquipItemPrefab());
			Set(items, "mCategoryPrefab", CategoryPrefab());
			Set(items, "mTabPrefab", CategoryTabPrefab());
			Set(items, "mSlotGroupContainer", Child(tbar, "SlotGroup"));
			Set(items, "mTabCategoryLabel", Child<UILabel>(tbar, "TabLabel"));
			CategoryScrollerManager categories = Child<CategoryScrollerManager>(tbar, "Categories");
			categories.gameObject.AddComponent<UIPanel>();
			categories.gameObject.AddComponent<UIScrollView>();
			categories.mLayoutGrid = Child<UIGrid>(categories.gameObject, "Grid");
			Set(items, "mCategoryScroller", categories);
			ItemScrollerManager scroller = Child<ItemScrollerManager>(tbar, "Items");
			scroller.mLayoutGrid = Child<UIGrid>(scroller.gameObject, "Grid");
			scroller.mScroller = scroller.gameObject.AddComponent<UIScrollView>();
			scroller.mDialogManager = dialog;
			Set(items, "mItemScroller", scroller);
			TabManager tabs = Child<TabManager>(tbar, "Tabs");
			tabs.mTabLayoutTable = tabs.gameObject.AddComponent<UITable>();
			tabs.mCategoryScroller = categories;
			tabs.mCategoryColors = new[] { Color.white, Color.red, Color.grey, Color.blue, Color.green };
			Set(items, "mTabManager", tabs);
			SimpleSlotGroupManager slotGroups = Child<SimpleSlotGroupManager>(tbar, "SlotGroupManager");
			slotGroups.mDialog = dialog;
			Set(items, "mSlotGroupManager", slotGroups);
			DetailsPanel itemDetails = Child<DetailsPanel>(tbar, "ItemDetails");
			itemDetails.mContextPath = itemDetails.gameObject.AddComponent<ContextPathComponent>();
			Set(items, "mDetailsPanelContext", itemDetails);
			Set(items, "mStatsList", Child<ModifiableStatsList>(tbar, "Stats"));
			Set(items, "mStatsListPath", Child<ContextPathComponent>(tbar, "StatsPath"));
			TabGroupManager detailTabs = TabGroup(tbar, "DetailTabs", TabGroupManager.TabGroupLevel.Fourth);
			detailTabs.mTabs = new Tab[] { PanelTab(detailTabs, "ship", Child(tbar, "ShipStats")), PanelTab(detailTabs, "item", itemDetails.gameObject) };
			Set(items, "mDetailsPanelTabManager", detailTabs);
			Set(dialog, "mDoubleIController", items);
			return root;
		}

		// an item of the item list (and of a slot)
		private GameObject EquipItemPrefab()
		{
			GameObject root = mGame.Prefab("EquipItem");
			root.AddComponent<UIWidget>();
			root.AddComponent<BoxCollider>();
			ItemSlotTypeByContext item = root.AddComponent<ItemSlotTypeByContext>();
			item.mContextPath = root.AddComponent<ContextPathComponent>();
			item.mIcon = Child<UISprite>(root, "Icon");
			item.mTween = root.AddComponent<TweenScale>();
			Set(item, "mAlertIcon", Child<UISprite>(root, "Alert"));
			return root;
		}

		// an item category's button
		private GameObject CategoryPrefab()
		{
			GameObject root = mGame.Prefab("Category");
			root.AddComponent<UIWidget>();
			Category category = root.AddComponent<Category>();
			category.mLabel = Child<UILabel>(root, "Label");
			category.mButton = Child<UIButton>(root, "Button");
			category.mContextPath = root.AddComponent<ContextPathComponent>();
			return root;
		}

		// an item kind's tab (weapons, armor, shields)
		private GameObject CategoryTabPrefab()
		{
			GameObject root = mGame.Prefab("CategoryTab");
			root.AddComponent<UIWidget>();
			CategoryFilterTab tab = root.AddComponent<CategoryFilterTab>();
			tab.mTabType = CategoryFilterTab.CategoryTabType.Label;
			tab.mLabel = Child<UILabel>(root, "Label");
			tab.mButton = root.AddComponent<UIButton>();
			tab.mSelectedImage = Child(root, "Selected");
			return root;
		}

		// HullLayouts/Flipped/<hull>.prefab: the hull's slot group, with a placeholder for each slot, whose own prefab
		// (HullSlots/...) is loaded in its place
		private GameObject HullLayoutPrefab(params TBarHelper.SLOT_TYPE[] slotTypes)
		{
			GameObject root = mGame.Prefab("HullLayout");
			root.AddComponent<UIWidget>();
			HullSlotGroup group = root.AddComponent<HullSlotGroup>();
			group.mContextPath = root.AddComponent<ContextPathComponent>();
			group.mSlots = new ItemSlot[0];
			group.mMassBar = Child<ContextPathComponent>(root, "Mass");
			Set(group, "mLabel", Child<UILabel>(root, "Name"));
			Set(group, "mLayoutImage", Child<UISprite>(root, "Layout"));
			for (int i = 0; i < slotTypes.Length; i++)
			{
				PlaceHolderSlot placeholder = Child<PlaceHolderSlot>(root, "Placeholder" + i);
				placeholder.gameObject.AddComponent<UIWidget>();
				placeholder.mType = slotTypes[i];
				// the slot's number among those of its kind
				for (int j = 0; j < i; j++)
				{
					// Worked example: for the Rancor's BW, BW, AM, HI this counts 0, 1, 0, 0,
					// which the refit test reads back as the slot ids BW_00, BW_01, AM_00 and
					// HI_00. Placing a kind's placeholders in another order changes which one is
					// number 0.
					placeholder.mSlotNumber += slotTypes[j] == slotTypes[i] ? 1 : 0;
				}
				placeholder.mContainer = group;
			}
			return root;
		}

		// HullSlots/<kind>.prefab: a slot of one kind
		private GameObject HullSlotPrefab(TBarHelper.SLOT_TYPE type)
		{
			// The name comes from the kind, as in BWSlot.
			GameObject root = mGame.Prefab(type + "Slot");
			root.AddComponent<UIWidget>();
			root.AddComponent<BoxCollider>();
			HullSlot slot = root.AddComponent<HullSlot>();
			slot.mType = type;
			slot.mStretch = root.AddComponent<UIStretch>();
			slot.mTween = root.AddComponent<TweenScale>();
			return root;
		}

		// SFHullSelectorDialog.prefab: the hull switches and the selected hull's stats panel.
		private GameObject HullSelectorPrefab()
		{
			GameObject root = mGame.Prefab("SFHullSelectorDialog");
			root.AddComponent<UIWidget>();
			ShipFactoryHullSelectorDialogController dialog = root.AddComponent<ShipFactoryHullSelectorDialogController>();
			dialog.IsDismissable = true;

			GameObject details = Child(root, "Details");
			ContextPathComponent detailsPath = details.AddComponent<ContextPathComponent>();
			details.AddComponent<ContextBindDispatchComponent>();
			SFHullSelectorStatsPanel panel = details.AddComponent<SFHullSelectorStatsPanel>();
			StatsList stats = Child<StatsList>(details, "Stats");
			stats.mRootDialog = root;
			stats.mStatsTable = Child<UITable>(stats.gameObject, "Table");
			Set(panel, "StatsList", stats);
			Set(panel, "PathComponent", detailsPath);
			Set(panel, "mBindDispatchComp", details.GetComponent<ContextBindDispatchComponent>());
			Set(panel, "mCanBuildContainer", Child(details, "CanBuild"));
			Set(panel, "mPreReqs", Child(details, "PreReqs"));
			Set(panel, "mResearch", Child<ResearchItem>(details, "Research"));
			Set(panel, "mBlueprint", Child<BuyBlueprint>(details, "Blueprint"));
			Set(panel, "mPreReqGrid", Child<UIGrid>(details, "PreReqGrid"));
			Set(panel, "mBuildButton", Button(details, "Select", panel, "OnSelectShipPressed"));

			SwitchGroup switches = Child<SwitchGroup>(root, "Hulls");
			Set(switches, "mLayoutTable", Child<UITable>(switches.gameObject, "Table"));
			Set(switches, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			Set(switches, "mDetailsPanelPath", detailsPath);
			Set(switches, "mSwitchPrefab", HullSwitchPrefab());
			Set(dialog, "mSwitchGroup", switches);
			Set(dialog, "mDetailsPanel", panel);
			return root;
		}

		private GameObject HullSwitchPrefab()
		{
			GameObject root = mGame.Prefab("HullSwitch");
			root.AddComponent<UIWidget>();
			ContextPathComponent path = root.AddComponent<ContextPathComponent>();
			ContextSwitch hull = root.AddComponent<ContextSwitch>();
			// Only these two states, plus the button's default, are known to the hull switch. The
			// first test reads "normal" for a buildable hull.
			Set(hull, "mSelected", Button(root, "Switch", hull, "OnSwitchClicked", "researchable", "unavailable"));
			Set(hull, "mSwitchContextPath", path);
			Set(hull, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			return root;
		}

		// A fleet out on the map (Fleet1), opened in the yard, is recalled: it docks, and, docked, it launches again. Vega's
		// Naginata, which carries more than its hull's mass limit, is refit all the same: the ship factory opens on its slots.
		[Fact]
		public void TheYardRecallsAFleetOutAndRefitsAShipOverItsMass()
		{
			Resources.AddAsset("UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", FleetManagerPrefab());
			Resources.AddAsset("UIAssets/Prefabs/ShipFactoryDialog/ShipFactoryDialog.prefab", ShipFactoryPrefab());
			// The Naginata's slot layout, keyed by its hull type. The Rancor's layout is
			// registered separately by RancorLayoutPrefabs.
			Resources.AddAsset("UIAssets/Prefabs/HullLayouts/Flipped/HUL_REB_ART_MET_04.prefab", HullLayoutPrefab(TBarHelper.SLOT_TYPE.BW, TBarHelper.SLOT_TYPE.BW, TBarHelper.SLOT_TYPE.BW, TBarHelper.SLOT_TYPE.AM, TBarHelper.SLOT_TYPE.AM, TBarHelper.SLOT_TYPE.HI));
			RancorLayoutPrefabs();
			mGame.BootToBase();
			// the server's ten seconds of docking pass in one
			mGame.Server.Options.AnswerDelayScale = 0.1;
			BaseFleetController fleet = RootView.Inst.BaseControl.FindObj<BaseFleetController>("108");
			RootView.Inst.SpawnRepairYardAtFleetRoot("108");
			FleetManagerControllerV2 dialog = OpenDialog<FleetManagerControllerV2>(null);
			FleetDetailsPanelV2 status = dialog.mFleetDetailsPanel.mFleetStatus;
			// Recall is shown only while the fleet is out, and it is polled until it is enabled.
			Assert.True(Until(delegate { return dialog.mFleetDetailsPanel.mContextPath.Path == "instances.base.108" && status.mRecallButton.gameObject.activeInHierarchy && status.mRecallButton.ButtonEnabled; }), "no recall");
			Click(status.mRecallButton);
			Assert.True(Until(delegate { return fleet.GetState() == "docking"; }), mGame.Log);
			Assert.Contains("base: c 108 rc", mGame.Server.ReceivedMessages);
			Assert.True(Until(delegate { return fleet.GetState() == "ready" && status.mReadyPanel.activeSelf && status.mLaunchButton.ButtonEnabled; }), "the docked fleet can't launch: " + fleet.GetState());
			Click(status.mLaunchButton);
			Assert.True(Until(delegate { return fleet.GetState() == "deployed"; }), mGame.Log);
			Assert.Contains("base: ry lf,108", mGame.Server.ReceivedMessages);

			FleetDetails details = YardAtFleet("200");
			// Slot 1 of Vega holds 311, the Naginata.
			Click(details.mSlots[1].mSelected);
			ShipDetailsPanel ship = details.mShipStatus;
			Assert.True(Until(delegate { return ship.mRefitButton.ButtonEnabled; }), "no refit");
			Click(ship.mRefitButton);
			// The refit of 311, which is over its hull's mass limit, is asked for with "fm". The
			// in-limit refit of 310 uses "f".
			Assert.True(Until(delegate { return mGame.Server.ReceivedMessages.Contains("base: c 101 fm,311"); }), mGame.Log);
			ShipFactoryDialogController factory = OpenDialog<ShipFactoryDialogController>(null);
			// Six slots come from the Naginata's layout above: three BW, two AM and one HI.
			Assert.True(Until(delegate { return factory.GetComponentsInChildren<HullSlot>().Length == 6; }), "the hull's slots");
		}
	}
}
