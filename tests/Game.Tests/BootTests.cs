using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Game.Controllers.Base;
using Game.Entity;
using Game.Entity.Base;
using Game.Visual;
using DataManager = Lib.Core.Data.DataManager;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Stubs.Player;
using Stubs.Server;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The start as `dotnet run --project stubs/Player` runs it: the Player's scene, the stand-in servers (here on free
	// ports) and frames; the game boots by itself from Game.Awake/Start to the base view.
	[Collection("Engine")]
	public class BootTests : IDisposable
	{
		/// <summary>
		/// One frame is 1/30 s; each call to RunUntil here advances by this step.
		/// </summary>
		private const float FRAME_TIME = 1f / 30f;
		private const int BOOT_SECONDS = 60;
		/// <summary>
		/// TimeManager is looked up by name in the game's assembly. If it is renamed, GetType
		/// returns null, the static initializer throws, and every test of the class fails.
		/// </summary>
		private static readonly System.Reflection.MethodInfo TIME_UPDATE = typeof(Scheduler).Assembly.GetType("Lib.Core.Utils.TimeManager").GetMethod("Update");

		// the errors the game logs (the boot's data readers log what they can't find or parse)
		private class ErrorLog : ILogTarget
		{
			public readonly List<string> Lines = new List<string>();

			public void Write(LogEntry entry)
			{
				// Only Error and above are kept. Warnings and lower never reach the list.
				if (entry.Level >= LogLevel.Error)
				{
					// The lock keeps Adds from threads that log at the same time from corrupting
					// the list.
					lock (Lines)
					{
						Lines.Add(entry.LoggerName + ": " + entry.Message);
					}
				}
			}
		}

		/// <summary>
		/// This is static, so it is one list for every test in the process. The test clears it just
		/// before its boot.
		/// </summary>
		private static readonly ErrorLog sErrors = new ErrorLog();

		private StandInServer mServer;

		static BootTests()
		{
			// A static constructor runs once, so the target is added to the log once and not again
			// for each test instance.
			Log.AddTarget(sErrors);
		}

		public BootTests()
		{
			// xUnit makes a new instance for each fact. Each fact therefore boots on fresh
			// singletons and its own servers, and Dispose stops them.
			mServer = StartFresh();
		}

		public void Dispose()
		{
			Stop(mServer);
		}

		// The game's singletons as a fresh process has them (the game boots once a process), and the stand-in servers.
		internal static StandInServer StartFresh()
		{
			FrameLoop.Reset();
			// the game's clock (TimeManager) takes the engine's clock going back to 0 before the game's first frame
			TIME_UPDATE.Invoke(null, null);
			// This is a static that an earlier test in the same process can leave set, so it is
			// cleared before the next boot.
			global::Game.Game.GameHasQuit = false;
			// A root path that is already set is kept. Only an unset one is derived from the
			// source tree.
			if (Resources.RootPath == null)
			{
				// built outside the repository (--artifacts-path): the data files are beside this source tree
				Resources.RootPath = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "Resources"));
			}
			RootView.RecreateSingleton();
			UIManager.RecreateSingleton();
			DataManager.RecreateSingleton();
			ExpressionManager.RecreateSingleton();
			DescrManager.RecreateSingleton();
			Singleton<Gfx>.RecreateSingleton();
			Singleton<InputManager>.RecreateSingleton();
			// (the fleets' combat clock, which the rate-game popup waits on, starts with the game)
			global::Game.Controllers.Managers.FleetManager.RecreateSingleton();
			// (the game data's object contexts take their values from a fixed store, which each load fills further)
			global::Game.ObjectContext.ResetStaticData();
			// (the analytics of an earlier test may hold its closed gateway)
			Singleton<Lib.Engine.Analytics.AnalyticsService>.RecreateSingleton();
			// (and the settings that an earlier test's player changed)
			Singleton<Lib.Engine.ClientSettings.ClientSettingsManager>.RecreateSingleton();
			// (and the sound channels and music, which played on the earlier test's scene)
			Singleton<Lib.Engine.Audio.AudioEngine>.RecreateSingleton();
			Singleton<Lib.Engine.Audio.MusicManager>.RecreateSingleton();
			return new StandInServer(new StandInServerOptions()).Start();
		}

		internal static void Stop(StandInServer server)
		{
			// The quit reaches the game while its scene still exists, before Reset clears the
			// scene.
			FrameLoop.SendApplicationQuit();
			FrameLoop.Reset();
			// The server is disposed after the quit, so the game can still talk to it while it
			// quits.
			server.Dispose();
			// These are recreated here too, so nothing of the closed game stays reachable through
			// them until the next StartFresh.
			RootView.RecreateSingleton();
			UIManager.RecreateSingleton();
			DataManager.RecreateSingleton();
		}

		// The Player's scene and frames until booted: the first frame runs Game.Awake and Start (the game reads its
		// settings), then the settings point at the test's servers.
		internal static bool Boot(StandInServer server, Func<bool> booted)
		{
			// The scene must exist before the first frame, since that frame runs Game.Awake and
			// Start on it.
			Scene.Build();
			FrameLoop.RunFrame(FRAME_TIME);
			global::Game.Config.Inst.SetMaintenanceURL(server.MaintenanceUrl);
			global::Game.Config.Inst.SetServerHosts("127.0.0.1", null, null);
			// Only the gateway port is given; CombatTests sets the combat port after the boot.
			global::Game.Config.Inst.SetServerPorts(server.GatewayPort.ToString(), null);
			// At most BOOT_SECONDS / FRAME_TIME = 60 × 30 = 1800 frames.
			return FrameLoop.RunUntil(booted, FRAME_TIME, (int)(BOOT_SECONDS / FRAME_TIME), true);
		}

		[Fact]
		public void BootReachesTheBaseViewWithTheModulesTheServerSent()
		{
			// This is read before the boot, from the same file the server answers "pi" from.
			Dictionary<string, Vector2> sent = ModulesSent();
			sErrors.Lines.Clear();
			bool booted = Boot(mServer, delegate
			{
				GameView view = RootView.Inst.CurrentView as GameView;
				// The module count must match and the loading screen must be down. A view with all
				// modules under the loading screen is not booted yet.
				return view != null && view.Modules.Count == sent.Count && !RootView.Inst.LoadingScreen.IsEnabled;
			});

			Assert.True(booted, "the base view did not come up; the server received: " + string.Join(" | ", mServer.ReceivedMessages));
			Assert.Equal(RootView.ViewType.Base, RootView.Inst.CurrentViewType);
			Assert.IsType<BaseView>(RootView.Inst.CurrentView);
			foreach (Module module in ((GameView)RootView.Inst.CurrentView).Modules)
			{
				ModuleController controller = module.BaseModuleControl;
				Assert.True(sent.ContainsKey(controller.Id), "a module the server did not send: " + controller.Id);
				Assert.Equal(sent[controller.Id], controller.GridPos);
				Assert.Equal(controller.Id, module.Id);
			}
			Assert.Contains("base: vb", mServer.ReceivedMessages);
			// the base is joined as the player the gateway authenticated
			Assert.Equal("base: c 2002", Array.Find(mServer.ReceivedMessages, m => m.StartsWith("base: c ")));
			Assert.Equal("2002", global::Game.Config.Inst.USER_ID);
			// nothing on the way logged an error (the game data's readers: the A/B setup, the power grid...), but the proxy
			// fleets' copy of their meta fleets' shared values, which reads "health" and "cargo", groups on a meta fleet
			// (the context logs reading a group as a value)
			Assert.Empty(sErrors.Lines.FindAll(l => l != "ContextNode: get value on a non-context name []"));

			// the base view's graphics from the game data: its background, the home planet's mesh, the power lines' shapes,
			// and the selection effect of a module that the player selects
			GameView baseView = (GameView)RootView.Inst.CurrentView;
			// These are private fields read by name. A renamed field fails here at run time, not
			// at build time.
			object backgrounds = UiScene.Get<object>(baseView, "mBackgrounds");
			object background = UiScene.Get<System.Collections.IList>(backgrounds, "Backgrounds")[0];
			Assert.NotNull(UiScene.Get<object>(background, "backgroundInstance"));
			Assert.NotNull(UiScene.Get<PlanetMesh>(baseView, "mMainPlanet").Root);
			Assert.Equal(0, UiScene.Get<int>(UiScene.Get<PowerGrid>(baseView, "mPowerGrid"), "mLoadingCount"));
			// The services file must place an Outpost module; otherwise Find returns null and the
			// next lines fail.
			Module outpost = baseView.Modules.Find(m => m.BaseModuleControl.Kind == "Outpost");
			// Selecting the module adds its selection effect, which is read as effects[0] right
			// after.
			baseView.SelectedEntity = outpost;
			List<Module.FxInstance> effects = UiScene.Get<List<Module.FxInstance>>(outpost, "mEffects");
			Assert.Equal(Module.FRIENDLY_SELECT_DESCRIPTOR, effects[0].name);
			Assert.NotNull(Gfx.Inst.FxManager.GetFxObjectInternalId(effects[0].id));

			// frames go on in the base view; the power distance that the server sends as the view loads links each module
			// to the outpost by a power line (its two ends)
			FrameLoop.RunUntil(delegate { return false; }, FRAME_TIME, 30, true);
			Assert.Equal(RootView.ViewType.Base, RootView.Inst.CurrentViewType);
			// Each module but the outpost has one line of two points. With 5 modules sent, that is
			// 2 × (5 − 1) = 8.
			Assert.Equal(2 * (sent.Count - 1), UiScene.Get<List<Vector2>>(UiScene.Get<PowerGrid>(baseView, "mPowerGrid"), "mPowerLines").Count);
		}

		/// <summary>
		/// The compiler fills path with this file's path; the "" default is never used by the
		/// callers here.
		/// </summary>
		private static string SourceDirectory([CallerFilePath] string path = "")
		{
			return Path.GetDirectoryName(path);
		}

		// The modules of the server's answer to "pi" in its data file: "p <id> <x> <y>" places one on the grid (the other
		// objects that "t <id> <type>" creates are not modules).
		private Dictionary<string, Vector2> ModulesSent()
		{
			Dictionary<string, Vector2> modules = new Dictionary<string, Vector2>();
			foreach (string line in File.ReadAllLines(mServer.Options.ServicesFile))
			{
				if (!line.StartsWith("base|pi|"))
				{
					continue;
				}
				// For example, "base|pi|p 101 3 4" gives the tokens p, 101, 3, 4 and places module
				// "101" at (3, 4).
				string[] tokens = line.Substring("base|pi|".Length).Split(' ');
				if (tokens[0] == "p")
				{
					// A repeated id keeps its last placement.
					modules[tokens[1]] = new Vector2(float.Parse(tokens[2]), float.Parse(tokens[3]));
				}
			}
			// With no modules the boot condition would compare counts of zero, so an empty set
			// fails here first.
			Assert.NotEmpty(modules);
			return modules;
		}
	}
}
