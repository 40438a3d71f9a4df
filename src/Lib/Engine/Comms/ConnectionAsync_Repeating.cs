/*
 * Sends one fixed payload over a ConnectionAsync again and again on a System.Threading.Timer until
 * disposed. The timer is one-shot and is re-armed at the end of each tick, so ticks do not
 * overlap. The connection is held weakly; once it is collected or disposed, the next tick disposes
 * this object, which then notifies the connection through OnRepeatingDataDisposing.
 */
using System;
using System.Threading;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Comms {
	public class ConnectionAsyncRepeatingData : Lib.Core.Process.Disposable {
		private RepeatingSendHandle mSendHandle;
		private WeakReference mConnection;
		private byte[] mData;
		private Timer mTimer;
		private int mIntervalMillis;
		private object mTimerLock;
		private int mCalledAfterDisposed;
		private bool mSentCalledAfterDisposeError;

		/// <summary>
		/// interval is in seconds, so 0.5 becomes 500 ms; a non-positive value falls back to 1
		/// second after the assert.
		/// </summary>
		public ConnectionAsyncRepeatingData(RepeatingSendHandle handle, ConnectionAsync connection, float interval, byte[] data) {
			DebugUtils.Assert(data != null && data.Length > 0, "Repeating data is null or has 0 length");
			DebugUtils.Assert (interval > 0f, "Interval must be more than 0 seconds");
			if (interval <= 0f) interval = 1f;
			mSendHandle = handle;
			mConnection = new WeakReference (connection);
			mData = data;
			mCalledAfterDisposed = 0;
			mSentCalledAfterDisposeError = false;
			mIntervalMillis = (int)(interval * 1000f);
			mTimerLock = new object ();
			mTimer = new Timer(OnTimer_Elapsed, null, mIntervalMillis, Timeout.Infinite);
		}
		
		new private static Logger log = Log.GetLoggerForClass(typeof(ConnectionAsyncRepeatingData));
		
		public RepeatingSendHandle SendHandle { get { return mSendHandle; } }
		
		/// <summary>
		/// Disposes the timer and waits at most one second for a running tick to finish;
		/// Timer.Dispose returning false means the timer was already disposed, so there is nothing
		/// to wait on.
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			log.Info("Disposing repeating data");
			System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
			stopWatch.Start ();
			System.Threading.ManualResetEvent waitHandle = null;
			lock (mTimerLock) {
				if (mTimer != null) {
					waitHandle = new System.Threading.ManualResetEvent(false);
					if(!mTimer.Dispose(waitHandle)) {
						waitHandle = null;
					}
					mTimer = null;
				}
			}
			if (waitHandle != null) {
				if(!waitHandle.WaitOne(TimeSpan.FromSeconds(1d))) {
					log.Remote("ERROR.AsyncRepeating.TimerDispose", "Timeout occurred while waiting for the timer to dispose");
				}
			}
			ConnectionAsync con = null;
			if (mConnection != null && mConnection.IsAlive) {
				con = mConnection.Target as ConnectionAsync;
			}
			if (con != null) {
				con.OnRepeatingDataDisposing(this);
			}
			mSendHandle = RepeatingSendHandle.Empty;
			mConnection = null;
			mData = null;
			mTimer = null;
			stopWatch.Stop ();
			log.Info ("Repeating data disposed in ", stopWatch.ElapsedMilliseconds, "ms");
		}

		private void OnTimer_Elapsed(object state) {
			if (IsDisposed) {
				if (!mSentCalledAfterDisposeError) {
					// Because of the post-increment, the break fires on the seventh tick after
					// disposal, and only once.
					if(mCalledAfterDisposed++ > 5) {
						mSentCalledAfterDisposeError = true;
						DebugUtils.Break("ConnectionAsyncRepeatingData still updating after it has been disposed");
					}
				}
				return;
			}
			bool disposeAfter = false;
			lock (mTimerLock) {
				if (mTimer != null) {
					ConnectionAsync con = null;
					if (mConnection != null && mConnection.IsAlive) {
						con = mConnection.Target as ConnectionAsync;
					}
					
					// A collected or disposed connection, or missing data, ends the repetition.
					if (con == null || con.IsDisposed || mData == null || mData.Length < 0) {
						// The data needs to be disposed - this should elegently clean up
						disposeAfter = true;
					} else {
						if(con.IsConnected) {
							con.Send(mData, 0, mData.Length);
						}
						// Re-armed even while disconnected, so sending resumes on the first tick
						// after a reconnect.
						mTimer.Change(mIntervalMillis, Timeout.Infinite);
					}
				} else {
					disposeAfter = true;
				}
			}
			// Dispose is called after the lock is released because it takes mTimerLock itself.
			if (disposeAfter && !IsDisposed) {
				Dispose();
			}
		}
	}
}
