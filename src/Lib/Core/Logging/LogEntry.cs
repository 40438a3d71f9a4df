using System;

namespace Lib.Core.Logging
{
	// One line handed by Log to every target.
	public class LogEntry
	{
		public LogLevel Level;
		public string LoggerName;
		public string Message;
		// set for Logger.Remote / RemoteGameError: the key the remote report is filed under
		public string RemoteKey;
		public bool IsGameError;
		public DateTime Time;
		// the formatted line: [timestamp ]LEVEL LoggerName: Message
		public string Line;

		public bool IsRemote
		{
			get { return RemoteKey != null; }
		}
	}
}
