using System;
using System.Globalization;
using System.Reflection;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.WhatsNew;
using Game.UIControllers.Common.MultiStateButton;
using DataManager = Lib.Core.Data.DataManager;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;

namespace Game.Tests
{
	// The player's input in the Player's scene booted to the base view (BootTests.Boot): the tablet's touches (the
	// mouse's left button is the first finger) and its back key, through InputManager to the game camera and the view.
	[Collection("Engine")]
	public class SceneInputTests : IDisposable
	{
		private readonly BootedGame mGame;

		/// <summary>
		/// xUnit builds a new instance for each test, so every test boots its own BootedGame, and
		/// Dispose tears it down after that test.
		/// </summary>
		public SceneInputTests()
		{
			mGame = new BootedGame();
		}

		private void Boot()
		{
			Assert.True(mGame.Boot(delegate
			{
				// The loading screen must also be off: the view type turns Base before the screen
				// is lifted, and input reaches the camera only once the screen is gone.
				return RootView.Inst.CurrentViewType == RootView.ViewType.Base && !RootView.Inst.LoadingScreen.IsEnabled;
			}), "the base view did not come up");
		}

		public void Dispose()
		{
			mGame.Dispose();
		}

		// A drag moves the game camera against the drag (and the sound listener with it); two fingers spreading zoom in,
		// and a second later the zoom is saved on the server under the base view's setting.
		[Fact]
		public void ADragPansTheGameCameraAndAPinchZoomsItAndSavesTheZoom()
		{
			Boot();
			Transform camera = GameObject.Find("GameCamera").transform;
			ScrollCamera scroll = camera.GetComponent<ScrollCamera>();
			Vector3 start = camera.position;

			InputSimulator.SetMousePosition(new Vector3(600, 400, 0));
			// The press gets two frames of its own before the finger moves, so the first move
			// counts as a drag rather than part of the touch-down.
			InputSimulator.PressMouseButton(0);
			Frames(2);
			// Five steps of 30 px take the finger from 600 to 750, 150 px to the right, one frame
			// per step.
			for (int i = 1; i <= 5; i++)
			{
				InputSimulator.SetMousePosition(new Vector3(600 + 30 * i, 400, 0));
				Frames(1);
			}
			InputSimulator.ReleaseMouseButton(0);
			Frames(2);
			// The camera moves against the drag, so its x must fall by more than 100 for a 150 px
			// drag to the right.
			Assert.True(camera.position.x < start.x - 100f, "the camera did not pan: " + start + " -> " + camera.position);
			Frames(15);
			// the listener follows a frame behind, as the camera glides to a stop
			Assert.True(Vector2.Distance(camera.position, AudioEngine.Inst.ListenerPosition) < 10f, "the listener is at " + AudioEngine.Inst.ListenerPosition);

			float zoom = scroll.GetZoom();
			// Fingers 0 and 1 start 40 px apart (580 and 620). Three steps of 20 px outward each
			// end them 160 px apart (520 and 680).
			InputSimulator.SetMousePosition(new Vector3(580, 400, 0));
			InputSimulator.PressMouseButton(0);
			InputSimulator.SetFinger(1, new Vector2(620, 400));
			Frames(2);
			for (int i = 1; i <= 3; i++)
			{
				InputSimulator.SetMousePosition(new Vector3(580 - 20 * i, 400, 0));
				InputSimulator.SetFinger(1, new Vector2(620 + 20 * i, 400));
				Frames(1);
			}
			InputSimulator.ReleaseMouseButton(0);
			InputSimulator.LiftFinger(1);
			Frames(10);
			// A lower zoom value is closer in, so a spread must lower it.
			Assert.True(scroll.GetZoom() < zoom, "the pinch did not zoom in: " + zoom + " -> " + scroll.GetZoom());
			string prefix = "base: scs camera.basezoom,";
			Func<string, bool> isSave = delegate(string m) { return m.StartsWith(prefix, StringComparison.Ordinal); };
			Assert.True(Until(delegate { return Array.Exists(mGame.Server.ReceivedMessages, new Predicate<string>(isSave)); }, 60), mGame.Log);
			// The invariant culture parses the saved value with a dot decimal separator whatever
			// the machine's locale is. The saved zoom must be the new, lower one.
			Assert.True(float.Parse(Array.Find(mGame.Server.ReceivedMessages, new Predicate<string>(isSave)).Substring(prefix.Length), CultureInfo.InvariantCulture) < zoom);
		}

		// The device's back key (Escape) closes the open dialog first (the boot's What's new); in the base view with no
		// dialog open it asks whether to quit: the popup opens with its two buttons, and yes quits.
		[Fact]
		public void TheBackKeyOpensTheQuitPopup()
		{
			// The popup and the button are registered before the boot, so they are already in
			// Resources when the back key asks for them.
			GameObject prefabs = mGame.Prefabs;
			GameObject popup = UiScene.Child(prefabs, "GenericPopupDialog");
			popup.AddComponent<UIPanel>();
			GenericPopupDialogController controller = popup.AddComponent<GenericPopupDialogController>();
			controller.ButtonContainer = UiScene.Child(popup, "Buttons");
			UiScene.Child<UITable>(controller.ButtonContainer, "Table");
			UiScene.Child<UIAnchor>(controller.ButtonContainer, "Anchor");
			UiScene.Child<UIStretch>(controller.ButtonContainer, "Stretch");
			controller.HeaderLabel = UiScene.Child<UILabel>(popup, "Header");
			controller.ContentLabel = UiScene.Child<ContextLabelComponent>(popup, "Content");
			MultiStateButton blueButton = UiScene.Button(prefabs, "GenericBlueButton", null, null);
			SimpleButton button = blueButton.gameObject.AddComponent<SimpleButton>();
			button.PathComponent = blueButton.gameObject.AddComponent<ContextPathComponent>();
			button.Button = blueButton;
			Resources.AddAsset("UIAssets/Prefabs/UI/Popups/GenericPopupDialog", popup);
			Resources.AddAsset("UIAssets/Prefabs/GenericComponents/GenericBlueButton", button.gameObject);
			// the boot opens What's new (the server has release notes): the back key closes that dialog first
			UiScene.WhatsNewPrefab(prefabs);
			Boot();
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<WhatsNewController>() != null; }, 60), "What's new did not open");
			Assert.False(RootView.Inst.IsQuitGameVisible());

			BackKey();
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<WhatsNewController>() == null; }, 30), "What's new stayed open");
			Assert.False(RootView.Inst.IsQuitGameVisible());
			BackKey();
			GenericPopupDialogController opened = null;
			Assert.True(Until(delegate { opened = UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>(); return opened != null && RootView.Inst.IsQuitGameVisible(); }, 60), "the quit popup did not open");
			Assert.NotNull(opened.transform.Find("Buttons/Table/cancel"));
			// yes quits the game (half a second later, behind the loading screen)
			UiScene.Click(opened.transform.Find("Buttons/Table/yes"));
			// Right after the click the quit is still pending, because it comes only after the
			// delay.
			Assert.False(FrameLoop.QuitRequested);
			Assert.True(Until(delegate { return FrameLoop.QuitRequested; }, 60), "the game did not quit");
			Assert.True(RootView.Inst.LoadingScreen.IsEnabled);
		}
	}
}
