/*
 * Bridges the game's achievement and leaderboard requests to a native Android activity class
 * through static JNI calls, and only acts when the signed-in account is Google. Achievement ids
 * are translated both ways through a lookup table loaded lazily from a per-build-environment text
 * file; the first list request loads it and then calls itself again. Requests that expect an
 * answer register a callback under a fresh id from the base class and pass that id to the native
 * side. The reply comes back through AchievementPluginResponse, where PreProcessResponse rewrites
 * platform ids into game ids before the callback runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using Lib.Core;

using com.belvora.net.proto;

using MiniJSON;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Engine.Utils;

using Game.Descriptor.Achievements;

namespace Game.Comms.Platform.Implementation
{
	public sealed class AndroidPlatformComms : MobilePlatformComms, IPlatformComms
	{
		private static Logger log = Log.GetLoggerForClass(typeof(AndroidPlatformComms));

		#region Fields

		/// <summary>
		/// Maps both ways: each game id ("vc_" + build env + "_" + key) maps to its platform id,
		/// and each platform id maps back. It stays null until the lookup file has loaded, and
		/// several methods treat null as achievements being unsupported.
		/// </summary>
		private Dictionary<string, string>	mAchievementLookup;
		private AndroidJavaClass			mActivityClass;

		#endregion

		#region Properties

		/// <summary>
		/// Created on first use and cached, so the JNI class lookup happens once per instance.
		/// </summary>
		private AndroidJavaClass Activity
		{
			get
			{
				if (mActivityClass == null)
				{
					mActivityClass = new AndroidJavaClass("com.belvora.vegaconflict.google.vcapplication.MainActivity");
				}

				return mActivityClass;
			}
		}

		public override SocialNetwork PlatformType
		{
			get { return SocialNetwork.GOOGLE_PLAY_GAMES; }
		}

		#endregion

		#region Methods

		public void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback)
		{
			if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE)
			{
				// The lookup is not loaded yet, so the file is loaded first. Its completion
				// callback calls this method again with the same callback, which then takes the
				// else branch because OnAchievementDataLoaded has filled the lookup.
				if (mAchievementLookup == null)
				{
					string fileToLoad = StringUtil.EmptyStringBuilder
						.Append("uimobile/achievements/play_")
						.Append(Config.Inst.BUILD_ENV)
						.Append(".txt")
						.ToString();

					Singleton<DataManager>.Inst.Load(fileToLoad, Call<object>.Make<Call>(OnAchievementDataLoaded, Call.Make<Call<IPlatformAchievementResultDesc>>(RequestPlatformAchievementList, callback)));
				}
				else
				{
					// The id is queued before the native call so that the reply, which carries
					// this id as its prefix, finds a waiting callback.
					int messageID = UniqueResponseId;

					QueuePlatformResponseCall(messageID, callback);

					Activity.CallStatic("UnityGetAchievements", messageID.ToString());
				}
			}
			else
			{
				callback.Process(new PlatformAchievementUnsupported());
			}
		}

		protected override object PreProcessResponse(object response)
		{
			if (mAchievementLookup == null)
			{
				log.Error("PreProcessResponse called but have not loaded achievement lookup");

				return base.PreProcessResponse(response);
			}

			// Only achievement list replies carry platform ids to rewrite; other types go to the
			// base unchanged.
			if (response is PlatformAchievementListResponseDescr)
			{
				PlatformAchievementListResponseDescr resp = response as PlatformAchievementListResponseDescr;

				if (resp.achievements != null)
				{
					PlatformAchievementDescr[] achievements = resp.achievements;
					int length = achievements.Length;

					for (int i = 0; i < length; i++)
					{
						string realID;

						// Platform ids resolve through the reverse entries of the lookup, giving
						// back the prefixed game id. Unknown ids are logged and left as sent.
						if (mAchievementLookup.TryGetValue(achievements[i].id, out realID))
						{
							achievements[i].id = realID;
						}
						else
						{
							log.Error("Unable to find achievement ID for: ", achievements[i].id);
						}
					}

					resp.achievements = achievements;
				}

				return resp;
			}

			return base.PreProcessResponse(response);
		}

		private void OnAchievementDataLoaded(object data, Call callback)
		{
			using (MemoryStream stream = new MemoryStream((byte[])data))
			{
				using (TextReader reader = new StreamReader(stream))
				{
					string rawLookup = reader.ReadToEnd();

					// The file is a JSON object of key to platform id; the casts assume a
					// top-level object with string values.
					Dictionary<string, object> parsedLookup = (Dictionary<string, object>)Json.Deserialize(rawLookup);

					// Capacity is doubled because every pair adds two entries.
					mAchievementLookup = new Dictionary<string, string>(parsedLookup.Count * 2);

					StringBuilder fullID = StringUtil.EmptyStringBuilder.Append("vc_").Append(Config.Inst.BUILD_ENV).Append('_');
					int baseLength = fullID.Length;

					foreach (KeyValuePair<string, object> kvp in parsedLookup)
					{
						// Cutting the builder back to the prefix length reuses it for each key.
						// For build env E, key "k1" and value "p1", the id is "vc_E_k1", giving
						// the entries "vc_E_k1"→"p1" and "p1"→"vc_E_k1".
						fullID.Length = baseLength;

						string id = fullID.Append(kvp.Key).ToString();
						string val = (string)kvp.Value;

						// Add throws on a repeated key, so a repeated platform id, or one equal to
						// another entry's game id, aborts loading before the callback runs.
						mAchievementLookup.Add(id, val);
						mAchievementLookup.Add(val, id);
					}
				}
			}

			callback.Process();
		}

		public void ShowAchievementWindow()
		{
			if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE)
			{
				Activity.CallStatic("UnityShowAchievementsWindow");
			}
			else
			{
				log.Error("Achievement window is not available in this configuration");
			}
		}

		public void ReportAchievementProgress(string id, int current, int max, float progress, Call<IPlatformAchievementResultDesc> callback)
		{
			if (mAchievementLookup != null && Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE)
            {
                string realID;

                // Translates the game id to the platform id. Only current and max are forwarded;
                // the float progress argument is not.
                if (mAchievementLookup.TryGetValue(id, out realID))
                {
					Activity.CallStatic("UnityReportAchievementProgress", realID, current, max);
                }
                else
                {
					log.Error("Unable to find real id for achievement: ", id);
                }

				//Google play just takes what is sent, never refuses it. So we just return blank responses always
				PlatformAchievementPostResultDescr retDescr = new PlatformAchievementPostResultDescr();

				retDescr.error = null;
				retDescr.needsRetry = false;

				callback.Process(retDescr);
			}
			else
			{
				log.Error("Achievements currently not supported in this configuration");

				callback.Process(new PlatformAchievementUnsupported());
			}	
		}

		public void ResetAchievements(Call<IPlatformAchievementResultDesc> callback)
		{
			// The lookup must be loaded, so a reset before the first list request is rejected, and
			// in that case the callback is not called.
			if (mAchievementLookup != null && Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE)
			{
                int msgId = UniqueResponseId;

                QueuePlatformResponseCall(msgId, callback);

				Activity.CallStatic("UnityResetAchievements", msgId.ToString());
			}
			else
			{
				log.Error("Achievements currently not supported in this configuration");
			}
		}

		public void ResetLeaderboard(Call<IPlatformAchievementResultDesc> callback) 
		{
			// Leaderboard calls are made only with a non-empty configured id that also differs
			// from the literal "CLIENT_GOOGLE_LEADERBOARD_ID".
			if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE && Config.Inst.GPL_LEADERBOARD_ID != null && !string.IsNullOrEmpty(Config.Inst.GPL_LEADERBOARD_ID) && Config.Inst.GPL_LEADERBOARD_ID != "CLIENT_GOOGLE_LEADERBOARD_ID")
			{
                int msgId = UniqueResponseId;

                QueuePlatformResponseCall(msgId, callback);

                Activity.CallStatic("UnityResetLeaderboard", msgId.ToString(), Config.Inst.GPL_LEADERBOARD_ID);
			}
			else
			{
				log.Error("Leaderboard is not available in this configuration");
			}
		}

		public void ShowLeaderboardWindow()
		{
			if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE && Config.Inst.GPL_LEADERBOARD_ID != null && !string.IsNullOrEmpty(Config.Inst.GPL_LEADERBOARD_ID) && Config.Inst.GPL_LEADERBOARD_ID != "CLIENT_GOOGLE_LEADERBOARD_ID")
			{
				Activity.CallStatic("UnityShowLeaderboard", Config.Inst.GPL_LEADERBOARD_ID);
			}
			else
			{
				log.Error("Leaderboard window is not available in this configuration");
			}
		}

		public void SetLeaderboardScore(int score)
		{
			if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE && Config.Inst.GPL_LEADERBOARD_ID != null && !string.IsNullOrEmpty(Config.Inst.GPL_LEADERBOARD_ID) && Config.Inst.GPL_LEADERBOARD_ID != "CLIENT_GOOGLE_LEADERBOARD_ID")
			{
				Activity.CallStatic("UnitySetLeaderboardScore", Config.Inst.GPL_LEADERBOARD_ID, score);
			}
			else
			{
				log.Info("Leaderboard currently not supported in this configuration");
			}
		}

		public void GotoGameInStore()
		{
			// Opens the store page using the configured bundle id; without one it only logs.
			if (Config.Inst.HOCKEY_APP_BUNDLEID != null && !string.IsNullOrEmpty(Config.Inst.HOCKEY_APP_BUNDLEID))
			{
				Activity.CallStatic("UnityOpenMarket", Config.Inst.HOCKEY_APP_BUNDLEID);
			}
			else
			{
				log.Info("Unable to open store");
			}
		}

		#endregion
	}
}
