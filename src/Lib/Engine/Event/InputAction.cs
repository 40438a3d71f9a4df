namespace Lib.Engine.Event
{
	/// <summary>
	/// The camera actions, as the action numbers the game's key maps (GameInputMap, ACTION_TYPE) produce.
	/// </summary>
	public static class InputAction
	{
		public const int DO_PAN = (int)global::GameInputMap.ACTION_TYPE.Pan;
		public const int DO_ZOOM = (int)global::GameInputMap.ACTION_TYPE.Zoom;
		public const int DO_MIN_ZOOM_GESTURE = (int)global::GameInputMap.ACTION_TYPE.ZoomMin;
		public const int DO_MAX_ZOOM_GESTURE = (int)global::GameInputMap.ACTION_TYPE.ZoomMax;
		public const int DO_ZOOM_OUT = (int)global::GameInputMap.ACTION_TYPE.ZoomMinSecondary;
		public const int DO_ZOOM_IN = (int)global::GameInputMap.ACTION_TYPE.ZoomMaxSecondary;
	}
}
