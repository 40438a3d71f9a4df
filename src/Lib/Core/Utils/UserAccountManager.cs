using System;
using com.belvora.net.proto;
using Game.Comms.Platform;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Lib.Core.Utils
{
	/// <summary>
	/// Signs the player in and remembers how. The account type used last (guest, Google, Facebook,
	/// Belvora) is kept in the player prefs; a guest keeps the token the gateway gave it. Google,
	/// Facebook and Belvora sign-ins run outside the game (the Android activity or the web page) and
	/// come back through GameClientManager (OnGoogleLogin, OnFacebookWebLogin, OnSELVAVOWebLogin,
	/// OnCancelLink). A finished sign-in is handed on as (network, auth type, auth data, tracking ids)
	/// to the game's login callback, or to the account-linking dialog's while it links a second account.
	/// Where the game asks for an account selection, the play-now dialog lets the player pick a guest or a social login.
	/// </summary>
	public class UserAccountManager : Singleton<UserAccountManager>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(UserAccountManager));

		public enum AccountType
		{
			NONE,
			GUEST,
			GOOGLE,
			FACEBOOK,
			BELVORA
		}

		public delegate void LoginCallback(SocialNetwork network, string authType, string authData, string trackingIds);

		public const string PREF_ACCOUNT_TYPE = "account.type";
		public const string PREF_GUEST_TOKEN = "account.guestToken";

		public const string AUTH_TYPE_GUEST = "guest_token";
		public const string AUTH_TYPE_ACCESS_TOKEN = "access_token";
		public const string AUTH_TYPE_ID_TOKEN = "id_token";
		public const string AUTH_TYPE_AUTH_CODE = "auth_code";

		private const string ACTIVITY_CLASS = "com.belvora.vegaconflict.google.vcapplication.MainActivity";
		private const string ACCOUNT_SELECTION_DIALOG_PATH = "UIAssets/Prefabs/AccountLinking/Mobile-PlayNowDialog.prefab";

		private AccountType mCurrentAccountType = AccountType.NONE;
		private AccountType mPendingAccountType = AccountType.NONE;
		private string mPendingAuthType = string.Empty;

		private LoginCallback mOnLoggedIn;
		private LoginCallback mOnUserChanged;
		private System.Action mOnFailed;
		private System.Action mOnCancelled;
		private Call<string> mOnAuthCode;
		private Call mOnAuthCodeFailed;

		private bool mLinking;
		private bool mLoggedIn;
		private bool mLoginCancelled;
		private bool mExternalLoginActivityOpen;

		/// <summary>The account the player plays with.</summary>
		public AccountType CurrentAccountType
		{
			get { return mCurrentAccountType; }
			set { mCurrentAccountType = value; }
		}

		/// <summary>The player backed out of the last sign-in; a failure then does not start another one.</summary>
		public bool LoginCancelled
		{
			get { return mLoginCancelled; }
			set { mLoginCancelled = value; }
		}

		/// <summary>A sign-in page or activity outside the game is open (the game is paused for it, not by the player).</summary>
		public bool ExternalLoginActivityOpen
		{
			get { return mExternalLoginActivityOpen; }
		}

		/// <summary>
		/// Signs in for the game: with the account used last when useDefaultLogin is set and one is
		/// remembered (as a guest for a player who never signed in); otherwise the player picks the
		/// account in the play-now dialog.
		/// </summary>
		public void InitAccountLogin(bool useDefaultLogin, LoginCallback onLoggedIn)
		{
			mOnLoggedIn = onLoggedIn;
			mOnFailed = null;
			mOnCancelled = null;
			mLinking = false;
			mLoggedIn = false;
			mLoginCancelled = false;

			AccountType type = useDefaultLogin ? LoadLoginPreference() : AccountType.NONE;
			log.Info("Init account login. Use default: ", useDefaultLogin, ", account type: ", type);

			if (!useDefaultLogin)
			{
				Singleton<UIManager>.Inst.QueueDialog("PlayNow", ACCOUNT_SELECTION_DIALOG_PATH, Call<GameObject>.Make(OnAccountSelectionLoaded), RootView.LAYER_UNCLOSABLE_SYSTEM_DIALOG);
				return;
			}

			switch (type)
			{
				case AccountType.GOOGLE:
					GoogleInit(AUTH_TYPE_ID_TOKEN);
					break;
				case AccountType.FACEBOOK:
					FacebookInit();
					break;
				case AccountType.BELVORA:
					BELVORAInit();
					break;
				default:
					GuestInit();
					break;
			}
		}

		private void OnAccountSelectionLoaded(GameObject dialog)
		{
			dialog.GetComponent<PlayNowDialogController>().Init(GuestInit, delegate { GoogleInit(AUTH_TYPE_ID_TOKEN); });
		}

		/// <summary>Called when the device's signed-in user changes under a running game.</summary>
		public void SetUserChangedCallback(LoginCallback onUserChanged)
		{
			mOnUserChanged = onUserChanged;
		}

		/// <summary>Routes the next sign-in to a dialog that links another account to this one.</summary>
		public void SetCallbacks(LoginCallback onLoggedIn, System.Action onFailed, System.Action onCancelled, LoginCallback onUserChanged)
		{
			mLinking = true;
			mLoginCancelled = false;
			mOnLoggedIn = onLoggedIn;
			mOnFailed = onFailed;
			mOnCancelled = onCancelled;
			if (onUserChanged != null)
			{
				mOnUserChanged = onUserChanged;
			}
		}

		/// <summary>Signs in as a guest: with the token of the player's guest account, or none for a new guest.</summary>
		public void GuestInit()
		{
			mPendingAccountType = AccountType.GUEST;
			string token = PlayerPrefs.GetString(PREF_GUEST_TOKEN, string.Empty);
			log.Info("Guest login. Known guest: ", !string.IsNullOrEmpty(token));
			CompleteLogin(SocialNetwork.GUEST, AUTH_TYPE_GUEST, token);
		}

		/// <summary>Opens the Google sign-in; authType is the kind of token asked for.</summary>
		public void GoogleInit(string authType)
		{
			mPendingAccountType = AccountType.GOOGLE;
			mPendingAuthType = authType;
			StartExternalLogin("UnityGoogleLogin", authType);
		}

		public void FacebookInit()
		{
			mPendingAccountType = AccountType.FACEBOOK;
			mPendingAuthType = AUTH_TYPE_ACCESS_TOKEN;
			StartExternalLogin("UnityFacebookLogin", mPendingAuthType);
		}

		public void BELVORAInit()
		{
			mPendingAccountType = AccountType.BELVORA;
			mPendingAuthType = AUTH_TYPE_ACCESS_TOKEN;
			StartExternalLogin("UnityBelvoraLogin", mPendingAuthType);
		}

		/// <summary>The web page says which network the sign-in that follows is for.</summary>
		public void SetRemoteBaseType(AccountType type)
		{
			mPendingAccountType = type;
			AccountLinkingDialogController linking = UnityEngine.Object.FindObjectOfType<AccountLinkingDialogController>();
			if (linking != null)
			{
				linking.SetRemoteBase(type);
			}
		}

		public void OnGoogleLogin(string token)
		{
			mExternalLoginActivityOpen = false;
			if (mOnAuthCode != null)
			{
				Call<string> onCode = mOnAuthCode;
				mOnAuthCode = null;
				mOnAuthCodeFailed = null;
				onCode.Process(token);
				return;
			}
			mPendingAccountType = AccountType.GOOGLE;
			string authType = string.IsNullOrEmpty(mPendingAuthType) ? AUTH_TYPE_ID_TOKEN : mPendingAuthType;
			CompleteLogin(SocialNetwork.GOOGLE_PLAY_GAMES, authType, token);
		}

		public void OnFacebookWebLogin(string token)
		{
			mExternalLoginActivityOpen = false;
			mPendingAccountType = AccountType.FACEBOOK;
			CompleteLogin(SocialNetwork.FACEBOOK_GAMEPLAY, AUTH_TYPE_ACCESS_TOKEN, token);
		}

		public void OnSELVAVOWebLogin(string token)
		{
			mExternalLoginActivityOpen = false;
			mPendingAccountType = AccountType.BELVORA;
			CompleteLogin(SocialNetwork.BELVORA, AUTH_TYPE_ACCESS_TOKEN, token);
		}

		/// <summary>The player closed the sign-in page without signing in.</summary>
		public void OnCancelLink()
		{
			log.Info("Login cancelled. Pending account type: ", mPendingAccountType);
			mExternalLoginActivityOpen = false;
			if (mOnAuthCode != null)
			{
				Call onAuthCodeFailed = mOnAuthCodeFailed;
				mOnAuthCode = null;
				mOnAuthCodeFailed = null;
				if (onAuthCodeFailed != null)
				{
					onAuthCodeFailed.Process();
				}
				return;
			}
			mLoginCancelled = true;
			mPendingAccountType = AccountType.NONE;
			if (mOnCancelled != null)
			{
				mOnCancelled();
			}
			else if (mOnFailed != null)
			{
				mOnFailed();
			}
			else if (mOnLoggedIn != null)
			{
				// the game's own sign-in: the player picks an account again
				InitAccountLogin(false, mOnLoggedIn);
			}
		}

		/// <summary>
		/// The gateway refused the sign-in. Unless the player cancelled, sign in again and hand the
		/// result to onLoggedIn: the same way (resetLogin false), or from scratch (resetLogin true: the
		/// callers cleared the login preference, and a refused guest token is dropped so that the
		/// gateway makes a new guest).
		/// </summary>
		public void OnLoginFailed(string reason, bool resetLogin, LoginCallback onLoggedIn)
		{
			log.Warn("Login failed: ", reason, ". Account type: ", mCurrentAccountType, ", reset: ", resetLogin);
			mExternalLoginActivityOpen = false;

			if (mLinking && mOnFailed != null)
			{
				mOnFailed();
				return;
			}
			if (mLoginCancelled)
			{
				return;
			}
			if (resetLogin && mCurrentAccountType == AccountType.GUEST)
			{
				ClearGuestToken();
			}
			InitAccountLogin(true, onLoggedIn);
		}

		/// <summary>Asks the Google sign-in for a new server auth code (the gateway's refresh token expired).</summary>
		public void RequestAuthCode(Call<string> onCode, Call onFailed)
		{
			if (mCurrentAccountType != AccountType.GOOGLE)
			{
				log.Warn("Auth code requested for account type ", mCurrentAccountType, ", which has none");
				if (onFailed != null)
				{
					onFailed.Process();
				}
				return;
			}
			mOnAuthCode = onCode;
			mOnAuthCodeFailed = onFailed;
			StartExternalLogin("UnityGoogleLogin", AUTH_TYPE_AUTH_CODE);
		}

		/// <summary>Remembers the current account type for the next start.</summary>
		public void SaveLoginPreference()
		{
			PlayerPrefs.SetString(PREF_ACCOUNT_TYPE, mCurrentAccountType.ToString());
			PlayerPrefs.Save();
		}

		public void ClearLoginPreference()
		{
			PlayerPrefs.DeleteKey(PREF_ACCOUNT_TYPE);
			PlayerPrefs.Save();
		}

		/// <summary>Keeps what the gateway answered a guest login with, to sign the same guest in next time.</summary>
		public void SaveGuestToken(string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				return;
			}
			PlayerPrefs.SetString(PREF_GUEST_TOKEN, token);
			PlayerPrefs.Save();
		}

		public void ClearGuestToken()
		{
			PlayerPrefs.DeleteKey(PREF_GUEST_TOKEN);
			PlayerPrefs.Save();
		}

		/// <summary>Signs out of one kind of account (its stored credentials go).</summary>
		public void LogoutOfAccountType(AccountType type)
		{
			log.Info("Logout of account type ", type);
			switch (type)
			{
				case AccountType.GUEST:
					ClearGuestToken();
					break;
				case AccountType.GOOGLE:
					CallActivity("UnityGoogleLogout");
					break;
				case AccountType.FACEBOOK:
					CallActivity("UnityFacebookLogout");
					break;
				case AccountType.BELVORA:
					CallActivity("UnityBelvoraLogout");
					break;
			}
		}

		/// <summary>Signs out of the account the player plays with.</summary>
		public void LogoutFromAccount()
		{
			LogoutOfAccountType(mCurrentAccountType);
			mCurrentAccountType = AccountType.NONE;
			mLoggedIn = false;
		}

		/// <summary>The gateway accepted the sign-in: forget the pending login and its callbacks.</summary>
		public void Clear()
		{
			mLoggedIn = true;
			mLinking = false;
			mOnLoggedIn = null;
			mOnFailed = null;
			mOnCancelled = null;
			mPendingAccountType = AccountType.NONE;
			mPendingAuthType = string.Empty;
		}

		private AccountType LoadLoginPreference()
		{
			string saved = PlayerPrefs.GetString(PREF_ACCOUNT_TYPE, string.Empty);
			if (string.IsNullOrEmpty(saved))
			{
				return AccountType.NONE;
			}
			try
			{
				return (AccountType)Enum.Parse(typeof(AccountType), saved);
			}
			catch (ArgumentException)
			{
				log.Warn("Unknown saved account type: ", saved);
				return AccountType.NONE;
			}
		}

		private void CompleteLogin(SocialNetwork network, string authType, string authData)
		{
			string trackingIds = Singleton<DeviceInformation>.Inst.TRACKING_IDS;
			log.Info("Login complete. Network: ", network, ", auth type: ", authType, ", linking: ", mLinking);

			if (mLinking)
			{
				if (mOnLoggedIn != null)
				{
					mOnLoggedIn(network, authType, authData, trackingIds);
				}
				return;
			}

			if (mLoggedIn && mPendingAccountType == mCurrentAccountType && mOnUserChanged != null)
			{
				mOnUserChanged(network, authType, authData, trackingIds);
				return;
			}

			mCurrentAccountType = mPendingAccountType;
			if (mOnLoggedIn != null)
			{
				mOnLoggedIn(network, authType, authData, trackingIds);
			}
		}

		private void StartExternalLogin(string method, string authType)
		{
			log.Info("Opening external login: ", method, " (", authType, ")");
			mExternalLoginActivityOpen = true;
			CallActivity(method, authType);
		}

		private static void CallActivity(string method, params object[] args)
		{
			AndroidJavaClass activity = new AndroidJavaClass(ACTIVITY_CLASS);
			activity.CallStatic(method, args);
		}
	}
}
