/*
 * Drives one row of the player settings dialog: the serialized setting kind chooses which widget
 * (switch, label or slider) is read from and written to the client settings store. Start loads the
 * stored value into the widget, and OnClick writes the widget's state back under the key
 * "interface." plus the enum name. Keybind and language rows open a popup through the UI manager
 * instead. The button subscribes to the popup's close event and drops that link on close or on its
 * own destruction. Generic boolean rows are configured through ClientSettingsDetails, which uses
 * the details' own key instead of an enum name.
 */
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using UnityEngine;


namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
    public class PlayerSettingsButton : MonoBehaviour
    {
        /// <summary>
        /// NOTE: these values must match exactly the string names for DB columns - do not rename.
        /// </summary>
        public enum PLAYER_SETTINGS
        {
            None = 0,
            music = 1,
            sound = 2,
            keybind = 3,
            graphics = 4,
            scroll = 5,
            floatingchat = 6,
            volume = 7,
            ingamenotifications = 8,
            clientsettings = 9,
            language = 10
        }
        /// <summary>
        /// Raised after the in-game notifications switch is written, so listeners can re-read that
        /// setting.
        /// </summary>
        public delegate void InGameNotificationChanged();
        public static event InGameNotificationChanged OnInGameNotificationChanged;

        /// <summary>
        /// Which setting this row edits; SetUpSettings and OnClick both switch on it. The
        /// ClientSettingsDetails setter overwrites it with clientsettings.
        /// </summary>
        [SerializeField]
        private PLAYER_SETTINGS mSetting;
        
        /// <summary>
        /// Controls music, scroll and sound options
        /// </summary>
        [SerializeField]
        MultiStateButton mSettingSwitch;
        
        /// <summary>
        /// Controls graphics, keybinds and Language options.
        /// </summary>
        [SerializeField]
        UILabel mSettingLabel;
        
        /// <summary>
        /// Controls volume settings
        /// </summary>
        [SerializeField]
        UISlider mSlider;
        
        /// <summary>
        /// Label to use for specific dynamically created settings, e.g. bool values
        /// </summary>
        [SerializeField]
        UILabel mDisplayLabel;
        /// <summary>
        /// The open popup for this row, kept only while it is open so OnDestroy can unsubscribe
        /// from it.
        /// </summary>
        ControlsSettings mControlsPopup;
		SelectLanguagePopup mLanguagePopup;

        ClientSettingsManager.SettingsDialogDetails mClientSettingsDetails;

        /// <summary>
        /// Assigning the details switches the row to generic mode and fills it at once. Start's
        /// SetUpSettings then falls to its default case for clientsettings and leaves the widgets
        /// as set here.
        /// </summary>
        public ClientSettingsManager.SettingsDialogDetails ClientSettingsDetails { get { return mClientSettingsDetails; } set { mClientSettingsDetails = value; mSetting = PLAYER_SETTINGS.clientsettings; InitGenericSettingsButton(); } }

        protected virtual void Start()
        {
            SetUpSettings();
        }
		
		/// <summary>
		/// Unsubscribes from any popup still open, so its close event cannot call back into a
		/// destroyed button.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if(mControlsPopup != null)
			{
				mControlsPopup.OnDialogClosed -= OnControlsPopupClosed;
				mControlsPopup = null;
			}
			
			if(mLanguagePopup != null)
			{
				mLanguagePopup.OnDialogClosed -= OnLanguagePopupClosed;
				mLanguagePopup = null;
			}
		}

        /// <summary>
        /// Get the current settings from the client settings manager
        /// and set the UI appropriately.
        /// </summary>
        private void SetUpSettings()
        {
            // Store keys come from the enum name, e.g. PLAYER_SETTINGS.music gives
            // "interface.music". Any case without its widget assigned is skipped.
            switch (mSetting)
            {
                case PLAYER_SETTINGS.music:
                case PLAYER_SETTINGS.sound:
                case PLAYER_SETTINGS.scroll:
                    if (mSettingSwitch != null)
                    {
                        bool enabled;
                        Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + mSetting, out enabled);
                        // For music, sound and scroll the switch is inverted: a stored true shows
                        // as not selected. OnClick writes !Selected back to keep the same mapping.
                        mSettingSwitch.Selected = !enabled;
                    }
                    break;
                case PLAYER_SETTINGS.floatingchat:
                case PLAYER_SETTINGS.ingamenotifications:
                    if (mSettingSwitch != null)
                    {
                        bool enabled;
                        Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + mSetting, out enabled);
                        // Floating chat and in-game notifications map directly: selected means
                        // enabled.
                        mSettingSwitch.Selected = enabled;
                    }
                    break;
                case PLAYER_SETTINGS.graphics:
                    if (mSettingLabel != null)
                    {
                        string graphics;
                        Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + mSetting, out graphics);
                        mSettingLabel.text = graphics;
                    }
                    break;
                case PLAYER_SETTINGS.keybind:
                    if (mSettingLabel != null)
                    {
                        string keybind;
                        Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + mSetting, out keybind);
                        // The stored keybind name is lowercased and appended to a fixed token, and
                        // the result of Context.Root.Process becomes the label text.
                        // OnControlsPopupClosed builds the label the same way.
                        mSettingLabel.text = Context.Root.Process("[/s.common_combat_keybinds_categories_" + keybind.ToLower() + "]");
                    }
                    break;
                case PLAYER_SETTINGS.volume:
                    if (mSlider != null)
                    {
                        float volume;
                        Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + mSetting, out volume);
                        mSlider.value = volume;
                    }
                    break;
                case PLAYER_SETTINGS.language:
                    if(mSettingLabel != null)
                    {
                        // Config.LanguageList and Config.LanguageDisplay are read as parallel
                        // arrays. The position of the current default language in the first picks
                        // its display name in the second.
                        int index = System.Array.IndexOf(Config.LanguageList, Singleton<Config>.Inst.DEFAULT_LANGUAGE);
                        mSettingLabel.text = Config.LanguageDisplay[index];
                    }
                    break;
                default:
                    break;
            }
        }

        private void InitGenericSettingsButton()
        {
            // Only boolean details are shown, and only when both the switch and the description
            // label exist. Any other value type leaves the row untouched.
            if (mClientSettingsDetails.ValueType == typeof(bool)
                && mSettingSwitch != null
                && mDisplayLabel != null)
            {
                mDisplayLabel.text = mClientSettingsDetails.Description;
                bool enabled;
                Singleton<ClientSettingsManager>.Inst.TryGetSetting(mClientSettingsDetails.Key, out enabled);
                mSettingSwitch.Selected = enabled;
            }
        }

        public void OnClick()
        {
            switch (mSetting)
            {
                case PLAYER_SETTINGS.music:
                case PLAYER_SETTINGS.sound:
                case PLAYER_SETTINGS.scroll:
                    if (mSettingSwitch != null)
                    {
                        // Writes the inverse of the switch, matching the inverted read in
                        // SetUpSettings.
                        Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, !mSettingSwitch.Selected);
                    }
                    break;
                case PLAYER_SETTINGS.floatingchat:
                case PLAYER_SETTINGS.ingamenotifications:
                    if (mSettingSwitch != null)
                    {
                        Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, mSettingSwitch.Selected);
                        // After saving, the chat controller is told to re-read the floating chat
                        // setting. Notification listeners are raised only if any are subscribed.
                        if (mSetting == PLAYER_SETTINGS.floatingchat)
                        {
                            Singleton<RootView>.Inst.ChatController.UpdateChatMessagesSetting();
                        }
                        else if (mSetting == PLAYER_SETTINGS.ingamenotifications && OnInGameNotificationChanged != null)
                        {
                            OnInGameNotificationChanged();
                        }
                    }
                    break;
                case PLAYER_SETTINGS.graphics:
                    if (mSettingLabel != null)
                    {
                        // The graphics setting is saved as the current label text.
                        Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, mSettingLabel.text);
                    }
                    break;
                case PLAYER_SETTINGS.keybind:
                    SpawnControlSettingsDialog();
                    break;
                case PLAYER_SETTINGS.volume:
                    if (mSlider != null)
                    {
                        Singleton<ClientSettingsManager>.Inst.SetSetting("interface." + mSetting, mSlider.value);
                    }
                    break;
                case PLAYER_SETTINGS.clientsettings:
                    if (mSettingSwitch != null)
                    {
                        Singleton<ClientSettingsManager>.Inst.SetSetting(mClientSettingsDetails.Key, mSettingSwitch.Selected);
                    }
                    break;
				case PLAYER_SETTINGS.language:
					SpawnLanguageSelectPopup();
                    break;
                default:
                    break;
            }
        }
        
        private void SpawnControlSettingsDialog()
        {
            Singleton<UIManager>.Inst.QueueDialog("Control Settings Popup",
                "UIAssets/Prefabs/PlayerSettingsDialog/ControlSettingsPopup.prefab",
                Call<GameObject>.Make(OnControlSettingsPopupLoaded), RootView.LAYER_PRIMARY_SUB_DIALOGS);
        }

        /// <summary>
        /// Runs when the queued controls prefab has loaded. It subscribes to the popup's close only
        /// if the ControlsSettings component is found.
        /// </summary>
        private void OnControlSettingsPopupLoaded(object obj)
        {
            GameObject popup = obj as GameObject;
            mControlsPopup = popup.GetComponent<ControlsSettings>();
            if(mControlsPopup != null)
            {
                mControlsPopup.OnDialogClosed += OnControlsPopupClosed;
            }
        }
        
        private void OnControlsPopupClosed()
        {
            // Unsubscribes first so the handler cannot run twice for the same popup. The label is
            // refreshed only when the keybind setting can be read.
            mControlsPopup.OnDialogClosed -= OnControlsPopupClosed;
            mControlsPopup = null;

            string keybind;
            if(Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface." + PLAYER_SETTINGS.keybind, out keybind))
            {
                mSettingLabel.text = Context.Root.Process("[/s.common_combat_keybinds_categories_" + keybind.ToLower() + "]");
            }
        }

        private void SpawnLanguageSelectPopup()
        {
            Singleton<UIManager>.Inst.QueueDialog( "Language Settings Popup",
            "UIAssets/Prefabs/PlayerSettingsDialog/SelectLanguagePopup.prefab",
                Call<GameObject>.Make(OnSelectLanguagePopupLoaded), RootView.LAYER_PRIMARY_SUB_DIALOGS);
        }
		
		private void OnSelectLanguagePopupLoaded(object obj)
        {
            GameObject popup = obj as GameObject;
            mLanguagePopup = popup.GetComponent<SelectLanguagePopup>();
            if(mLanguagePopup != null)
            {
                mLanguagePopup.OnDialogClosed += OnLanguagePopupClosed;
            }
        }
        
        private void OnLanguagePopupClosed()
        {
            mLanguagePopup.OnDialogClosed -= OnLanguagePopupClosed;
            mLanguagePopup = null;
        }
    }
}
