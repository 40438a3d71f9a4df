/*
 * Sends requests to the framework API over the gateway and routes each answer back to the callback
 * that asked for it. Request gives every call a new correlation id, stores the callback in
 * mPending under that id, and passes the endpoint, positional parameters and body to the
 * GameServiceProvider. OnFrameworkResponse, subscribed in the constructor, looks the id up,
 * removes it and hands the callback a FrameworkResponse. Keep-alives go out on a timer through the
 * provider under their own fixed id, and their answers are ignored. After Dispose, requests are
 * refused and the handler is no longer subscribed.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Comms;

namespace Game.Comms.Framework
{
	/// <summary>
	/// The framework API (JSON over the gateway). Each request gets a correlation id; the answer with that id
	/// is handed to the request's callback. Keep-alives use the id "-1" and have no callback.
	/// </summary>
	public sealed class FrameworkGatewayConnection : Disposable
	{
		private static Logger log = Log.GetLoggerForClass(typeof(FrameworkGatewayConnection));

		/// <summary>
		/// Answers carrying this id are keep-alives and are dropped before the pending lookup;
		/// request ids count up from 1.
		/// </summary>
		private const string KEEP_ALIVE_CORRELATION_ID = "-1";

		// Endpoints: "<verb> <resource>".
		private const string ENDPOINT_RELEASE_NOTES = "GET releasenotes";
		private const string ENDPOINT_ACTIVE_LINKS = "GET accountlinks/active";
		private const string ENDPOINT_VALID_LINKS = "GET accountlinks/valid";
		private const string ENDPOINT_ACCOUNT_LINK_COMPARE = "GET accountlinks/compare";
		private const string ENDPOINT_ACCOUNT_LINK = "PUT accountlinks";
		private const string ENDPOINT_TUTORIAL = "PUT tutorial";
		private const string ENDPOINT_GET_SETTINGS = "GET player/settings";
		private const string ENDPOINT_SET_SETTINGS = "PUT player/settings";
		private const string ENDPOINT_LANGUAGE = "PUT player/language";
		private const string ENDPOINT_DEVICE = "PUT player/device";
		private const string ENDPOINT_GET_AVATAR = "GET player/avatar";
		private const string ENDPOINT_SET_AVATAR = "PUT player/avatar";
		private const string ENDPOINT_GET_FRIENDS = "GET friends";
		private const string ENDPOINT_POST_FRIENDS = "POST friends";
		private const string ENDPOINT_CREDITS_BLOCK = "GET credits/blocks";
		private const string ENDPOINT_CREDITS_BLOCK_TIMER = "GET credits/blocks/timer";
		private const string ENDPOINT_PUT_GOOGLE_PAYMENT = "PUT payment/google";
		private const string ENDPOINT_POST_GOOGLE_PAYMENT = "POST payment/google";
		private const string ENDPOINT_AUTHORISATION_CODE = "PUT auth/code";
		private const string ENDPOINT_KEEP_ALIVE = "GET keepalive";

		private GameServiceProvider mGatewayProvider;
		/// <summary>
		/// Holds the callbacks waiting for an answer, keyed by correlation id. Calls made without a
		/// callback are stored with null and are still removed when their answer comes.
		/// </summary>
		private readonly Dictionary<string, Call<FrameworkResponse>> mPending = new Dictionary<string, Call<FrameworkResponse>>();
		/// <summary>
		/// Holds the last id handed out. Request increments it before use, so the first id is "1".
		/// </summary>
		private int mNextCorrelationId = 0;

		public FrameworkGatewayConnection(GameServiceProvider gatewayComms)
		{
			mGatewayProvider = gatewayComms;
			mGatewayProvider.OnFrameworkMessage += OnFrameworkResponse;
		}

		public override void Dispose()
		{
			if (mGatewayProvider != null)
			{
				mGatewayProvider.OnFrameworkMessage -= OnFrameworkResponse;
			}
			mGatewayProvider = null;
			mPending.Clear();
			base.Dispose();
		}

		private void OnFrameworkResponse(string correlationId, bool successful, string data)
		{
			if (correlationId == KEEP_ALIVE_CORRELATION_ID)
			{
				return;
			}

			Call<FrameworkResponse> callback;
			// A null or unknown id is logged and dropped; this includes a second answer to the
			// same request, whose entry is already gone.
			if (correlationId == null || !mPending.TryGetValue(correlationId, out callback))
			{
				log.Warn("Framework response without a request: ", correlationId, ", success: ", successful);
				return;
			}
			// The entry is removed before the callback runs, so each id is answered at most once,
			// even if the callback sends a new request.
			mPending.Remove(correlationId);

			log.Info("Framework response ", correlationId, ". Success: ", successful);
			// No response object is built when there is no callback or when the callback's target
			// is already disposed.
			if (callback != null && !callback.IsCallbackTargetDisposed())
			{
				FrameworkResponse response = new FrameworkResponse();
				response.Successful = successful;
				response.Data = data;
				callback.Process(response);
			}
		}

		// Sends a request and remembers its callback; gives back the correlation id.
		private string Request(string endPoint, string[] paramData, string data, Call<FrameworkResponse> callback)
		{
			// mGatewayProvider is null after Dispose, so nothing is sent and the method returns
			// null instead of an id.
			if (mGatewayProvider == null)
			{
				log.Warn("Comms have been disposed");
				return null;
			}

			// Example: after two earlier requests the counter is 2; this call raises it to 3 and
			// the id is "3".
			string correlationId = (++mNextCorrelationId).ToString();
			// The callback is stored before sending, so even an answer delivered during the send
			// finds its entry.
			mPending[correlationId] = callback;
			log.Info("Framework request ", correlationId, ": ", endPoint);
			mGatewayProvider.SendFrameworkMessage(correlationId, endPoint, paramData, data);
			return correlationId;
		}

		public RepeatingSendHandle KeepAliveRepeating(float interval)
		{
			if (mGatewayProvider == null)
			{
				// After Dispose, an empty handle is returned instead of starting a repeating send.
				return RepeatingSendHandle.Empty;
			}
			return mGatewayProvider.SendFrameworkMessageRepeating(interval, ENDPOINT_KEEP_ALIVE);
		}

		/// <summary>
		/// The public calls below differ only in endpoint, parameters and body. A null callback
		/// means the answer is only logged.
		/// </summary>
		public void GetReleaseNotes(string noteId, Call<FrameworkResponse> callback) { Request(ENDPOINT_RELEASE_NOTES, new string[] { noteId }, null, callback); }
		public void GetActiveLinks(Call<FrameworkResponse> callback) { Request(ENDPOINT_ACTIVE_LINKS, null, null, callback); }
		public void GetValidLinks(Call<FrameworkResponse> callback) { Request(ENDPOINT_VALID_LINKS, null, null, callback); }
		/// <summary>
		/// Parameters go to the provider in array order: platform, authType, then authData.
		/// </summary>
		public void GetAccountLink(string platform, string authType, string authData, Call<FrameworkResponse> callback) { Request(ENDPOINT_ACCOUNT_LINK_COMPARE, new string[] { platform, authType, authData }, null, callback); }
		public void PutAccountLink(string json, Call<FrameworkResponse> callback) { Request(ENDPOINT_ACCOUNT_LINK, null, json, callback); }
		public void PutTutorial() { Request(ENDPOINT_TUTORIAL, null, null, null); }
		public void GetSettings(Call<FrameworkResponse> callback) { Request(ENDPOINT_GET_SETTINGS, null, null, callback); }
		public void SetSettings(string json, Call<FrameworkResponse> callback) { Request(ENDPOINT_SET_SETTINGS, null, json, callback); }
		public void SetLanguage(string json) { Request(ENDPOINT_LANGUAGE, null, json, null); }
		public void SetDevice(string json) { Request(ENDPOINT_DEVICE, null, json, null); }
		public void GetPlayerAvatar(Call<FrameworkResponse> callback) { Request(ENDPOINT_GET_AVATAR, null, null, callback); }
		/// <summary>
		/// This is the only call that returns its correlation id; it returns null after Dispose.
		/// </summary>
		public string SetPlayerAvatar(string base64Png, Call<FrameworkResponse> callback) { return Request(ENDPOINT_SET_AVATAR, null, base64Png, callback); }
		public void GetFriendsData(Call<FrameworkResponse> callback) { Request(ENDPOINT_GET_FRIENDS, null, null, callback); }
		public void PostFriendsData(string json, Call<FrameworkResponse> callback) { Request(ENDPOINT_POST_FRIENDS, null, json, callback); }
		public void GetCreditsBlock(Call<FrameworkResponse> callback) { Request(ENDPOINT_CREDITS_BLOCK, null, null, callback); }
		public void GetCreditsBlockTimer(Call<FrameworkResponse> callback) { Request(ENDPOINT_CREDITS_BLOCK_TIMER, null, null, callback); }
		public void PutGooglePayment(string json, Call<FrameworkResponse> callback) { Request(ENDPOINT_PUT_GOOGLE_PAYMENT, null, json, callback); }
		public void PostGooglePayment(string json, Call<FrameworkResponse> callback) { Request(ENDPOINT_POST_GOOGLE_PAYMENT, null, json, callback); }
		public void PutAuthorisationCode(string json, Call<FrameworkResponse> callback) { Request(ENDPOINT_AUTHORISATION_CODE, null, json, callback); }
	}
}
