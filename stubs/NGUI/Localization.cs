// Stand-in for NGUI's Localization (old instance API): key -> text for the current language, read from the
// Resources text asset named after the language ("KEY = Value" lines, Resources/<language>.txt). Until the game sets a
// language, the scene's starting language is read, as NGUI's Localization object does.
using System.Collections.Generic;
using UnityEngine;

public class Localization
{
	private static Localization mInstance;

	private string mLanguage;
	private readonly Dictionary<string, string> mDictionary = new Dictionary<string, string>();

	// the language the scene's Localization object starts with (its inspector value)
	public string startingLanguage = "en_US";

	public static Localization instance
	{
		get
		{
			if (mInstance == null)
			{
				mInstance = new Localization();
			}
			return mInstance;
		}
	}

	// Setting the language loads its table and refreshes every enabled UILocalize.
	public string currentLanguage
	{
		get { return mLanguage; }
		// This stub keeps the language only in memory; NGUI's Localization also saves it in
		// PlayerPrefs.
		set
		{
			if (mLanguage == value)
			{
				return;
			}
			mLanguage = value;
			mDictionary.Clear();
			TextAsset asset = string.IsNullOrEmpty(value) ? null : Resources.Load(value) as TextAsset;
			if (asset != null)
			{
				Load(asset.text);
			}
			foreach (UILocalize loc in Object.FindObjectsOfType<UILocalize>())
			{
				if (loc.enabled)
				{
					loc.Localize();
				}
			}
		}
	}

	private void Load(string text)
	{
		foreach (string raw in text.Split('\n'))
		{
			string line = raw.TrimEnd('\r');
			if (line.Length == 0 || line.StartsWith("//"))
			{
				continue;
			}
			int eq = line.IndexOf('=');
			if (eq <= 0)
			{
				continue;
			}
			string key = line.Substring(0, eq).Trim();
			string val = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
			mDictionary[key] = val;
		}
	}

	// The text for key in the current language; the key itself when it has none.
	public string Get(string key)
	{
		if (mLanguage == null)
		{
			currentLanguage = startingLanguage;
		}
		string val;
		if (key != null && mDictionary.TryGetValue(key, out val))
		{
			return val;
		}
		return key;
	}
}
