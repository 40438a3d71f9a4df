using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lib.Core.Utils;
using Lib.Engine.Analytics;

namespace Lib.Core.Logging.Targets
{
	// Keeps the reports filed by HockeyAppLogTarget in a file under Application.persistentDataPath,
	// so that reports of a session that crashed survive it; UploadCrashReports (at start, once the
	// internet is verified) queues the stored reports as "crash_report" analytics events, which go
	// out through the gateway, and clears the file.
	public static class CrashReporter
	{
		/// <summary>
		/// Logger for the upload count only; write failures in SaveReport are swallowed, not
		/// logged.
		/// </summary>
		private static Logger log = Log.GetLoggerForClass(typeof(CrashReporter));

		private const string REPORTS_FILE = "crash_reports.txt";
		private static readonly object sLock = new object();

		private static string ReportsPath
		{
			get
			{
				string dir = UnityEngine.Application.persistentDataPath;
				// An empty persistentDataPath yields null, and both SaveReport and
				// UploadCrashReports then do nothing.
				return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, REPORTS_FILE);
			}
		}

		internal static void SaveReport(string report)
		{
			string path = ReportsPath;
			if (path == null)
			{
				return;
			}
			// The same lock guards the read-and-delete in UploadCrashReports, so an append never
			// lands between the read and File.Delete and gets lost.
			lock (sLock)
			{
				try
				{
					// one report a line, Base64 so that multi-line reports keep their shape
					File.AppendAllText(path, Convert.ToBase64String(Encoding.UTF8.GetBytes(report)) + "\n");
				}
				catch (IOException)
				{
					// reporting must never take the game down
				}
			}
		}

		public static void UploadCrashReports()
		{
			string path = ReportsPath;
			if (path == null || !File.Exists(path))
			{
				return;
			}
			List<string> reports = new List<string>();
			lock (sLock)
			{
				foreach (string line in File.ReadAllLines(path))
				{
					// The trailing newline of the last append leaves an empty line, which is
					// skipped here.
					if (line.Length > 0)
					{
						try
						{
							reports.Add(Encoding.UTF8.GetString(Convert.FromBase64String(line)));
						}
						catch (FormatException)
						{
							// a line cut short mid-append is skipped
						}
					}
				}
				// Deleted inside the lock, right after the read, so nothing saved after the read
				// is removed unsent.
				File.Delete(path);
			}
			// Events are queued outside the lock, so a slow LogEvent does not block SaveReport.
			log.Info("Uploading crash reports: ", reports.Count);
			foreach (string report in reports)
			{
				Singleton<AnalyticsService>.Inst.LogEvent("crash_report", new AnalyticEventData[] { new AnalyticEventData("report", report) });
			}
		}
	}
}
