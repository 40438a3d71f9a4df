using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The base model as the game builds it: Game.InitialiseGameCore creates the comms, RootView and its BaseController
	// (with FleetManager); the server's base messages go in through Game.DispatchBase, as BaseGatewayConnection hands them on.
	[Collection("Engine")]
	public class BaseModelTests : IDisposable
	{
		/// <summary>
		/// Found by name through reflection, so renaming TimeManager or its public static Update
		/// breaks every test of this class when the class loads.
		/// </summary>
		private static readonly MethodInfo sTimeManagerUpdate =
			typeof(Scheduler).Assembly.GetType("Lib.Core.Utils.TimeManager").GetMethod("Update", BindingFlags.Public | BindingFlags.Static);

		private global::Game.Game mGame;

		public BaseModelTests()
		{
			FrameLoop.Reset();
			if (Resources.RootPath == null)
			{
				// built outside the repository (--artifacts-path): the data files are beside this source tree
				Resources.RootPath = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "Resources"));
			}
			// The clock is brought up once before Config and the game core start, in the same way
			// that Frame brings it up on each frame.
			sTimeManagerUpdate.Invoke(null, null);
			Config.Inst.Init();

			GameObject go = new GameObject("Game");
			mGame = go.AddComponent<global::Game.Game>();
			mGame.LoadingScreen = go.AddComponent<LoadingScreen>();
			// the scene's Game object as far as Game.Awake; its Start (the whole boot) and Update are not run by the frame loop
			mGame.enabled = false;
			mGame.LoadingScreen.enabled = false;
			// The private static mInst is set to this component by reflection, so code that
			// reaches the game through it finds this one. Renaming the field breaks every test
			// here.
			typeof(global::Game.Game).GetField("mInst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, mGame);
			mGame.InitialiseGameCore();
			// This reads the private mGameState, so it must come after InitialiseGameCore.
			UiScene.LoadGameData((GameState)typeof(global::Game.Game).GetField("mGameState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mGame));
		}

		public void Dispose()
		{
			// Tests of the Engine collection run one after another and share these singletons and
			// context paths. Each is rebuilt or cleared here so that the next test starts with no
			// base objects.
			RootView.RecreateSingleton();
			FleetManager.RecreateSingleton();
			ScriptManager.RecreateSingleton();
			Scheduler.RecreateSingleton();
			Context.Root.ClearData(BaseController.INSTANCE_CONTEXT_PATH);
			Context.Root.ClearData(BaseController.BUILD_QUEUE);
			FrameLoop.Reset();
		}

		private static string SourceDirectory([CallerFilePath] string path = "")
		{
			return Path.GetDirectoryName(path);
		}

		// a message of the base service, split as BaseGatewayConnection splits it, into the game's dispatch
		private void Base(string msg)
		{
			// Repeated spaces give no empty arguments.
			mGame.DispatchBase(msg.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
		}

		// one frame as Game.Update drives the timers: the clock, TimeManager, then the Scheduler
		private static void Frame(float dt)
		{
			FrameLoop.RunFrame(dt);
			sTimeManagerUpdate.Invoke(null, null);
			Scheduler.Inst.Update();
		}

		private static BaseController Controller
		{
			get { return RootView.Inst.BaseControl; }
		}

		// "s", "i", "f" and "b" write an instance's property at instances.base.<id> (a type's at objects.<type>), typed by
		// the message, and the object's controller passes each one on to its listeners (as the HUD listens to PlayerInfo).
		[Fact]
		public void PropertyMessagesLandInContextAndReachController()
		{
			Base("t 7 PlayerInfo");
			BasePlayerInfoController info = Controller.PlayerInfo;
			Assert.NotNull(info);
			List<string> heard = new List<string>();
			// The listener is added after the "t" message, so only the property messages below are
			// heard.
			info.OnBaseProperty += delegate(string name, object value) { heard.Add(name + "=" + value + ":" + value.GetType().Name); };

			Base("s 7 name Ann_Lee");
			Base("i 7 level 4");
			Base("f 7 xp 12.5");
			Base("b 7 online 1");
			// The id is a type here, not an instance, so the value goes under objects and info
			// does not hear it.
			Base("i HUL_REB_DPS_MET_01 maxMass 40");

			Assert.Equal("Ann_Lee", (string)Context.Root["instances.base.7.name"]);
			Assert.Equal(4, (int)Context.Root["instances.base.7.level"]);
			Assert.Equal(12.5f, (float)Context.Root["instances.base.7.xp"]);
			Assert.Equal(1, (int)Context.Root["instances.base.7.online"]);
			Assert.Equal(40, (int)Context.Root["objects.HUL_REB_DPS_MET_01.maxMass"]);
			// The listener hears the properties in the order the messages came, each with the type
			// its letter gave.
			Assert.Equal(new string[] { "name=Ann_Lee:String", "level=4:Int32", "xp=12.5:Single", "online=1:Int32" }, heard);
			// The underscore of the stored name shows as a space.
			Assert.Equal("Ann Lee", info.PlayerNameForDisplay);
			Assert.Equal(4, info.PlayerLevel);
		}

		// "a <id> build <done> <duration> <paused>": the module's state machine goes from idle to building, with the build
		// queue showing it; when the build's process runs out on the Scheduler the module is idle again and the queue free.
		[Fact]
		public void ModuleGoesFromBuildingToIdleWhenItsProcessEnds()
		{
			Base("t 300 Turret01 0");
			ModuleController module = Controller.FindObj<ModuleController>("300");
			List<string> states = new List<string>();
			module.OnStateChanged += delegate(string tag) { states.Add(tag); };

			// The build has 0 done, a duration of 2 and is not paused.
			Base("a 300 build 0 2 0");
			Assert.Equal("build", module.GetCurrentStateTag());
			Assert.Equal("building", (string)module.CurrentContext["visstate"]);
			Assert.Equal("300", (string)Context.Root["buildqueues.build.buildingId"]);

			// After 1 of the 2 seconds it is still building. After 2.5 in all, the process has run
			// out.
			Frame(1f);
			Assert.Equal("build", module.GetCurrentStateTag());
			Frame(1.5f);

			Assert.Equal("idle", module.GetCurrentStateTag());
			Assert.Equal("normal", (string)module.CurrentContext["visstate"]);
			// The free queue holds an empty string, not null.
			Assert.Equal(string.Empty, (string)Context.Root["buildqueues.build.buildingId"]);
			// Each state is reported once: a state that is already current is not reported again.
			Assert.Equal(new string[] { "build", "idle" }, states);
		}

		// "e <fleet> <slot> <ship>" puts a ship in a fleet's slot: the ship is in that fleet (its fleetId, its link to the
		// fleet as the fleet dialogs read it); when the empty hull takes the slot back the ship is free again.
		[Fact]
		public void ShipJoinsAndLeavesFleet()
		{
			Base("t 20 Fleet");
			Base("t 21 HUL_REB_DPS_MET_01");
			Base("t 22 EmptyHull");
			BaseFleetController fleet = Controller.FindObj<BaseFleetController>("20");
			BaseShipController ship = Controller.FindObj<BaseShipController>("21");
			BaseShipController emptyHull = Controller.FindObj<BaseShipController>("22");
			// The EmptyHull instance is also the base's main object of its type.
			Assert.Same(emptyHull, Controller.GetMainBaseObject("EmptyHull"));
			List<bool> free = new List<bool>();
			ship.OnSetInFleet += delegate(bool isFree) { free.Add(isFree); };

			Base("e 20 0 21");
			Assert.True(ship.IsInFleet);
			Assert.Equal(20, ship.FleetId);
			Assert.Equal(20, (int)Context.Root["instances.base.21.fleetId"]);
			// The raw value is the link path itself, not the fleet it points to.
			Assert.Equal(">/instances.base.20", ship.CurrentContext.GetRawValue("Fleet"));
			Assert.Same(ship, fleet.getFleetShips()[0]);

			Base("e 20 0 22");
			Assert.False(ship.IsInFleet);
			Assert.Equal(BaseShipController.NO_FLEET, (int)Context.Root["instances.base.21.fleetId"]);
			Assert.Null(ship.CurrentContext.GetRawValue("Fleet"));
			Assert.Same(emptyHull, fleet.getFleetShips()[0]);
			Assert.False(emptyHull.IsInFleet);
			// The events come in order: false when the ship joins the fleet, true when it leaves.
			Assert.Equal(new bool[] { false, true }, free);
		}

		// A blueprint (BLU_<item>) counts the pieces the server reports ("curPieces") against its type's "pieces": it is
		// complete, and says so once, when the last piece arrives.
		[Fact]
		public void BlueprintCompletesWithItsLastPiece()
		{
			Base("t 400 BLU_HUL_REB_ART_MET_04");
			BlueprintController blueprint = Controller.GetBlueprint("BLU_HUL_REB_ART_MET_04");
			List<string> completed = new List<string>();
			blueprint.OnBlueprintComplete += delegate(string type) { completed.Add(type); };

			Base("i 400 curPieces 2");
			Assert.False(blueprint.IsComplete);
			Assert.Empty(completed);

			// At 3 the count reaches the type's pieces. At 4 the event does not fire again.
			Base("i 400 curPieces 3");
			Assert.True(blueprint.IsComplete);
			Base("i 400 curPieces 4");
			Assert.Equal(new string[] { "BLU_HUL_REB_ART_MET_04" }, completed);
		}
	}
}
