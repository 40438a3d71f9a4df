// Stand-in for Unity's Input, Touch and device orientation (UnityEngine): the input state that the Player and tests set through InputSimulator.
using System;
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
		public float deltaTime { get; set; }
		public int tapCount { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		internal static Vector3 sMousePosition;
		internal static bool sMousePresent = true;
		internal static Vector3 sAcceleration;
		internal static DeviceOrientation sOrientation = DeviceOrientation.Unknown;
		internal static Touch[] sTouches = new Touch[0];
		internal static Dictionary<string, float> sAxes = new Dictionary<string, float>();
		internal static HashSet<int> sHeld = new HashSet<int>();
		internal static HashSet<int> sPendingDown = new HashSet<int>();
		internal static HashSet<int> sPendingUp = new HashSet<int>();
		private static HashSet<int> sDown = new HashSet<int>();
		private static HashSet<int> sUp = new HashSet<int>();
		internal static string sPendingString = "";

		public static Vector3 mousePosition { get { return sMousePosition; } }
		public static bool mousePresent { get { return sMousePresent; } }
		public static Vector3 acceleration { get { return sAcceleration; } }
		public static DeviceOrientation deviceOrientation { get { return sOrientation; } }
		public static Touch[] touches { get { return (Touch[])sTouches.Clone(); } }
		public static int touchCount { get { return sTouches.Length; } }
		public static string inputString { get; private set; }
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
		public static bool GetKey(string name) { return GetKey(KeyFromName(name)); }
		public static bool GetKeyDown(string name) { return GetKeyDown(KeyFromName(name)); }
		public static bool GetKeyUp(string name) { return GetKeyUp(KeyFromName(name)); }

		public static float GetAxis(string axisName)
		{
			float v;
			return sAxes.TryGetValue(axisName, out v) ? v : 0f;
		}

		// "a", "left shift", "space", "[+]"... as Unity names keys.
		private static KeyCode KeyFromName(string name)
		{
			string n = name.Replace(" ", "");
			if (n.Length == 1 && char.IsDigit(n[0]))
			{
				return KeyCode.Alpha0 + (n[0] - '0');
			}
			if (n.StartsWith("[") && n.EndsWith("]") && n.Length == 3 && char.IsDigit(n[1]))
			{
				return KeyCode.Keypad0 + (n[1] - '0');
			}
			KeyCode k;
			if (Enum.TryParse<KeyCode>(n, true, out k))
			{
				return k;
			}
			switch (n.ToLowerInvariant())
			{
				case "up": return KeyCode.UpArrow;
				case "down": return KeyCode.DownArrow;
				case "left": return KeyCode.LeftArrow;
				case "right": return KeyCode.RightArrow;
				case "enter": return KeyCode.Return;
				case "leftctrl": return KeyCode.LeftControl;
				case "rightctrl": return KeyCode.RightControl;
				case "[+]": return KeyCode.KeypadPlus;
				case "[-]": return KeyCode.KeypadMinus;
				default: throw new ArgumentException("Input Key named: " + name + " is unknown");
			}
		}

		// Presses and releases made since the last frame become this frame's Down/Up.
		internal static void BeginFrame()
		{
			sDown = sPendingDown;
			sUp = sPendingUp;
			sPendingDown = new HashSet<int>();
			sPendingUp = new HashSet<int>();
			inputString = sPendingString;
			sPendingString = "";
		}

		internal static void EndFrame()
		{
			sDown.Clear();
			sUp.Clear();
			inputString = "";
		}

		internal static void ResetState()
		{
			sMousePosition = Vector3.zero;
			sMousePresent = true;
			sAcceleration = Vector3.zero;
			sOrientation = DeviceOrientation.Unknown;
			sTouches = new Touch[0];
			sAxes.Clear();
			sHeld.Clear();
			sPendingDown.Clear();
			sPendingUp.Clear();
			sDown.Clear();
			sUp.Clear();
			sPendingString = "";
			inputString = "";
			Event.ResetQueue();
		}
	}

	// Stand-in-only API (not in Unity): sets what Input reports. Changes made between frames show as
	// GetKeyDown/GetMouseButtonDown (or Up) during the next FrameLoop.RunFrame; key presses also reach OnGUI as Event.current.
	public static class InputSimulator
	{
		public static void SetMousePosition(Vector3 position)
		{
			Input.sMousePosition = position;
		}

		public static void SetMousePresent(bool present)
		{
			Input.sMousePresent = present;
		}

		public static void PressMouseButton(int button)
		{
			Press((int)KeyCode.Mouse0 + button);
			Event.Enqueue(Event.MouseEvent(EventType.MouseDown, button));
		}

		public static void ReleaseMouseButton(int button)
		{
			Release((int)KeyCode.Mouse0 + button);
			Event.Enqueue(Event.MouseEvent(EventType.MouseUp, button));
		}

		public static void PressKey(KeyCode key)
		{
			PressKey(key, '\0');
		}

		public static void PressKey(KeyCode key, char character)
		{
			Press((int)key);
			if (character != '\0')
			{
				Input.sPendingString += character;
			}
			Event.Enqueue(Event.KeyEvent(EventType.KeyDown, key, character));
		}

		public static void ReleaseKey(KeyCode key)
		{
			Release((int)key);
			Event.Enqueue(Event.KeyEvent(EventType.KeyUp, key, '\0'));
		}

		public static void SetTouches(params Touch[] touches)
		{
			Input.sTouches = touches ?? new Touch[0];
		}

		public static void SetAxis(string axisName, float value)
		{
			Input.sAxes[axisName] = value;
		}

		public static void SetAcceleration(Vector3 acceleration)
		{
			Input.sAcceleration = acceleration;
		}

		public static void SetDeviceOrientation(DeviceOrientation orientation)
		{
			Input.sOrientation = orientation;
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
