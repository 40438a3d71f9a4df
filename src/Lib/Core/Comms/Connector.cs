/*
 * Starts an asynchronous socket connect with an optional timer. Whichever of the connect callback
 * or the timer finishes first calls onComplete, and the compare-and-swap in Finish keeps it to at
 * most one call. Connect errors are swallowed, so the callback gets no success flag and the
 * outcome must be read from Socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace Lib.Core.Comms {
/// <summary>
/// Establishes connections. Connections can be aborted after a specified
/// amount of time. The connector takes care of ensuring that either connection
/// or timeout are called, but never both.
/// </summary>
public sealed class Connector : TaldevexObject, IDisposable {
	public Connector(
		Socket socket,
		EndPoint endPoint,
		int timeoutMillis,
		Action<Connector> onComplete) {
		if (onComplete == null) {
			throw new ArgumentNullException("onComplete");
		}
		if (socket == null) {
			throw new ArgumentNullException("socket");
		}
		mSocket = socket;
		mEndPoint = endPoint;
		mOnComplete = onComplete;

		// A zero or negative timeout creates no timer, so only the connect callback can finish.
		if (timeoutMillis > 0) {
			// do the timeout stuff
			mTimer = new System.Timers.Timer(timeoutMillis);
			mTimer.AutoReset = false;
			mTimer.Elapsed += OnElapsed;
		}
	}

	public Socket Socket { get { return mSocket; } }

	public void Begin() {
		connectorState = CONNECTOR_STARTED;
		mSocket.BeginConnect(mEndPoint, OnConnect, null);
		if (mTimer != null) {
			mTimer.Start();
		}
	}

	private void OnConnect(IAsyncResult result) {
		if (mTimer != null) {
			mTimer.Stop();
		}
		try {
			mSocket.EndConnect(result);
		} catch (SocketException) { }
		Finish();
	}

	private void OnElapsed(object sender, ElapsedEventArgs args) {
		Finish();
	}

	private void Finish() {
		// Only the thread that moves the state from STARTED to FINISHED calls onComplete; the
		// later caller sees FINISHED and returns.
		int state = Interlocked.CompareExchange(
			ref connectorState, CONNECTOR_FINISHED, CONNECTOR_STARTED);
		if (state == CONNECTOR_STARTED) {
			mOnComplete(this);
		}
	}

	/// <summary>
	/// Only the timer is disposed; the socket stays the caller's to close.
	/// </summary>
	public void Dispose() {
		if (mTimer != null) mTimer.Dispose();
	}

	readonly Socket mSocket;
	readonly EndPoint mEndPoint;
	readonly System.Timers.Timer mTimer;
	readonly Action<Connector> mOnComplete;
	private static int CONNECTOR_UNINITIALIZED = 0;
	private static int CONNECTOR_STARTED = 1;
	private static int CONNECTOR_FINISHED = 2;
	int connectorState = CONNECTOR_UNINITIALIZED;
}
}
