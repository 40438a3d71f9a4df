using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Lib.Core.Process;
using Lib.Engine.Event;
using UnityEngine;
using Xunit;
using EventProcess = Lib.Engine.Event.Process;

namespace Game.Tests
{
	[Collection("Engine")]
	public class ProcessTests : IDisposable
	{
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

		public ProcessTests()
		{
			FrameLoop.Reset();
			sTimeManagerUpdate.Invoke(null, null);
		}

		public void Dispose()
		{
			FrameLoop.Reset();
		}

		// One frame as Game.Update drives it: the clock, TimeManager, then the Scheduler.
		private static void Frame(float dt)
		{
			FrameLoop.RunFrame(dt);
			sTimeManagerUpdate.Invoke(null, null);
			Scheduler.Inst.Update();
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

			Assert.Empty(ran);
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
			planet.Dispose();
			background.Dispose();

			Assert.Equal(new string[] { "ready" }, done);
			Assert.DoesNotContain(MultiStageCallback.GetDebugInfo(), i => i.RootCallName == "MainGameInit");
		}
	}
}
