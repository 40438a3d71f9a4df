namespace Lib.Engine.Event
{
	/// <summary>
	/// The pointer inputs InputManager puts into its key list beside the keyboard's KeyCodes. They are negative so that they
	/// never meet a KeyCode; the key maps (GameInputMap) name them by these numbers.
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
		NUM_0 = -77,
		NUM_1 = -76,
		NUM_2 = -75,
		NUM_3 = -74,
		NUM_4 = -73,
		NUM_5 = -72,
		NUM_6 = -71,
		NUM_7 = -70,
		NUM_8 = -69,
		NUM_9 = -68,
	}
}
