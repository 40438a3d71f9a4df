// Stand-in for Unity's Input, Touch and device orientation (UnityEngine): the input state that the Player and tests set through InputSimulator.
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

		public static Vector3 mousePosition { get { return sMousePosition; } }
		// The player runs on a desktop: a mouse, no touch screen, no accelerometer, no axis devices.
		public static bool mousePresent { get { return true; } }
		public static Vector3 acceleration { get { return Vector3.zero; } }
		public static DeviceOrientation deviceOrientation { get { return DeviceOrientation.Unknown; } }
		public static Touch[] touches { get { return new Touch[0]; } }
		public static int touchCount { get { return 0; } }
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

		// Presses and releases made since the last frame become this frame's Down/Up.
		internal static void BeginFrame()
		{
			sDown = sPendingDown;
			sUp = sPendingUp;
			sPendingDown = new HashSet<int>();
			sPendingUp = new HashSet<int>();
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

		public static void PressMouseButton(int button)
		{
			Press((int)KeyCode.Mouse0 + button);
			Event.Enqueue(Event.MouseEvent(EventType.MouseDown));
		}

		public static void ReleaseMouseButton(int button)
		{
			Release((int)KeyCode.Mouse0 + button);
			Event.Enqueue(Event.MouseEvent(EventType.MouseUp));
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
