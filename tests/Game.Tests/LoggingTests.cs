/*
 * Tests the logging library's path from a logger to its targets. The static constructor registers
 * one Collector in the process-wide target list before any test runs, the class's logger writes
 * lines, and Last picks the newest collected entry whose message holds a marker. Each marker, such
 * as "socket-7", is used once, so entries from the other test don't match.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Logging.Targets;
using Xunit;

namespace Game.Tests
{
	public class LoggingTests
	{
		// Targets are process-wide; this one keeps only the lines of this class's logger.
		private class Collector : ILogTarget
		{
			public readonly List<LogEntry> Entries = new List<LogEntry>();

			public void Write(LogEntry entry)
			{
				if (entry.LoggerName == typeof(LoggingTests).Name)
				{
					// Write can be called from more than one thread, and Last takes the same lock,
					// so FindLast never reads the list during an Add.
					lock (Entries)
					{
						Entries.Add(entry);
					}
				}
			}
		}

		private static readonly Collector Target = new Collector();
		private static readonly Logger log = Log.GetLoggerForClass(typeof(LoggingTests));

		static LoggingTests()
		{
			Log.AddTarget(Target);
		}

		private static LogEntry Last(string marker)
		{
			lock (Target.Entries)
			{
				return Target.Entries.FindLast(e => e.Message.Contains(marker));
			}
		}

		[Fact]
		public void LogLineReachesTheTargetWithItsArgumentsJoined()
		{
			log.Info("Loading: ", "game/Game.txt", " (", 42, ") ", null);

			LogEntry entry = Last("game/Game.txt");
			Assert.Equal(LogLevel.Info, entry.Level);
			// The arguments are joined with no separator added: 42 appears as its digits and the
			// trailing null as the text "null".
			Assert.Equal("Loading: game/Game.txt (42) null", entry.Message);
			Assert.EndsWith("INFO LoggingTests: Loading: game/Game.txt (42) null", entry.Line);
			Assert.False(entry.IsRemote);
		}

		// Remote lines are errors filed under a key; the crash-report target keeps error lines for the support form.
		[Fact]
		public void RemoteErrorsCarryTheirKeyAndAreKeptForSupport()
		{
			log.Remote("ERROR.GatewayConnection.OnConnectionError", "lost ", "socket-7");
			log.RemoteGameError("GATEWAY_FAILED_ALL_PORTS", "no ports ", "left-9");

			LogEntry remote = Last("socket-7");
			Assert.Equal(LogLevel.Error, remote.Level);
			Assert.Equal("ERROR.GatewayConnection.OnConnectionError", remote.RemoteKey);
			Assert.False(remote.IsGameError);
			LogEntry gameError = Last("left-9");
			Assert.Equal("no ports left-9", gameError.Message);
			Assert.True(gameError.IsGameError);

			Assert.EndsWith("ERROR LoggingTests: [ERROR.GatewayConnection.OnConnectionError] lost socket-7", remote.Line);

			// (a plain error line: remote ones would also be filed with the CrashReporter)
			log.Warn("warned support-2");
			log.Error("failed support-3");
			// The warning and the error go to this target directly; only the error line shows up
			// in its previous errors.
			HockeyAppLogTarget hockey = new HockeyAppLogTarget();
			hockey.Write(Last("support-2"));
			hockey.Write(Last("support-3"));
			Assert.DoesNotContain("support-2", HockeyAppLogTarget.GetPreviousErrors());
			Assert.Contains("ERROR LoggingTests: failed support-3", HockeyAppLogTarget.GetPreviousErrors());
		}
	}
}
