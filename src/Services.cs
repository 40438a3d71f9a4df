/*
 * Gives the app one shared object for device and application facts and for two scene components,
 * reached through Singleton<Services>.Inst. Hardware facts are copied from SystemInfo into fields
 * when the instance is built and never refreshed. DebugText and WebService are looked up under the
 * scene object named "Services" on first use and then cached. The two info strings are built once
 * and cached, while the two dictionaries and MemoryStatus query Unity again on every get.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core.Utils;

// this is a singleton style singleton just for easy of binding through the app.
public class Services : Singleton<Services> {
	/// <summary>
	/// Cached component references; they stay null until the matching property is first read.
	/// </summary>
	private DebugText mDebugText;
	private WebService mWebService;

	/// <summary>
	/// Cached text; a null or empty value makes the property rebuild it on the next read.
	/// </summary>
	private string mSystemInfoString;
	private string mApplicationInfoString;





	/// <summary>
	/// Field initializers run when the singleton instance is constructed, so these hold the values
	/// seen at that moment.
	/// </summary>
	private string mOS = SystemInfo.operatingSystem;
	private string mDeviceModel = SystemInfo.deviceModel;
	private string mDeviceUniqueIdentifier = SystemInfo.deviceUniqueIdentifier;
	private DeviceType mDeviceType = SystemInfo.deviceType;
	private string mProcessorType = SystemInfo.processorType;
	private int mProcessorCount = SystemInfo.processorCount;
	private int mSystemMemorySize = SystemInfo.systemMemorySize;
	private int mGraphicsDeviceID = SystemInfo.graphicsDeviceID;
	private string mGraphicsDeviceName = SystemInfo.graphicsDeviceName;
	private string mGraphicsDeviceVendor = SystemInfo.graphicsDeviceVendor;
	public string GraphicsDeviceVersion = SystemInfo.graphicsDeviceVersion;
	private int mGraphicsMemorySize = SystemInfo.graphicsMemorySize;
	private int mGraphicsPixelFillrate = SystemInfo.graphicsPixelFillrate;
	private int mGraphicsShaderLevel = SystemInfo.graphicsShaderLevel;
	private UnityEngine.NPOTSupport mNPOTSupport = SystemInfo.npotSupport;

	public Services() {
	}

    public DebugText DebugText {
    	get {
			// Unity's overloaded == also reports a destroyed component as null, so a destroyed or
			// missing DebugText is searched for again on the next read.
			if (mDebugText == null) {
				// GameObject.Find returns null when no active object has this name, and the
				// chained GetComponentInChildren call would then throw before the assert is
				// reached.
				mDebugText = GameObject.Find("Services").GetComponentInChildren<DebugText>();
				DebugUtils.Assert(mDebugText != null);
			}
			return mDebugText;
		}
    }

    public WebService WebService {
    	get {
			if (mWebService == null) {
				mWebService = GameObject.Find("Services").GetComponentInChildren<WebService>();
				DebugUtils.Assert(mWebService != null);
			}
			return mWebService;
		}
	}

    public string OperatingSystem {
        get {
            return mOS;
        }
    }

    public string DeviceModel {
        get {
            return mDeviceModel;
        }
    }

	public string SystemInfoString {
		get {
			if (string.IsNullOrEmpty(mSystemInfoString)) {
				// System Memory Used is measured only on this first build, so later reads repeat
				// it; GC.GetTotalMemory bytes are divided down to whole megabytes, e.g. 52,428,800
				// bytes gives 50.
				mSystemInfoString = "\nDevice Model: " + mDeviceModel
					+ "\nDevice Unique ID: " + mDeviceUniqueIdentifier
					+ "\nDevice Type: " + mDeviceType
					+ "\nProcessor Type: " + mProcessorType
					+ "\nProcessor Count: " + mProcessorCount
					+
						"\nSystem Memory Size: " + mSystemMemorySize + " MB"
					+ "\nSystem Memory Used: " + (int)(System.GC.GetTotalMemory(false) / (1024L * 1024L)) + " MB"
					+ "\nGraphics Device ID: " + mGraphicsDeviceID
					+ "\nGraphics Device Name: " + mGraphicsDeviceName
					+ "\nGraphics Device Vendor: " + mGraphicsDeviceVendor
					+ "\nGraphics Device Version: " + GraphicsDeviceVersion
					+ "\nGraphics Memory Size: " + mGraphicsMemorySize
					+ "\nGraphics Pixel Fillrate: " + mGraphicsPixelFillrate
					+ "\nGraphics Shader Level: " + mGraphicsShaderLevel
					+ "\nGraphics NPOT support: " + mNPOTSupport
					+ "\nOS: " + mOS;
			}
			return mSystemInfoString;
		}
	}

	/// <summary>
	/// Returns a dictionary containing multiple dictionaries like so:
	/// "device" { "model", "uniqueID", "type" } string
	/// "processor" { "type", "count" } int
	/// "memory" { "size", "used" } int
	/// "graphics" { "id", "name", "vendor", "version", "memory", "pixelFillrate", "shaderLevel", "npotSupport" } various
	/// "os" string
	/// </summary>
	public Dictionary<string, object> SystemInfoDictionary {
		// Every get builds fresh dictionaries from SystemInfo, except "os", which comes from the
		// mOS snapshot; values such as deviceType and npotSupport are stored as enums rather than
		// strings.
		get {
			// We can't update values that may change, like system memory for example because it won't be changed, this
			// is the dictionary record at the time it was called. In order to get update values, just fully requery each value.
			return new Dictionary<string, object> {
				{ "device", new Dictionary<string, object> {
						{ "model", UnityEngine.SystemInfo.deviceModel },
						{ "uniqueID", UnityEngine.SystemInfo.deviceUniqueIdentifier },
						{ "type", UnityEngine.SystemInfo.deviceType }
					}
				},
				{ "processor", new Dictionary<string, object> {
						{ "type", UnityEngine.SystemInfo.processorType },
						{ "count", UnityEngine.SystemInfo.processorCount }
					}
				},
				{ "memory", new Dictionary<string, object> {
						{ "size", UnityEngine.SystemInfo.systemMemorySize },
						{ "used", (int)(System.GC.GetTotalMemory(false) / (1024L * 1024L)) }
					}
				},
				{ "graphics", new Dictionary<string, object> {
						{ "id", UnityEngine.SystemInfo.graphicsDeviceID },
						{ "name", UnityEngine.SystemInfo.graphicsDeviceName },
						{ "vendor", UnityEngine.SystemInfo.graphicsDeviceVendor },
						{ "version", UnityEngine.SystemInfo.graphicsDeviceVersion },
						{ "memory", UnityEngine.SystemInfo.graphicsMemorySize },
						{ "pixelFillrate", UnityEngine.SystemInfo.graphicsPixelFillrate },
						{ "shaderLevel", UnityEngine.SystemInfo.graphicsShaderLevel },
						{ "npotSupport", UnityEngine.SystemInfo.npotSupport },
					}
				},
				{ "os", mOS }
			};
		}
	}

	public string ApplicationInfoString {
		get {
			if (string.IsNullOrEmpty(mApplicationInfoString)) {
				// Appending to the null or empty field yields just the new text, since C#
				// concatenation treats null as empty.
				mApplicationInfoString = mApplicationInfoString
					+ "\nPlatform: " + UnityEngine.Application.platform.ToString();
				// URL and streamed-byte lines appear only in a web player.
				if (UnityEngine.Application.isWebPlayer) {
					mApplicationInfoString = mApplicationInfoString
						+ "\nGame Url: " + UnityEngine.Application.absoluteURL
						+ "\nSrc Url: " + UnityEngine.Application.srcValue
						+ "\nStreamed Bytes: " + UnityEngine.Application.streamedBytes;
				}
				// When no genuine check is available the value is the text " N/A" with a leading
				// space.
				mApplicationInfoString = mApplicationInfoString
					+ "\nGenuine: " + (UnityEngine.Application.genuineCheckAvailable ? UnityEngine.Application.genuine.ToString() : " N/A")
					+ "\nInternet Reachability: " + UnityEngine.Application.internetReachability.ToString()
					+ "\nSystem Language: " + UnityEngine.Application.systemLanguage.ToString()
					+ "\nTarget Framerate: " + UnityEngine.Application.targetFrameRate
					+ "\nUnityVersion: " + UnityEngine.Application.unityVersion;
			}
			return mApplicationInfoString;
		}
	}

	/// <summary>
	/// Returns a dictionary containing multiple types
	/// "platform" (enum RuntimePlatform)
	/// "genuine" string
	/// "internetReachability" (enum NetworkReachability)
	/// "systemLanguage" string
	/// "targetFramerate" int
	/// "UnityVersion" string
	/// "gameURL" string if web player
	/// "srcURL" string if web player
	/// "streamedBytes" int if web player
	/// </summary>
	public Dictionary<string, object> ApplicationInfoDictionary {
		get {
			// A fresh dictionary per get; platform and internetReachability are stored as enum
			// values, while genuine and systemLanguage are strings.
			var dic = new Dictionary<string, object> {
				{ "platform", UnityEngine.Application.platform },
				{ "genuine", (UnityEngine.Application.genuineCheckAvailable ? UnityEngine.Application.genuine.ToString() : " N/A") },
				{ "internetReachability", UnityEngine.Application.internetReachability },
				{ "systemLanguage", UnityEngine.Application.systemLanguage.ToString() },
				{ "targetFramerate", UnityEngine.Application.targetFrameRate },
				{ "UnityVersion", UnityEngine.Application.unityVersion }
			};
			// The three web keys exist only in a web player, so readers must not assume they are
			// present.
			if (UnityEngine.Application.isWebPlayer) {
				dic.Add("gameURL", UnityEngine.Application.absoluteURL);
				dic.Add("srcURL", UnityEngine.Application.srcValue);
				dic.Add("streamedBytes", UnityEngine.Application.streamedBytes);
			}
			return dic;
		}
	}

	public string MemoryStatus {
		get {
			// Reads the managed heap size in bytes each time, appended with no separator, e.g.
			// "\nGC.TotalMemory1048576".
			return "\nGC.TotalMemory" + System.GC.GetTotalMemory(false);
		}
	}
}
