namespace Lib.Core.Logging
{
	// Severity of a log line, lowest first.
	public enum LogLevel
	{
		Debug,
		Info,
		Warn,
		Error,
		Fatal
	}
}
