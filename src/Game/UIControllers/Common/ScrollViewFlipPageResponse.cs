namespace Game.UIControllers.Common
{
	/// <summary>
	/// How a ScrollViewPageFlipComponent settles after a page flip request.
	/// </summary>
	public enum ScrollViewFlipPageResponse
	{
		// No new page: spring back to the top of the list.
		ReturnToNormal,
		// The list was rebuilt in place: jump back to the top without animation.
		ReturnToNormalImmediate,
		// A new page was loaded: animate the flip area into view.
		DoFlipAnimation
	}
}
