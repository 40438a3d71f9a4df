using System;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Entity.UI.UIManagement;
using Stubs.Server;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The game as the Player starts it (BootTests: StartFresh, Boot, Stop), for a test class that boots it: the stand-in
	// servers, the holder of the prefabs the test builds (inactive, as prefabs are until instantiated), the game's frames
	// and what the server received. The test class that starts it disposes it.
	internal sealed class BootedGame : IDisposable
	{
		public const float FRAME = 1f / 30f;

		public readonly StandInServer Server;
		public readonly GameObject Prefabs;

		public BootedGame()
		{
			Server = BootTests.StartFresh();
			Prefabs = new GameObject("Prefabs");
			// Children of an inactive holder are inactive in the hierarchy, so their components
			// don't start while the test builds them.
			Prefabs.SetActive(false);
		}

		public void Dispose()
		{
			BootTests.Stop(Server);
		}

		// A game object of a prefab, under the holder.
		public GameObject Prefab(string name)
		{
			return UiScene.Child(Prefabs, name);
		}

		// The Player's scene and frames until booted.
		public bool Boot(Func<bool> booted)
		{
			return BootTests.Boot(Server, booted);
		}

		// The boot to the base view, and the boot's What's new (the server has release notes; the test registers its
		// prefab) closed as the player closes it: until then it is over the HUD. frames: the wait for What's new.
		public BaseView BootToBase(int frames = 600)
		{
			Assert.True(Boot(BaseViewUp), "no base view; the server received: " + Log);
			CloseWhatsNew(frames);
			return (BaseView)RootView.Inst.CurrentView;
		}

		// The ship factory's build of a Rancor, ordered: the server's edit instance of the hull, accepted, and the factory at
		// work on it. frames: the wait for each.
		public EditHullController BuildRancor(int frames = 600)
		{
			RootView.Inst.BaseComms.EditInst("101", "300");
			EditHullController rancor = null;
			// The controller is kept from inside the condition, so the one found is the one
			// returned.
			Assert.True(Until(delegate { rancor = RootView.Inst.BaseControl.FindFirstObj<EditHullController>(); return rancor != null; }, frames), Log);
			RootView.Inst.BaseComms.Accept(rancor.Id, false);
			ModuleController factory = (ModuleController)RootView.Inst.BaseControl.FindObj("101");
			Assert.True(Until(delegate { return factory.GetCurrentStateTag() == "conship"; }, frames), Log);
			return rancor;
		}

		// The count of the messages the server received that start with prefix (and contain part).
		public int Count(string prefix, string part = "")
		{
			// An empty part matches every message, since Contains("") is always true.
			return Array.FindAll(Server.ReceivedMessages, m => m.StartsWith(prefix, StringComparison.Ordinal) && m.Contains(part)).Length;
		}

		public string Log
		{
			get { return string.Join(" | ", Server.ReceivedMessages); }
		}

		// The game's frames (1/30 s each, paced in real time) until condition, for frames at the most.
		public static bool Until(Func<bool> condition, int frames = 600)
		{
			// The default of 600 frames is 20 s of game time.
			return FrameLoop.RunUntil(condition, FRAME, frames, true);
		}

		// Runs the game's frames for a while.
		public static void Frames(int count)
		{
			FrameLoop.RunUntil(delegate { return false; }, FRAME, count, true);
		}

		// The device's back key (Escape), pressed and released.
		public static void BackKey()
		{
			InputSimulator.PressKey(KeyCode.Escape);
			// Two frames pass between press and release, so the game sees the key held in a frame
			// before it goes up.
			Frames(2);
			InputSimulator.ReleaseKey(KeyCode.Escape);
		}

		public static bool BaseViewUp()
		{
			return RootView.Inst.CurrentView is BaseView && !RootView.Inst.LoadingScreen.IsEnabled;
		}

		// What's new, closed as the player closes it once it opens.
		public static void CloseWhatsNew(int frames = 600)
		{
			// With no previous dialog, any open What's new counts. None within frames fails the
			// test.
			OpenDialog<WhatsNewController>(null, frames).Close();
		}

		// The generic popup of the message-box type tag (RootView's popup tag for it), while it is open.
		public static GenericPopupDialogController Popup(string tag)
		{
			DialogPackage package = UIManager.Inst.GetDialogPackageWithTag(RootView.Inst.GetGenericPopupTag(tag));
			// This is null when no dialog has that tag, or when its dialog is not a generic popup.
			return package == null ? null : package.Dialog as GenericPopupDialogController;
		}

		// The open dialog of type T, once it is another than previous.
		public static T OpenDialog<T>(T previous, int frames = 600) where T : DialogController
		{
			T dialog = null;
			// The previous dialog lets a caller wait for a new dialog of a type whose earlier one
			// may still be reported.
			Assert.True(Until(delegate { dialog = UIManager.Inst.GetOpenDialogOfType<T>(); return dialog != null && dialog != previous; }, frames), "no " + typeof(T).Name);
			return dialog;
		}
	}
}
