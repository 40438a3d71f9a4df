using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lib.Core.Logging
{
	// Entry point of logging: hands out one Logger per class and passes every line to the targets
	// (a ConsoleLogTarget from the start, others added with AddTarget).
	public static class Log
	{
		private static readonly object sLock = new object();
		private static List<ILogTarget> sTargets = new List<ILogTarget>() { new ConsoleLogTarget() };
		private static Dictionary<Type, Logger> sLoggers = new Dictionary<Type, Logger>();
		private static bool sTimestampIncluded;

		public static Logger GetLoggerForClass(Type type)
		{
			lock (sLock)
			{
				Logger logger;
				if (!sLoggers.TryGetValue(type, out logger))
				{
					logger = new Logger(type.Name);
					sLoggers.Add(type, logger);
				}
				return logger;
			}
		}

		public static void AddTarget(ILogTarget target)
		{
			lock (sLock)
			{
				// copy on write: lines being written on other threads keep the old list
				List<ILogTarget> targets = new List<ILogTarget>(sTargets);
				targets.Add(target);
				sTargets = targets;
			}
		}

		public static void SetTimestampIncluded(bool included)
		{
			sTimestampIncluded = included;
		}

		internal static void Write(LogLevel level, string loggerName, string remoteKey, bool isGameError, string message)
		{
			LogEntry entry = new LogEntry();
			entry.Level = level;
			entry.LoggerName = loggerName;
			entry.Message = message;
			entry.RemoteKey = remoteKey;
			entry.IsGameError = isGameError;
			entry.Time = DateTime.UtcNow;

			string prefix = level.ToString().ToUpperInvariant() + " " + loggerName + ": ";
			if (remoteKey != null)
			{
				prefix += "[" + remoteKey + "] ";
			}
			if (sTimestampIncluded)
			{
				prefix = entry.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + prefix;
			}
			entry.Line = prefix + message;

			List<ILogTarget> targets = sTargets;
			for (int i = 0; i < targets.Count; ++i)
			{
				try
				{
					targets[i].Write(entry);
				}
				catch (Exception e)
				{
					// a failing target must not stop the others nor the caller
					Console.Error.WriteLine("Log target " + targets[i].GetType().Name + " failed: " + e.Message);
				}
			}
		}
	}
}
