/*
 * Receives string messages from native plugins and browser script and routes each one to the game,
 * account, device, logging or platform singletons, usually logging the payload first. Memory
 * warnings also clear the data cache and force garbage collection. Update watches the on-screen
 * keyboard and the backspace key to re-request Android immersive mode.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;

using MiniJSON;

using Game.Comms.Platform;
using Game.Data;
using Game.Entity;
using Game.Utils;


public class GameClientManager : MonoBehaviour
{
	/// <summary>
	/// Receives the raw friend ID payload; while it is null, incoming results are only logged as an
	/// error.
	/// </summary>
	static Action<string> GameCenterFriendsCallback;
	
	/// <summary>
	/// Number of memory warnings received by this instance, used only in the log line.
	/// </summary>
	private int mMemWarnCount = 0;
	
	
	static Logger log = Log.GetLoggerForClass(typeof(GameClientManager));
	
	
	public void SetPlayerInfo(string param)
	{
		log.Info("SetPlayerInfo: ", param, " @ ", Time.time);
		
		// A payload that is not a JSON object gives null here, which is passed on unchanged.
		Dictionary<string, object> data = Json.Deserialize( param ) as Dictionary<string, object>;
		
		Game.Game.Inst.SetPlayerInfo( data );
	}
	
	public void buyCreditsCallback(string param)
	{
		log.Info("buyCreditsCallback: ", param, " @ ", Time.time);
		
		Game.Game.Inst.BuyCreditsCallbackFromJS(param);
	}
	
	public void OnGameCenterLogin(string param)
	{
		log.Info("Callback from GameCenter login: ", param);
		//nothing to do here.
	}
	
	public void OnRegisterDeviceToken(string param)
	{
		log.Info("OnRegisterDeviceToken: ", param);
		// Kept in a static field where other code can read it.
		Airship.DEVICE_TOKEN = param;
	}
	
	public void OnRegisterDeviceError(string param)
	{
		log.Info("OnRegisterDeviceError: ", param);
		log.Remote("ERROR.Airship.DeviceRegistration", "didFailToRegisterForRemoteNotificationsWithError: ", param);
	}
	
	public void OnGooglePlusLoginComplete(string token)
	{
		log.Info("Callback from Google login - token: ", token);
		
		Singleton<UserAccountManager>.Inst.OnGoogleLogin(token);
	}
	
	public void OnGameCenterFriendIDsRecieved(string param)
	{
		log.Info("OnGameCenterFriendIDsRecieved. Param = ", param);
		
		if (GameCenterFriendsCallback != null)
		{
			GameCenterFriendsCallback(param);
		}
		else
		{
			log.Error("No callback for get GameCenter friendIDs");
		}
	}
	
	public void RemoteLog(string message)
	{
		log.Remote("ERROR.Plugin", message);
	}
	
	public void InfoLog(string message)
	{
		log.Info("[Plugin] ",message);
	}
	
	public void ErrorLog( string message )
	{
		log.Info("[Plugin] ",message);
	}
	
	public void setGoogleAdvertisingID(string param)
	{
		log.Info("setGoogleAdvertisingID. Param = ", param);
		// The raw parameter is stored unparsed as the device's tracking IDs.
		Singleton<DeviceInformation>.Inst.TRACKING_IDS = param;
	}
	
	public void OnMemoryWarning(string msg)
	{
		mMemWarnCount++;
		
		// Clears the data cache first, so its assets are no longer referenced by it when
		// UnloadUnusedAssets and the collections run.
		Singleton<DataManager>.Inst.ClearCache();
		
		log.Warn("Warning - memory warning receive (count =",mMemWarnCount,") - attempting garbage collection to recover: ",msg);
		Resources.UnloadUnusedAssets();
		System.GC.Collect();
		
		System.GC.Collect();
		System.GC.Collect();
		// Waiting for pending finalizers lets the last Collect reclaim objects those finalizers
		// released.
		System.GC.WaitForPendingFinalizers();
		System.GC.Collect();
	}
	
	public void AchievementResponse(string response)
	{
		log.Info("Achievement Response: ", response);
		
		IPlatformComms comms = Singleton<RootView>.Inst.PlatformComms;
		if(comms != null)
		{
			comms.AchievementPluginResponse(response);
		}
		else
		{
			log.Error("Received response from achievement plugin but platform comms is null");
		}
	}
	
	public void GooglePlusWebLogin(string token)
	{
		log.Info("Google web login response: ", token);
		
		// Records the account type before forwarding the token, as the two web login handlers
		// below also do. The native path in OnGooglePlusLoginComplete skips this step.
		Singleton<UserAccountManager>.Inst.SetRemoteBaseType(UserAccountManager.AccountType.GOOGLE);
		Singleton<UserAccountManager>.Inst.OnGoogleLogin(token);
	}
	
	public void FacebookWebLogin(string token)
	{
		log.Info("Facebook web login response: ", token);
		
		Singleton<UserAccountManager>.Inst.SetRemoteBaseType(UserAccountManager.AccountType.FACEBOOK);
		Singleton<UserAccountManager>.Inst.OnFacebookWebLogin(token);
	}
	
	public void SELVAVOWebLogin(string token)
	{
		log.Info("SELVAVO web login response: ", token);
		
		Singleton<UserAccountManager>.Inst.SetRemoteBaseType(UserAccountManager.AccountType.BELVORA);
		Singleton<UserAccountManager>.Inst.OnSELVAVOWebLogin(token);
	}
	
	public void CancelWebLogin()
	{
		log.Info("Got cancel for web login");
		
		Singleton<UserAccountManager>.Inst.OnCancelLink();
	}
	
	// Android specific
	//
	private bool mKeyboardVisible = false;
	
	void Update()
	{
		// mKeyboardVisible holds last frame's state, so the first branch fires only on the frame
		// the keyboard goes from shown to hidden.
		bool keyboardVisible = TouchScreenKeyboard.visible;
		
		if (mKeyboardVisible != keyboardVisible && !keyboardVisible)
		{
			// flip happened from visible to invisible, lets
			// trigger immersion mode
			RequestImmersionUpdate();
		}
		else if (Input.GetKeyUp(KeyCode.Backspace))
		{
			// always request the update on backspace, too, because this key
			// might be the keyboard visibility toggle button
			RequestImmersionUpdate();
		}
		
		mKeyboardVisible = keyboardVisible;
	}
	
	private void RequestImmersionUpdate()
	{
		// trigger manually - sometimes Unity triggers this on its own but we need to
		// do it when these triggers above happen
		var activityClass = new AndroidJavaClass("com.belvora.vegaconflict.google.vcapplication.MainActivity");
		// Calls a static Java method on the app's main activity through Unity's Android bridge,
		// which depends on the Android runtime.
		activityClass.CallStatic("UnityRequestImmersionUpdate");
	}
	
	public void GoogleReconnectRequired(string message)
	{
		log.Info("Google reconnect required. Current account type: ", Singleton<UserAccountManager>.Inst.CurrentAccountType);
		
		// Logs out only when the current account is a Google account.
		if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GOOGLE)
		{
			Game.Game.Inst.Logout();
		}
	}
}
