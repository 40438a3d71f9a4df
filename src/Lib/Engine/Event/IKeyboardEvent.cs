namespace Lib.Engine.Event
{
	/// <summary>
	/// A listener of key presses that InputManager forwards (RegisterKeyboard); returns true when it used the key.
	/// </summary>
	public interface IKeyboardEvent
	{
		bool OnKeyDown(KeyboardEvent e);

		bool OnKeyUp(KeyboardEvent e);
	}
}
