using System;

namespace Lib.Core.Logging
{
	// The default target: writes each line to the process console (errors to stderr).
	public class ConsoleLogTarget : ILogTarget
	{
		public void Write(LogEntry entry)
		{
			if (entry.Level >= LogLevel.Error)
			{
				Console.Error.WriteLine(entry.Line);
			}
			else
			{
				Console.WriteLine(entry.Line);
			}
		}
	}
}
