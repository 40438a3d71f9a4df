/*
 * Wraps the player settings JSON as a live dictionary instead of copying it into fields.
 * CreateFromJSON parses the text with MiniJSON. The constructor shares the nested "settings"
 * dictionary with FrameworkPlayerNotifySettingsDescr. Edits through Email, the notification flags
 * or the indexer therefore all land in one tree, which ToJSONString serialises back. Notification
 * flags are read from several value types and default to true when absent or unreadable.
 */
using System;
using System.Collections.Generic;
using MiniJSON;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;

namespace Game.Descriptor.Framework
{
	/// <summary>
	/// Mutable data class that contains the player's settings, received from the framework.
	/// </summary>
	public sealed class FrameworkPlayerSettingsDescr : TaldevexObject
	{
		private static Logger log = Log.GetLoggerForClass(typeof(FrameworkPlayerSettingsDescr));

		private Dictionary<string, object> mJsonData;
		private FrameworkPlayerNotifySettingsDescr	mNotificationSettings;

		/// <summary>
		/// data must contain a "settings" key, because the indexer throws otherwise; a value there
		/// that is not a dictionary becomes null and trips the nested constructor's assertion.
		/// </summary>
		private FrameworkPlayerSettingsDescr(Dictionary<string, object> data)
		{
			DebugUtils.Assert(data != null);
			mJsonData = data;
			mNotificationSettings = new FrameworkPlayerNotifySettingsDescr(data["settings"] as Dictionary<string, object>);
		}

		public static FrameworkPlayerSettingsDescr CreateFromJSON(string jsonData)
		{
			// Anything other than a top-level JSON object, such as an array or invalid text, is
			// null here; the failure is logged remotely along with the input, and null is
			// returned.
			var dic = Json.Deserialize(jsonData) as Dictionary<string, object>;
			if (dic == null)
			{
				log.Remote("ERROR.FrameworkPlayerSettingsDescr.CreateFromJSON", "Failed to deserialise json data: ", jsonData);
				return null;
			}
			return new FrameworkPlayerSettingsDescr(dic);
		}

		public string ToJSONString()
		{
			return Json.Serialize(mJsonData);
		}

		public string Email
		{
			get
			{
				object val;
				// A missing email and a null email both read as null; any other value is returned
				// through ToString.
				if (mJsonData.TryGetValue("email", out val) && val != null)
				{
					return val.ToString();
				}
				return null;
			}
			set
			{
				// Stores the value as given, null included, and ToJSONString then emits it.
				mJsonData["email"] = value;
			}
		}

		public FrameworkPlayerNotifySettingsDescr NotificationSettings
		{
			get { return mNotificationSettings; }
		}
	}

	public sealed class FrameworkPlayerNotifySettingsDescr : TaldevexObject
	{
		private static Logger log = Log.GetLoggerForClass(typeof(FrameworkPlayerNotifySettingsDescr));

		public const string KEY_NEWS = "news";
		public const string KEY_BASE_ATTACK = "baseattack";
		public const string KEY_BUILDING_REPAIR = "buildingrepair";
		public const string KEY_BUILDING_UPGRADE = "buildingupgrade";
		public const string KEY_RESEARCH = "research";
		public const string KEY_FLEET_REPAIR = "fleetrepair";
		public const string KEY_SHIP_UPGRADE = "shipupgrade";
		public const string KEY_MOBILE_NOTIF = "mobilenotif";

		private Dictionary<string, object> mJsonData;

		public FrameworkPlayerNotifySettingsDescr(Dictionary<string, object> data)
		{
			DebugUtils.Assert(data != null);
			this.mJsonData = data;
		}

		public bool News
		{
			get { return GetBoolSetting(KEY_NEWS); }
			set { mJsonData[KEY_NEWS] = value; }
		}

		public bool BaseAttack
		{
			get { return GetBoolSetting(KEY_BASE_ATTACK); }
			set { mJsonData[KEY_BASE_ATTACK] = value; }
		}

		public bool BuildingRepair
		{
			get { return GetBoolSetting(KEY_BUILDING_REPAIR); }
			set { mJsonData[KEY_BUILDING_REPAIR] = value; }
		}

		public bool BuildingUpgrade
		{
			get { return GetBoolSetting(KEY_BUILDING_UPGRADE); }
			set { mJsonData[KEY_BUILDING_UPGRADE] = value; }
		}

		public bool Research
		{
			get { return GetBoolSetting(KEY_RESEARCH); }
			set { mJsonData[KEY_RESEARCH] = value; }
		}

		public bool FleetRepair
		{
			get { return GetBoolSetting(KEY_FLEET_REPAIR); }
			set { mJsonData[KEY_FLEET_REPAIR] = value; }
		}

		public bool ShipUpgrade
		{
			get { return GetBoolSetting(KEY_SHIP_UPGRADE); }
			set { mJsonData[KEY_SHIP_UPGRADE] = value; }
		}

		public bool MobileNotif
		{
			get { return GetBoolSetting(KEY_MOBILE_NOTIF); }
			set { mJsonData[KEY_MOBILE_NOTIF] = value; }
		}

		/// <summary>
		/// Lets callers reach any flag by key, including keys without a named property, using the
		/// same read rules.
		/// </summary>
		public bool this[string key]
		{
			get { return GetBoolSetting(key); }
			set { mJsonData[key] = value; }
		}

		/// <summary>
		/// Accepts a bool, a "true" string in any case, or a number equal to 1. Floating values are
		/// truncated first, so 1.7 reads true while 0.9 and 2.0 read false. A missing key returns
		/// defaultVal. An unrecognised type, null included, is logged and also returns defaultVal.
		/// </summary>
		private bool GetBoolSetting(string name, bool defaultVal = true)
		{
			object val;
			if (mJsonData.TryGetValue(name, out val))
			{
				if (val is bool)
					return (bool)val;
				else if (val is string)
					return ((string)val).Equals("true", StringComparison.OrdinalIgnoreCase);
				else if (val is int)
					return (int)val == 1;
				else if (val is long)
					return (long)val == 1;
				else if (val is double)
					return (int)(double)val == 1;
				else if (val is float)
					return (int)(float)val == 1;
				else
					log.Error("Unknown value type for setting '", name, "'. Type received: ", val == null ? "null" : val.GetType().FullName);
			}
			return defaultVal;
		}
	}
}
