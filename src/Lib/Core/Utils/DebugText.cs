/*
 * Keeps timed debug messages for on-screen display in mMessages; each message stores its text and
 * the clock time at which it expires.
 */
using Lib.Core.Math;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Core.Utils
{
    public class DebugText : MonoBehaviour
    {
        class Message
        {
            public Message(string text, float duration)
            {
				Text = text;
				// Example: created at TimeManager time 100 s with a duration of 30 gives
				// ExpiryTime 130.
				ExpiryTime = TimeManager.GetTimeSeconds() + duration;
            }
            public string Text;
            public float ExpiryTime;
        }
        public string GameText;
        private string mDebugText;
        private GUIStyle mGUIStyleDebug;
        private List<Message> mMessages = new List<Message>();

        public void Add(string message, float duration)
        {
        }

		public virtual void OnGUI()
		{
		}
    }
}
