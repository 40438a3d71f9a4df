/*
 * Platform comms for the browser build. Bragging, disconnect and the player id go to the hosting
 * page's JavaScript through Application.ExternalCall on VCFramework functions, and tutorial
 * completion goes to the framework comms. Achievements and leaderboards are not supported: the
 * list request answers with an unsupported result, the other achievement calls only log without
 * calling back, and the leaderboard and store calls do nothing.
 */
using com.belvora.net.proto;

using Game.Descriptor.Achievements;
using Game.Entity;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;

namespace Game.Comms.Platform.Implementation
{
	public class WebPlatformComms : PlatformComms, IPlatformComms
	{
		private static Logger log = Log.GetLoggerForClass(typeof(WebPlatformComms));

		/// <summary>
		/// Stays NONE until SetPlatformType is called; reading PlatformType before that fails the
		/// assertion.
		/// </summary>
		private SocialNetwork mPlatformType = SocialNetwork.NONE;

		public bool CanBrag
		{
			// Unlike the mobile base, bragging here depends on the configured social network, not
			// on the account type.
			get { return Config.Inst.SOCIAL_NETWORK == SocialNetwork.FACEBOOK; }
		}

		public SocialNetwork PlatformType
		{
			get
			{
				DebugUtils.Assert(mPlatformType != SocialNetwork.NONE, "Platform type not yet set");
				return mPlatformType;
			}
		}

		public void SetPlatformType(SocialNetwork net)
		{
			log.Info("Setting platform type: ", net);
			mPlatformType = net;
		}

		public void Brag(string ident,string body,string title,string image) 
		{
			// The arguments go out as ident, title, body, image, which differs from this method's
			// parameter order.
			Application.ExternalCall("VCFramework.brag", ident, title, body, image);
		}
		
		public void OnDisconnect() 
		{
			Application.ExternalCall("VCFramework.platformClosePurchase");
		}

		public void SetPlayerId(string playerId) 
		{
			Application.ExternalCall("VCFramework.setUserId", playerId);
		}
		
		public void CallInstallPixels(string userId) { }

		public void CallPostTutorialPixels(bool wasTutorialSkipped)
		{
			// Tutorial completion is reported to the framework comms rather than to a tracking
			// SDK.
			RootView.Inst.FrameworkComms.PutTutorial();
		}
		
		public void CallPurchasePixels(string amount, string currency) { }
		
		#region Achievement Stuff
		
		public void RequestPlatformAchievementList(Lib.Core.Process.Call<IPlatformAchievementResultDesc> callback)
		{
			log.Info("Ignoring request for platform achivements on web");
			callback.Process(new PlatformAchievementUnsupported());
		}

		public void AchievementPluginResponse(string response)
		{
			log.Error("Received response from achievement plugin on web? Response: ", response);
		}

		
		public void ShowAchievementWindow()
		{
			log.Error("Achievement window is not available in this configuration");
		}
		
		public void ReportAchievementProgress(string id, int curent, int max, float progress, Lib.Core.Process.Call<IPlatformAchievementResultDesc> response)
		{
			log.Error("Achievements currently not supported");
		}
		
		public void ResetAchievements(Lib.Core.Process.Call<IPlatformAchievementResultDesc> callback)
		{
			log.Error("Achievements currently not supported");
		}
		
		public void ResetLeaderboard(Lib.Core.Process.Call<IPlatformAchievementResultDesc> callback) 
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
