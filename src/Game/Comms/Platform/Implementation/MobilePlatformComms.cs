/*
 * Shared base for mobile platforms, covering Facebook feed posts for bragging, Kochava tracking
 * events for install, tutorial and purchase, and parsing of replies from the native achievement
 * plugin. AchievementPluginResponse splits each reply into a message id, a reply type and JSON. It
 * then hands the parsed descriptor to the base class, which runs the callback queued under that
 * id. A reply that cannot be used still resolves the callback, with an unsupported result.
 */
using System;
using System.Collections;
using com.belvora.net.proto;

using Game.Descriptor.Achievements;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;

namespace Game.Comms.Platform.Implementation
{
	public abstract class MobilePlatformComms : PlatformComms
	{
		protected const string UNSUPPORTED_ERROR = "unsupported";

		private static Logger log = Log.GetLoggerForClass(typeof(MobilePlatformComms));

		/// <summary>
		/// Bragging depends on the logged-in account type, not on the platform, so only Facebook
		/// accounts can brag.
		/// </summary>
		public bool CanBrag
		{
			get { return Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.FACEBOOK; }
		}

		public abstract SocialNetwork PlatformType { get; }
		
		public void SetPlayerId(string playerId)
		{
		}
		
		public void Brag(string ident, string body, string title, string image)
		{
			if (!CanBrag)
			{
				log.Error("Ignoring request to brag as it is not enabled on this account type: ", Singleton<UserAccountManager>.Inst.CurrentAccountType);
				return;
			}

			log.Info(
				"Brag request: Ident=\"", ident,
				"\", Body=\"", body,
				"\", Title=\"", title,
				"\", Image=\"", image, "\""
			);
			
			string bragUrl = StringUtil.EmptyStringBuilder
				.Append("https://apps.facebook.com/")
				.Append(Config.Inst.FB_APPNAME)
				.Append('/')
				.ToString();

			// The image argument is a file name under the CDN feed-dialog folder.
			FB.Feed(string.Empty, bragUrl, title, body, string.Empty, Config.Inst.CDN_URL + "images/feeddialog/" + image);
		}
		
		public void OnDisconnect() {}
		
		public void CallInstallPixels(string userId)
		{
			// Links the game user id to the install-tracking identity.
			Kochava.IdentityLink("game_user_id", userId);
		}

		public void CallPostTutorialPixels(bool wasTutorialSkipped)
		{
			// The tutorial and purchase events share one shape: an event name plus a data table
			// that carries the game user id.
			Hashtable eventData = new Hashtable();
			eventData.Add("game_user_id", Config.Inst.USER_ID);
			eventData.Add("complete", true);
			eventData.Add("skipped", wasTutorialSkipped);

			Hashtable eventInfo = new Hashtable();
			eventInfo.Add("event_name", "tutorial");
			eventInfo.Add("event_data", eventData);

			Kochava.FireEvent(eventInfo);
		}
		
		public void CallPurchasePixels(string amount, string currency)
		{
			Hashtable eventData = new Hashtable();
			eventData.Add("game_user_id", Config.Inst.USER_ID);
			eventData.Add("amount", amount);
			eventData.Add("currency", currency);

			Hashtable eventInfo = new Hashtable();
			eventInfo.Add("event_name", "purchase");
			eventInfo.Add("event_data", eventData);

			Kochava.FireEvent(eventInfo);
		}

		public void AchievementPluginResponse(string pluginResponseString)
		{
			// The reply format is "<msgId>:<type>:<json>", and only the first two colons split it,
			// so colons inside the JSON are kept. For example, "7:list:{...}" gives positions 1
			// and 6: msgId "7", a type of length 6-1-1 = 4 ("list"), and JSON from index 7.
			int AchievementResponeStringXPos1 = pluginResponseString.IndexOf(':');
			int AchievementResponeStringXPos2 = pluginResponseString.IndexOf(':', AchievementResponeStringXPos1+1);

			string msgidStr = pluginResponseString.Substring(0, AchievementResponeStringXPos1);
			string achieveTypeStr = pluginResponseString.Substring(AchievementResponeStringXPos1+1, AchievementResponeStringXPos2-msgidStr.Length-1);
			string jsonStr = pluginResponseString.Substring(AchievementResponeStringXPos2 + 1);

			int msgId = int.Parse( msgidStr );
			// Empty parts, or "unsupported" in either the type or the JSON, resolve the callback
			// with an unsupported result instead of parsing.
			if(string.IsNullOrEmpty(achieveTypeStr) || string.IsNullOrEmpty(jsonStr) || achieveTypeStr.Equals(UNSUPPORTED_ERROR, StringComparison.OrdinalIgnoreCase) || jsonStr.Equals(UNSUPPORTED_ERROR, StringComparison.OrdinalIgnoreCase) )
			{
				TriggerPlatformResponse(msgId, new PlatformAchievementUnsupported());
				return;
			}

			bool succesfulResponse = false;

			switch(achieveTypeStr)
			{
			case "list":
				succesfulResponse = TriggerPlatformJSONResponse<PlatformAchievementListResponseDescr>(msgId, jsonStr);
				break;
			case "post":
				succesfulResponse = TriggerPlatformJSONResponse<PlatformAchievementPostResultDescr>(msgId, jsonStr);
				break;
			case "reset":
				succesfulResponse = TriggerPlatformJSONResponse<PlatformAchievementOKDescr>(msgId, jsonStr);
				break;
			default:
				log.Error("Unknown platform response code: ", achieveTypeStr);
					break;
			}

			// Parse failures and unknown types end up here, so the queued callback is still
			// answered.
			if(!succesfulResponse)
			{
				TriggerPlatformResponse(msgId, new PlatformAchievementUnsupported());
			}
		}
	}
}
