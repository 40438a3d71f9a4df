using System;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;

namespace Game.Tests
{
	// The game's text from the start: the Player's scene boots against the stand-in servers (as in BootTests) and reads
	// the string table, the message boxes and the pre-game table from Resources/. The popups' prefabs (engine assets,
	// not written) are built in code as UiScene builds them and put where Resources finds them: the game clears the
	// DataManager's cache when it reconnects and then loads them again.
	[Collection("Engine")]
	public class GameTextTests : IDisposable
	{
		private const string LANGUAGE_POPUP = "UIAssets/Prefabs/PlayerSettingsDialog/SelectLanguagePopup";
		// the frames a step of these tests waits at the most (the reloads take a while)
		private const int WAIT = 60 * 30;

		private readonly BootedGame mGame;

		public GameTextTests()
		{
			mGame = new BootedGame();
			// Clears the saved locale so the game boots in English; Dispose clears it again
			// because the language test saves fr_FR.
			PlayerPrefs.DeleteKey("game.locale");
			UiScene.PopupPrefabs(mGame.Prefabs);
			Resources.AddAsset(LANGUAGE_POPUP, LanguagePopupPrefab());
			UiScene.WhatsNewPrefab(mGame.Prefabs);
		}

		public void Dispose()
		{
			mGame.Dispose();
			PlayerPrefs.DeleteKey("game.locale");
			// Undoes the language change in the localisation, the config and the data context so
			// later tests see the default language.
			Localization.instance.currentLanguage = null;
			Config.Inst.Init();
			Context.Init();
		}

		[Fact]
		public void DroppedGatewayShowsTheDisconnectionMessageWhoseButtonReconnectsToTheBase()
		{
			mGame.BootToBase(WAIT);
			// The base view is requested again on reconnection, so a rise in this count shows that
			// the reconnection happened.
			int baseViews = mGame.Count("base: vb");

			// the gateway drops: GatewayConnection.OnDisconnect reports it with the message-box type "dc"
			global::Game.Game.Inst.OnCommsDisconnection("OnDisconnect", global::Game.Game.STANDARD_DISCONNECT_MESSAGE);
			GenericPopupDialogController popup = null;
			SimpleButton ok = null;
			// The popup and its button are captured inside the condition so the asserts below can
			// read them.
			Assert.True(Until(delegate { return (ok = UiScene.PopupButton(popup = Popup("dc"), "ok")) != null; }, WAIT), "no disconnection message");
			Assert.Equal("Disconnected", popup.HeaderLabel.text);
			Assert.Equal("The connection to the server was lost.", popup.ContentLabel.GetComponent<UILabel>().text);
			Assert.Equal("OK", ok.LabelComponent.GetComponent<UILabel>().text);

			UiScene.Click(ok.Button);
			Assert.True(Until(delegate { return BaseViewUp() && mGame.Count("base: vb") > baseViews; }, WAIT), "no reconnection; the server received: " + mGame.Log);
			// Once the game has reconnected, the "dc" popup is gone.
			Assert.Null(UIManager.Inst.GetDialogPackageWithTag(RootView.Inst.GetGenericPopupTag("dc")));

			// the idle timeout (600 s, here 2 s): each touch puts it off; after 2 s without one the game closes the
			// connection with the message-box type "to", whose button reconnects too
			CloseWhatsNew(WAIT);
			UiScene.Set(global::Game.Game.Inst, "GAME_TIMEOUT", 2);
			// Each round holds the mouse down for 2 frames, then watches for 30 frames that no
			// "to" popup appears; touches that keep coming must hold off the timeout.
			for (int i = 0; i < 4; i++)
			{
				InputSimulator.SetMousePosition(new Vector3(200, 200, 0));
				InputSimulator.PressMouseButton(0);
				Frames(2);
				InputSimulator.ReleaseMouseButton(0);
				Assert.False(Until(delegate { return Popup("to") != null; }, 30), "timed out while touched");
			}
			// With no more touches, the timeout now has to fire.
			Assert.True(Until(delegate { return (ok = UiScene.PopupButton(popup = Popup("to"), "ok")) != null; }, WAIT), "no timeout message");
			Assert.Equal("Welcome back", popup.HeaderLabel.text);
			Assert.Equal("You were away for a while, so the game closed the connection.", popup.ContentLabel.GetComponent<UILabel>().text);
			// Read again because the first reconnection already raised the count.
			baseViews = mGame.Count("base: vb");
			UiScene.Click(ok.Button);
			Assert.True(Until(delegate { return BaseViewUp() && mGame.Count("base: vb") > baseViews; }, WAIT), "no reconnection after the timeout");
		}

