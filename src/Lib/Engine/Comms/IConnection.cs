using System;
using System.IO;

namespace Lib.Engine.Comms
{
	/// <summary>
	/// A socket connection to a server: connects, sends bytes once or repeatingly, and reports what it receives.
	/// </summary>
	public interface IConnection
	{
		event ConnectionEventHandler Connected;
		event ConnectionEventHandler ConnectFailed;
		event ConnectionEventHandler Disconnected;
		event Action<Exception> Errored;
		event ConnectionDataEventHandler DataReceived;

		bool IsConnected { get; }
		bool HasTimedOut { get; }

		void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis);
		int Send(byte[] buffer, int start, int count);
		RepeatingSendHandle SendRepeating(byte[] data, float interval);
		void ClearRepeating(RepeatingSendHandle handle);
		void ClearAllRepeating();
		void Dispose();
	}
}
