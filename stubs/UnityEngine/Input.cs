// Stand-in for Unity's Input, Touch and device orientation (UnityEngine): the input state that the Player and tests set through InputSimulator,
// as the Android tablet that the Player plays reports it (touches, the mouse functions mirroring the first finger, the keys).
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TouchPhase
	{
		Began = 0,
		Moved = 1,
		Stationary = 2,
		Ended = 3,
		Canceled = 4
	}

	public enum DeviceOrientation
	{
		Unknown = 0,
		Portrait = 1,
		PortraitUpsideDown = 2,
		LandscapeLeft = 3,
		LandscapeRight = 4,
		FaceUp = 5,
		FaceDown = 6
	}

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		internal static Vector3 sMousePosition;
		internal static HashSet<int> sHeld = new HashSet<int>();
		internal static HashSet<int> sPendingDown = new HashSet<int>();
		internal static HashSet<int> sPendingUp = new HashSet<int>();
		private static HashSet<int> sDown = new HashSet<int>();
		private static HashSet<int> sUp = new HashSet<int>();
		// The fingers on the screen by finger id (set by InputSimulator), and as they were at the last frame.
		internal static SortedDictionary<int, Vector2> sFingers = new SortedDictionary<int, Vector2>();
		private static SortedDictionary<int, Vector2> sLastFingers = new SortedDictionary<int, Vector2>();
		private static Touch[] sTouches = new Touch[0];

		public static Vector3 mousePosition { get { return sMousePosition; } }
		// The tablet: a touch screen, no mouse, the device lying still, no axis devices (GetAxis rests at 0).
		public static bool mousePresent { get { return false; } }
		public static Vector3 acceleration { get { return Vector3.zero; } }
		public static DeviceOrientation deviceOrientation { get { return DeviceOrientation.Unknown; } }
		public static Touch[] touches { get { return (Touch[])sTouches.Clone(); } }
		public static int touchCount { get { return sTouches.Length; } }
		public static bool anyKeyDown { get { return sDown.Count > 0; } }

		internal static bool GetKeyHeld(KeyCode key)
		{
			return sHeld.Contains((int)key);
		}

		public static bool GetMouseButton(int button) { return sHeld.Contains((int)KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonDown(int button) { return sDown.Contains((int)KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonUp(int button) { return sUp.Contains((int)KeyCode.Mouse0 + button); }
		public static bool GetKey(KeyCode key) { return sHeld.Contains((int)key); }
		public static bool GetKeyDown(KeyCode key) { return sDown.Contains((int)key); }
		public static bool GetKeyUp(KeyCode key) { return sUp.Contains((int)key); }

		public static float GetAxis(string axisName)
		{
			return 0f;
		}

		// Presses and releases made since the last frame become this frame's Down/Up; fingers put down, moved or
		// lifted since then become this frame's touches (Began, Moved or Stationary, Ended).
		internal static void BeginFrame()
		{
			sDown = sPendingDown;
			sUp = sPendingUp;
			sPendingDown = new HashSet<int>();
			sPendingUp = new HashSet<int>();

			SortedDictionary<int, Touch> frame = new SortedDictionary<int, Touch>();
			foreach (KeyValuePair<int, Vector2> finger in sFingers)
			{
				Touch touch = new Touch();
				touch.fingerId = finger.Key;
				touch.position = finger.Value;
				Vector2 last;
				if (!sLastFingers.TryGetValue(finger.Key, out last))
				{
					touch.phase = TouchPhase.Began;
				}
				else
				{
					touch.deltaPosition = finger.Value - last;
					touch.phase = touch.deltaPosition == Vector2.zero ? TouchPhase.Stationary : TouchPhase.Moved;
				}
				frame[finger.Key] = touch;
			}
			foreach (KeyValuePair<int, Vector2> finger in sLastFingers)
			{
				if (!sFingers.ContainsKey(finger.Key))
				{
					Touch touch = new Touch();
					touch.fingerId = finger.Key;
					touch.position = finger.Value;
					touch.phase = TouchPhase.Ended;
					frame[finger.Key] = touch;
				}
			}
			sTouches = new List<Touch>(frame.Values).ToArray();
			sLastFingers = new SortedDictionary<int, Vector2>(sFingers);
		}

		internal static void EndFrame()
		{
			sDown.Clear();
			sUp.Clear();
		}

		internal static void ResetState()
		{
			sMousePosition = Vector3.zero;
			sHeld.Clear();
			sPendingDown.Clear();
			sPendingUp.Clear();
			sDown.Clear();
			sUp.Clear();
			sFingers.Clear();
			sLastFingers.Clear();
			sTouches = new Touch[0];
			Event.ResetQueue();
		}
	}

	// Stand-in-only API (not in Unity): sets what Input reports. Changes made between frames show as
	// GetKeyDown/GetMouseButtonDown (or Up) and as touches during the next FrameLoop.RunFrame; mouse and key presses
	// also reach OnGUI as Event.current. The left button is the first finger (id 0) on the screen, where the mouse
	// position is, as a touch screen's mouse functions report the first finger.
	public static class InputSimulator
	{
		public static void SetMousePosition(Vector3 position)
		{
			Input.sMousePosition = position;
			if (Input.sFingers.ContainsKey(0))
			{
				Input.sFingers[0] = position;
			}
		}

		public static void PressMouseButton(int button)
		{
			Press((int)KeyCode.Mouse0 + button);
			if (button == 0)
			{
				Input.sFingers[0] = Input.sMousePosition;
			}
			Event.Enqueue(Event.MouseEvent(EventType.MouseDown));
		}

		public static void ReleaseMouseButton(int button)
		{
			Release((int)KeyCode.Mouse0 + button);
			if (button == 0)
			{
				Input.sFingers.Remove(0);
			}
			Event.Enqueue(Event.MouseEvent(EventType.MouseUp));
		}

		// Puts a finger (id 1 and up: another finger than the mouse's) on the screen, or moves it there.
		public static void SetFinger(int fingerId, Vector2 position)
		{
			Input.sFingers[fingerId] = position;
		}

		public static void LiftFinger(int fingerId)
		{
			Input.sFingers.Remove(fingerId);
		}

		// A key of the device (the Android back button is Escape), held until released.
		public static void PressKey(KeyCode key)
		{
			Press((int)key);
			Event.Enqueue(Event.KeyEvent(EventType.KeyDown, key));
		}

		public static void ReleaseKey(KeyCode key)
		{
			Release((int)key);
			Event.Enqueue(Event.KeyEvent(EventType.KeyUp, key));
		}

		private static void Press(int code)
		{
			if (Input.sHeld.Add(code))
			{
				Input.sPendingDown.Add(code);
			}
		}

		private static void Release(int code)
		{
			if (Input.sHeld.Remove(code))
			{
				Input.sPendingUp.Add(code);
			}
		}
	}
}
