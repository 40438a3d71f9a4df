using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Game.UIControllers;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Event;
using UnityEngine;
using Xunit;
using EventProcess = Lib.Engine.Event.Process;

namespace Game.Tests
{
	/// <summary>
	/// Tests in this collection never run in parallel, because each resets the shared frame loop,
	/// singletons and the static Game instance.
	/// </summary>
	[Collection("Engine")]
	public class ProcessTests : IDisposable
	{
		/// <summary>
		/// TimeManager is reached by reflection and stepped by hand, since the tests drive frames
		/// themselves instead of letting Game.Update do it.
		/// </summary>
		private static readonly MethodInfo sTimeManagerUpdate =
			typeof(Scheduler).Assembly.GetType("Lib.Core.Utils.TimeManager").GetMethod("Update", BindingFlags.Public | BindingFlags.Static);

		private class Listener : Disposable
		{
			public List<string> Calls = new List<string>();

			public void OnTimer(string id, int retry)
			{
				Calls.Add(id + ":" + retry);
			}
		}

		private class ListenerBehaviour : MonoBehaviour
		{
			public List<string> Calls = new List<string>();

			public void OnTimer(string id, int retry)
			{
				Calls.Add(id + ":" + retry);
			}
		}

		// The lines of the game's own logger and of its error dialog (log targets are process-wide: added once).
		private class GameLog : ILogTarget
		{
			public readonly List<LogEntry> Entries = new List<LogEntry>();

			public void Write(LogEntry entry)
			{
				if (entry.LoggerName == "Game" || entry.LoggerName == "UserFacingErrorMessage")
				{
					lock (Entries)
					{
						Entries.Add(entry);
					}
				}
			}

			public List<string> Lines(Predicate<LogEntry> match)
			{
				lock (Entries)
				{
					return Entries.FindAll(match).ConvertAll(e => e.RemoteKey + "|" + e.Message);
				}
			}
		}

		/// <summary>
		/// Static because the target is added to a process-wide logger, so entries from every test
		/// collect here until a test clears them.
		/// </summary>
		private static readonly GameLog sGameLog = new GameLog();
		private global::Game.Game mGame;

		static ProcessTests()
		{
			Log.AddTarget(sGameLog);
		}

		public ProcessTests()
		{
			FrameLoop.Reset();
			sTimeManagerUpdate.Invoke(null, null);
		}

