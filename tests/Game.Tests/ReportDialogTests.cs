using System;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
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
			Assert.True(Until(delegate { return mServer.ReceivedMessages.Length > 0 && Array.IndexOf(mServer.ReceivedMessages, "base: c 300 r,rc42") >= 0; }), "the event was not marked read");
			Assert.Empty(Array.FindAll(mServer.ReceivedMessages, m => m.Contains("rc41")));
			Assert.NotNull(popup.transform.Find("Buttons/Table/ratenow"));
			Assert.NotNull(popup.transform.Find("Buttons/Table/remindlater"));

			Click(popup.transform.Find("Buttons/Table/nothanks"));
			Assert.True(Until(delegate { return Array.IndexOf(mServer.ReceivedMessages, "base: c 300 c") >= 0; }), "the tracker was not ended");
			Assert.Null(UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>());
		}

		private void BootToHud()
		{
			WhatsNewPrefab(mPrefabs);
			Assert.True(BootTests.Boot(mServer, delegate { return RootView.Inst.CurrentView is BaseView && !RootView.Inst.LoadingScreen.IsEnabled; }), "no base view");
			WhatsNewController notes = null;
			Assert.True(Until(delegate { notes = UIManager.Inst.GetOpenDialogOfType<WhatsNewController>(); return notes != null; }), "no What's new");
			notes.Close();
		}

		private static bool Until(Func<bool> condition)
		{
			return FrameLoop.RunUntil(condition, FRAME, 600, true);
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
