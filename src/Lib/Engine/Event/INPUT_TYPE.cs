namespace Lib.Engine.Event
{
	/// <summary>
	/// The pointer inputs InputManager puts into its key list beside the keyboard's KeyCodes. They are negative so that they
	/// never meet a KeyCode; the key maps (GameInputMap) name them by these numbers. NUM_0..NUM_9 are the keys 0..9 as
	/// the key list holds a key's one-off press (InputMap.OneOff of its KeyCode), which the maps' OneOff(NUM_PAD) asks for.
	/// </summary>
	public enum INPUT_TYPE
	{
		MOUSE_0_DOWN = -100,
		MOUSE_0_DRAG = -99,
		MOUSE_0_UP = -98,
		MOUSE_0_DOUBLE_UP = -97,
		MOUSE_0_DOUBLE_DOWN = -96,
		MOUSE_0_LONG_DOWN = -95,
		MOUSE_1_DOWN = -94,
		MOUSE_1_DRAG = -93,
		MOUSE_1_UP = -92,
		MOUSE_WHEEL = -91,
		MOUSE_MOVE = -90,
		MULTI_0_DOWN = -89,
		MULTI_0_UP = -88,
		MULTI_0_DRAG = -87,
		MULTI_SCALE = -86,
		MULTI_MOVE = -85,
		MULTI_0_DOUBLE_DOWN = -82,
		MULTI_0_DOUBLE_UP = -81,
		MULTI_0_LONG_DOWN = -80,
		MULTI_0_LONG = -79,
		NUM_PAD = -78,
		NUM_0 = (int)UnityEngine.KeyCode.Alpha0 - 10000,
		NUM_1 = (int)UnityEngine.KeyCode.Alpha1 - 10000,
		NUM_2 = (int)UnityEngine.KeyCode.Alpha2 - 10000,
		NUM_3 = (int)UnityEngine.KeyCode.Alpha3 - 10000,
		NUM_4 = (int)UnityEngine.KeyCode.Alpha4 - 10000,
		NUM_5 = (int)UnityEngine.KeyCode.Alpha5 - 10000,
		NUM_6 = (int)UnityEngine.KeyCode.Alpha6 - 10000,
		NUM_7 = (int)UnityEngine.KeyCode.Alpha7 - 10000,
		NUM_8 = (int)UnityEngine.KeyCode.Alpha8 - 10000,
		NUM_9 = (int)UnityEngine.KeyCode.Alpha9 - 10000,
	}
}
