/*
 * Create fills a fresh context in one call from Unity's SystemInfo, the Config singleton, the
 * running process and the clock; all fields are public so they serialise as they stand.
 */
using System;
using System.Globalization;
using Lib.Core.Utils;

namespace Lib.Core.Logging.Targets
{
	// A snapshot of the device, build and session, attached to bug reports, support requests
	// (serialised to JSON) and the "client_info" analytics event.
	public class BugContext
	{
		/// <summary>
		/// Static and readonly, so the GUID is made once per process and shared by every context
		/// created during this run.
		/// </summary>
		private static readonly string sClientSessionGUID = Guid.NewGuid().ToString();

		public string uuid;
		public string arch;
		public string os;
		public string model;
		public string ip;
		public string process;
		public string buildMark;
		public int buildId;
		public string version;
		public string bundleId;
		public bool developmentBuild;
		public string userId;
		public string sessionId;
		public string clientSessionGUID;
		public string socialNet;
		public string environment;
		public string date;
		public float gameUpTime;
		public int FrameIndex;

		public static BugContext Create()
		{
			global::Game.Config config = Singleton<global::Game.Config>.Inst;
			BugContext context = new BugContext();
			context.uuid = UnityEngine.SystemInfo.deviceUniqueIdentifier;
			context.arch = UnityEngine.SystemInfo.processorType;
			context.os = UnityEngine.SystemInfo.operatingSystem;
			context.model = UnityEngine.SystemInfo.deviceModel;
			context.ip = config.CLIENT_IP;
			context.process = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
			context.buildMark = global::Game.Config.BUILD_MARK;
			context.buildId = config.CLIENT_VERSION;
			// The hard and soft version constants are joined with a dot, e.g. 3 and 12 give
			// "3.12"; buildId holds the separate CLIENT_VERSION number.
			context.version = global::Game.Config.CLIENT_HARD_VERSION + "." + global::Game.Config.CLIENT_SOFT_VERSION;
			context.bundleId = config.HOCKEY_APP_BUNDLEID;
			context.developmentBuild = UnityEngine.Debug.isDebugBuild;
			context.userId = config.USER_ID;
			// Formatted with the invariant culture so the digits do not vary with the device
			// locale.
			context.sessionId = global::Game.Game.GAME_START_TIMESTAMP.ToString(CultureInfo.InvariantCulture);
			context.clientSessionGUID = sClientSessionGUID;
			context.socialNet = config.SOCIAL_NETWORK.ToString();
			context.environment = config.BUILD_ENV;
			// The "u" format writes sortable text ending in Z, which is correct here because the
			// time is UtcNow.
			context.date = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
			// realtimeSinceStartup counts seconds since the game started and keeps running while
			// the game is paused or time-scaled.
			context.gameUpTime = UnityEngine.Time.realtimeSinceStartup;
			context.FrameIndex = Singleton<Lib.Engine.Graphics.Gfx>.Inst.FrameIndex;
			return context;
		}
	}
}
