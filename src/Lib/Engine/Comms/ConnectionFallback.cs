/*
 * Plain TCP connection driven by per-frame polling instead of async callbacks.
 * ConnectionFallbackManager calls Update on each registered connection, which sends due repeating
 * payloads, checks the socket's health and drains available bytes to DataReceived. Connecting
 * blocks the caller up to the timeout, after which the socket is left non-blocking; Send switches
 * it to blocking only around each Socket.Send. Connected is raised by PollConnected the first time
 * it sees the socket connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Comms {
	public class ConnectionFallback : TaldevexObject, IConnection {
		private struct RepeatingSendData {
			internal RepeatingSendHandle Handle;
			internal float NextTime;
			internal float IntervalTime;
			internal byte[] Data;
		}
		
		private Socket mSocket;
		private List<RepeatingSendData> mRepeatingData = new List<RepeatingSendData>();
		protected object mSendLock = new object();
		protected byte[] mRecvBuffer = new byte[BufferSize];
		/// <summary>
		/// Set once PollConnected has seen the socket connected; IsConnected requires it and
		/// Dispose clears it.
		/// </summary>
		private bool mIsReadAndWritable;
		protected const float CHECK_SOCKET_STATUS_INTERVAL = 10.0f;
		protected float mSocketStatusTimer;
		protected bool mHasTimedOut = false;
		
		public static readonly int BufferSize = 16384;
		
		new private static Logger log = Log.GetLoggerForClass(typeof(ConnectionFallback));

		#region IConnection events
		public event ConnectionEventHandler Connected;
		public event ConnectionEventHandler ConnectFailed;
		public event ConnectionEventHandler Disconnected;
		public event Action<Exception> Errored;
		public event ConnectionDataEventHandler DataReceived;
		#endregion IConnection events

		public bool HasTimedOut { get { return mHasTimedOut; } }

		#region IConnection
		public bool IsConnected { get { return mSocket != null && mSocket.Connected && mIsReadAndWritable; } }
		
		/// <summary>
		/// hostName is only logged; the socket connects to hostIP, which must parse as an IP
		/// address, and a false result raises ConnectFailed.
		/// </summary>
		public void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis) {
			log.Info("Connecting with Single Threaded Sockets: ", hostName, " - ", hostIP, ":" + port);
			if(!ConnectInternal(hostIP, port, connectTimeoutMillis)) {
				if (ConnectFailed != null) {
					ConnectFailed(this);
				}
			}
		}

		private bool ConnectInternal(string host, int port, int connectTimeoutMillis) {
			mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Registered before the attempt, so the manager keeps updating this connection even
			// when the attempt fails.
			Singleton<ConnectionFallbackManager>.Inst.AddConnection(this);
			try {
				IPAddress hostIPAddress;
				if(IPAddress.TryParse(host, out hostIPAddress) == false) {
					log.Remote("Failed to convert host string to IPAddress object", "Failed to convert host string ", host, " to IPAddress object");
					return false;
				}
				IPEndPoint endpoint = new IPEndPoint(hostIPAddress, port);
				IAsyncResult connectResult = mSocket.BeginConnect(endpoint, null, null);
				// Blocks the calling thread for up to connectTimeoutMillis; on timeout the socket
				// is closed and HasTimedOut becomes true.
				if (!connectResult.AsyncWaitHandle.WaitOne(connectTimeoutMillis)) {
					mHasTimedOut = true;
					mSocket.Close();
					mSocket = null;
					return false;
				}
				mSocket.EndConnect(connectResult);
				mSocket.Blocking = false;
				Receive();
				PollConnected();
				return true;
			} catch (Exception ex) {
				// Winsock error 10035 counts as a connect still in progress and returns success;
				// PollConnected raises Connected once the socket reports connected.
				if(ex is SocketException && (ex as SocketException).ErrorCode == 10035) {
					log.Warn(": \"WSAWOULDBLOCK\" non blocking connection warning");
					return true;
				}
				log.Remote("Catch Exception on ConnectionFallback::ConnectInternal", ex);
				return false;
			} finally {
				if (mSocket != null) {
					mSocket.Blocking = false;
				}
			}
		}

		/// <summary>
		/// Whether or not closing throws, it clears the socket and the read/write flag and
		/// unregisters from the manager before raising Disconnected.
		/// </summary>
		public void Dispose() {
			log.Info("ConnectionFallback::Disconnect called");
			try {
				if (mSocket != null && mSocket.Connected) {
					mSocket.Shutdown(SocketShutdown.Both);
					mSocket.Close();
				}
			} catch(Exception ex) {
				// We swallow this because it's critical that we set the socket to null for reconnect attempts
				log.Warn("Connection is already disposed. Ex: ", ex.Message);
			} finally {
				mIsReadAndWritable = false;
				mSocket = null;
				log.Info("set socket to null : ", mSocket);
				Singleton<ConnectionFallbackManager>.Inst.RemoveConnection(this);
			}
			if (Disconnected != null) {
				log.Info("Calling OnDisconnect");
				Disconnected(this);
			} else {
				log.Warn("No OnDisconnect callback");
			}
		}

		/// <summary>
		/// Loops until all count bytes are written or Send throws; returns -1 with no socket,
		/// otherwise the bytes sent so far, which after an exception is a partial count with
		/// Errored raised.
		/// </summary>
		public int Send(byte[] buffer, int start, int count) {
			if (buffer == null) {
				throw new ArgumentNullException("buffer");
			}
			log.Info("Sending ", count, " bytes");
			int sent = 0;
			int remaining = count;
			lock (mSendLock) {
				if (mSocket == null) {
					log.Warn("Cannot Send. mSocket is ", mSocket == null ? "null" : "not connected");
					return -1;
				}
				try {
					while (remaining > 0) {
						mSocket.Blocking = true;
						int howMuchDataHasBeenSent = mSocket.Send(buffer, start, remaining, SocketFlags.None);
						mSocket.Blocking = false;
						if (howMuchDataHasBeenSent > 0) {
							remaining -= howMuchDataHasBeenSent;
							sent += howMuchDataHasBeenSent;
							start += howMuchDataHasBeenSent;
						}
					}
				} catch (Exception ex) {
					log.Remote("Caught Exception in ConnectionFallback::Send", ex.ToString());

					if (Errored != null) {
						Errored(ex);
					}
				}

				return sent;
			}
		}
		
		/// <summary>
		/// Only queued here: Update sends the data once interval seconds of real time have passed,
		/// then every interval while connected.
		/// </summary>
		public RepeatingSendHandle SendRepeating(byte[] data, float interval) {
			RepeatingSendHandle handle = RepeatingSendHandle.Create();
			RepeatingSendData d = new RepeatingSendData { 
				Handle = handle,
				IntervalTime = interval, 
				NextTime = Time.realtimeSinceStartup + interval, 
				Data = data 
			};
			mRepeatingData.Add(d);
			return handle;
		}

 		public void ClearAllRepeating() {
			mRepeatingData.Clear();
 		}
		
		public void ClearRepeating(RepeatingSendHandle handle) {
			int size = mRepeatingData.Count;
			for(int i = 0; i < size; i++) {
				RepeatingSendData check = mRepeatingData[i];
				if (check.Handle.Matches(handle)) {
					mRepeatingData.RemoveAt(i);
					return;
				}
			}
		}

		/// <summary>
		/// Due repeating payloads go out first; a poll then runs when disconnected or every
		/// CHECK_SOCKET_STATUS_INTERVAL seconds, and receiving happens only while still connected.
		/// </summary>
		public void Update() {
			if(IsConnected) {
				int ccount = mRepeatingData.Count;
				float curTime = Time.realtimeSinceStartup;
				for (int i = 0; i < ccount; i++) {
					if (curTime >= mRepeatingData[i].NextTime) {
						RepeatingSendData rdata = mRepeatingData[i];
						// The next send is timed from now rather than from the missed deadline, so
						// a late frame causes no catch-up sends.
						rdata.NextTime = curTime + rdata.IntervalTime;
						mRepeatingData[i] = rdata;
						Send (rdata.Data, 0, rdata.Data.Length);
					}
				}
			}
			if(!IsConnected || mSocketStatusTimer <= 0f) {
				PollConnected ();
				mSocketStatusTimer = CHECK_SOCKET_STATUS_INTERVAL;
				if (!IsConnected) return;
			}
			mSocketStatusTimer -= Time.deltaTime;
			Receive ();
		}

		// Is there a Tcp message to receive?
		// this is used to poll for data in the single threaded mode, updated in Lib.Engine.Comms.ConnectionFallbackManager::Update
		public void Receive () {
			try {
				int bytesRead = 0;
				int recCount = 0;
				// Fills mRecvBuffer and dispatches whenever it is full: with 20000 bytes waiting
				// and each Receive returning all it asked for, 16384 are read, recCount then drops
				// to zero or below so they are dispatched, and the remaining 3616 are read and
				// dispatched after the loop.
				while (mSocket.Available > 0) {
					recCount = Mathf.Min(mSocket.Available - bytesRead, ConnectionFallback.BufferSize - bytesRead);
					if (recCount > 0) {
						bytesRead += mSocket.Receive(mRecvBuffer, bytesRead, recCount, SocketFlags.None);
					} else {
						DispatchRecievedData(mRecvBuffer, 0, bytesRead);
						bytesRead = 0;
					}
				}
				if (bytesRead != 0) {
					DispatchRecievedData(mRecvBuffer, 0, bytesRead);
				}
			} catch (Exception ex) {
				log.Remote("Caught Exception in ConnectionFallback::Receive", ex.ToString());
				return;
			}
		}

		public void DispatchRecievedData(byte[] buffer, int offset, int bytes) {
			if(buffer != null && DataReceived != null) {
				// The MemoryStream wraps the shared receive buffer without copying, so handlers
				// must read it before the next Receive overwrites that buffer.
				MemoryStream memStream = new MemoryStream(buffer, offset, bytes, false, true);
				DataReceived(this, memStream);
			}
		}

		public void PollConnected() {
			if (mSocket == null) {
				return;
			}
			// Don't poll connection unless it's connected
			if (mSocket.Connected) {
				// The first sighting of a connected socket marks it usable and raises Connected
				// once.
				if (!mIsReadAndWritable) {
					log.Info("Socket connect successful\n");
					mIsReadAndWritable = true;
					if (Connected != null) {
						Connected(this);
					}
				} else {
					// this executes after connection has been established
					try {
						// Readable data with a zero-byte peek means the peer closed the
						// connection, so the connection is disposed; a poll or peek that throws
						// does the same.
						if (mSocket.Poll(0, SelectMode.SelectRead) && mSocket.Receive(new byte[1], SocketFlags.Peek) == 0) {
							log.Warn("cannot read, closing socket");
							Dispose();
						}
					} catch (Exception e) {
						log.Error("exception polling connection: ", e.ToString());
						Dispose();
					}
				}
			}
		}

		#endregion
	}
}
