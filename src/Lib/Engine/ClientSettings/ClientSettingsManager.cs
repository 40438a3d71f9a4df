/*
 * Keeps one table of client settings keyed "category.name". Init loads the defaults file through
 * DataManager; when it arrives (or fails), the dialog list is read, then every category, and then
 * the callback given to Init is disposed. Values pushed by the base later overwrite defaults in
 * the same table. They raise OnValueChanged (and OnAudioSettingChanged for audio keys) only when a
 * value really changes, and each push, even an empty or unreadable one, marks the server settings
 * loaded. SetSetting writes locally, sends the value through the comms object and notifies. The
 * recent hull list is one comma-joined setting built on these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Newtonsoft.Json.Linq;

namespace Lib.Engine.ClientSettings
{
	/// <summary>
	/// The player's client settings ("category.name" keys): defaults from the settings file, the values the base sends
	/// ("cls category name=value,...", "clsj {json}"), changes saved back to the server, values kept for the session only,
	/// and the list of recently used hulls.
	///
	/// Settings file: a JSON object of categories, each an object of name: default value; an optional "SettingsDialog"
	/// array of { "Key", "Description" } lists the settings the settings dialog shows.
	/// </summary>
	public class ClientSettingsManager : Singleton<ClientSettingsManager>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ClientSettingsManager));

		public const string RECENT_HULLS_KEY = "ships.recenthulls";
		public const int MAX_RECENT_HULLS = 10;
		private const string DIALOG_LIST_KEY = "SettingsDialog";

		/// <summary>
		/// A setting the settings dialog shows, with its value type taken from the default value.
		/// </summary>
		public class SettingsDialogDetails
		{
			public string Key;
			public string Description;
			public Type ValueType;
		}

		public event Action<string> OnValueChanged;
		public event Action<string> OnAudioSettingChanged;
		public event Action OnClientSettingsLoadedCallback;
		public event Action<string> OnRecentHullAdded;

		private IClientSettingsComms mComms;
		/// <summary>
		/// Values keep the type they arrived with: JSON scalars from the file or "clsj" keep their
		/// JSON type, "cls" values are strings, and SetSetting stores its argument as given;
		/// TryGetSetting converts on read.
		/// </summary>
		private Dictionary<string, object> mSettings = new Dictionary<string, object>();
		/// <summary>
		/// Session-only flags, kept apart from mSettings and never sent through mComms.
		/// </summary>
		private Dictionary<string, bool> mSessionBools = new Dictionary<string, bool>();
		private SettingsDialogDetails[] mDialogDetails = new SettingsDialogDetails[0];
		/// <summary>
		/// Held until the defaults are in, then cleared and disposed once.
		/// </summary>
		private MultiStageCallback mOnDefaultsLoaded;
		private bool mServerSettingsLoaded;

		public ClientSettingsManager()
		{
		}

		public SettingsDialogDetails[] ValuesVisibleInSettingsDialog
		{
			get { return mDialogDetails; }
		}

		public bool ServerSettingsLoaded
		{
			get { return mServerSettingsLoaded; }
		}

		/// <summary>
		/// Loads the defaults from url; onLoaded is completed (disposed) when they are in.
		/// </summary>
		public void Init(IClientSettingsComms comms, string url, MultiStageCallback onLoaded)
		{
			mComms = comms;
			mOnDefaultsLoaded = onLoaded;
			Singleton<DataManager>.Inst.Load<string>(url, OnDefaultsLoaded, url);
		}

		private void OnDefaultsLoaded(object data, string url)
		{
			byte[] bytes = data as byte[];
			if (bytes == null)
			{
				log.Error("client settings file [", url, "] not found");
			}
			else
			{
				try
				{
					JObject root = JObject.Parse(Encoding.UTF8.GetString(bytes));
					// The dialog list is read before the categories because ReadCategories fills
					// in each entry's ValueType from the values it has just stored.
					ReadDialogList(root[DIALOG_LIST_KEY] as JArray);
					ReadCategories(root, false);
				}
				catch (Exception e)
				{
					log.Error("client settings file [", url, "] unreadable: ", e.Message);
				}
			}
			// Reached on success, on a missing file and on a parse failure alike, so startup goes
			// on even without defaults; the field is cleared before Dispose so a second arrival
			// does nothing.
			if (mOnDefaultsLoaded != null)
			{
				MultiStageCallback done = mOnDefaultsLoaded;
				mOnDefaultsLoaded = null;
				done.Dispose();
			}
		}

		private void ReadDialogList(JArray list)
		{
			if (list == null)
			{
				return;
			}
			List<SettingsDialogDetails> details = new List<SettingsDialogDetails>();
			foreach (JToken item in list)
			{
				SettingsDialogDetails d = new SettingsDialogDetails();
				d.Key = (string)item["Key"];
				d.Description = (string)item["Description"];
				details.Add(d);
			}
			mDialogDetails = details.ToArray();
		}

		private void ReadCategories(JObject root, bool fromServer)
		{
			foreach (JProperty category in root.Properties())
			{
				JObject values = category.Value as JObject;
				// A category whose value is not an object, such as the dialog array, yields no
				// settings.
				if (values == null || category.Name == DIALOG_LIST_KEY)
				{
					continue;
				}
				foreach (JProperty setting in values.Properties())
				{
					string key = category.Name + "." + setting.Name;
					JValue v = setting.Value as JValue;
					// Scalars keep their JSON type (a default of 5 is stored as a long, true as a
					// bool); arrays and nested objects are stored as their JSON text.
					object value = v != null ? v.Value : setting.Value.ToString();
					StoreValue(key, value, fromServer);
				}
			}
			// Defaults give each dialog entry its type.
			for (int i = 0; i < mDialogDetails.Length; i++)
			{
				object value;
				// Only a non-null value sets the type, and a type once set is kept, so later "cls"
				// strings do not change it.
				if (mDialogDetails[i].ValueType == null && mSettings.TryGetValue(mDialogDetails[i].Key, out value) && value != null)
				{
					mDialogDetails[i].ValueType = value.GetType();
				}
			}
		}

		private void StoreValue(string key, object value, bool notify)
		{
			object old;
			// A new key counts as a change; object.Equals compares boxed values, so a long 1 and a
			// string "1" differ.
			bool changed = !mSettings.TryGetValue(key, out old) || !object.Equals(old, value);
			mSettings[key] = value;
			// Defaults are stored silently; only values from the server notify listeners.
			if (notify && changed)
			{
				NotifyChanged(key);
			}
		}

		private void NotifyChanged(string key)
		{
			if (OnValueChanged != null)
			{
				OnValueChanged(key);
			}
			// Audio keys are matched by prefix, so "interface.volume.master" counts.
			if (key.StartsWith("interface.music") || key.StartsWith("interface.sound") || key.StartsWith("interface.volume"))
			{
				if (OnAudioSettingChanged != null)
				{
					OnAudioSettingChanged(key);
				}
			}
		}

		private void OnServerSettingsLoaded()
		{
			mServerSettingsLoaded = true;
			if (OnClientSettingsLoadedCallback != null)
			{
				OnClientSettingsLoadedCallback();
			}
		}

		/// <summary>
		/// "cls": the settings of one category as "name=value" pairs separated by ','.
		/// </summary>
		public void LoadServerSetting(string category, string settings)
		{
			if (!string.IsNullOrEmpty(settings))
			{
				string[] pairs = settings.Split(',');
				for (int i = 0; i < pairs.Length; i++)
				{
					int eq = pairs[i].IndexOf('=');
					// Pairs with no '=' or an empty name (eq is -1 or 0) are skipped; only the
					// first '=' splits, so "a=x=y" stores "x=y" under category.a.
					if (eq <= 0)
					{
						continue;
					}
					StoreValue(category + "." + pairs[i].Substring(0, eq), pairs[i].Substring(eq + 1), true);
				}
			}
			// Called even when settings is empty, so an empty category still completes the load.
			OnServerSettingsLoaded();
		}

		/// <summary>
		/// "clsj": all settings as a JSON object of categories.
		/// </summary>
		public void LoadServerSettingsFromJSON(string json)
		{
			try
			{
				ReadCategories(JObject.Parse(json), true);
			}
			catch (Exception e)
			{
				log.Error("client settings from server unreadable: ", e.Message);
			}
			// A parse failure still marks the settings loaded, keeping the values already held.
			OnServerSettingsLoaded();
		}

		public void OnGameDisconnected()
		{
			mServerSettingsLoaded = false;
		}

		public bool TryGetSetting<T>(string key, out T value)
		{
			object raw;
			if (key != null && mSettings.TryGetValue(key, out raw) && raw != null)
			{
				try
				{
					value = ConvertValue<T>(raw);
					return true;
				}
				catch (Exception e)
				{
					log.Warn("client setting [", key, "] = [", raw, "] is not a ", typeof(T).Name, ": ", e.Message);
				}
			}
			value = default(T);
			return false;
		}

		private static T ConvertValue<T>(object raw)
		{
			if (raw is T)
			{
				return (T)raw;
			}
			if (typeof(T) == typeof(bool))
			{
				string s = raw.ToString();
				// For bool, "1" or "true" in any case gives true and any other text gives false
				// without an exception: "0", "yes" and "on" all read false.
				object b = s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
				return (T)b;
			}
			// Other types go through Convert.ChangeType with the invariant culture, so "1.5" reads
			// as 1.5 under any locale; a failure is caught in TryGetSetting, logged and reported
			// as false.
			return (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Changes a setting, tells the listeners and saves it on the server.
		/// </summary>
		public void SetSetting<T>(string key, T value)
		{
			object old;
			// An equal stored value ends the call with no send and no notification; equality
			// includes the boxed type, so setting int 1 over a stored long 1 still sends.
			if (mSettings.TryGetValue(key, out old) && object.Equals(old, value))
			{
				return;
			}
			mSettings[key] = value;
			if (mComms != null)
			{
				// Sent as invariant text, so a float 0.5 goes as "0.5" in any locale.
				mComms.ChangeClientSetting(key, Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			NotifyChanged(key);
		}

		public void SetSessionBool(string key, bool value)
		{
			mSessionBools[key] = value;
		}

		public bool TryGetSessionBool(string key, out bool value)
		{
			return mSessionBools.TryGetValue(key, out value);
		}

		/// <summary>
		/// The recently used hulls, most recent first.
		/// </summary>
		public string[] GetRecentHulls()
		{
			string list;
			if (!TryGetSetting(RECENT_HULLS_KEY, out list) || string.IsNullOrEmpty(list))
			{
				return new string[0];
			}
			return list.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public void AddHull(string objectId)
		{
			List<string> hulls = new List<string>(GetRecentHulls());
			// Removing first keeps each hull once: adding "b" to "a,b,c" gives "b,a,c".
			hulls.Remove(objectId);
			hulls.Insert(0, objectId);
			// An eleventh hull pushes the oldest (last) one off the list.
			if (hulls.Count > MAX_RECENT_HULLS)
			{
				hulls.RemoveRange(MAX_RECENT_HULLS, hulls.Count - MAX_RECENT_HULLS);
			}
			SetSetting(RECENT_HULLS_KEY, string.Join(",", hulls.ToArray()));
			// Raised on every call, even when the list was unchanged and SetSetting sent nothing.
			if (OnRecentHullAdded != null)
			{
				OnRecentHullAdded(objectId);
			}
		}

		public void RemoveHull(string objectId)
		{
			List<string> hulls = new List<string>(GetRecentHulls());
			if (hulls.Remove(objectId))
			{
				SetSetting(RECENT_HULLS_KEY, string.Join(",", hulls.ToArray()));
			}
		}

		public override void Dispose()
		{
			OnValueChanged = null;
			OnAudioSettingChanged = null;
			OnClientSettingsLoadedCallback = null;
			OnRecentHullAdded = null;
			base.Dispose();
		}
	}
}
