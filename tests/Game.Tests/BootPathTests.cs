using System;
using System.IO;
using Game.Comms.Platform;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common;
using Game.UIControllers.WhatsNew;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The boot's other paths, from the start as the Player runs it (BootTests): the maintenance JSON's gates, the
	// fatal-error screen, account linking and the host's callbacks through the scene's GameClientManager.
	[Collection("Engine")]
	public class BootPathTests : IDisposable
	{
		// the frames a step of these tests waits at the most
		private const int WAIT = 900;
		private const string ERROR_SCREEN = "UIAssets/Prefabs/UI/Popups/UserFacingErrorMessage";
		private const string ACCOUNT_LINKING = "UIAssets/Prefabs/AccountLinking/Mobile-AccountLinkingDialog.prefab";

		private readonly BootedGame mGame;
		private string mMaintenanceFile;

		public BootPathTests()
		{
			mGame = new BootedGame();
			// Registered before the boot, because each test's boot may end on this screen.
			Resources.AddAsset(ERROR_SCREEN, ErrorScreenPrefab());
		}

		public void Dispose()
		{
			mGame.Dispose();
			UserFacingErrorMessage.RecreateSingleton();
			DeviceInformation.RecreateSingleton();
			// A static value, cleared so that one test's push token does not reach the next test.
			Airship.DEVICE_TOKEN = null;
			if (mMaintenanceFile != null)
			{
				File.Delete(mMaintenanceFile);
			}
		}

		// Maintenance: the servers say so, the page covers the game and no login starts. A drag along the screen's edges
		// that misses a corner does not get past it; the drag through the four corners in order (top left, top right,
		// bottom right, bottom left) does, and the game logs in and comes up as usual.
		[Fact]
		public void TheMaintenancePageHoldsTheGameUntilTheBypassGesture()
		{
			Maintenance("\"maintenance\": false", "\"maintenance\": true");
			UILabel message = null;
			Assert.True(mGame.Boot(delegate { return (message = ErrorMessage()) != null; }), "no maintenance page");
			// These frames give a login time to start, so a count of 0 means none was started.
			Frames(30);
			Assert.Equal("The game servers are down for maintenance. Please come back soon.", message.text);
			Assert.Equal(0, mGame.Count("gateway: AUTHENTICATE"));

			// This drag misses the bottom right corner, so it must not open the way.
			Drag(new Vector2(10, 790), new Vector2(1270, 790), new Vector2(10, 10));
			Frames(10);
			Assert.NotNull(ErrorMessage());
			Assert.Equal(0, mGame.Count("gateway: AUTHENTICATE"));

			Drag(new Vector2(10, 790), new Vector2(1270, 790), new Vector2(1270, 10), new Vector2(10, 10));
			Assert.True(Until(BaseViewUp, WAIT), "no base view after the bypass; the server received: " + mGame.Log);
			Assert.Null(ErrorMessage());
			Assert.Equal(1, mGame.Count("gateway: AUTHENTICATE"));
		}

		// A client below the servers' minVersion (v1.v14 here, v1.v15 asked) is stopped before the login: the update prompt,
		// whose button sends the player to the store page (Application.OpenURL) and quits.
		[Fact]
		public void AClientBelowTheMinimumVersionIsAskedToUpdate()
		{
			Maintenance("\"minVersion\": \"v1.v14\"", "\"minVersion\": \"v1.v15\"");
			UILabel message = null;
			Assert.True(mGame.Boot(delegate { return (message = ErrorMessage()) != null; }), "no update prompt");
			Assert.Equal("A new version of the game is out. Please update to keep playing.", message.text);
			SimpleButton update = ErrorButton();
			Assert.Equal("OK", update.GetComponentInChildren<UILabel>().text);

			Click(update.Button);
			// The quit is requested within the click itself, with no frames in between.
			Assert.True(FrameLoop.QuitRequested);
			Frames(30);
			Assert.Equal(0, mGame.Count("gateway: AUTHENTICATE"));
		}

		// Maintenance JSON without a minVersion asks for no version: the start goes on to the login and the game comes up.
		[Fact]
		public void MaintenanceJsonWithoutAMinimumVersionLetsTheGameUp()
		{
			// This removes the whole line, tab and trailing comma included. The JSON stays valid
			// only while minVersion is not its last value.
			Maintenance("\t\"minVersion\": \"v1.v14\",\n", string.Empty);
			Assert.True(mGame.Boot(BaseViewUp), "no base view; the server received: " + mGame.Log);
		}

		// A maintenance answer that is not JSON ends the loading with the error screen.
		[Fact]
		public void AMaintenanceAnswerThatIsNotJsonShowsTheErrorScreen()
		{
			// mMaintenanceFile is deleted in Dispose.
			mMaintenanceFile = Path.GetTempFileName();
			File.WriteAllText(mMaintenanceFile, "<html>Service Unavailable</html>");
			mGame.Server.Options.MaintenanceFile = mMaintenanceFile;
			UILabel message = null;
			Assert.True(mGame.Boot(delegate { return (message = ErrorMessage()) != null; }), "no error screen");
			Assert.Equal("Something went wrong and the game lost its connection. Please restart the game.", message.text);
			Assert.False(RootView.Inst.LoadingScreen.IsEnabled);
		}

		// A crash report cut short when the game died while writing it is skipped: the start sends the whole report before
		// it, clears the file and comes up.
		[Fact]
		public void ACrashReportCutShortDoesNotStopTheStart()
		{
			string reports = Path.Combine(Application.persistentDataPath, "crash_reports.txt");
			// The file holds two lines: a whole report, then one cut short. Only the first is
			// expected to be sent, and its content is what the assertion below looks for.
			File.WriteAllText(reports, "QUJD\nQUJ\n");
			Assert.True(mGame.Boot(BaseViewUp), "no base view; the server received: " + mGame.Log);
			Assert.False(File.Exists(reports));
			// The whole report is sent exactly once.
			Assert.True(Until(delegate { return mGame.Count("analytics: crash_report", "ABC") == 1; }), "no crash report sent: " + mGame.Log);
		}

		// The fatal-error screen, as the game shows it when the maintenance JSON can't be had (three tries): its button
		// tries again; while the servers stay down the screen comes back, once they answer the game comes up.
		[Fact]
		public void TheErrorScreenOfUnreachableServersRetriesUntilTheyAnswer()
		{
			string shipped = mGame.Server.Options.MaintenanceFile;
			// A path expected not to exist, so the maintenance request fails. The shipped path is
			// kept so that it can be restored before the last retry.
			mGame.Server.Options.MaintenanceFile = Path.Combine(Path.GetTempPath(), "no-maintenance.json");
			UILabel message = null;
			Assert.True(mGame.Boot(delegate { return (message = ErrorMessage()) != null && ErrorButton() != null; }), "no error screen");
			Assert.Equal("The game could not reach its servers. Please check your internet connection and try again.", message.text);
			SimpleButton retry = ErrorButton();
			Assert.Equal("OK", retry.GetComponentInChildren<UILabel>().text);

			Click(retry.Button);
			// A different button instance proves the screen was shown again, not left up.
			Assert.True(Until(delegate { return ErrorButton() != null && ErrorButton() != retry; }, WAIT), "no error screen after the retry");
			// The servers answer again before the second click, so that retry goes through.
			mGame.Server.Options.MaintenanceFile = shipped;
			Click(ErrorButton().Button);
			Assert.True(Until(BaseViewUp, WAIT), "no base view after the retry; the server received: " + mGame.Log);
			Assert.Null(ErrorMessage());
		}

		// The host's answers through the scene's GameClientManager, as the Android activity sends them: the advertising id
		// that the start asked for goes with the login, and the push token that InitComms asked for goes to the framework
		// once the base is joined (player 2002: the settings' default player 1001 sends none). A Google reconnect request
		// does not concern a guest.
		[Fact]
		public void TheHostsAdvertisingIdAndDeviceTokenReachTheServers()
		{
			// This stops at the first frame, so the host's answers come while the start is still
			// running.
			Assert.True(mGame.Boot(delegate { return true; }));
			// Sent before the maintenance request, so the id is there when the login is built.
			Host("setGoogleAdvertisingID", "ad-id-7");
			Assert.True(Until(delegate { return mGame.Count("http: GET /maintenance.json") > 0; }, WAIT), "no maintenance request");
			Host("OnRegisterDeviceToken", "push-token-7");
			Assert.True(Until(BaseViewUp, WAIT), "no base view");
			Assert.Contains("gateway: AUTHENTICATE GUEST guest_token v1014 unity ad-id-7", mGame.Server.ReceivedMessages);
			Assert.Contains(mGame.Server.ReceivedMessages, m => m.StartsWith("framework: ") && m.EndsWith(" PUT player/device [] {\"device_id\":\"push-token-7\",\"device_type\":\"android\"}"));

			// Still a single AUTHENTICATE: the request starts no new login for a guest.
			Host("GoogleReconnectRequired", "signed out");
			Frames(30);
			Assert.Equal(1, mGame.Count("gateway: AUTHENTICATE"));
			Assert.True(BaseViewUp());
		}

		// A guest who reaches level 5 (the server's level-up event) is asked to link an account; the linking dialog offers
		// the networks the framework allows. A sign-in the player backs out of (Belvora) is reported and the networks come
		// back; with Facebook the two bases are compared (this one under the player's name now, after a name change), the
		// player keeps the other one, and after the link the game reloads signed in with Facebook.
		[Fact]
		public void AGuestAskedToLinkKeepsTheOtherBaseAndReloadsWithFacebook()
		{
			BootToBase();
			RootView.Inst.BaseComms.ChangePlayerName("Star Lord");
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay == "Star Lord"; }, WAIT), mGame.Log);
			// The first field is the current time in Unix seconds.
			mGame.Server.SendBaseMessage("vp " + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + " 1 | -1 lu 5 4");
			SimpleButton ok = PopupButton("PROMPT_TO_ACCOUNT_LINK", "ok");
			Assert.Equal("Save your progress", Popup("PROMPT_TO_ACCOUNT_LINK").HeaderLabel.text);
			Click(ok.Button);
			AccountLinkingDialogController dialog = null;
			Assert.True(Until(delegate { return (dialog = UnityEngine.Object.FindObjectOfType<AccountLinkingDialogController>()) != null && Shown(dialog, "Networks/Google"); }, WAIT), "no networks to link");
			Assert.True(Shown(dialog, "Networks/Facebook") && Shown(dialog, "Networks/Belvora"));

			ClickIn(dialog, "Networks/Belvora");
			Assert.True(UserAccountManager.Inst.ExternalLoginActivityOpen);
			Host("CancelWebLogin", string.Empty);
			ok = PopupButton("ACCOUNT_LINKING_SIMPLE_MESSAGE", "ok");
			Assert.Equal("The sign-in failed.", Popup("ACCOUNT_LINKING_SIMPLE_MESSAGE").ContentLabel.GetComponent<UILabel>().text);
			Click(ok.Button);
			Assert.True(Shown(dialog, "Networks/Facebook"));

			ClickIn(dialog, "Networks/Facebook");
			Host("FacebookWebLogin", "fb-token");
			Assert.True(Until(delegate { return Shown(dialog, "Bases"); }, WAIT), "no bases to compare");
			Frames(2);
			// The label shows the name from the dialog's context with its underscore; only
			// PlayerNameForDisplay turns it into a space.
			Assert.Equal("Star_Lord 5", dialog.transform.Find("Bases/Current/Label").GetComponent<UILabel>().text);
			Assert.Equal("Commander_Google 9", dialog.transform.Find("Bases/Other/Label").GetComponent<UILabel>().text);
			ClickIn(dialog, "Bases/Other/Select");
			ClickIn(dialog, "KeepOrLose/Keep");
			ClickIn(dialog, "Confirm/Link");
			Click(PopupButton("alinkc", "ok").Button);
			// 3003 is the other base's user, the one the player chose to keep.
			Assert.Contains(mGame.Server.ReceivedMessages, m => m.Contains(" PUT accountlinks [] ") && m.Contains("\"keepingUserid\":\"3003\",\"platform\":\"fbg\",\"auth_type\":\"access_token\",\"auth_data\":\"fb-token\""));

			// the reload signs in with the linked account: the Facebook sign-in, answered by the host
			Assert.True(Until(delegate { return UserAccountManager.Inst.ExternalLoginActivityOpen; }, WAIT), "no Facebook sign-in");
			// The reload's Facebook sign-in is answered with the same token.
			Host("FacebookWebLogin", "fb-token");
			Assert.True(Until(delegate { return mGame.Count("gateway: AUTHENTICATE FACEBOOK_GAMEPLAY access_token") == 1 && BaseViewUp(); }, WAIT), "no reload with Facebook; the server received: " + mGame.Log);
			Assert.Equal(UserAccountManager.AccountType.FACEBOOK, UserAccountManager.Inst.CurrentAccountType);
		}

		// The Google-only window (as the profile's achievements button opens it for a player without Google): this base has
		// no Google link, so the linking dialog opens at the Google sign-in; the host signs in, the player backs out of
		// keeping the other base and keeps this one, and the game reloads signed in with Google, then does what the
		// window was opened for.
		[Fact]
		public void TheGoogleOnlyWindowLinksGoogleAndReloadsBeforeItsAction()
		{
			// Registered before the boot, so the window can be built from it later.
			Resources.AddAsset("UIAssets/Prefabs/Android-LoginWindowGPLonly.prefab", GoogleOnlyPrefab());
			BootToBase();
			bool done = false;
			RootView.Inst.ShowLinkToGoogleDialog(delegate { done = true; });
			LoginControllerGoogleOnly window = null;
			Assert.True(Until(delegate { return (window = UnityEngine.Object.FindObjectOfType<LoginControllerGoogleOnly>()) != null; }, WAIT), "no Google window");
			ClickIn(window, "Google");
			Assert.True(Until(delegate { return UserAccountManager.Inst.ExternalLoginActivityOpen; }, WAIT), "no Google sign-in");
			// The window is gone once the sign-in activity opens.
			Assert.Null(UnityEngine.Object.FindObjectOfType<LoginControllerGoogleOnly>());
			Host("OnGooglePlusLoginComplete", "g-token");
			AccountLinkingDialogController dialog = UnityEngine.Object.FindObjectOfType<AccountLinkingDialogController>();
			Assert.True(Until(delegate { return Shown(dialog, "Bases"); }, WAIT), "no bases to compare");

			ClickIn(dialog, "Bases/Other/Select");
			// Backing out hides the question, so the player can choose again.
			ClickIn(dialog, "KeepOrLose/Back");
			Assert.False(Shown(dialog, "KeepOrLose"));
			ClickIn(dialog, "Bases/Current/Select");
			ClickIn(dialog, "KeepOrLose/Keep");
			ClickIn(dialog, "Confirm/Link");
			Click(PopupButton("alinkc", "ok").Button);
			// 2002 is this base's user, the one kept this time.
			Assert.Contains(mGame.Server.ReceivedMessages, m => m.Contains(" PUT accountlinks [] ") && m.Contains("\"keepingUserid\":\"2002\",\"platform\":\"gpl\",\"auth_type\":\"id_token\""));
			// The window's action waits for the reload and has not run yet.
			Assert.False(done);

			Assert.True(Until(delegate { return UserAccountManager.Inst.ExternalLoginActivityOpen; }, WAIT), "no Google sign-in after the reload");
			Host("OnGooglePlusLoginComplete", "g-token");
			Assert.True(Until(delegate { return done; }, WAIT), "the window's action did not follow the reload");
			Assert.Equal(1, mGame.Count("gateway: AUTHENTICATE GOOGLE_PLAY_GAMES id_token"));
			Assert.True(Until(BaseViewUp, WAIT), "no base view");
		}

		// A suspended player's login (SUSPENDED with the seconds left): once the game has torn down, the notice of the
		// suspension with the time left, which cannot be closed, and no loading screen.
		[Fact]
		public void ASuspendedLoginShowsTheTimeLeft()
		{
			PopupPrefabs(mGame.Prefabs);
			// The code is the refusal reason, a '|', then its JSON.
			mGame.Server.Options.RefuseLoginCode = "SUSPENDED|{\"timeleft\": 93780}";
			Assert.True(mGame.Boot(delegate { return Popup("SUSPENDED_USER") != null && !RootView.Inst.LoadingScreen.IsEnabled; }), "no suspension notice; the server received: " + mGame.Log);
			// 93780 seconds = 86400 (1 day) + 7200 (2 hours) + 180 (3 minutes).
			Assert.Equal("You have been suspended.\nRemaining: 1 days 2 hours 3 minutes", Popup("SUSPENDED_USER").ContentLabel.GetComponent<UILabel>().text);
		}

		// A login the servers could not install (INSTALL_FAILURE): once the game has torn down, the popup's Retry signs in
		// again and, the servers letting the login through, the game comes back up.
		[Fact]
		public void RetryAfterAFailedInstallBringsTheGameBackUp()
		{
			PopupPrefabs(mGame.Prefabs);
			mGame.Server.Options.RefuseLoginCode = "INSTALL_FAILURE";
			Assert.True(mGame.Boot(delegate { return Popup("InstallFailed") != null; }), "no install-failed popup; the server received: " + mGame.Log);
			SimpleButton retry = PopupButton("InstallFailed", "Retry");
			// Cleared before the click, so the retry's login is let through.
			mGame.Server.Options.RefuseLoginCode = null;
			Click(retry.Button);
			Assert.True(Until(BaseViewUp, WAIT), "no base view after the retry; the server received: " + mGame.Log);
		}

		// ---- the game ----

		// The maintenance JSON the servers answer: the shipped file with one value changed.
		private void Maintenance(string shipped, string now)
		{
			// Call at most once per test. mMaintenanceFile keeps a single path for Dispose to
			// delete.
			string json = File.ReadAllText(mGame.Server.Options.MaintenanceFile);
			// Fails the test at once if the shipped file no longer holds the text that is to be
			// replaced.
			Assert.Contains(shipped, json);
			mMaintenanceFile = Path.GetTempFileName();
			File.WriteAllText(mMaintenanceFile, json.Replace(shipped, now));
			mGame.Server.Options.MaintenanceFile = mMaintenanceFile;
		}

		// The boot to the base view with the popups' and the account-linking dialog's prefabs, What's new closed.
		private void BootToBase()
		{
			PopupPrefabs(mGame.Prefabs);
			WhatsNewPrefab(mGame.Prefabs);
			Resources.AddAsset(ACCOUNT_LINKING, AccountLinkingPrefab());
			mGame.BootToBase(WAIT);
		}

		// The button of the popup with the tag, once it shows.
		private static SimpleButton PopupButton(string tag, string id)
		{
			SimpleButton button = null;
			Assert.True(Until(delegate
			{
				GenericPopupDialogController popup = Popup(tag);
				// Inactive children are searched too. The match is on the name of the
				// SimpleButton's Button object.
				button = popup == null ? null : Array.Find(popup.GetComponentsInChildren<SimpleButton>(true), b => b.Button.name == id);
				return button != null;
			}, WAIT), "no popup " + tag);
			return button;
		}

		private static bool Shown(Component dialog, string path)
		{
			Transform part = dialog.transform.Find(path);
			// A part under a hidden parent counts as not shown.
			return part != null && part.gameObject.activeInHierarchy;
		}

		private static void ClickIn(Component dialog, string path)
		{
			// A click on a hidden part fails here, with its path in the message.
			Assert.True(Shown(dialog, path), path + " is not shown");
			Click(dialog.transform.Find(path));
		}

		// The Android host's callback (UnitySendMessage to the scene's GameClientManager).
		private static void Host(string method, string value)
		{
			// With RequireReceiver, a method name the manager does not have gives an error instead
			// of being dropped.
			GameObject.Find("GameClientManager").SendMessage(method, value, SendMessageOptions.RequireReceiver);
		}

		// A finger drawn through the points (steps of 40 pixels between them), then lifted.
		private static void Drag(params Vector2[] points)
		{
			InputSimulator.SetMousePosition(points[0]);
			InputSimulator.PressMouseButton(0);
			// The button is held down for two frames before the first move.
			Frames(2);
			for (int i = 1; i < points.Length; i++)
			{
				// For example, 1260 pixels gives 31 + 1 = 32 steps of about 39 pixels each. The
				// last step lands exactly on the point.
				int steps = (int)(Vector2.Distance(points[i - 1], points[i]) / 40f) + 1;
				for (int step = 1; step <= steps; step++)
				{
					InputSimulator.SetMousePosition(Vector2.Lerp(points[i - 1], points[i], step / (float)steps));
					Frames(1);
				}
			}
			InputSimulator.ReleaseMouseButton(0);
			Frames(2);
		}

		// The fatal-error screen's message, while it shows.
		private static UILabel ErrorMessage()
		{
			UILocalize text = UnityEngine.Object.FindObjectOfType<UILocalize>();
			// The first UILocalize found is taken as the message's. It counts only while the error
			// screen is active.
			return text != null && UserFacingErrorMessage.Inst.IsActive ? text.GetComponent<UILabel>() : null;
		}

		// The error screen's button, once a screen shows it.
		private static SimpleButton ErrorButton()
		{
			SimpleButton button = UnityEngine.Object.FindObjectOfType<SimpleButton>();
			// The check also drops a button that was found but is hidden.
			return button != null && button.gameObject.activeInHierarchy ? button : null;
		}

		// ---- prefabs, shaped as the game's ----

		// UserFacingErrorMessage.prefab: the message (a label the pre-game table localises) and its one button, hidden
		// until a screen asks for it: the SimpleButton with its localised label and the MultiStateButton with its trigger.
		private GameObject ErrorScreenPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "UserFacingErrorMessage");
			root.AddComponent<UIPanel>();
			GameObject text = Child(root, "Message");
			text.AddComponent<UILabel>();
			text.AddComponent<UILocalize>();
			GameObject buttonRoot = Child(root, "Button");
			SimpleButton button = buttonRoot.AddComponent<SimpleButton>();
			// The inner Button object gets no target or method; the UIEventTrigger below is its
			// trigger.
			button.Button = Button(buttonRoot, "Button", null, null);
			button.Button.gameObject.AddComponent<UIEventTrigger>();
			GameObject label = Child(buttonRoot, "Label");
			label.AddComponent<UILabel>();
			label.AddComponent<UILocalize>();
			// The button is hidden until a screen asks for it.
			buttonRoot.SetActive(false);
			return root;
		}

		// Mobile-AccountLinkingDialog.prefab: the networks' buttons, the two bases (name and level from the dialog's
		// context, and a button to keep each), the keep-or-lose question and the confirmation, each part hidden until
		// the dialog shows it.
		private GameObject AccountLinkingPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "Mobile-AccountLinkingDialog");
			root.AddComponent<UIPanel>();
			AccountLinkingDialogController dialog = root.AddComponent<AccountLinkingDialogController>();
			dialog.IsFullscreen = true;
			Set(dialog, "PathComponent", root.AddComponent<ContextPathComponent>());
			GameObject networks = Part(dialog, "ContentNetworkSelect", "Networks");
			Set(dialog, "FBLoginButton", Button(networks, "Facebook", dialog, "OnFacebookClicked").gameObject);
			Set(dialog, "KXLLoginButton", Button(networks, "Belvora", dialog, "OnBelvoraLiveClicked").gameObject);
			Set(dialog, "GPLoginButton", Button(networks, "Google", dialog, "OnGooglePlusClicked").gameObject);
			GameObject bases = Part(dialog, "ContentBaseComparison", "Bases");
			string[] cards = { "Current", "Other" };
			for (int i = 0; i < cards.Length; i++)
			{
				GameObject card = Child(bases, cards[i]);
				GameObject label = Child(card, "Label");
				label.AddComponent<UILabel>();
				// Card 0 reads bases.0 and card 1 reads bases.1 of the dialog's context.
				Set(label.AddComponent<ContextLabelComponent>(), "SourceText", "[bases." + i + ".name] [bases." + i + ".level]");
				Button(card, "Select", dialog, i == 0 ? "OnCurrentBaseSelected" : "OnOtherBaseSelected");
			}
			GameObject question = Part(dialog, "ContentInlineConfirmation", "KeepOrLose");
			Button(question, "Keep", dialog, "OnConfirmWithKeepDeleteDisplay");
			Button(question, "Back", dialog, "OnCancelKeepDeleteDisplay");
			GameObject confirm = Part(dialog, "ContentConfirmBaseSelect", "Confirm");
			Button(confirm, "Link", dialog, "OnConfirmBaseSelectionConfirm");
			// Each part field of the dialog gets a hidden part, whether or not a test here looks
			// at it.
			Part(dialog, "ContentSingleBaseDisplay", "SingleBase");
			Part(dialog, "ContentNewGameScreen", "NewGame");
			Part(dialog, "LoadingGameObject", "Loading");
			return root;
		}

		// Android-LoginWindowGPLonly.prefab: the window with its Google button.
		private GameObject GoogleOnlyPrefab()
		{
			GameObject root = Child(mGame.Prefabs, "Android-LoginWindowGPLonly");
			root.AddComponent<UIPanel>();
			LoginControllerGoogleOnly window = root.AddComponent<LoginControllerGoogleOnly>();
			window.IsFullscreen = true;
			window.IsDismissable = true;
			Button(root, "Google", window, "GoogleButtonClicked");
			return root;
		}

		// A part of the dialog under its inspector field, hidden until shown.
		private static GameObject Part(Component dialog, string field, string name)
		{
			GameObject part = Child(dialog.gameObject, name);
			// Hidden first, so that showing it is up to the dialog.
			part.SetActive(false);
			Set(dialog, field, part);
			return part;
		}
	}
}
