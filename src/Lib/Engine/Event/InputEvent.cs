using UnityEngine;

namespace Lib.Engine.Event
{
	/// <summary>
	/// One pointer input as a mode keeps it to replay later: the action and where it happened.
	/// </summary>
	public class InputEvent
	{
		public int Action;
		public Vector2 Position;

		public InputEvent(int action, Vector2 position)
		{
			Action = action;
			Position = position;
		}
	}
}
