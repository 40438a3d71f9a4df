using System;
using System.Collections.Generic;
using System.Globalization;
using com.belvora.net.proto;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Game
{
	// The client's settings: hosts, ports and URLs of the servers, build environment, versions,
	// languages and the signed-in player's identity. The per-machine values come from the settings
	// file SETTINGS_PATH (Resources/config/settings/ClientSettings.txt), a JSON object whose keys are
	// the names of the [JsonProperty] fields below; it is read when the instance is created and again
	// by Init. The player's identity and the server addresses handed over at runtime (web player's
	// SetPlayerInfo, login, maintenance data) come in through the setters.
	[JsonObject(MemberSerialization.OptIn)]
	public class Config : Singleton<Config>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Config));

		public const string SETTINGS_PATH = "config/settings/ClientSettings";

		// Versions: the maintenance data's minVersion "vH.vS" must have H == CLIENT_HARD_VERSION and
		// S <= CLIENT_SOFT_VERSION (Game.DoMinVersionCheck).
		public const int CLIENT_HARD_VERSION = 1;
		public const int CLIENT_SOFT_VERSION = 14;
		public static readonly string BUILD_MARK = "v" + CLIENT_HARD_VERSION + ".v" + CLIENT_SOFT_VERSION;

		// the languages whose string tables ship (Resources/config/localization/<language>/AllTextMaster.txt)
		public static readonly string[] LanguageList = new string[] { "en_US", "fr_FR" };
		public static readonly string[] LanguageDisplay = new string[] { "English", "Français" };
		// system language -> index into LanguageList
		public static readonly Dictionary<SystemLanguage, int> SystemLanguageMapping = new Dictionary<SystemLanguage, int>()
		{
			{ SystemLanguage.English, 0 },
			{ SystemLanguage.French, 1 }
		};

		// build and environment
		[JsonProperty] public string BUILD_ENV = "sandbox";
		[JsonProperty] public bool USE_SERVER = true;
		[JsonProperty] public bool DISABLE_BINARY_GAME_STATE = true;
		[JsonProperty] public bool WEBPLAYER_WAIT_FOR_CDN_PATH;
		[JsonProperty] public bool LOG_INCLUDE_TIMESTAMP;
		[JsonProperty] public string DEFAULT_LANGUAGE = "en_US";

		// servers
		[JsonProperty] public string GATEWAY_SERVER_HOSTNAME_SSL;
		[JsonProperty] public string GATEWAY_SERVER_IP_SSL;
		[JsonProperty] public int[] GATEWAY_SERVER_PORTS_SSL = new int[0];
		[JsonProperty] public string COMBAT_SERVER_HOST;
		[JsonProperty] public int[] COMBAT_SERVER_PORTS = new int[0];
		[JsonProperty] public string COMBAT_SERVER_TEST_COMBAT;
		[JsonProperty] public string COMBAT_SERVER_TEST_COMBAT2;
		[JsonProperty] public string MAINTENANCE_URL;
		[JsonProperty] public string CDN_URL;
		[JsonProperty] public string SUPPORT_API_URL;
		// addresses pinged by InternetConnectionTest; empty means its built-in list
		[JsonProperty] public string[] INTERNET_CHECK_HOSTS = new string[0];

		// storage
		[JsonProperty] public string AWS_ROOT_URL;
		[JsonProperty] public string AWS_ACCESS_KEY;
		[JsonProperty] public string AWS_SECRET_KEY;
		[JsonProperty] public string AWS_TARGET_BUCKET;
		[JsonProperty] public string AVATARS_S3_BUCKET;

		// stores and platform services
		[JsonProperty] public string GOOGLE_PLAY_URL;
		[JsonProperty] public string GOOGLE_STORE_KEY;
		[JsonProperty] public string GPL_LEADERBOARD_ID;
		[JsonProperty] public string FB_APPNAME;
		[JsonProperty] public string HOCKEY_APP_BUNDLEID;

		// the player
		[JsonProperty] public string USER_ID;
		public SocialNetwork SOCIAL_NETWORK = SocialNetwork.NONE;
		public string AUTH_TYPE = string.Empty;
		public string AUTH_DATA = string.Empty;
		public string TRACKING_IDS = string.Empty;
		public string CLIENT_IP = string.Empty;

		public CultureInfo CURRENT_CULTURE;

		public Config()
		{
			Load();
		}

		public int CLIENT_VERSION
		{
			get { return CLIENT_HARD_VERSION * 1000 + CLIENT_SOFT_VERSION; }
		}

		public int USER_ID_INT
		{
			get
			{
				int id;
				return int.TryParse(USER_ID, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0;
			}
		}

		public void Init()
		{
			Load();
			log.Info("Settings: env ", BUILD_ENV, ", client ", BUILD_MARK, " (", CLIENT_VERSION, "), gateway ", GATEWAY_SERVER_HOSTNAME_SSL, "/", GATEWAY_SERVER_IP_SSL,
				":", string.Join(",", Array.ConvertAll(GATEWAY_SERVER_PORTS_SSL, p => p.ToString())), ", maintenance ", MAINTENANCE_URL, ", cdn ", CDN_URL);
		}

		private void Load()
		{
			TextAsset asset = Resources.Load<TextAsset>(SETTINGS_PATH);
			if (asset == null)
			{
				log.Error("Settings file not found: ", SETTINGS_PATH);
			}
			else
			{
				JsonConvert.PopulateObject(asset.text, this);
			}
			CURRENT_CULTURE = CultureFor(DEFAULT_LANGUAGE);
		}

		private static CultureInfo CultureFor(string language)
		{
			try
			{
				return new CultureInfo(language.Replace('_', '-'));
			}
			catch (CultureNotFoundException)
			{
				return CultureInfo.InvariantCulture;
			}
		}

		public void SetPlayerIdentity(SocialNetwork socialNetwork, string authType, string authData, string trackingIds)
		{
			SOCIAL_NETWORK = socialNetwork;
			AUTH_TYPE = authType ?? string.Empty;
			AUTH_DATA = authData ?? string.Empty;
			TRACKING_IDS = trackingIds ?? string.Empty;
		}

		public void SetPlayerId(string playerId)
		{
			USER_ID = playerId;
		}

		public void SetEnvironment(string environment, string hockeyAppId)
		{
			if (!string.IsNullOrEmpty(environment))
			{
				BUILD_ENV = environment;
			}
			if (!string.IsNullOrEmpty(hockeyAppId))
			{
				HOCKEY_APP_BUNDLEID = hockeyAppId;
			}
		}

		// gatewayHost serves both as the TLS host name and the address connected to;
		// gameUrl is where the web player's assets are served from (the CDN)
		public void SetServerHosts(string gatewayHost, string combatHost, string gameUrl)
		{
			if (!string.IsNullOrEmpty(gatewayHost))
			{
				GATEWAY_SERVER_HOSTNAME_SSL = gatewayHost;
				GATEWAY_SERVER_IP_SSL = gatewayHost;
			}
			if (!string.IsNullOrEmpty(combatHost))
			{
				COMBAT_SERVER_HOST = combatHost;
			}
			if (!string.IsNullOrEmpty(gameUrl))
			{
				CDN_URL = gameUrl;
			}
		}

		// ports as comma-separated lists, tried in order
		public void SetServerPorts(string gatewayPorts, string combatPorts)
		{
			if (!string.IsNullOrEmpty(gatewayPorts))
			{
				GATEWAY_SERVER_PORTS_SSL = ParsePorts(gatewayPorts);
			}
			if (!string.IsNullOrEmpty(combatPorts))
			{
				COMBAT_SERVER_PORTS = ParsePorts(combatPorts);
			}
		}

		public void SetAWS(string accessKey, string secretKey, string rootUrl, string targetBucket)
		{
			AWS_ACCESS_KEY = accessKey;
			AWS_SECRET_KEY = secretKey;
			AWS_ROOT_URL = rootUrl;
			AWS_TARGET_BUCKET = targetBucket;
		}

		public void SetAvatarsBucket(string bucket)
		{
			AVATARS_S3_BUCKET = bucket;
		}

		public void SetMaintenanceURL(string url)
		{
			MAINTENANCE_URL = url;
		}

		private static int[] ParsePorts(string ports)
		{
			List<int> result = new List<int>();
			foreach (string token in ports.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int port;
				if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
				{
					result.Add(port);
				}
				else
				{
					log.Warn("Ignoring invalid port: ", token);
				}
			}
			return result.ToArray();
		}
	}
}
