using System;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.RecycleModuleDialog;
using Game.UIControllers.UpgradeModuleDialog;
using Game.UIControllers.UpgradeModuleDialog.Components;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Stubs.Server;
using UnityEngine;
using Xunit;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The base's module dialogs from their entries, in the game booted as the Player boots it (BootTests) to the base
	// view with the server's base (stubs/Server/data/services.txt), the prefabs they load built here as they hold them.
	[Collection("Engine")]
	public class ModuleDialogTests : IDisposable
	{
		private const float FRAME = 1f / 30f;

		private readonly StandInServer mServer;
		private readonly GameObject mPrefabs;

		public ModuleDialogTests()
		{
			mServer = BootTests.StartFresh();
			mPrefabs = new GameObject("Prefabs");
			mPrefabs.SetActive(false);
			WhatsNewPrefab(mPrefabs);
		}

		public void Dispose()
		{
			BootTests.Stop(mServer);
		}

		// The fleet manager's scrap asks the server for a ship's recycle data ("rd"); its answer opens the scrap
		// confirmation. Cancel keeps the ship; ok scraps one whose refund fits the storage. The other's refund overflows
		// the ore storage: the refund warning comes first, and proceed scraps it.
		[Fact]
		public void ScrapShipConfirmationScrapsShipsAfterTheRefundWarning()
		{
			PopupPrefabs(mPrefabs, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", "UIAssets/Prefabs/UI/Popups/ScrapShipConfirmationDialog.prefab");
			BaseView view = Boot();

			RootView.Inst.BaseComms.RecycleRequest("132");
			GenericPopupDialogController popup = NextPopup(null);
			PopupButton(popup, "cancel");
			Assert.NotNull(view.Controller.FindObj("132"));
			RootView.Inst.BaseComms.RecycleRequest("132");
			popup = NextPopup(popup);
			PopupButton(popup, "ok");
			Assert.True(Until(delegate { return Received("base: c 132 r"); }), Log());
			Assert.Null(view.Controller.FindObj("132"));

			RootView.Inst.BaseComms.RecycleRequest("133");
			popup = NextPopup(popup);
			PopupButton(popup, "ok");
			GenericPopupDialogController warning = NextPopup(popup);
			Assert.Same(warning, UIManager.Inst.GetDialogPackageWithTag(RootView.Inst.GetGenericPopupTag("scraprefundloss")).Dialog);
			Assert.False(Received("base: c 133 r"));
			PopupButton(warning, "ok");
			Assert.True(Until(delegate { return Received("base: c 133 r"); }), Log());
			Assert.Null(view.Controller.FindObj("133"));
		}

		// The context menu's upgrade: the lab is at its highest level, its dialog says so and offers no upgrade; the ore
		// mine's dialog offers the next level, and its upgrade button sends the upgrade, which the server starts.
		[Fact]
		public void UpgradeModuleDialogUpgradesTheOreMine()
		{
			UpgradeModuleController dialog = UpgradePrefab();
			BaseView view = Boot();

			view.OnContextMenuClick(view.Controller.FindObj("103"), ContextMenuController.ContextButton.Upgrade);
			UpgradeModuleController lab = OpenDialog<UpgradeModuleController>(null);
			Assert.True(lab.MaxUpgradeContainer.activeSelf && !lab.CanUpgradeContainer.activeSelf, "the lab offers an upgrade");
			Click(lab.transform.Find("Close").GetComponent<MultiStateButton>());
			ModuleController mine = (ModuleController)view.Controller.FindObj("134");
			view.OnContextMenuClick(mine, ContextMenuController.ContextButton.Upgrade);
			UpgradeModuleController upgrade = OpenDialog<UpgradeModuleController>(lab);
			Assert.True(upgrade.CanUpgradeContainer.activeSelf && !upgrade.MaxUpgradeContainer.activeSelf, "the ore mine offers no upgrade");
			UILabel name = upgrade.transform.Find("Name").GetComponent<UILabel>();
			Assert.True(Until(delegate { return name.text == "Ore Mine 2"; }), "the next level shown: '" + name.text + "'");

			Click(upgrade.CanUpgradeContainer.GetComponentInChildren<MultiStateButton>());
			Assert.True(Until(delegate { return mine.GetCurrentStateTag() == "upgrade"; }), Log());
			Assert.Contains("base: c 134 u", mServer.ReceivedMessages);
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<UpgradeModuleController>());
		}

		// The upgrade dialog's recycle asks the server for the module's recycle data; its answer opens the recycle dialog,
		// whose recycle recycles the ore mine. The repair yard's refund overflows the ore storage: the refund warning comes
		// first, and proceed recycles it.
		[Fact]
		public void RecycleModuleDialogRecyclesModulesAfterTheRefundWarning()
		{
			UpgradePrefab();
			RecyclePrefab();
			PopupPrefabs(mPrefabs, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
			BaseView view = Boot();

			RecycleModuleController recycle = OpenRecycle(view, "134", null);
			Click(recycle.transform.Find("Recycle").GetComponent<MultiStateButton>());
			Assert.True(Until(delegate { return Received("base: c 134 r"); }), Log());
			Assert.Null(view.Controller.FindObj("134"));
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>());

			recycle = OpenRecycle(view, "102", recycle);
			Click(recycle.transform.Find("Recycle").GetComponent<MultiStateButton>());
			GenericPopupDialogController warning = NextPopup(null);
			Assert.Same(warning, UIManager.Inst.GetDialogPackageWithTag(RootView.Inst.GetGenericPopupTag("scraprefundloss")).Dialog);
			Assert.False(Received("base: c 102 r"));
			PopupButton(warning, "ok");
			Assert.True(Until(delegate { return Received("base: c 102 r"); }), Log());
			Assert.Null(view.Controller.FindObj("102"));
		}

		private RecycleModuleController OpenRecycle(BaseView view, string moduleId, RecycleModuleController previous)
		{
			view.OnContextMenuClick(view.Controller.FindObj(moduleId), ContextMenuController.ContextButton.Upgrade);
			UpgradeModuleController upgrade = OpenDialog<UpgradeModuleController>(null);
			Click(upgrade.transform.Find("Recycle").GetComponent<MultiStateButton>());
			// the recycle dialog opens on the upgrade dialog's layer once that one is closed
			Assert.True(Until(delegate { return Received("base: c " + moduleId + " rd"); }), Log());
			Click(upgrade.transform.Find("Close").GetComponent<MultiStateButton>());
			return OpenDialog<RecycleModuleController>(previous);
		}

		// ---- the start as the Player runs it, and the player's clicks ----

		private BaseView Boot()
		{
			Assert.True(BootTests.Boot(mServer, delegate { return RootView.Inst.CurrentView is BaseView && !RootView.Inst.LoadingScreen.IsEnabled; }), "no base view");
			// the boot's What's new is over the base until the player closes it
			WhatsNewController notes = null;
			Assert.True(Until(delegate { notes = UIManager.Inst.GetOpenDialogOfType<WhatsNewController>(); return notes != null; }), "no What's new");
			notes.Close();
			return (BaseView)RootView.Inst.CurrentView;
		}

		private static bool Until(Func<bool> condition)
		{
			return FrameLoop.RunUntil(condition, FRAME, 300, true);
		}

		private bool Received(string message)
		{
			return Array.IndexOf(mServer.ReceivedMessages, message) >= 0;
		}

		private string Log()
		{
			return string.Join(" | ", mServer.ReceivedMessages);
		}

		// The open dialog of type T, once it is another than previous.
		private static T OpenDialog<T>(T previous) where T : DialogController
		{
			T dialog = null;
			Assert.True(Until(delegate { dialog = UIManager.Inst.GetOpenDialogOfType<T>(); return dialog != null && dialog != previous; }), "no " + typeof(T).Name);
			return dialog;
		}

		// The generic popup that opens after previous, once its buttons are in.
		private static GenericPopupDialogController NextPopup(GenericPopupDialogController previous)
		{
			GenericPopupDialogController popup = null;
			Assert.True(Until(delegate
			{
				popup = UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>();
				return popup != null && popup != previous && popup.enabled == false && popup.transform.Find("Buttons/Table").childCount > 0;
			}), "no popup");
			return popup;
		}

		private static void PopupButton(GenericPopupDialogController popup, string id)
		{
			Transform button = popup.transform.Find("Buttons/Table/" + id);
			Assert.True(button != null, "no button " + id);
			Click(button.GetComponent<MultiStateButton>());
		}

		// ---- the prefabs, as they hold the widgets their controllers read ----

		// UpgradeModuleDialog.prefab: the module's name, the next level's (or the top level's) part with its cost panel
		// and upgrade buttons, the stats and requirements tables, and the recycle button.
		private UpgradeModuleController UpgradePrefab()
		{
			GameObject root = Child(mPrefabs, "UpgradeModuleDialog");
			root.AddComponent<UIPanel>();
			UpgradeModuleController dialog = root.AddComponent<UpgradeModuleController>();
			dialog.IsDismissable = true;
			dialog.mPathComponent = root.AddComponent<ContextPathComponent>();
			Set(Child<ContextLabelComponent>(root, "Name"), "SourceText", "[type.upgradesTo.name] [type.upgradesTo.level]");
			dialog.mIconContainer = Child(root, "Icon");
			dialog.CanUpgradeContainer = Child(root, "CanUpgrade");
			dialog.MaxUpgradeContainer = Child(root, "MaxUpgrade");
			dialog.mCostPanel = Child<UpgradeCostPanel>(dialog.CanUpgradeContainer, "Costs");
			dialog.mCostPanel.mContextPath = dialog.mCostPanel.gameObject.AddComponent<ContextPathComponent>();
			dialog.mCostPanel.mParentDialog = dialog;
			Button(dialog.CanUpgradeContainer, "Upgrade", dialog.mCostPanel, "OnUpgradeClicked");
			Button(dialog.CanUpgradeContainer, "Instant", dialog.mCostPanel, "OnUpgradeInstantClicked");
			Button(root, "Recycle", dialog.mCostPanel, "OnRecycleClicked");
			Button(root, "Close", dialog, "OnCloseClicked");
			dialog.mStatsPanel = Child<UpgradeStatsPanel>(root, "Stats");
			dialog.mStatsPanel.mUpgradeStatsTable = Child<UITable>(dialog.mStatsPanel.gameObject, "Table");
			dialog.mReqsPanel = Child<UpgradeReqsPanel>(root, "Requirements");
			dialog.mReqsPanel.mUpgradeReqsTable = Child<UITable>(dialog.mReqsPanel.gameObject, "Table");
			Child<ContextLabelComponent>(dialog.mReqsPanel.mUpgradeReqsTable.gameObject, "Requirement");
			Resources.AddAsset("UIAssets/Prefabs/UI/Dialogs/UpgradeModule/UpgradeModuleDialog.prefab", root);
			return dialog;
		}

		// RecycleDialog.prefab: the text on what the recycle gives back, recycle and cancel.
		private void RecyclePrefab()
		{
			GameObject root = Child(mPrefabs, "RecycleDialog");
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
