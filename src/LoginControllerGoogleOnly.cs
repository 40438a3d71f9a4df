/*
 * Handles a login dialog that offers only Google. A button press asks the framework for the
 * accounts linked to this base. If the reply lists "gpid", the account type is switched to Google
 * and saved, then the game is reloaded, with OnAccountSwitchComplete registered as the reload
 * callback; it runs the action passed to Init. Otherwise the current fullscreen dialog is closed
 * and the account linking dialog is queued. Once loaded, that dialog is set to Google Play Games
 * and starts linking at once.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using MiniJSON;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Game.Entity;

public class LoginControllerGoogleOnly : DialogController
{
	private static  Logger log = Log.GetLoggerForClass(typeof(LoginControllerGoogleOnly));
	
	private Action mCallbackOnLoginComplete = null;

	/**
	 * Initializes the dialog
	 * 
	 * @param callbackAfterGoogleIsPrimaryAccount After google is linked..do this action
	 */
	public void Init (Action callbackAfterGoogleIsPrimaryAccount)
	{
		mCallbackOnLoginComplete = callbackAfterGoogleIsPrimaryAccount;
	}

	public void GoogleButtonClicked ()
	{
		log.Info("Google Button Clicked. Requesting Active Accounts from Framework");

		// Request Currently Linked Account
		Singleton<RootView>.Inst.FrameworkComms.GetActiveLinks(Call<Game.Comms.Framework.FrameworkResponse>.Make(OnGetActiveLinks));
	}

	/// <summary>
	/// A failed response, or a missing or null activeLinks entry, stops here with a log. Data that
	/// does not deserialize to a dictionary returns without logging.
	/// </summary>
	public void OnGetActiveLinks (Game.Comms.Framework.FrameworkResponse response)
	{
		log.Info("OnGetActiveLinks");

		if (!response.Successful) {
			// Failed to send account linking comamnd to Framework
			log.Error("OnGetActiveLinks:: FrameworkResponse Success = false");
			return;
		}

		log.Info("OnGetActiveLinks::data received from framework:", response.Data);
		Dictionary<string, object> dict = Json.Deserialize(response.Data) as Dictionary<string, object>;
		if (dict != null) {
			object obj;
			if (!dict.TryGetValue("activeLinks", out obj) || obj == null) {
				log.Remote("CRITICAL.OnGetActiveLinks.ValidateLinks", "Could not get activeLinks from json");
				return;
			} else {
				// Get Links from Framework
				DebugUtils.Assert(obj is List<object>, "Unexpected type for activeLinks: ", obj == null ? "null" : obj.GetType ().FullName);
				// Registered before the branch, so it is set on both paths.
				Game.Game.Inst.GameReloadCallback = OnAccountSwitchComplete;
				List<object> activeLinks = (List<object>)obj;

				if (activeLinks.Contains ("gpid")) {
					log.Info("This base has a Google account linked");
					Singleton<UserAccountManager>.Inst.CurrentAccountType = UserAccountManager.AccountType.GOOGLE;
					Singleton<UserAccountManager>.Inst.SaveLoginPreference();
					Game.Game.Inst.ReloadGame("Switch to Google Account");
				} else {
					log.Info("No Google account linked to this base");
					SpawnAccountLinkingDialog();
				}
			}
		}
	}

	public void SpawnAccountLinkingDialog ()
	{
		log.Info("SpawnAccountLinkingDialog");

		// Open the account linking dialog (as a full fledged dialog)
		Singleton<UIManager>.Inst.CloseCurrentVisibleFullscreenDialog();
		// OnAccountLinkingDialogLoaded is passed as the callback that receives the loaded dialog
		// object.
		Singleton<UIManager>.Inst.QueueDialog("Account Linking",
		                                      "UIAssets/Prefabs/AccountLinking/Mobile-AccountLinkingDialog.prefab",
		                                      Call<GameObject>.Make(OnAccountLinkingDialogLoaded),
		                                      RootView.LAYER_PRIMARY_DIALOGS, 10);
	}

	public void OnAccountLinkingDialogLoaded (GameObject go)
	{
		AccountLinkingDialogController dialog = go.GetComponent<AccountLinkingDialogController>();
		if (dialog) {
			// In google only mode, initialize the dialog and call Google+ Linking process immediately
			dialog.Init(AccountLinkType.GooglePlayGames);
			dialog.OnGooglePlusClicked();
		} else {
			log.Error("OnAccountLinkingDialogLoaded. Cannot get DialogController");
		}
	}

	/// <summary>
	/// A mismatched account type is only logged; the stored callback still runs if Init was given
	/// one.
	/// </summary>
	public void OnAccountSwitchComplete ()
	{
		log.Info("OnAccountSwitchComplete - Google");

		// Make sure this is the Google account type before calling the callback
		if (Singleton<UserAccountManager>.Inst.CurrentAccountType != UserAccountManager.AccountType.GOOGLE) {
			log.Error("Current Account Type ", Singleton<UserAccountManager>.Inst.CurrentAccountType, " does not match expected type UserAccountManager.AccountType.GOOGLE");
		}

		log.Info("OnAccountSwitchComplete callback - " , mCallbackOnLoginComplete);
		if (mCallbackOnLoginComplete != null)
	    {
	        mCallbackOnLoginComplete();
	    }
	}
}
