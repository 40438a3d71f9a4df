using System;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.CancelProcessConfirmationDialog;
using Game.UIControllers.Common;
using Game.UIControllers.Common.GetResourcesComponent;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.ContextMenu.Components;
using Game.UIControllers.ManageModuleDialog;
using Game.UIControllers.ManageModuleDialog.Components;
using Game.UIControllers.RecycleModuleDialog;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.UpgradeModuleDialog;
using Game.UIControllers.UpgradeModuleDialog.Components;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The base's module dialogs from their entries, in the game booted as the Player boots it (BootTests) to the base
	// view with the server's base (stubs/Server/data/services.txt), the prefabs they load built here as they hold them.
	[Collection("Engine")]
	public class ModuleDialogTests : IDisposable
	{
		// the frames a step of these tests waits at the most
		private const int WAIT = 300;

		/// <summary>
		/// Each test gets a new instance and so a new game, disposed after it.
		/// </summary>
		private readonly BootedGame mGame;

		public ModuleDialogTests()
		{
			mGame = new BootedGame();
			// Built before any boot, as every test here boots.
			WhatsNewPrefab(mGame.Prefabs);
		}

		public void Dispose()
		{
			mGame.Dispose();
		}

		// The fleet manager's scrap asks the server for a ship's recycle data ("rd"); its answer opens the scrap
		// confirmation. Cancel keeps the ship; ok scraps one whose refund fits the storage. The other's refund overflows
		// the ore storage: the refund warning comes first, and proceed scraps it. The other ship of its fleet (the Rancor) scraps too.
		[Fact]
		public void ScrapShipConfirmationScrapsShipsAfterTheRefundWarning()
		{
			// Only the generic popup and the scrap confirmation are registered for this test.
			PopupPrefabs(mGame.Prefabs, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", "UIAssets/Prefabs/UI/Popups/ScrapShipConfirmationDialog.prefab");
			BaseView view = mGame.BootToBase(WAIT);

			RootView.Inst.BaseComms.RecycleRequest("313");
			// NextPopup(null) takes any popup. Later calls pass the previous one, so that a popup
			// still closing is not taken for the next.
			GenericPopupDialogController popup = NextPopup(null);
			// Cancel sends nothing, and the ship stays.
			PopupButton(popup, "cancel");
			Assert.NotNull(view.Controller.FindObj("313"));
			RootView.Inst.BaseComms.RecycleRequest("313");
			popup = NextPopup(popup);
			PopupButton(popup, "ok");
			// The ship leaves the base only after the scrap order "c 313 r" has gone out.
			Assert.True(Until(delegate { return Received("base: c 313 r"); }, WAIT), mGame.Log);
			Assert.Null(view.Controller.FindObj("313"));

			RootView.Inst.BaseComms.RecycleRequest("311");
			popup = NextPopup(popup);
			PopupButton(popup, "ok");
			// The warning is a second popup after ok, and no scrap order is sent until it is
			// accepted.
			GenericPopupDialogController warning = NextPopup(popup);
			Assert.Same(warning, UIManager.Inst.GetDialogPackageWithTag(RootView.Inst.GetGenericPopupTag("scraprefundloss")).Dialog);
			Assert.False(Received("base: c 311 r"));
			PopupButton(warning, "ok");
			Assert.True(Until(delegate { return Received("base: c 311 r"); }, WAIT), mGame.Log);
			Assert.Null(view.Controller.FindObj("311"));

			RootView.Inst.BaseComms.RecycleRequest("310");
			// The last popup was the warning, so that is the one the next popup must differ from.
			popup = NextPopup(warning);
			PopupButton(popup, "ok");
			Assert.True(Until(delegate { return Received("base: c 310 r"); }, WAIT), mGame.Log);
			Assert.Null(view.Controller.FindObj("310"));
		}

		// The context menu's manage on the turret asks the server to edit it; the edit instance it sends opens the manage
		// dialog with the turret's two weapon slots and the module components, by category. The second laser is not built
		// yet: equipping it does nothing. The first goes into the slot the player picked; the server equips it there, and
		// the build, enabled by the change, refits the turret: the turret works on it, and at the refit's end the server puts
		// the laser in the turret's slot; that work done, the turret managed again shows the laser in its slot. The lab's
		// lasers researched then (laser 1, and the laser 2 that needs it), the second laser in its other slot, ordered
		// instantly: the turret has it at once, its work over.
		[Fact]
		public void ManageModuleDialogEquipsTheTurret()
		{
			ManagePrefabs();
			BaseView view = mGame.BootToBase(WAIT);

			view.OnContextMenuClick(view.Controller.FindObj("135"), ContextMenuController.ContextButton.Manage);
			ManageModuleV2Controller dialog = OpenDialog<ManageModuleV2Controller>(null, WAIT);
			HullSlot[] slots = null;
			// The slots come from placeholders loaded with the dialog, so the test waits until
			// both are there.
			Assert.True(Until(delegate { slots = dialog.GetComponentsInChildren<HullSlot>(); return slots.Length == 2; }, WAIT), "no turret slots");
			// The edit instance's Id, not the turret's, is the one the equip and build orders
			// carry.
			EditModuleController edit = view.Controller.FindFirstObj<EditModuleController>();
			Assert.Contains("base: c 135 e", mGame.Server.ReceivedMessages);
			Assert.Equal(new[] { "DC_00", "DC_01" }, Array.ConvertAll(slots, h => h.SlotId));
			ItemSlotTypeByContext[] items = dialog.transform.Find("TBar/Items/Grid").GetComponentsInChildren<ItemSlotTypeByContext>();
			Assert.Equal(new[] { "MOD_WEA_LASER_01", "MOD_WEA_LASER_02" }, Array.ConvertAll(items, i => i.Id));
			MultiStateButton build = dialog.transform.Find("Build").GetComponent<MultiStateButton>();
			// The build stays disabled until an equip changes the edit instance.
			Assert.True(Until(delegate { return !build.ButtonEnabled; }, WAIT), "the build is enabled with nothing changed");

			// Slot DC_01 is picked first. Both double taps go into it.
			Click(slots[1]);
			// Laser 2 is not built yet. The test checks that no equip order follows.
			DoubleTap(items[1]);
			// a third of a second passes
			Until(delegate { return false; }, 10);
			Assert.DoesNotContain(mGame.Server.ReceivedMessages, m => m.StartsWith("base: c " + edit.Id + " e,", StringComparison.Ordinal));
			// Laser 1 goes into DC_01, the slot still picked.
			DoubleTap(items[0]);
			Assert.True(Until(delegate { return edit.GetComponentInSlot("DC_01") != null; }, WAIT), mGame.Log);
			Assert.Contains("base: c " + edit.Id + " e,DC_01,MOD_WEA_LASER_01", mGame.Server.ReceivedMessages);
			Assert.Equal("MOD_WEA_LASER_01", ((ItemSlotTypeByContext)slots[1].Occupied).Id);
			Assert.Null(slots[0].Occupied);
			Assert.True(Until(delegate { return build.ButtonEnabled; }, WAIT), "the build is not enabled");

			// the refit's minute passes in three seconds
			mGame.Server.Options.AnswerDelayScale = 1.0 / 20;
			Click(build);
			// "y,0" is the normal build. The instant one below sends "y,1". The dialog closes on
			// the build.
			Assert.True(Until(delegate { return Received("base: c " + edit.Id + " y,0"); }, WAIT), mGame.Log);
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<ManageModuleV2Controller>());
			ModuleController turret = (ModuleController)view.Controller.FindObj("135");
			Assert.True(Until(delegate { return turret.GetCurrentStateTag() == "concomp"; }, WAIT), mGame.Log);
			// While the turret works, its slot stays empty. The laser appears only at the refit's
			// end.
			Assert.Null(turret.GetComponentInSlot("DC_01"));
			Assert.True(Until(delegate { return turret.GetComponentInSlot("DC_01") != null; }, WAIT), mGame.Log);
			string laser;
			turret.GetComponentInSlot("DC_01").CurrentContext.TryGetValue("type.type", out laser);
			Assert.Equal("MOD_WEA_LASER_01", laser);
			Assert.Null(turret.GetComponentInSlot("DC_00"));

			// the refit's minute passes: the process ends in the model, the turret keeps the laser
			FrameLoop.RunFrame(60f);
			// the lasers researched at once, as the research dialog's instant orders them
			RootView.Inst.BaseComms.BuildVia("103", "RES_WEA_LASER_01", true);
			RootView.Inst.BaseComms.BuildVia("103", "RES_WEA_LASER_02", true);
			// 1.Equals compares the boxed context value without a cast, so a missing value or
			// another type fails rather than throws.
			Assert.True(Until(delegate { return 1.Equals(Lib.Engine.GameData.Context.Root["objects.RES_WEA_LASER_02.cur"]); }, WAIT), mGame.Log);
			view.OnContextMenuClick(turret, ContextMenuController.ContextButton.Manage);
			dialog = OpenDialog<ManageModuleV2Controller>(dialog, WAIT);
			Assert.True(Until(delegate { slots = dialog.GetComponentsInChildren<HullSlot>(); return slots.Length == 2 && slots[1].Occupied is ItemSlotTypeByContext && ((ItemSlotTypeByContext)slots[1].Occupied).Id == "MOD_WEA_LASER_01"; }, WAIT), "the turret's slot is empty when managed again");

			EditModuleController first = edit;
			// Managing again makes a second edit instance. The first one is skipped by reference.
			edit = (EditModuleController)view.Controller.AllObjects.Find(o => o is EditModuleController && o != first);
			Click(slots[0]);
			// Index 1 is laser 2, researched by now, which goes into DC_00, the slot just clicked.
			DoubleTap(dialog.transform.Find("TBar/Items/Grid").GetComponentsInChildren<ItemSlotTypeByContext>()[1]);
			Assert.True(Until(delegate { return edit.GetComponentInSlot("DC_00") != null; }, WAIT), mGame.Log);
			Assert.Contains("base: c " + edit.Id + " e,DC_00,MOD_WEA_LASER_02", mGame.Server.ReceivedMessages);
			Click(dialog.transform.Find("Instant").GetComponent<MultiStateButton>());
			// The instant refit leaves the turret idle with the laser already in place.
			Assert.True(Until(delegate { return Received("base: c " + edit.Id + " y,1") && turret.GetComponentInSlot("DC_00") != null && turret.GetCurrentStateTag() == "idle"; }, WAIT), mGame.Log);
			turret.GetComponentInSlot("DC_00").CurrentContext.TryGetValue("type.type", out laser);
			Assert.Equal("MOD_WEA_LASER_02", laser);
		}

		// The server's need-repair event ("v -1 r") has the base ask for its repair ("rs"): the store's answer opens the base
		// repair dialog, with the instant repair's cost. Its instant repair, bought from the store, repairs the base.
		[Fact]
		public void TheServersNeedRepairEventOpensTheBaseRepairDialog()
		{
			PopupPrefabs(mGame.Prefabs);
			mGame.BootToBase(WAIT);
			// Only the server's event is sent. The repair request "rs" comes from the base itself.
			mGame.Server.SendBaseMessage("v -1 r");
			Assert.True(Until(delegate { return Popup("BASE_DAMAGED") != null; }, WAIT), mGame.Log);
			Assert.True(Received("base: rs"));
			// The cost shown is taken from the store's answer.
			Assert.Equal(40, Lib.Engine.GameData.Context.Root["dialog.repairAll.cost"]);
			Assert.Equal(BaseController.BaseState.Damaged, RootView.Inst.BaseControl.CurrentBaseState);
			PopupButton(Popup("BASE_DAMAGED"), RootView.ID_INSTANT);
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.CurrentBaseState == BaseController.BaseState.Normal; }, WAIT), mGame.Log);
			// The instant repair goes out as "c 107 p,-1".
			Assert.True(Received("base: c 107 p,-1"));
		}

		// The context menu's upgrade: the lab is at its highest level, its dialog says so and offers no upgrade; the ore
		// mine's dialog offers the next level, and its upgrade button sends the upgrade, which the server starts. The
		// Instant of the mine's context menu (a tap on the mine) finishes it: the mine is at level 2 at once. The other
		// mine's instant upgrade ends at once.
		[Fact]
		public void UpgradeModuleDialogUpgradesTheOreMine()
		{
			UpgradePrefab();
			ContextMenuPrefab(mGame.Prefabs);
			BaseView view = mGame.BootToBase(WAIT);

			view.OnContextMenuClick(view.Controller.FindObj("103"), ContextMenuController.ContextButton.Upgrade);
			UpgradeModuleController lab = OpenDialog<UpgradeModuleController>(null, WAIT);
			// Lab 103 shows only the top-level part.
			Assert.True(lab.MaxUpgradeContainer.activeSelf && !lab.CanUpgradeContainer.activeSelf, "the lab offers an upgrade");
			Click(lab.transform.Find("Close").GetComponent<MultiStateButton>());
			ModuleController mine = (ModuleController)view.Controller.FindObj("134");
			view.OnContextMenuClick(mine, ContextMenuController.ContextButton.Upgrade);
			UpgradeModuleController upgrade = OpenDialog<UpgradeModuleController>(lab, WAIT);
			Assert.True(upgrade.CanUpgradeContainer.activeSelf && !upgrade.MaxUpgradeContainer.activeSelf, "the ore mine offers no upgrade");
			UILabel name = upgrade.transform.Find("Name").GetComponent<UILabel>();
			// The label binds "[type.upgradesTo.name] [type.upgradesTo.level]", so the next level
			// reads "Ore Mine 2".
			Assert.True(Until(delegate { return name.text == "Ore Mine 2"; }, WAIT), "the next level shown: '" + name.text + "'");

			Click(upgrade.CanUpgradeContainer.GetComponentInChildren<MultiStateButton>());
			Assert.True(Until(delegate { return mine.GetCurrentStateTag() == "upgrade"; }, WAIT), mGame.Log);
			Assert.Contains("base: c 134 u", mGame.Server.ReceivedMessages);
			// Starting the upgrade closes the dialog.
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<UpgradeModuleController>());

			MenuClick(view, mine, ContextMenuController.ContextButton.Instant);
			Assert.True(Until(delegate { return mine.GetCurrentStateTag() == "idle" && 2.Equals(mine.CurrentContext["type.level"]); }, WAIT), mGame.Log);
			ModuleController other = (ModuleController)view.Controller.FindObj("136");
			view.OnContextMenuClick(other, ContextMenuController.ContextButton.Upgrade);
			upgrade = OpenDialog<UpgradeModuleController>(upgrade, WAIT);
			Click(upgrade.CanUpgradeContainer.transform.Find("Instant").GetComponent<MultiStateButton>());
			// "u,1" is the instant upgrade. It leaves the mine idle at level 2 with no process to
			// finish.
			Assert.True(Until(delegate { return Received("base: c 136 u,1") && other.GetCurrentStateTag() == "idle" && 2.Equals(other.CurrentContext["type.level"]); }, WAIT), mGame.Log);
		}

		// The upgrade dialog's recycle asks the server for the module's recycle data; its answer opens the recycle dialog,
		// whose recycle recycles the ore mine. The repair yard's refund overflows the ore storage: the refund warning comes
		// first, and proceed recycles it.
		[Fact]
		public void RecycleModuleDialogRecyclesModulesAfterTheRefundWarning()
		{
			UpgradePrefab();
			RecyclePrefab();
			PopupPrefabs(mGame.Prefabs, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
			BaseView view = mGame.BootToBase(WAIT);

			RecycleModuleController recycle = OpenRecycle(view, "134", null);
			Click(recycle.transform.Find("Recycle").GetComponent<MultiStateButton>());
			Assert.True(Until(delegate { return Received("base: c 134 r"); }, WAIT), mGame.Log);
			// The ore mine's refund fits the storage: it is recycled with no warning.
			Assert.Null(view.Controller.FindObj("134"));
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>());

			recycle = OpenRecycle(view, "102", recycle);
			Click(recycle.transform.Find("Recycle").GetComponent<MultiStateButton>());
			// The repair yard's refund overflows the storage, so the recycle waits on the warning.
			GenericPopupDialogController warning = NextPopup(null);
			Assert.Same(warning, UIManager.Inst.GetDialogPackageWithTag(RootView.Inst.GetGenericPopupTag("scraprefundloss")).Dialog);
			Assert.False(Received("base: c 102 r"));
			PopupButton(warning, "ok");
			Assert.True(Until(delegate { return Received("base: c 102 r"); }, WAIT), mGame.Log);
			Assert.Null(view.Controller.FindObj("102"));
		}

		// The Cancel of a working module's context menu (opened by a tap on the module; before its work starts where the
		// server's time passes fast) asks first. The lab researches (as the research dialog starts it): no keeps the research;
		// yes cancels it, with the full refund while its minute lasts, and its end never comes. The ore mine upgrades (as the
		// upgrade dialog starts it): a minute later, its cancel says there is no refund any more. The turret's refit (its edit
		// instance's build) is cancelled as the server asks: confirmed, it ends, and the laser it was to fit never comes. So
		// is the ship factory's build of a Rancor, whose ship is never made.
		[Fact]
		public void CancelProcessDialogCancelsTheResearchAndTheUpgrade()
		{
			CancelPopupPrefab(mGame.Prefabs);
			PopupPrefabs(mGame.Prefabs);
			ContextMenuPrefab(mGame.Prefabs);
			BaseView view = mGame.BootToBase(WAIT);
			// the server's five minutes pass in half a second
			mGame.Server.Options.AnswerDelayScale = 1.0 / 600;
			ModuleController lab = (ModuleController)view.Controller.FindObj("103");
			ModuleController mine = (ModuleController)view.Controller.FindObj("134");
			// The menu is opened before the research starts. MenuClick then finds it already on
			// the lab and does not tap again.
			Tap(view, lab);
			RootView.Inst.BaseComms.BuildVia("103", "RES_WEA_LASER_01", false);
			Assert.True(Until(delegate { return lab.GetCurrentStateTag() == "research"; }, WAIT), mGame.Log);

			MenuClick(view, lab, ContextMenuController.ContextButton.Cancel);
			CancelProcessConfirmationDialogController dialog = (CancelProcessConfirmationDialogController)NextPopup(null);
			// Within the research's first minute, the full refund is offered.
			Assert.True(dialog.RefundContainer.activeSelf && !dialog.NoRefundContainer.activeSelf, "no full refund offered");
			PopupButton(dialog, "no");
			MenuClick(view, lab, ContextMenuController.ContextButton.Cancel);
			dialog = (CancelProcessConfirmationDialogController)NextPopup(dialog);
			Assert.Equal("research", lab.GetCurrentStateTag());
			// "no" sends no cancel.
			Assert.DoesNotContain("base: c 103 c,research", mGame.Server.ReceivedMessages);
			PopupButton(dialog, "yes");
			Assert.True(Until(delegate { return lab.GetCurrentStateTag() == "idle"; }, WAIT), mGame.Log);
			Assert.Contains("base: c 103 c,research", mGame.Server.ReceivedMessages);
			// These frames give a research that was not really cancelled the time to end.
			Frames(30);
			Assert.False(1.Equals(Lib.Engine.GameData.Context.Root["objects.RES_WEA_LASER_01.cur"]), "the cancelled research ended");

			Tap(view, mine);
			RootView.Inst.BaseComms.Upgrade("134", false);
			Assert.True(Until(delegate { return mine.GetCurrentStateTag() == "upgrade"; }, WAIT), mGame.Log);
			// a minute passes
			FrameLoop.RunFrame(61f);
			MenuClick(view, mine, ContextMenuController.ContextButton.Cancel);
			dialog = (CancelProcessConfirmationDialogController)NextPopup(dialog);
			Assert.True(dialog.NoRefundContainer.activeSelf && !dialog.RefundContainer.activeSelf, "a full refund offered after its time");
			PopupButton(dialog, "yes");
			Assert.True(Until(delegate { return mine.GetCurrentStateTag() == "idle"; }, WAIT), mGame.Log);
			Assert.Contains("base: c 134 c,upgrade", mGame.Server.ReceivedMessages);

			ModuleController turret = (ModuleController)view.Controller.FindObj("135");
			// The edit instance is made directly here, with no manage dialog.
			turret.EditModule();
			EditModuleController edit = null;
			Assert.True(Until(delegate { edit = view.Controller.FindFirstObj<EditModuleController>(); return edit != null; }, WAIT), mGame.Log);
			RootView.Inst.BaseComms.Equip(edit.Id, "DC_01", "MOD_WEA_LASER_01");
			Assert.True(Until(delegate { return edit.GetComponentInSlot("DC_01") != null; }, WAIT), mGame.Log);
			// the refit's minute in six seconds, the time to tap the turret
			mGame.Server.Options.AnswerDelayScale = 0.1;
			edit.RefitModule(false);
			Assert.True(Until(delegate { return turret.GetCurrentStateTag() == "concomp"; }, WAIT), mGame.Log);
			MenuClick(view, turret, ContextMenuController.ContextButton.Cancel);
			// The refit's cancel asks with a generic popup, after the earlier cancel dialog.
			GenericPopupDialogController confirm = NextPopup(dialog);
			PopupButton(confirm, "yes");
			Assert.True(Until(delegate { return turret.GetCurrentStateTag() == "idle"; }, WAIT), mGame.Log);
			Assert.Contains("base: c 135 c,concomp", mGame.Server.ReceivedMessages);
			// past the refit's end
			Frames(180);
			Assert.Null(turret.GetComponentInSlot("DC_01"));

			// the build's ten minutes in a second
			mGame.Server.Options.AnswerDelayScale = 1.0 / 600;
			ModuleController factory = (ModuleController)view.Controller.FindObj("101");
			Tap(view, factory);
			EditHullController rancor = mGame.BuildRancor(WAIT);
			MenuClick(view, factory, ContextMenuController.ContextButton.Cancel);
			PopupButton(NextPopup(confirm), "yes");
			Assert.True(Until(delegate { return factory.GetCurrentStateTag() == "idle"; }, WAIT), mGame.Log);
			Assert.Contains("base: c 101 c,conship", mGame.Server.ReceivedMessages);
			// past the build's end (a second)
			Frames(60);
			// The cancelled build's ship still exists as an object, but it is not available.
			Assert.False(view.Controller.FindObj<BaseShipController>(rancor.Id).IsAvailableShip, "the cancelled build made its ship");
		}

		// The Instant of the ship factory's context menu, as it builds a Rancor, finishes the build: the ship is made at once.
		[Fact]
		public void TheShipFactorysMenuFinishesItsBuildNow()
		{
			ContextMenuPrefab(mGame.Prefabs);
			BaseView view = mGame.BootToBase(WAIT);
			ModuleController factory = (ModuleController)view.Controller.FindObj("101");
			EditHullController rancor = mGame.BuildRancor(WAIT);
			MenuClick(view, factory, ContextMenuController.ContextButton.Instant);
			Assert.True(Until(delegate { return factory.GetCurrentStateTag() == "idle" && view.Controller.FindObj<BaseShipController>(rancor.Id).IsAvailableShip; }, WAIT), mGame.Log);
			// "a,conship" finishes the build at once.
			Assert.True(Received("base: c 101 a,conship"));
		}

		/// <summary>
		/// Opens the recycle dialog through the upgrade dialog's Recycle button. previous keeps a
		/// recycle dialog from an earlier call from being returned.
		/// </summary>
		private RecycleModuleController OpenRecycle(BaseView view, string moduleId, RecycleModuleController previous)
		{
			view.OnContextMenuClick(view.Controller.FindObj(moduleId), ContextMenuController.ContextButton.Upgrade);
			// Any earlier upgrade dialog is closed by now, so no previous one is passed.
			UpgradeModuleController upgrade = OpenDialog<UpgradeModuleController>(null, WAIT);
			Click(upgrade.transform.Find("Recycle").GetComponent<MultiStateButton>());
			// the recycle dialog opens on the upgrade dialog's layer once that one is closed
			Assert.True(Until(delegate { return Received("base: c " + moduleId + " rd"); }, WAIT), mGame.Log);
			Click(upgrade.transform.Find("Close").GetComponent<MultiStateButton>());
			// The recycle dialog opens only after the upgrade dialog is closed.
			return OpenDialog<RecycleModuleController>(previous, WAIT);
		}

		// ---- the player's clicks, and what the server received ----

		// A double tap on an item of a list, as the InputManager hands it to the item under the finger.
		private static void DoubleTap(Item item)
		{
			((IEvent)item).OnInputChanged(11);
		}

		// A tap (the first finger) on the module, the view scrolled to it, which opens its context menu.
		private static void Tap(BaseView view, ModuleController module)
		{
			// The context menu exists only some frames after the boot.
			Assert.True(Until(delegate { return RootView.Inst.ContextMenu != null; }, WAIT), "no context menu");
			global::Game.Entity.Base.Module entity = view.Modules.Find(m => m.Controller == module);
			// The camera moves to the module so that its centre is on screen for the tap.
			view.ScrollCamera.LookAt(entity);
			// apart from an earlier tap (no double tap)
			Frames(15);
			InputSimulator.SetMousePosition(Camera.main.WorldToScreenPoint(entity.ModuleCenterPointFromGridPosition()));
			InputSimulator.PressMouseButton(0);
			// The button is held 2 frames, and the menu gets 3 frames to open on the module.
			Frames(2);
			InputSimulator.ReleaseMouseButton(0);
			Frames(3);
			Assert.True(RootView.Inst.ContextMenu.IsCurrentContextTarget(module), "no menu on " + module.Id);
		}

		// A click on a button of the module's context menu, opened by a tap on the module unless it is open there.
		private static void MenuClick(BaseView view, ModuleController module, ContextMenuController.ContextButton type)
		{
			// The tap is skipped when the menu is already on this module.
			if (RootView.Inst.ContextMenu == null || !RootView.Inst.ContextMenu.IsCurrentContextTarget(module))
			{
				Tap(view, module);
			}
			// The menu's buttons are found by the button type's enum name.
			Click(MenuButton(RootView.Inst.ContextMenu, type.ToString()));
		}

		private bool Received(string message)
		{
			// Only an exact match counts, not a prefix.
			return Array.IndexOf(mGame.Server.ReceivedMessages, message) >= 0;
		}

		// The generic popup that opens after previous, once its buttons are in.
		private static GenericPopupDialogController NextPopup(GenericPopupDialogController previous)
		{
			GenericPopupDialogController popup = null;
			Assert.True(Until(delegate
			{
				popup = UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>();
				// A popup counts only once it differs from previous and its button table has
				// children, so PopupButton can find the buttons.
				return popup != null && popup != previous && popup.enabled == false && popup.transform.Find("Buttons/Table").childCount > 0;
			}, WAIT), "no popup");
			return popup;
		}

		private static void PopupButton(GenericPopupDialogController popup, string id)
		{
			// Buttons are found by their id, which is the child's name under Buttons/Table.
			Transform button = popup.transform.Find("Buttons/Table/" + id);
			Assert.True(button != null, "no button " + id);
			Click(button.GetComponent<MultiStateButton>());
		}

		// ---- the prefabs, as they hold the widgets their controllers read ----

		// UpgradeModuleDialog.prefab: the module's name, the next level's (or the top level's) part with its cost panel
		// and upgrade buttons, the stats and requirements tables, and the recycle button.
		private void UpgradePrefab()
		{
			GameObject root = Child(mGame.Prefabs, "UpgradeModuleDialog");
			root.AddComponent<UIPanel>();
			UpgradeModuleController dialog = root.AddComponent<UpgradeModuleController>();
			dialog.IsDismissable = true;
			dialog.mPathComponent = root.AddComponent<ContextPathComponent>();
			// The label text binds to the next level's name and level.
			Set(Child<ContextLabelComponent>(root, "Name"), "SourceText", "[type.upgradesTo.name] [type.upgradesTo.level]");
			dialog.mIconContainer = Child(root, "Icon");
			dialog.CanUpgradeContainer = Child(root, "CanUpgrade");
			dialog.MaxUpgradeContainer = Child(root, "MaxUpgrade");
			dialog.mCostPanel = Child<UpgradeCostPanel>(dialog.CanUpgradeContainer, "Costs");
			dialog.mCostPanel.mContextPath = dialog.mCostPanel.gameObject.AddComponent<ContextPathComponent>();
			dialog.mCostPanel.mParentDialog = dialog;
			// The upgrade buttons call the cost panel, not the dialog.
			Button(dialog.CanUpgradeContainer, "Upgrade", dialog.mCostPanel, "OnUpgradeClicked");
			Button(dialog.CanUpgradeContainer, "Instant", dialog.mCostPanel, "OnUpgradeInstantClicked");
			Button(root, "Recycle", dialog.mCostPanel, "OnRecycleClicked");
			Button(root, "Close", dialog, "OnCloseClicked");
			dialog.mStatsPanel = Child<UpgradeStatsPanel>(root, "Stats");
			dialog.mStatsPanel.mUpgradeStatsTable = Child<UITable>(dialog.mStatsPanel.gameObject, "Table");
			dialog.mReqsPanel = Child<UpgradeReqsPanel>(root, "Requirements");
			dialog.mReqsPanel.mUpgradeReqsTable = Child<UITable>(dialog.mReqsPanel.gameObject, "Table");
			Child<ContextLabelComponent>(dialog.mReqsPanel.mUpgradeReqsTable.gameObject, "Requirement");
			// Registered at the path the dialog is loaded from, so the controller finds this
			// object.
			Resources.AddAsset("UIAssets/Prefabs/UI/Dialogs/UpgradeModule/UpgradeModuleDialog.prefab", root);
		}

		// ManageModuleV2Dialog.prefab, with the parts it loads: the turret's slot group (Turret01.prefab, placeholders that
		// load the weapon slot prefab), the items, categories and tabs of its bar, and the build buttons.
		private void ManagePrefabs()
		{
			GameObject root = Child(mGame.Prefabs, "ManageModuleV2Dialog");
			root.AddComponent<UIPanel>();
			GameObject bar = Child(root, "TBar");
			DoubleTBarController tbar = bar.AddComponent<DoubleTBarController>();
			ManageModuleV2Controller dialog = root.AddComponent<ManageModuleV2Controller>();
			dialog.IsDismissable = true;
			dialog.IsFullscreen = true;
			// The dialog's private fields are set by name.
			Set(dialog, "mDoubleIController", tbar);
			ContextPathComponent buildPath = Child<ContextPathComponent>(root, "BuildPath");
			Set(dialog, "mBuildPathComponent", buildPath);
			ContextBindDispatchComponent changed = Child<ContextBindDispatchComponent>(buildPath.gameObject, "Changed");
			// A dynamic bind on [changed] tells the dialog when the edit has changes, which is
			// what enables the build.
			Set(changed, "BindString", "[changed]");
			Set(changed, "DynamicBind", true);
			Set(dialog, "mChangedListener", changed);
			Set(dialog, "mGetResourcesComponent", Child<GetResourcesComponent>(root, "GetResources"));
			Set(dialog, "mBuildButtons", new MultiStateButton[] { Button(root, "Build", dialog, "OnBuildPressed"), Button(root, "Instant", dialog, "OnInstantPressed") });

			GameObject categories = Child(bar, "Categories");
			categories.AddComponent<UIPanel>();
			categories.AddComponent<UIScrollView>();
			CategoryScrollerManager categoryScroller = categories.AddComponent<CategoryScrollerManager>();
			categoryScroller.mLayoutGrid = Child<UIGrid>(categories, "Grid");
			categoryScroller.mEnableWhenNoItems = new GameObject[0];
			categoryScroller.mDisableWhenNoItems = new GameObject[0];
			Set(tbar, "mCategoryScroller", categoryScroller);
			GameObject itemList = Child(bar, "Items");
			ItemScrollerManager itemScroller = itemList.AddComponent<ItemScrollerManager>();
			itemScroller.mLayoutGrid = Child<UIGrid>(itemList, "Grid");
			itemScroller.mScroller = itemList.AddComponent<UIScrollView>();
			itemScroller.mDialogManager = dialog;
			Set(tbar, "mItemScroller", itemScroller);
			TabManager tabs = Child<TabManager>(bar, "Tabs");
			tabs.mTabLayoutTable = Child<UITable>(tabs.gameObject, "Table");
			tabs.mCategoryScroller = categoryScroller;
			// One colour per category filter, sized by the enum's end marker.
			tabs.mCategoryColors = new Color[(int)TBarHelper.CATEGORY_FILTERS._LastDoNotUse];
			Set(tbar, "mTabManager", tabs);
			Set(tbar, "mTabCategoryLabel", Child<UILabel>(bar, "TabCategory"));
			Set(tbar, "mSlotGroupContainer", Child(bar, "SlotGroup"));
			ModuleSimpleSlotGroupManager slotGroups = Child<ModuleSimpleSlotGroupManager>(bar, "SlotGroupManager");
			slotGroups.mDialog = dialog;
			Set(tbar, "mSlotGroupManager", slotGroups);
			DetailsPanel details = Child<DetailsPanel>(bar, "Details");
			details.mContextPath = details.gameObject.AddComponent<ContextPathComponent>();
			details.mParentDialog = dialog;
			Set(tbar, "mDetailsPanelContext", details);
			TabGroupManager detailTabs = Child<TabGroupManager>(bar, "DetailTabs");
			detailTabs.mLayouGrid = detailTabs.gameObject.AddComponent<UIGrid>();
			detailTabs.mTabs = new Tab[] { DetailTab(detailTabs, "ship"), DetailTab(detailTabs, "item") };
			Set(tbar, "mDetailsPanelTabManager", detailTabs);
			Set(tbar, "mStatsList", Child<ModifiableStatsList>(bar, "Stats"));
			Set(tbar, "mStatsListPath", Child<ContextPathComponent>(bar, "StatsPath"));

			GameObject item = Child(mGame.Prefabs, "Item");
			item.AddComponent<UIWidget>();
			item.AddComponent<BoxCollider>();
			ItemSlotTypeByContext itemSlot = item.AddComponent<ItemSlotTypeByContext>();
			itemSlot.mContextPath = item.AddComponent<ContextPathComponent>();
			itemSlot.mAcceptableDropSlots = new TBarHelper.SLOT_TYPE[0];
			itemSlot.mIcon = Child<UISprite>(item, "Icon");
			itemSlot.mLabel = Child<UILabel>(item, "Label");
			Set(tbar, "mItemPrefab", item);
			GameObject category = Child(mGame.Prefabs, "Category");
			Category categoryButton = category.AddComponent<Category>();
			categoryButton.mLabel = Child<UILabel>(category, "Label");
			categoryButton.mButton = category.AddComponent<UIButton>();
			categoryButton.mContextPath = category.AddComponent<ContextPathComponent>();
			Set(tbar, "mCategoryPrefab", category);
			GameObject tab = Child(mGame.Prefabs, "Tab");
			CategoryFilterTab filterTab = tab.AddComponent<CategoryFilterTab>();
			filterTab.mButton = tab.AddComponent<UIButton>();
			filterTab.mLabel = Child<UILabel>(tab, "Label");
			filterTab.mSelectedImage = Child(tab, "Selected");
			Set(tbar, "mTabPrefab", tab);
			Resources.AddAsset("UIAssets/Prefabs/ManageModule/ManageModuleV2Dialog.prefab", root);

			GameObject group = Child(mGame.Prefabs, "Turret01");
			group.AddComponent<UIWidget>();
			ModuleSlotGroup slots = group.AddComponent<ModuleSlotGroup>();
			slots.mContextPath = group.AddComponent<ContextPathComponent>();
			slots.mSlots = new ItemSlot[0];
			// The slot group uses the same item prefab as the bar.
			slots.mItemPrefab = item;
			// Two DC placeholders, numbered 0 and 1, give the turret's slots DC_00 and DC_01.
			for (int i = 0; i < 2; i++)
			{
				PlaceHolderSlot placeholder = Child<PlaceHolderSlot>(group, "Placeholder" + i);
				placeholder.gameObject.AddComponent<UIWidget>();
				placeholder.mType = TBarHelper.SLOT_TYPE.DC;
				placeholder.mSlotNumber = i;
				placeholder.mContainer = slots;
			}
			Resources.AddAsset("UIAssets/Prefabs/ManageModule/Modules/Turret01.prefab", group);
			GameObject weaponSlot = Child(mGame.Prefabs, "WeaponSlot _DC");
			weaponSlot.AddComponent<UIWidget>();
			weaponSlot.AddComponent<BoxCollider>();
			HullSlot hullSlot = weaponSlot.AddComponent<HullSlot>();
			hullSlot.mType = TBarHelper.SLOT_TYPE.DC;
			hullSlot.mStretch = weaponSlot.AddComponent<UIStretch>();
			Button(weaponSlot, "Frame", null, null, "selected");
			// The path keeps the space in "WeaponSlot _DC".
			Resources.AddAsset("UIAssets/Prefabs/HullSlots/WeaponSlot _DC.prefab", weaponSlot);
		}

		private static Tab DetailTab(TabGroupManager manager, string id)
		{
			Tab tab = Child<Tab>(manager.gameObject, id);
			tab.mTabId = id;
			tab.mLabel = new UILabel[0];
			// The tab's button calls OnTabClicked, with a "selected" state.
			tab.mSelected = Button(tab.gameObject, "Button", tab, "OnTabClicked", "selected");
			return tab;
		}

		// RecycleDialog.prefab: the text on what the recycle gives back, recycle and cancel.
		private void RecyclePrefab()
		{
			GameObject root = Child(mGame.Prefabs, "RecycleDialog");
			root.AddComponent<UIPanel>();
			RecycleModuleController dialog = root.AddComponent<RecycleModuleController>();
			dialog.IsDismissable = true;
			dialog.RecycleInfoText = Child<ContextLabelComponent>(root, "Info");
			Button(root, "Recycle", dialog, "OnRecycleClicked");
			Button(root, "Cancel", dialog, "OnCancelClicked");
			Resources.AddAsset("UIAssets/Prefabs/UI/Dialogs/RecycleModule/RecycleDialog.prefab", root);
		}
	}
}
