/*
 * Do-nothing platform comms for platforms with no integration; construction logs a warning.
 * Bragging is reported unavailable and the platform type is NONE. Only
 * RequestPlatformAchievementList answers its callback, with an unsupported result. The other
 * achievement and leaderboard calls only log or do nothing, and their callbacks are never invoked.
 */
using Lib.Core.Logging;
using Lib.Core.Process;

using Game.Descriptor.Achievements;

using UnityEngine;

using com.belvora.net.proto;

namespace Game.Comms.Platform.Implementation
{
	public class NullPlatformComms : PlatformComms, IPlatformComms
	{
		private static Logger log = Log.GetLoggerForClass(typeof(NullPlatformComms));

		public NullPlatformComms()
		{
			log.Warn("Platform comms have not been setup for this platform");
		}

		public bool CanBrag
		{
			get { return false; }
		}

		public SocialNetwork PlatformType
		{
			get { return SocialNetwork.NONE; }
		}
		
		public void Brag(string ident,string body,string title,string image) {}
		public void OnDisconnect() {}
		public void SetPlayerId(string playerId) {}
		public void CallInstallPixels(string userId) {}
		public void CallPostTutorialPixels(bool wasTutorialSkipped) {}
		public void CallPurchasePixels(string amount, string currency) {}
		
		#region Achievement Stuff

		/// <summary>
		/// Answered at once, so a caller waiting on the list gets an unsupported result instead of
		/// no reply.
		/// </summary>
		public void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback)
		{
			callback.Process(new PlatformAchievementUnsupported());
		}

		public void AchievementPluginResponse(string response)
		{
			log.Error("Received response from achievement plugin on null platform comms? Response: ", response);
		}

		public void ShowAchievementWindow()
		{
			log.Error("Achievement window is not available in this configuration");
		}
		
		public void ReportAchievementProgress(string id, int curent, int max, float progress, Call<IPlatformAchievementResultDesc> response)
		{
			log.Error("Achievements currently not supported");
		}
		
		public void ResetAchievements(Call<IPlatformAchievementResultDesc> callback)
		{
			log.Error("Achievements currently not supported");
		}

		public void ResetLeaderboard(Call<IPlatformAchievementResultDesc> callback) 
		{
			
		}
		
		public void SetLeaderboardScore(int score) 
		{
			
		}
		
		public void ShowLeaderboardWindow()
		{
			
		}
		
		#endregion

		public void GotoGameInStore()
		{
			
		}
	}
}
