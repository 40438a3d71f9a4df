using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The game's static data as Game loads it (DISABLE_BINARY_GAME_STATE: the client config's list of data files and the
	// localisation), then the A/B split the base service sends ("abt"), from the data files in Data/GameState.
	[Collection("Engine")]
	public class GameStateTests : IDisposable
	{
		private global::Game.Game mGame;

		/// <summary>
		/// Runs once per test; Dispose undoes what it sets up, so each test in the "Engine"
		/// collection starts from the same state.
		/// </summary>
		public GameStateTests()
		{
			// Drops anything an earlier test left queued on the frame loop before this test builds
			// its objects.
			FrameLoop.Reset();
			// the data context as a fresh process has it (other tests load the game's data into it)
			Context.Init();
			// Only filled in when unset, so a root path already set for this run is kept.
			if (Resources.RootPath == null)
			{
				// built outside the repository (--artifacts-path): the data files are beside this source tree
				Resources.RootPath = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "Resources"));
			}
			Config.Inst.Init();
			GameObject go = new GameObject("Game");
			mGame = go.AddComponent<global::Game.Game>();
			mGame.LoadingScreen = go.AddComponent<LoadingScreen>();
			// the scene's Game object as far as Game.Awake; its Start (the whole boot) and Update are not run by the frame loop
			mGame.enabled = false;
			// Disabled like Game, so the frame loop never runs its updates either.
			mGame.LoadingScreen.enabled = false;
			// Game's instance field is private and set nowhere else in this setup, so it is
			// written here for code that reaches the game through it.
			typeof(global::Game.Game).GetField("mInst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, mGame);
			mGame.InitialiseGameCore();

			// the editor's way of reading data: files under the DataManager's base path
			Application.isPlaying = false;
			DataManager.RecreateSingleton();
			// The trailing "/" is needed because relative names such as
			// "config/load/ClientCfg.txt" are appended to this base path.
			DataManager.Inst.Init(Path.Combine(SourceDirectory(), "Data", "GameState") + "/");
		}

		public void Dispose()
		{
			// Puts back the playing flag and the singletons, and clears every data key the test
			// wrote, so tests that follow see none of this data.
			Application.isPlaying = true;
			DataManager.RecreateSingleton();
			RootView.RecreateSingleton();
			FleetManager.RecreateSingleton();
			ScriptManager.RecreateSingleton();
			Scheduler.RecreateSingleton();
			Context.Root.ClearData("objects.Mod_Lab");
			Context.Root.ClearData("objects.Mod_Dock");
			Context.Root.ClearData("s.gstest_lab");
			Context.Root.ClearData("config.ab");
			FrameLoop.Reset();
		}

		/// <summary>
		/// The compiler fills in this source file's path, so the result points at the source tree
		/// wherever the build output lies.
		/// </summary>
		private static string SourceDirectory([CallerFilePath] string path = "")
		{
			return Path.GetDirectoryName(path);
		}

		// Game.Update's data step, until the loads are done
		private static void PumpUntil(Func<bool> done)
		{
			// At most 20 data steps; if the loads are still not done, the assert fails instead of
			// looping forever.
			for (int i = 0; i < 20 && !done(); i++)
			{
				DataManager.Inst.Update();
			}
			Assert.True(done(), "data did not load");
		}

		[Fact]
		public void LoadsClientConfigAndLocalisationThenAppliesABOverride()
		{
			GameState gameState = (GameState)typeof(global::Game.Game).GetField("mGameState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mGame);
			bool loaded = false;
			// Both loads are registered as child calls inside the block; loaded is set only by the
			// parent's callback.
			using (MultiStageCallback gameStateLoad = MultiStageCallback.Create("GameStateLoad", delegate { loaded = true; }))
			{
				gameState.LoadObjectList("config/load/ClientCfg.txt", gameStateLoad.CreateChildCall("ClientCfg"));
				gameState.LoadLocaleData("config/localization/AllTextMaster.txt", gameStateLoad.CreateChildCall("AllTextMaster"));
			}
			PumpUntil(delegate { return loaded; });

			Assert.Equal(60, (int)Context.Root["objects.Mod_Lab.mass"]);
			Assert.Equal(80, (int)Context.Root["objects.Mod_Dock.mass"]);
			Assert.Equal(new string[] { "Mod_Lab", "Mod_Dock" }, gameState.ModuleList);
			Assert.Equal("Research Lab", Context.Root.Process("[/s.gstest_lab]"));

			// "abt <data splits> <other splits>": the data split picks the override file named in the client config
			mGame.DispatchBase(new string[] { "abt", "labMass:light", "hud:blue" });
			// The override loads asynchronously, so the data is pumped until the lab's mass moves
			// off its base value of 60.
			PumpUntil(delegate { return (int)Context.Root["objects.Mod_Lab.mass"] != 60; });

			Assert.Equal(45, (int)Context.Root["objects.Mod_Lab.mass"]);
			// The override file changes only Mod_Lab, so Mod_Dock keeps 80.
			Assert.Equal(80, (int)Context.Root["objects.Mod_Dock.mass"]);
			Assert.Equal("light", mGame.ABTestDataConfig["labMass"]);
			// The split not used for data still lands under config.ab.
			Assert.Equal("blue", (string)Context.Root["config.ab.hud"]);
		}
	}
}
