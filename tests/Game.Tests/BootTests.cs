using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Game.Controllers.Base;
using Game.Entity;
using Game.Entity.Base;
using DataManager = Lib.Core.Data.DataManager;
using Lib.Core.Utils;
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
		private const float FRAME_TIME = 1f / 30f;
		private const int BOOT_SECONDS = 60;

		private StandInServer mServer;

		public BootTests()
		{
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
			// (the analytics of an earlier test may hold its closed gateway)
			Singleton<Lib.Engine.Analytics.AnalyticsService>.RecreateSingleton();
			// the gateway gives another player id than the settings' (1001)
			StandInServerOptions options = new StandInServerOptions();
			options.PlayerId = "2002";
			return new StandInServer(options).Start();
		}

		internal static void Stop(StandInServer server)
		{
			FrameLoop.SendApplicationQuit();
			FrameLoop.Reset();
			server.Dispose();
			RootView.RecreateSingleton();
			UIManager.RecreateSingleton();
			DataManager.RecreateSingleton();
		}

		// The Player's scene and frames until booted: the first frame runs Game.Awake and Start (the game reads its
		// settings), then the settings point at the test's servers.
		internal static bool Boot(StandInServer server, Func<bool> booted)
		{
			Scene.Build();
			FrameLoop.RunFrame(FRAME_TIME);
			global::Game.Config.Inst.SetMaintenanceURL(server.MaintenanceUrl);
			global::Game.Config.Inst.SetServerHosts("127.0.0.1", null, null);
			global::Game.Config.Inst.SetServerPorts(server.GatewayPort.ToString(), null);
			return FrameLoop.RunUntil(booted, FRAME_TIME, (int)(BOOT_SECONDS / FRAME_TIME), true);
		}

		[Fact]
		public void BootReachesTheBaseViewWithTheModulesTheServerSent()
		{
			Dictionary<string, Vector2> sent = ModulesSent();
			bool booted = Boot(mServer, delegate
			{
				GameView view = RootView.Inst.CurrentView as GameView;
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

			// frames go on in the base view
			FrameLoop.RunUntil(delegate { return false; }, FRAME_TIME, 30, true);
			Assert.Equal(RootView.ViewType.Base, RootView.Inst.CurrentViewType);
		}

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
				string[] tokens = line.Substring("base|pi|".Length).Split(' ');
				if (tokens[0] == "p")
				{
					modules[tokens[1]] = new Vector2(float.Parse(tokens[2]), float.Parse(tokens[3]));
				}
			}
			Assert.NotEmpty(modules);
			return modules;
		}
	}
}
