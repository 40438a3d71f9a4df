using System.Collections.Generic;
using System.Text;

namespace Lib.Core.Logging.Targets
{
	// The crash-reporting target: remembers the latest error lines (sent along with support
	// requests, GetPreviousErrors) and files fatal lines and remote reports with the CrashReporter.
	public class HockeyAppLogTarget : ILogTarget
	{
		private const int MAX_PREVIOUS_ERRORS = 10;

		private static readonly object sLock = new object();
		private static Queue<string> sPreviousErrors = new Queue<string>();

		public void Write(LogEntry entry)
		{
			if (entry.Level < LogLevel.Error)
			{
				return;
			}
			lock (sLock)
			{
				sPreviousErrors.Enqueue(entry.Line);
				while (sPreviousErrors.Count > MAX_PREVIOUS_ERRORS)
				{
					sPreviousErrors.Dequeue();
				}
			}
			if (entry.IsRemote || entry.Level == LogLevel.Fatal)
			{
				CrashReporter.SaveReport(entry.Line);
			}
		}

		public static string GetPreviousErrors()
		{
			lock (sLock)
			{
				StringBuilder sb = new StringBuilder();
				foreach (string line in sPreviousErrors)
				{
					sb.Append(line).Append('\n');
				}
				return sb.ToString();
			}
		}
	}
}