		[Fact]
		public void LanguageChangeIsSavedToTheServerAndTheReloadedGameShowsItsStrings()
		{
			mGame.BootToBase(WAIT);
			Assert.Equal(new string[] { "QUIT GAME", "Do you want to quit the game?" }, QuitPopupTexts());

			// the settings' language button opens the language popup, which lists the languages whose tables ship
			GameObject settings = new GameObject("LanguageSetting");
			UILabel current = settings.AddComponent<UILabel>();
			PlayerSettingsButton languageButton = settings.AddComponent<PlayerSettingsButton>();
			// The button is built by hand, so its private setting and label are set directly.
			UiScene.Set(languageButton, "mSetting", PlayerSettingsButton.PLAYER_SETTINGS.language);
			UiScene.Set(languageButton, "mSettingLabel", current);
			// One frame lets the button write the current language into its label.
			FrameLoop.RunFrame(FRAME);
			Assert.Equal("English", current.text);
			UiScene.Click(languageButton);
			RadioButton[] choices = null;
			// Two radio buttons: one for each language table that ships (English and French).
			Assert.True(Until(delegate { return (choices = UnityEngine.Object.FindObjectsOfType<RadioButton>()).Length == 2; }, WAIT), "no language popup");
			RadioButton french = Array.Find(choices, delegate(RadioButton r) { return r.Identifier == "fr_FR"; });
			Assert.Equal("Français", UiScene.Get<UILabel>(french, "mHeading").text);

			// choosing it asks first; the confirmation saves it to the server, whose event reloads the game
			UiScene.Click(UiScene.Get<UIEventTrigger>(french, "mEvent"));
			SimpleButton confirm = null;
			Assert.True(Until(delegate { return (confirm = UiScene.PopupButton(Popup("LOCALE_CONFIRMATION"), "ok")) != null; }, WAIT), "no confirmation");
			UiScene.Click(confirm.Button);
			// The default language changes only when the server's language event arrives, not on
			// the click.
			Assert.True(Until(delegate { return Config.Inst.DEFAULT_LANGUAGE == "fr_FR"; }, WAIT), "the server's language event did not come");
			Assert.Contains(mGame.Server.ReceivedMessages, delegate(string m) { return m.Contains("PUT player/language") && m.Contains("\"language\":\"fr_FR\""); });
			// A count above 1 means the base view was requested again after the first boot, that
			// is, the game reloaded.
			Assert.True(Until(delegate { return BaseViewUp() && mGame.Count("base: vb") > 1; }, WAIT), "the game did not reload");
			CloseWhatsNew(WAIT);

			Assert.Equal("fr_FR", PlayerPrefs.GetString("game.locale"));
			Assert.Equal(new string[] { "QUITTER LE JEU", "Voulez-vous quitter le jeu ?" }, QuitPopupTexts());
			Assert.Equal("Les serveurs du jeu sont en maintenance. Revenez bientôt.", Localization.instance.Get("pre_maintenance"));
		}

		// ---- the game ----

		// The quit popup's title and question, as the back button opens it; its cancel button closes it again.
		private static string[] QuitPopupTexts()
		{
			RootView.Inst.SpawnQuitGamePopup();
			GenericPopupDialogController popup = null;
			SimpleButton cancel = null;
			Assert.True(Until(delegate { return (cancel = UiScene.PopupButton(popup = Popup("quitgame"), "cancel")) != null; }, WAIT), "no quit popup");
			// Both texts are read before the cancel button closes the popup.
			string[] texts = { popup.HeaderLabel.text, popup.ContentLabel.GetComponent<UILabel>().text };
			UiScene.Click(cancel.Button);
			// Waits for the popup to close so the next call does not find this one.
			Assert.True(Until(delegate { return Popup("quitgame") == null; }, WAIT), "the quit popup stayed");
			return texts;
		}

		// ---- prefabs, shaped as the game's ----

		// SelectLanguagePopup.prefab: the radio list (a radio button per language in its table) and the loading panel.
		private GameObject LanguagePopupPrefab()
		{
			// The radio button prefab is built first because the list takes it as its RadioPrefab.
			GameObject radio = mGame.Prefab("RadioButton");
			RadioButton radioButton = radio.AddComponent<RadioButton>();
			UiScene.Set(radioButton, "mHeading", UiScene.Child<UILabel>(radio, "Heading"));
			UiScene.Set(radioButton, "mButton", UiScene.Button(radio, "Button", null, null, "selected"));
			UiScene.Set(radioButton, "mEvent", radio.AddComponent<UIEventTrigger>());

			GameObject go = mGame.Prefab("SelectLanguagePopup");
			go.AddComponent<UIPanel>();
			SelectLanguagePopup popup = go.AddComponent<SelectLanguagePopup>();
			GameObject list = UiScene.Child(go, "Languages");
			RadioButtonList radioList = list.AddComponent<RadioButtonList>();
			UiScene.Set(radioList, "RadioPrefab", radio);
			UiScene.Set(radioList, "LayoutTable", UiScene.Child<UITable>(list, "Table"));
			UiScene.Set(popup, "mRadioButtonList", radioList);
			UiScene.Set(popup, "mLoadingPanel", UiScene.Child<UIPanel>(go, "Loading"));
			return go;
		}
	}
}
