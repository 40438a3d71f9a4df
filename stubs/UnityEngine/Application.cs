// Stand-in for Unity's Application (UnityEngine): facts about the running player (an Android build), folders under the temp directory, and Quit as a flag FrameLoop reads.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		OSXWebPlayer = 3,
		OSXDashboardPlayer = 4,
		WindowsWebPlayer = 5,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		WebGLPlayer = 17
	}

	public enum NetworkReachability
	{
		NotReachable = 0,
		ReachableViaCarrierDataNetwork = 1,
		ReachableViaLocalAreaNetwork = 2
	}

	public enum SystemLanguage
	{
		Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8,
		Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17,
		Hungarian = 18, Hugarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24,
		Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31,
		Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39,
		ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42
	}

	public static class Application
	{
		private static string sBaseFolder;

		/// <summary>
		/// Always Android, whatever machine runs it, where Unity reports the platform actually
		/// running.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		// true as in a player; tests may set false to take the editor's paths (DataManager then reads text descriptors from files).
		public static bool isPlaying { get; set; }
		public static bool isWebPlayer { get { return false; } }
		public static bool genuine { get { return true; } }
		public static bool genuineCheckAvailable { get { return false; } }
		public static string unityVersion { get { return "4.6.9f1"; } }
		public static int targetFrameRate { get; set; }
		public static string absoluteURL { get { return ""; } }
		public static string srcValue { get { return ""; } }
		public static int streamedBytes { get { return 0; } }
		/// <summary>
		/// Settable here and starting as local area network, unlike Unity, where it is read-only
		/// and follows the device's connection.
		/// </summary>
		public static NetworkReachability internetReachability { get; set; }

		static Application()
		{
			isPlaying = true;
			targetFrameRate = -1;
			internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		}

		private static string Folder(string name)
		{
			if (sBaseFolder == null)
			{
				sBaseFolder = Path.Combine(Path.GetTempPath(), "unity-standin");
			}
			// Unlike Unity's fixed paths, each folder sits under the temp directory and is created
			// on every read.
			string p = Path.Combine(sBaseFolder, name);
			Directory.CreateDirectory(p);
			return p;
		}

		public static string persistentDataPath { get { return Folder("persistent"); } }
		public static string dataPath { get { return Folder("data"); } }

		// From the machine's UI culture.
		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo c = CultureInfo.CurrentUICulture;
				while (c.Parent != null && !c.Parent.Equals(CultureInfo.InvariantCulture))
				{
					c = c.Parent;
				}
				if (c.Equals(CultureInfo.InvariantCulture))
				{
					return SystemLanguage.Unknown;
				}
				if (c.Name == "zh")
				{
					return SystemLanguage.Chinese;
				}
				string english = c.EnglishName.Split(' ')[0];
				SystemLanguage lang;
				return Enum.TryParse<SystemLanguage>(english, out lang) ? lang : SystemLanguage.Unknown;
			}
		}

		public static void Quit()
		{
			Debug.Log("Application.Quit");
			FrameLoop.QuitRequested = true;
		}

		public static void OpenURL(string url)
		{
			// Only logs, where Unity would open the URL.
			Debug.Log("Application.OpenURL: " + url);
		}

		// There is no hosting web page: the call is logged.
		public static void ExternalCall(string functionName, params object[] args)
		{
			Debug.Log("Application.ExternalCall: " + functionName + "(" + string.Join(", ", Array.ConvertAll(args ?? new object[0], Convert.ToString)) + ")");
		}
	}
}
