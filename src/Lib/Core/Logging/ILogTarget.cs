namespace Lib.Core.Logging
{
	// Receives every line logged through Log (see Log.AddTarget).
	public interface ILogTarget
	{
		void Write(LogEntry entry);
	}
}
