using System.Collections.Generic;
using System.Reflection;
using Lib.Core.Process;
using Lib.Engine.Event;
using UnityEngine;
using Xunit;
using EventProcess = Lib.Engine.Event.Process;

namespace Game.Tests
{
	[Collection("Engine")]
	public class EngineSchedulerTests : System.IDisposable
	{
		/// <summary>
		/// TimeManager is reached by name through the Scheduler's assembly; its static Update runs
		/// as Game.Update runs it.
		/// </summary>
		private static readonly MethodInfo sTimeManagerUpdate =
			typeof(Scheduler).Assembly.GetType("Lib.Core.Utils.TimeManager").GetMethod("Update", BindingFlags.Public | BindingFlags.Static);

		private class Listener : Disposable
		{
			public List<string> Calls = new List<string>();

			public void On(string what)
			{
				// Each call is logged as "what@frame", with frame as the count of Frame calls.
				Calls.Add(what + "@" + sFrame);
			}
		}

		private static int sFrame;

		public EngineSchedulerTests()
		{
			sFrame = 0;
			FrameLoop.Reset();
			// One TimeManager update after the reset, so the first Frame measures from the reset
			// clock.
			sTimeManagerUpdate.Invoke(null, null);
		}

		public void Dispose()
		{
			FrameLoop.Reset();
		}

		// One frame as Game.Update drives it: the clock, TimeManager, then the Scheduler.
		private static void Frame(float dt)
		{
			sFrame++;
			FrameLoop.RunFrame(dt);
			sTimeManagerUpdate.Invoke(null, null);
			Scheduler.Inst.Update();
		}

		// As the gateway/base keep-alives (RepeatingProcess) and a module's build timer (Process): the repeating one fires
		// at every interval, the timed one at its end; once unregistered neither fires again.
		[Fact]
		public void RepeatingAndTimedProcessesRunAtTheirTimesAndStopWhenUnregistered()
		{
			Listener listener = new Listener();
			RepeatingProcess ping = new RepeatingProcess(Call.Make<string>(listener.On, "ping"), 1.0f);
			EventProcess build = new EventProcess();
			build.Init(Call.Make<string>(listener.On, "build"), 1.5f, 0f);
			EventProcess upgrade = new EventProcess();
			upgrade.Init(Call.Make<string>(listener.On, "upgrade"), 3.0f, 0f);
			Scheduler.Inst.Register(ping);
			Scheduler.Inst.Register(build);
			Scheduler.Inst.Register(upgrade);

			for (int i = 0; i < 4; i++)
			{
				Frame(0.5f);	// 0.5 s each
			}
			// With 0.5 s frames, ping (every 1.0 s) fires at frames 2 and 4 and build (1.5 s) at
			// frame 3; upgrade (3.0 s) has not reached its end at 2.0 s.
			Assert.Equal(new string[] { "ping@2", "build@3", "ping@4" }, listener.Calls);
			// A timed process leaves the scheduler once it fires.
			Assert.False(Scheduler.Inst.IsRegistered(build));

			Scheduler.Inst.Unregister(ping);
			Scheduler.Inst.Unregister(upgrade);
			for (int i = 0; i < 6; i++)
			{
				Frame(0.5f);
			}
			// Six more frames reach 5.0 s, past upgrade's 3.0 s, yet nothing more is logged.
			Assert.Equal(3, listener.Calls.Count);
			Assert.False(Scheduler.Inst.IsRegistered(ping));
			Assert.False(Scheduler.Inst.IsRegistered(upgrade));
		}

		// As ProductionProcess resumes a build the server reports part done: only the rest of the time is left to run.
		[Fact]
		public void ProcessResumedPartDoneEndsAfterTheRemainingTime()
		{
			Listener listener = new Listener();
			EventProcess build = new EventProcess();
			// 0.75 of 4 s done leaves 1 s; after 0.5 s the progress is 0.75 + 0.5 / 4 = 0.875 with
			// 0.5 s left, and it fires at frame 2.
			build.Init(Call.Make<string>(listener.On, "build"), 4.0f, 0.75f);
			Scheduler.Inst.Register(build);

			Frame(0.5f);
			Assert.Equal(0.875f, build.Progress, 3);
			Assert.Equal(0.5f, build.Remaining, 3);
			Assert.Empty(listener.Calls);
			Frame(0.5f);
			Assert.Equal(new string[] { "build@2" }, listener.Calls);
		}
	}
}
