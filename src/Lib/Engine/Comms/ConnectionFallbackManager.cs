/*
 * Holds the live ConnectionFallback instances and drives them all from one Update call, since they
 * poll instead of using callbacks; connections add themselves when connecting and remove
 * themselves in Dispose.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;

namespace Lib.Engine.Comms {
	// Update for the ConnectionFallback which does not work within asyncronous threads
	public class ConnectionFallbackManager : Singleton<ConnectionFallbackManager> {
		public void AddConnection(ConnectionFallback con) {
			if (!mOpenConnections.Contains(con)) {
				mOpenConnections.Add(con);
			}
		}
		
		public void RemoveConnection(ConnectionFallback con) {
			mOpenConnections.Remove(con);
		}
		
		private List<Lib.Engine.Comms.ConnectionFallback> mOpenConnections = new List<ConnectionFallback>();
		public void Update() {
			for (int i = 0; i < mOpenConnections.Count; i++) {
				mOpenConnections [i].Update ();
			}
		}

		public void DisconnectAll() {
			// Walks backwards with a bounds check because each Dispose removes its connection from
			// the list, and Disconnected handlers may change the list further.
			for (int i = mOpenConnections.Count - 1; i >= 0; i--) {
				if (i < mOpenConnections.Count) {
					mOpenConnections [i].Dispose ();
				}
			}
		}
	}
}
