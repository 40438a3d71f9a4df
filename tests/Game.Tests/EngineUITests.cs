using System;
using System.Collections.Generic;
using System.Reflection;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The dialog queues as Game.InitUIManager builds them (DebugTools 0, SystemDialogs 2, WarningDialogs 40,
	// PrimaryDialogs 50, HUD 100...; a lower number is a higher priority).
	[Collection("Engine")]
	public class EngineUITests : IDisposable
	{
		/// <summary>
		/// Layer numbers as Game.InitUIManager sets them; 35 sits between the system and warning
		/// layers.
		/// </summary>
		private const int SYSTEM_DIALOGS = 2;
		private const int PRIORITY_WARNING_DIALOGS = 35;
		private const int WARNING_DIALOGS = 40;
		private const int PRIMARY_DIALOGS = 50;

		/// <summary>
		/// Game's static instance is set by reflection, since Game.Start does not run here.
		/// </summary>
		private static readonly FieldInfo sGameInst = typeof(global::Game.Game).GetField("mInst", BindingFlags.NonPublic | BindingFlags.Static);

		private List<string> mLoaded = new List<string>();

		public EngineUITests()
		{
			FrameLoop.Reset();
			Singleton<UIManager>.RecreateSingleton();
			// The scene's Game object: Game.Start's first step (mInst = this) and no more of the boot.
			global::Game.Game game = new GameObject("Game").AddComponent<global::Game.Game>();
			game.UIRoot = new GameObject("UIRoot");
			game.UILayers = new UILayerPanelData[0];
			sGameInst.SetValue(null, game);
			UIManager.Inst.Init(game.UIRoot);
			game.InitUIManager();
		}

		public void Dispose()
		{
			// Cleared so the next test in the collection does not find this test's Game.
			sGameInst.SetValue(null, null);
			// Recreated so this test's queued and open dialogs do not carry over.
			Singleton<UIManager>.RecreateSingleton();
			FrameLoop.Reset();
		}

		/// <summary>
		/// Static and only growing, so every prefab path across tests is unique.
		/// </summary>
		private static int sPrefabCount;

		// A dialog prefab, as the DataManager holds it once loaded (prefabs are engine assets; the repository has none).
		// Each gets its own path: the DataManager's cache outlives a test's objects.
		private static string Prefab(string name)
		{
			string path = "UIAssets/Prefabs/Test" + (++sPrefabCount) + "/" + name;
			GameObject prefab = new GameObject(name);
			prefab.AddComponent<DialogController>();
			typeof(DataManager).GetMethod("AddToCache", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(DataManager.Inst, new object[] { path.ToLower(), prefab });
			return path + ".prefab";
		}

		private void Queue(string tag, int layer)
		{
			Queue(tag, Prefab(tag), layer);
		}

		private void Queue(string tag, string path, int layer)
		{
			// The tag is logged when its dialog loads, so mLoaded holds the load order.
			UIManager.Inst.QueueDialog(tag, path, Call<GameObject>.Make(go => mLoaded.Add(tag)), layer);
		}

		private static DialogController Dialog(string tag)
		{
			DialogPackage package = UIManager.Inst.GetDialogPackageWithTag(tag);
			return package != null ? package.Dialog : null;
		}

		// As RootView's popups: a warning is open, so the store queued after it on the lower-priority layer waits;
		// when the warning closes the store opens.
		[Fact]
		public void LowerPriorityDialogWaitsAndOpensWhenTheOneAboveCloses()
		{
			Queue("warning", WARNING_DIALOGS);
			Queue("store", PRIMARY_DIALOGS);

			// A cached prefab opens within QueueDialog, with no frame run; the store is queued but
			// not loaded.
			Assert.Equal(new string[] { "warning" }, mLoaded);
			Assert.True(UIManager.Inst.DialogPackageWithTagExistsAndVisible("warning"));
			Assert.True(UIManager.Inst.DialogPackageWithTagExists("store"));
			Assert.False(UIManager.Inst.DialogPackageWithTagExistsAndVisible("store"));

			DialogController warning = Dialog("warning");
			warning.Close();

			Assert.Equal(new string[] { "warning", "store" }, mLoaded);
			Assert.False(UIManager.Inst.DialogPackageWithTagExists("warning"));
			Assert.True(UIManager.Inst.DialogPackageWithTagExistsAndVisible("store"));
			// An opened dialog is placed directly under the UI root.
			Assert.Same(UIManager.Inst.UIRoot, Dialog("store").transform.parent.gameObject);
		}

		// A system dialog (layer that hides lower dialogs) hides the open store while it shows and gives it back when it closes;
		// a dialog already queued under a tag on a user layer is not queued twice.
		[Fact]
		public void SystemDialogHidesTheDialogsBelowUntilItCloses()
		{
			Queue("store", PRIMARY_DIALOGS);
			// The same tag queued twice on a user layer loads once: mLoaded holds "store" once
			// below.
			Queue("store", PRIMARY_DIALOGS);
			DialogController store = Dialog("store");
			Assert.True(store.gameObject.activeInHierarchy);

			Queue("disconnected", SYSTEM_DIALOGS);
			Assert.Equal(new string[] { "store", "disconnected" }, mLoaded);
			Assert.False(store.gameObject.activeInHierarchy);
			Assert.False(UIManager.Inst.DialogPackageWithTagExistsAndVisible("store"));

			Dialog("disconnected").Close();
			Assert.True(store.gameObject.activeInHierarchy);
			Assert.True(UIManager.Inst.DialogPackageWithTagExistsAndVisible("store"));
			// Closing the system dialog shows the store again without loading it a second time.
			Assert.Equal(2, mLoaded.Count);
		}

		// As two fleets' "in combat" popups (RootView.AddPriorityErrorPopupDialog): the second is queued while the first's
		// prefab still loads (a prefab's first load ends in a later frame, the game's Registration.Update). The second goes in
		// front and opens; the first, open but not loaded, is hidden through its package, stays hidden once it loads, and
		// comes back when the second closes.
		[Fact]
		public void DialogQueuedWhileTheOneBehindLoadsHidesItOnceLoaded()
		{
			GameObject prefab = new GameObject("ErrorPopupDialog");
			prefab.AddComponent<DialogController>();
			string path = "UIAssets/Prefabs/Test" + (++sPrefabCount) + "/ErrorPopupDialog.prefab";
			// Added as a resource, not to the DataManager's cache, so its first load ends only in
			// a later Registration.Update.
			Resources.AddAsset(path, prefab);
			Queue("FleetInCombat200", path, PRIORITY_WARNING_DIALOGS);
			Queue("FleetInCombat201", path, PRIORITY_WARNING_DIALOGS);
			// Neither dialog has loaded right after queueing.
			Assert.Empty(mLoaded);

			// At most 5 updates; the count check below fails if either load does not end.
			for (int frame = 0; frame < 5 && mLoaded.Count < 2; frame++)
			{
				global::Game.Registration.Update();
			}
			Assert.Equal(2, mLoaded.Count);
			Assert.True(UIManager.Inst.DialogPackageWithTagExistsAndVisible("FleetInCombat201"));
			DialogController first = Dialog("FleetInCombat200");
			Assert.False(first.gameObject.activeInHierarchy);
			Assert.False(UIManager.Inst.DialogPackageWithTagExistsAndVisible("FleetInCombat200"));

			Dialog("FleetInCombat201").Close();
			Assert.True(first.gameObject.activeInHierarchy);
			Assert.True(UIManager.Inst.DialogPackageWithTagExistsAndVisible("FleetInCombat200"));
		}
	}
}
