// Stand-in for Urban Airship's Airship: this machine has no push service, so a request for notifications gives no device token.
public static class Airship
{
	// Set by GameClientManager.OnRegisterDeviceToken when a push service hands out a token; stays null here.
	public static string DEVICE_TOKEN;

	public static void requestNotifications()
	{
		// No push service answers here, so no token ever arrives.
	}
}
