using System;

namespace Lib.Engine.Event {

    /// <summary>
    /// This is a struct which holds the key mappings.
    /// </summary>

    [System.Serializable]
	public struct KeyMap {

		public int action;
		/// <summary>
		/// The array is stored by reference, so later changes the caller makes to it show through
		/// here.
		/// </summary>
		public int[] keys;

		/// <summary>Initializes a new instance of the
		/// <see cref="Lib.Engine.Event.KeyMap"/> struct.
		///</summary>
		/// <param name="action">Event code which gets produced .</param>
		/// <param name="keys">Keys that are used to produce event code.</param>	
		public KeyMap(int action, int[] keys) {
			this.action = action;
			this.keys = keys;	
		}
	}
}
