// Stand-in for Unity's GUI Event (UnityEngine): the event that OnGUI sees; mouse button events come from InputSimulator, then a Repaint each frame.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum EventType
	{
		MouseDown = 0,
		MouseUp = 1,
		MouseMove = 2,
		MouseDrag = 3,
		KeyDown = 4,
		KeyUp = 5,
		ScrollWheel = 6,
		Repaint = 7,
		Layout = 8,
		Ignore = 11,
		Used = 12
	}

	public enum EventModifiers
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
		Command = 8,
		Numeric = 16,
		CapsLock = 32,
		FunctionKey = 64
	}

	public sealed class Event
	{
		private static List<Event> sQueue = new List<Event>();

		public static Event current { get; set; }

		public EventType type { get; set; }
		public KeyCode keyCode { get; set; }
		public char character { get; set; }
		public Vector2 mousePosition { get; set; }
		public EventModifiers modifiers { get; set; }

		public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } }
		public bool control { get { return (modifiers & EventModifiers.Control) != 0; } }
		public bool command { get { return (modifiers & EventModifiers.Command) != 0; } }
		public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }

		private static EventModifiers HeldModifiers()
		{
			// Only four flags; Unity also sets CapsLock, Numeric and FunctionKey.
			EventModifiers m = EventModifiers.None;
			if (Input.GetKeyHeld(KeyCode.LeftShift) || Input.GetKeyHeld(KeyCode.RightShift)) m |= EventModifiers.Shift;
			if (Input.GetKeyHeld(KeyCode.LeftControl) || Input.GetKeyHeld(KeyCode.RightControl)) m |= EventModifiers.Control;
			if (Input.GetKeyHeld(KeyCode.LeftAlt) || Input.GetKeyHeld(KeyCode.RightAlt)) m |= EventModifiers.Alt;
			if (Input.GetKeyHeld(KeyCode.LeftCommand) || Input.GetKeyHeld(KeyCode.RightCommand)) m |= EventModifiers.Command;
			return m;
		}

		// GUI coordinates run top-down.
		private static Vector2 GuiMouse()
		{
			return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
		}

		internal static Event MouseEvent(EventType t)
		{
			Event e = new Event();
			e.type = t;
			e.modifiers = HeldModifiers();
			e.mousePosition = GuiMouse();
			return e;
		}

		internal static Event KeyEvent(EventType t, KeyCode key)
		{
			Event e = MouseEvent(t);
			// character stays '\0' here; Unity sets it on KeyDown events for typed characters.
			e.keyCode = key;
			return e;
		}

		internal static void Enqueue(Event e)
		{
			sQueue.Add(e);
		}

		internal static void ResetQueue()
		{
			sQueue.Clear();
			current = null;
		}

		// The events for this frame's OnGUI calls: the queued input events, then Layout and Repaint.
		internal static List<Event> TakeFrameEvents()
		{
			List<Event> list = sQueue;
			sQueue = new List<Event>();
			// One Layout per frame, just before Repaint; Unity also sends Layout ahead of input
			// events.
			Event layout = new Event();
			layout.type = EventType.Layout;
			layout.modifiers = HeldModifiers();
			layout.mousePosition = GuiMouse();
			list.Add(layout);
			Event repaint = new Event();
			repaint.type = EventType.Repaint;
			repaint.modifiers = layout.modifiers;
			repaint.mousePosition = layout.mousePosition;
			list.Add(repaint);
			return list;
		}
	}
}
