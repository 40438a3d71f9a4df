using UnityEngine;

namespace Lib.Engine.Event {
	public class KeyboardEvent : Lib.Core.TaldevexObject {

        /// <summary>
        /// Both fields are public and writable, so a handler can change the event after
        /// construction.
        /// </summary>
        public KeyCode	Code;
        public char		Chr;

		/// <summary>Initializes a new instance of the
		/// <see cref="Lib.Engine.Event.KeyboardEvent"/> class.
		///</summary>
        /// <param name="code">Key code produced by user input.</param>
        /// <param name="chr">Key char produced by user input.</param>	
		public KeyboardEvent(KeyCode code, char chr) {
			this.Code = code;
			this.Chr = chr;	
		}
	}
}
