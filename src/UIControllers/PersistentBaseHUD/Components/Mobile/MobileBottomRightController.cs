using UIControllers.PersistentBaseHUD.Components.Desktop;

namespace UIControllers.PersistentBaseHUD.Components.Mobile
{
	/// <summary>
	/// The bottom-right corner of the HUD in the mobile layout: the desktop corner's buttons and
	/// player info, as the mobile bottom-left corner extends the desktop one.
	/// </summary>
	public class MobileBottomRightController : DesktopBottomRightController
	{
	}
}
