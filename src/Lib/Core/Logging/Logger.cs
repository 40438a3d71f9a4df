using System.Text;

namespace Lib.Core.Logging
{
	// A named logger (one per class, from Log.GetLoggerForClass). The arguments of each call are
	// joined into one message, e.g. log.Info("Loading: ", url, " (", size, ")"); an object[] argument by its items.
	// Remote and RemoteGameError also file the message under a key for the remote-reporting targets.
	public class Logger
	{
		private string mName;

		public Logger(string name)
		{
			mName = name;
		}

		public void Debug(params object[] args)
		{
			Log.Write(LogLevel.Debug, mName, null, false, Join(null, args));
		}

		public void Info(params object[] args)
		{
			Log.Write(LogLevel.Info, mName, null, false, Join(null, args));
		}

		public void Warn(params object[] args)
		{
			Log.Write(LogLevel.Warn, mName, null, false, Join(null, args));
		}

		public void Error(params object[] args)
		{
			Log.Write(LogLevel.Error, mName, null, false, Join(null, args));
		}

		public void Fatal(params object[] args)
		{
			Log.Write(LogLevel.Fatal, mName, null, false, Join(null, args));
		}

		public void Remote(string key, params object[] args)
		{
			Log.Write(LogLevel.Error, mName, key ?? string.Empty, false, Join(null, args));
		}

		public void RemoteGameError(string key, string message, params object[] args)
		{
			Log.Write(LogLevel.Error, mName, key ?? string.Empty, true, Join(message, args));
		}

		private static string Join(string first, object[] args)
		{
			StringBuilder sb = new StringBuilder();
			if (first != null)
			{
				sb.Append(first);
			}
			if (args != null)
			{
				for (int i = 0; i < args.Length; ++i)
				{
					object arg = args[i];
					sb.Append(arg == null ? "null" : arg is object[] ? Join(null, (object[])arg) : arg.ToString());
				}
			}
			return sb.ToString();
		}
	}
}