		public void Dispose()
		{
			if (mGame != null)
			{
				// what InitialiseGameCore made
				global::Game.Entity.RootView.RecreateSingleton();
				global::Game.Controllers.Managers.FleetManager.RecreateSingleton();
				Lib.Engine.Script.ScriptManager.RecreateSingleton();
				Scheduler.RecreateSingleton();
				// Cleared so the next test's NewGame, or a test without a game, does not see this
				// disposed Game.
				typeof(global::Game.Game).GetField("mInst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			}
			FrameLoop.Reset();
		}

		/// <summary>
		/// CallerFilePath is filled in at compile time, so this is where the source was built, not
		/// where the tests run.
		/// </summary>
		private static string SourceDirectory([CallerFilePath] string path = "")
		{
			return Path.GetDirectoryName(path);
		}

		// The scene's Game object as far as Game.Awake, with its core made as Game.Start makes it; the frame loop does not
		// run its Start (the whole boot) or Update.
		private global::Game.Game NewGame()
		{
			// RootPath is static, so it is set once and kept by later tests. It resolves to a
			// Resources folder two levels above this source file.
			if (Resources.RootPath == null)
			{
				Resources.RootPath = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "Resources"));
			}
			Config.Inst.Init();
			ThreadManager.Inst.Init();
			GameObject go = new GameObject("Game");
			mGame = go.AddComponent<global::Game.Game>();
			mGame.LoadingScreen = go.AddComponent<LoadingScreen>();
			mGame.enabled = false;
			mGame.LoadingScreen.enabled = false;
			// Set by reflection before InitialiseGameCore, as Awake would set it.
			typeof(global::Game.Game).GetField("mInst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, mGame);
			mGame.InitialiseGameCore();
			return mGame;
		}

		// One frame as Game.Update drives it: the clock, TimeManager, then the Scheduler.
		private static void Frame(float dt)
		{
			FrameLoop.RunFrame(dt);
			sTimeManagerUpdate.Invoke(null, null);
			Scheduler.Inst.Update();
		}

		// Frames of a quarter second (game time advances at most Time.maximumDeltaTime a frame) for the given seconds, each
		// running the work posted to the main thread as Game.Update does.
		private static void Frames(float seconds)
		{
			// Runs ceil(seconds / 0.25) frames. Quarter steps are exact in binary floating point,
			// so the count does not drift: 1.5 gives 6 frames.
			for (float t = 0f; t < seconds; t += 0.25f)
			{
				FrameLoop.RunFrame(0.25f);
				ThreadManager.Inst.UpdateMainThread();
			}
		}

		private static EventProcess Schedule(Call call, float duration)
		{
			EventProcess process = new EventProcess();
			process.Init(call, duration, 0f);
			Scheduler.Inst.Register(process);
			return process;
		}

		// As AchievementController's resend timer: a Call made with arguments runs when its process ends, with those arguments, once.
		[Fact]
		public void DeferredCallRunsOnceWithItsArgumentsWhenDue()
		{
			Listener listener = new Listener();
			Schedule(Call.Make<string, int>(listener.OnTimer, "ach1", 2), 1.0f);

			Frame(0.5f);
			Assert.Empty(listener.Calls);
			// 0.5 + 0.6 = 1.1 passes the 1.0 duration, so the call fires on this frame and not
			// before.
			Frame(0.6f);
			Assert.Equal(new string[] { "ach1:2" }, listener.Calls);
			Frame(1.0f);
			Frame(1.0f);
			Assert.Single(listener.Calls);
		}

		[Theory]
		[InlineData("target disposed")]
		[InlineData("target destroyed")]
		[InlineData("process disposed")]
		public void DisposedDeferredCallNeverRuns(string how)
		{
			Listener listener = new Listener();
			ListenerBehaviour behaviour = new GameObject("listener").AddComponent<ListenerBehaviour>();
			bool onBehaviour = how == "target destroyed";
			Call call = onBehaviour
				? Call.Make<string, int>(behaviour.OnTimer, "x", 1)
				: Call.Make<string, int>(listener.OnTimer, "x", 1);
			EventProcess process = Schedule(call, 0.5f);

			// One frame runs before the disposal, and the two 1s frames afterwards pass the 0.5
			// duration well.
			Frame(0.1f);
			if (how == "target disposed")
			{
				listener.Dispose();
			}
			else if (onBehaviour)
			{
				UnityEngine.Object.Destroy(behaviour);
			}
			else
			{
				process.Dispose();
			}
			Frame(1f);
			Frame(1f);

			Assert.Empty(listener.Calls);
			Assert.Empty(behaviour.Calls);
			// Disposing only the process leaves the target alive, so the call must not report it
			// disposed.
			Assert.Equal(how != "process disposed", call.IsCallbackTargetDisposed());
		}

		// Work posted from another thread (socket callbacks) runs on the main thread, in order, at UpdateMainThread,
		// and a callback that throws does not stop the ones after it.
		[Fact]
		public void MainThreadQueueRunsPostedWorkOnTheMainThread()
		{
			ThreadManager.Inst.Init();
			int mainThread = Thread.CurrentThread.ManagedThreadId;
			List<string> ran = new List<string>();

			Thread worker = new Thread(() =>
			{
				ThreadManager.Inst.RunInMainThread(() => ran.Add("a" + (Thread.CurrentThread.ManagedThreadId == mainThread)));
				ThreadManager.Inst.RunInMainThread(() => { throw new InvalidOperationException("boom"); });
				ThreadManager.Inst.RunInMainThread(() => ran.Add("b" + (Thread.CurrentThread.ManagedThreadId == mainThread)));
			});
			worker.Start();
			worker.Join();

			// The worker has joined, so all three callbacks are queued and none has run yet.
			Assert.Empty(ran);
			// Two passes, so "b" is expected whether the queue runs it after the throw in the same
			// pass or in the next one.
			ThreadManager.Inst.UpdateMainThread();
			ThreadManager.Inst.UpdateMainThread();
			Assert.Equal(new string[] { "aTrue", "bTrue" }, ran);
		}

		// As Game.PostInit's "MainGameInit": the callback runs once, after the root's using-block and every child stage are done.
		[Fact]
		public void MultiStageCallbackCompletesOnlyAfterEveryStage()
		{
			List<string> done = new List<string>();
			MultiStageCallback background;
			MultiStageCallback planet;
			using (MultiStageCallback root = MultiStageCallback.Create<string>("MainGameInit", s => done.Add(s), "ready"))
			{
				background = root.CreateChildCall("OnBackgroundLoaded");
				planet = root.CreateChildCall("OnPlanetLoaded");
				background.Dispose();
			}
			Assert.Empty(done);
			// what the MainGameInit timeout logs: the stages still pending
			MultiStageCallback.MultiStageDebugInfo info = Array.Find(MultiStageCallback.GetDebugInfo(), i => i.RootCallName == "MainGameInit");
			Assert.Equal(new string[] { "OnPlanetLoaded" }, info.Children);

			planet.Dispose();
			// Repeated disposal of a finished stage must neither fire the callback again nor leave
			// the root pending.
			planet.Dispose();
			background.Dispose();

			Assert.Equal(new string[] { "ready" }, done);
			Assert.DoesNotContain(MultiStageCallback.GetDebugInfo(), i => i.RootCallName == "MainGameInit");
		}

		// Game.PostInit arms CallbackDelay(OnElapsed_MultiStageCallbackTimerFor_MainGameInit, MSC_MainGameInit_Timeout) as it
		// creates "MainGameInit" (PostInit itself needs the whole boot). If the stages are not all done when it runs out, the
		// first time the game reloads (OnCommsDisconnection starts disposing its comms, to reconnect); the next time it gives
		// up: the player gets the error "pre_error" and the game does not reload again.
		[Fact]
		public void MainGameInitTimesOutFirstReloadingThenShowingAnError()
		{
			global::Game.Game game = NewGame();
			Type type = typeof(global::Game.Game);
			float timeout = (float)type.GetField("MSC_MainGameInit_Timeout", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			global::Game.Game.SimpleDelayedCallback onElapsed = (global::Game.Game.SimpleDelayedCallback)type
				.GetMethod("OnElapsed_MultiStageCallbackTimerFor_MainGameInit", BindingFlags.NonPublic | BindingFlags.Instance)
				.CreateDelegate(typeof(global::Game.Game.SimpleDelayedCallback), game);
			FieldInfo disposing = type.GetField("mDisposingState", BindingFlags.NonPublic | BindingFlags.Instance);
			lock (sGameLog.Entries)
			{
				// Cleared under the same lock Write and Lines take, so the Single assertions below
				// count only this test's lines.
				sGameLog.Entries.Clear();
			}

			game.StartDelayedCallback(onElapsed, timeout);
			// Stays under the timeout: at most ceil((timeout - 1) / 0.25) frames of 0.25. The 6
			// frames after it then pass it by at least 0.5.
			Frames(timeout - 1f);
			// Compared as text so the test needs no access to the disposing-state type.
			Assert.Equal("None", disposing.GetValue(game).ToString());
			Frames(1.5f);
			Assert.Equal("Stage1_DisposeEntities", disposing.GetValue(game).ToString());
			Assert.Single(sGameLog.Lines(e => e.RemoteKey == "MultiStageCallback Timed out(FIRST TIME)"));

			// the reloaded game arms the timer again
			game.StartDelayedCallback(onElapsed, timeout);
			Frames(timeout + 1f);
			Assert.Single(sGameLog.Lines(e => e.RemoteKey == "MultiStageCallback Timed out"));
			Assert.Single(sGameLog.Lines(e => e.Message == "Show Message: pre_error"));
			Assert.Single(sGameLog.Lines(e => e.Message.StartsWith("OnCommsDisconnect: MainGameInit MSC Timed Out")));
		}
	}
}
