/*
 * Runs one TCP connection on the socket's Begin/End calls. Connect starts a one-shot timer and an
 * asynchronous connect, and completion or timeout ends in FinaliseComplete or OnConnectFailed.
 * Once connected, each finished receive copies its bytes, hands them to DataReceived on the
 * socket's callback thread and starts the next receive, until a read of zero or an error reports
 * the disconnect. Sends go through a locked queue whose head stays queued while it is written, so
 * one write is pending at a time. State events are posted to the main thread and dropped if the
 * connection is disposed by then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Lib.Engine.Comms
{
	/// <summary>
	/// A TCP connection driven by the socket's asynchronous calls. Sends are queued and written one at a time;
	/// received bytes are handed on as they arrive (on the socket's thread); the state changes (connected,
	/// failed, disconnected, errored) are raised on the main thread. Derived classes replace the transport
	/// steps (ConnectionAsyncEncrypted runs them over an SslStream).
	/// </summary>
	public class ConnectionAsync : TaldevexObject, IConnection
	{
		protected enum TimerType
		{
			None,
			Connect,
			Authentication
		}

		/// <summary>
		/// The caller's buffer is kept by reference, not copied, so its bytes must stay unchanged
		/// until the write has been made.
		/// </summary>
		protected sealed class SendRequest
		{
			public byte[] Buffer;
			public int Offset;
			public int Count;
		}

		protected const int BUFFER_SIZE = 16384;

		protected static Logger log = Log.GetLoggerForClass(typeof(ConnectionAsync));

		protected Socket mSocket = null;
		protected string mHostName = null;
		protected int mSocketTimeout = 0;
		protected readonly object mSendLock = new object();
		/// <summary>
		/// One buffer shared by every receive; OnReceive copies each chunk out before the next
		/// receive overwrites it.
		/// </summary>
		protected byte[] mRecvBuffer = new byte[BUFFER_SIZE];
		protected System.Timers.Timer mTimer = null;
		protected TimerType mTimerType = TimerType.None;
		protected bool mIsDisposed = false;
		protected bool mHasTimedOut = false;

		private bool mIsConnected = false;
		private bool mConnectFailed = false;
		private readonly object mQueueLock = new object();
		private readonly Queue<SendRequest> mSendQueue = new Queue<SendRequest>();
		/// <summary>
		/// True while a write is pending; guarded with mSendQueue by mQueueLock, it lets just one
		/// Send start the writer.
		/// </summary>
		private bool mSending = false;
		private readonly List<ConnectionAsyncRepeatingData> mRepeatingData = new List<ConnectionAsyncRepeatingData>();

		public event ConnectionEventHandler Connected;
		public event ConnectionEventHandler ConnectFailed;
		public event ConnectionEventHandler Disconnected;
		public event Action<Exception> Errored;
		public event ConnectionDataEventHandler DataReceived;

		public bool IsConnected { get { return mIsConnected && !mIsDisposed; } }
		public bool IsDisposed { get { return mIsDisposed; } }
		public bool HasTimedOut { get { return mHasTimedOut; } }
		public bool IsReceiving { get; protected set; }

		#region Connecting

		public void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis)
		{
			log.Info("Connect: ", hostName, " - ", hostIP, ":", port, " timeout ", connectTimeoutMillis, "ms");
			mHostName = hostName;
			mSocketTimeout = connectTimeoutMillis;
			try
			{
				// IPv4 only; IPAddress.Parse below throws on a malformed hostIP, which lands in
				// the catch and reports a failed connect.
				mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// The timer starts before BeginConnect, so a connect that never completes ends in
				// OnAsyncTimedOut after connectTimeoutMillis.
				StartTimer(TimerType.Connect, connectTimeoutMillis);
				mSocket.BeginConnect(IPAddress.Parse(hostIP), port, OnConnectComplete, null);
			}
			catch (Exception ex)
			{
				log.Error("Connect failed: ", ex.Message);
				OnConnectFailed();
			}
		}

		protected virtual void OnConnectComplete(IAsyncResult ar)
		{
			if (mIsDisposed) return;
			// Stopped before EndConnect, so the timer cannot report a failure for a connect that
			// has already completed.
			StopTimer();
			try
			{
				mSocket.EndConnect(ar);
			}
			catch (Exception ex)
			{
				log.Error("OnConnectComplete: ", ex.Message);
				OnConnectFailed();
				return;
			}
			FinaliseComplete();
		}

		// The transport is ready: tell the owner on the main thread, then start receiving (so that a close received at once
		// reaches the owner after the connection).
		protected void FinaliseComplete()
		{
			if (mIsDisposed) return;
			StopTimer();
			mIsConnected = true;
			mHasTimedOut = false;
			// The disposed check runs on the main thread with the listeners, so a Dispose in
			// between suppresses the event.
			Singleton<ThreadManager>.Inst.RunInMainThread(() =>
			{
				if (!mIsDisposed && Connected != null) { Connected(this); }
			});
			// Receiving starts after Connected is posted, so a close read at once posts
			// Disconnected behind it.
			BeginReceiveInternal();
		}

		protected void OnConnectFailed()
		{
			// mConnectFailed lets this run at most once, whether reached from the timer, from
			// EndConnect or from Connect's own catch.
			if (mConnectFailed || mIsDisposed) return;
			mConnectFailed = true;
			StopTimer();
			mIsConnected = false;
			CloseSocket();
			Singleton<ThreadManager>.Inst.RunInMainThread(() =>
			{
				if (!mIsDisposed && ConnectFailed != null) { ConnectFailed(this); }
			});
		}

		protected void OnError(Exception ex)
		{
			log.Error("Connection error: ", ex == null ? "timeout" : ex.Message);
			Singleton<ThreadManager>.Inst.RunInMainThread(() =>
			{
				if (!mIsDisposed && Errored != null) { Errored(ex); }
			});
		}

		// The peer closed the connection or it broke.
		private void OnDisconnected()
		{
			// Only a connected, undisposed connection reports; a second failed read after the
			// first does nothing.
			if (mIsDisposed || !mIsConnected) return;
			mIsConnected = false;
			log.Info("Disconnected from ", mHostName);
			Singleton<ThreadManager>.Inst.RunInMainThread(() =>
			{
				if (!mIsDisposed && Disconnected != null) { Disconnected(this); }
			});
		}

		protected void StartTimer(TimerType type, int millis)
		{
			StopTimer();
			mTimerType = type;
			// System.Timers.Timer rejects an interval of zero or less, so 0 ms becomes 1 ms;
			// AutoReset false makes it fire once.
			mTimer = new System.Timers.Timer(Math.Max(1, millis));
			mTimer.AutoReset = false;
			mTimer.Elapsed += OnAsyncTimedOut;
			mTimer.Start();
		}

		private void StopTimer()
		{
			// The field is cleared before the timer is stopped, so a second StopTimer sees null
			// and does nothing.
			System.Timers.Timer timer = mTimer;
			mTimer = null;
			if (timer != null)
			{
				timer.Stop();
				timer.Elapsed -= OnAsyncTimedOut;
				timer.Dispose();
			}
		}

		/// <summary>
		/// Runs on a timer thread; a connect timeout fails the connect, while any other timer type
		/// reports a TimeoutException through Errored and leaves the socket open.
		/// </summary>
		protected virtual void OnAsyncTimedOut(object sender, ElapsedEventArgs args)
		{
			log.Error("OnAsyncTimedOut: ", mTimerType);
			mHasTimedOut = true;
			if (mTimerType == TimerType.Connect)
			{
				OnConnectFailed();
			}
			else
			{
				OnError(new TimeoutException("Connection timed out: " + mTimerType));
			}
		}

		#endregion Connecting

		#region Receiving

		protected virtual void BeginReceiveInternal()
		{
			if (mIsDisposed || mSocket == null) return;
			IsReceiving = true;
			try
			{
				mSocket.BeginReceive(mRecvBuffer, 0, BUFFER_SIZE, SocketFlags.None, OnReceive, null);
			}
			catch (Exception ex)
			{
				// A receive that could not even start is reported as an error, not as a
				// disconnect.
				IsReceiving = false;
				OnError(ex);
			}
		}

		protected virtual int OnReceiveInternal(IAsyncResult ar)
		{
			IsReceiving = false;
			try
			{
				return mSocket.EndReceive(ar);
			}
			catch (Exception ex)
			{
				log.Error("OnReceiveInternal: ", ex.Message);
				// Returning -1 joins a zero-byte read in OnReceive, so both end as a disconnect.
				return -1;
			}
		}

		protected void OnReceive(IAsyncResult ar)
		{
			if (mIsDisposed) return;
			int bytesRead = OnReceiveInternal(ar);
			if (bytesRead <= 0)
			{
				OnDisconnected();
				return;
			}

			byte[] received = new byte[bytesRead];
			Array.Copy(mRecvBuffer, 0, received, 0, bytesRead);
			ConnectionDataEventHandler handler = DataReceived;
			if (handler != null)
			{
				try
				{
					handler(this, new MemoryStream(received));
				}
				catch (Exception ex)
				{
					// A listener's exception is logged and swallowed so that the receive loop goes
					// on.
					log.Error("DataReceived handler failed: ", ex);
				}
			}
			BeginReceiveInternal();
		}

		#endregion Receiving

		#region Sending

		public int Send(byte[] buffer, int start, int count)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");
			// Returns -1 when not connected; otherwise returns count as soon as the request is
			// queued, before any byte is written.
			if (!IsConnected)
			{
				log.Warn("Cannot send ", count, " bytes: not connected");
				return -1;
			}

			SendRequest request = new SendRequest { Buffer = buffer, Offset = start, Count = count };
			bool startNow = false;
			lock (mQueueLock)
			{
				mSendQueue.Enqueue(request);
				// The request that finds no write running starts it itself; later requests wait in
				// the queue for OnSend.
				if (!mSending)
				{
					mSending = true;
					startNow = true;
				}
			}
			if (startNow)
			{
				SendHead(request);
			}
			return count;
		}

		private void SendHead(SendRequest head)
		{
			try
			{
				InternalSend(head);
			}
			catch (Exception ex)
			{
				// A failed BeginSend drops every queued request, not only the head, and frees the
				// writer for the next Send.
				lock (mQueueLock)
				{
					mSendQueue.Clear();
					mSending = false;
				}
				OnError(ex);
			}
		}

		protected virtual void InternalSend(SendRequest head)
		{
			if (mIsDisposed) return;
			mSocket.BeginSend(head.Buffer, head.Offset, head.Count, SocketFlags.None, OnSend, null);
		}

		protected virtual int OnSendInternal(IAsyncResult result)
		{
			try
			{
				return mSocket.EndSend(result);
			}
			catch (Exception ex)
			{
				log.Error("OnSendInternal: ", ex.Message);
				return -1;
			}
		}

		// One write finished: start the next queued one.
		protected void OnSend(IAsyncResult result)
		{
			// The byte count (or -1 on failure) is not used: the head is dequeued either way and
			// the next one started.
			OnSendInternal(result);
			SendRequest next = null;
			lock (mQueueLock)
			{
				if (mSendQueue.Count > 0)
				{
					// Removes the head just written; it stayed queued while it was being sent.
					mSendQueue.Dequeue();
				}
				// After Dispose the rest of the queue is discarded, not written.
				if (mSendQueue.Count > 0 && !mIsDisposed)
				{
					next = mSendQueue.Peek();
				}
				else
				{
					mSendQueue.Clear();
					mSending = false;
				}
			}
			if (next != null)
			{
				SendHead(next);
			}
		}

		public RepeatingSendHandle SendRepeating(byte[] data, float interval)
		{
			RepeatingSendHandle handle = RepeatingSendHandle.Create();
			ConnectionAsyncRepeatingData repeating = new ConnectionAsyncRepeatingData(handle, this, interval, data);
			lock (mRepeatingData)
			{
				mRepeatingData.Add(repeating);
			}
			return handle;
		}

		public void ClearRepeating(RepeatingSendHandle handle)
		{
			ConnectionAsyncRepeatingData found = null;
			lock (mRepeatingData)
			{
				foreach (ConnectionAsyncRepeatingData data in mRepeatingData)
				{
					if (data.SendHandle.Matches(handle))
					{
						found = data;
						break;
					}
				}
			}
			if (found != null)
			{
				found.Dispose();
			}
		}

		public void ClearAllRepeating()
		{
			ConnectionAsyncRepeatingData[] all;
			lock (mRepeatingData)
			{
				// Works on a copy so that entries may leave mRepeatingData while each one is
				// disposed.
				all = mRepeatingData.ToArray();
			}
			foreach (ConnectionAsyncRepeatingData data in all)
			{
				data.Dispose();
			}
		}

		public void OnRepeatingDataDisposing(ConnectionAsyncRepeatingData data)
		{
			lock (mRepeatingData)
			{
				mRepeatingData.Remove(data);
			}
		}

		#endregion Sending

		#region Dispose

		public virtual void Dispose()
		{
			if (mIsDisposed) return;
			ClearAllRepeating();
			InternalDispose();
			mIsDisposed = true;
		}

		protected virtual void InternalDispose()
		{
			StopTimer();
			mIsConnected = false;
			CloseSocket();
		}

		private void CloseSocket()
		{
			// Shutdown runs only on a connected socket, and its failure is logged while Close
			// still runs.
			lock (mSendLock)
			{
				if (mSocket != null)
				{
					try
					{
						if (mSocket.Connected)
						{
							mSocket.Shutdown(SocketShutdown.Both);
						}
					}
					catch (Exception ex)
					{
						log.Warn("Socket shutdown: ", ex.Message);
					}
					mSocket.Close();
				}
			}
		}

		#endregion Dispose
	}
}
