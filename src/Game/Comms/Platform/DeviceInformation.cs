using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Comms.Platform
{
	// The device's advertising/tracking ids. Created at start (Game.PreInit), it asks the Android
	// activity for the Google advertising id; the answer comes back through
	// GameClientManager.setGoogleAdvertisingID into TRACKING_IDS, which the login hands to the gateway.
	public class DeviceInformation : Singleton<DeviceInformation>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(DeviceInformation));

		private const string ACTIVITY_CLASS = "com.belvora.vegaconflict.google.vcapplication.MainActivity";

		public string TRACKING_IDS = string.Empty;

		public DeviceInformation()
		{
			log.Info("Requesting advertising id");
			using (AndroidJavaClass activity = new AndroidJavaClass(ACTIVITY_CLASS))
			{
				activity.CallStatic("UnityRequestGoogleAdvertisingID");
			}
		}
	}
}
