/*
 * Fills the settings tab of the player settings dialog and saves it. Awake copies the account
 * email and per-notification flags from the framework player settings into the input and switches,
 * then builds one row for each boolean client setting. SaveSettings writes back only values that
 * differ and sends the save only when something changed. It runs when the tab is disabled, when it
 * is destroyed, and before customer support opens. Update runs only for a short table-refresh
 * phase after layout changes, then disables itself.
 */
using Game.Controllers;
using Game.Descriptor.Framework;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;


namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
    public class PlayerSettingsContent : TabContent
    {
        private static Logger log = Log.GetLoggerForClass(typeof(PlayerSettingsContent));
        
        public UIStretch mStretch;
        public UIAnchor mAnchor;
        /// <summary>
        /// Per-notification switches; each button's SettingKey indexes
        /// framework.NotificationSettings.
        /// </summary>
        public NotificationSettingsButton[] mSettings;
        public UIInput mEmailLabel;
        public MultiStateButton mTurnOffAllNotifications; 

        [SerializeField]
        private UITable SettingsTable = null;
        
        [SerializeField]
        private GameObject AccountLogoutRow = null;

        [SerializeField]
        private GameObject GenericBoolRowPrefab = null;

        [SerializeField]
        private UIWidget GenericContainer = null;

        [SerializeField]
        private UITable GenericContainerTable = null;
        
        [SerializeField]
        private UIScrollView ScrollView = null;

        /// <summary>
        /// mRefreshCount is the number of frames left in the table refresh, and mRefreshTable turns
        /// that refresh on in Update.
        /// </summary>
        private bool mAll;
        private int mRefreshCount;
        private bool mRefreshTable;
        
        private void Awake()
        {
            // Update stays off unless a later step starts a table refresh.
            enabled = false;
            FrameworkPlayerSettingsDescr framework = Singleton<RootView>.Inst.FrameworkPlayerSettings;
            int mLength = mSettings.Length;
            // Without framework settings nothing can be loaded or saved. The email input and every
            // switch are locked, and the master switch shows all notifications as off.
            if (framework == null)
            {
                if (mEmailLabel != null)
                    mEmailLabel.collider.enabled = false;
                for (int i = 0; i < mLength; i++)
                {
                    if (mSettings[i].Switch != null)
                        mSettings[i].Switch.ButtonEnabled = false;
                }
                if (mTurnOffAllNotifications != null)
                {
                    mTurnOffAllNotifications.ButtonEnabled = false;
                    mTurnOffAllNotifications.Selected = true;
                }
            }
            else
            {
                if (mEmailLabel != null)
                    mEmailLabel.value = framework.Email;
                // Counts switches that are off. The master switch is set only when that count
                // equals the full array length. For example, three buttons all off give count 3 ==
                // 3. If any button has no switch, the count can never reach the length.
                int count = 0;
                for (int i = 0; i < mLength; i++)
                {
                    NotificationSettingsButton button = mSettings[i];
                    if (button.Switch != null)
                    {
                        button.Switch.Selected = framework.NotificationSettings[button.SettingKey];
                        if (!button.Switch.Selected)
                            count++;
                    }
                }
                
                //Toggle off all mNotification flag if all other flag are off
                if (count == mLength && mTurnOffAllNotifications != null)
                {
                    mTurnOffAllNotifications.Selected = true;
                    // Applies the master switch, which also locks the individual switches while
                    // all are off.
                    SwitchAllNotifications();
                    
                }
            }

            if (AccountLogoutRow != null)
            {
                AccountLogoutRow.SetActive(true);
                // Refreshes the table over two frames so the newly activated logout row is laid
                // out.
                mRefreshCount = 2;
                mRefreshTable = true;
                enabled = true;
            }

            CreateClientSettingsValues();
        }

        void OnDestroy()
        {
            // Saving here means edits are kept even if the tab is never switched away from.
            OnTabContentDisabled();
        }

        /// <summary>
        /// Adds one row per boolean entry the client settings manager marks as visible. It returns
        /// without changes if any container reference is missing.
        /// </summary>
        void CreateClientSettingsValues()
        {
            if (GenericContainerTable == null || GenericBoolRowPrefab == null ||
                GenericContainer == null)
            {
                return;
            }
            
            ClientSettingsManager.SettingsDialogDetails[] details = Singleton<ClientSettingsManager>.Inst.ValuesVisibleInSettingsDialog;
            if (details != null
                && details.Length > 0)
            {
                UIWidget contWidget = GenericContainerTable.GetComponent<UIWidget>();
                if (contWidget == null)
                {
                    return;
                }
                // get the “container”
                UIWidget wid = SettingsTable.GetComponent<UIWidget>();
                if(wid!=null)
                {
                    // Hides the settings table while rows are added. Update sets alpha back to 1
                    // once the refresh frames have run.
                    wid.alpha = 0.0f;
                }


                // The container table component is turned off while rows are added, and each row
                // is positioned by hand below.
                GenericContainerTable.enabled = false;

                for (int i = 0; i < details.Length; i++)
                {
                    if (details[i].ValueType == typeof(bool))
                    {
                        GameObject go = NGUITools.AddChild(GenericContainerTable.gameObject, GenericBoolRowPrefab);
                        PlayerSettingsButton settingsButton = go.GetComponent<PlayerSettingsButton>();
                        // Assigning the details sets the row to clientsettings mode and reads its
                        // current value.
                        settingsButton.ClientSettingsDetails = details[i];

                        UIWidget goWidget = settingsButton.GetComponent<UIWidget>();

                        if (goWidget != null)
                        {
                            goWidget.leftAnchor.target = GenericContainerTable.transform;
                            // The row is anchored to the table's left edge with an offset of 10
                            // and to its right edge, so it spans the table width.
                            goWidget.leftAnchor.Set(0, 10);

                            goWidget.rightAnchor.target = GenericContainerTable.transform;

                            goWidget.UpdateAnchors();

                            // Rows stack downward using the running container height. For example,
                            // with height 0, row height 40 and padding.y 5, the first row sits at
                            // y 0 and the height becomes 50. The second then sits at y -50 and the
                            // height becomes 100.
                            settingsButton.transform.localPosition = new Vector3(0f, -GenericContainer.height, 0f);

                            // adjust the height of the container
                            GenericContainer.height += (int)(goWidget.height + GenericContainerTable.padding.y * 2);
                        }

                        // Moves the row's widgets above existing depths in the table so they draw
                        // on top.
                        NGUITools.AdjustDepth(settingsButton.gameObject, 
                            NGUITools.CalculateNextDepth(GenericContainerTable.gameObject));
                    }
                }

                NGUITools.SetActive(GenericContainer.gameObject, true);

                mRefreshCount = 2;
                mRefreshTable = true;
                enabled = true;
            }
            else
            {
                // With no visible client settings the generic section is hidden.
                NGUITools.SetActive(GenericContainer.gameObject, false);
            }

        }

        void UpdateTable()
        {
            if (SettingsTable != null)
            {
                SettingsTable.UpdateNow();
                // Reset the scroll view
                if (ScrollView != null)
                {
                    ScrollView.ResetPosition();
                }
            }
        }

        public void OnLogoutButtonClicked()
        {
            
            GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup()
                {
                    buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    label = "[/s.ok:U]",
                    id = "ok",
                },
                new GenericPopupDialogController.ButtonSetup()
                {
                    buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    label = "[/s.contextbutton_cancel:U]",
                    id = "cancel",
                }
            };

            Singleton<RootView>.Inst.AddPopupDialog("ACCOUNT_LOGOUT_WARNING",
                "[/s.dialog_mr_title]",
                "[/s.logout_warn]",
                buttons,
                Call<GameObject>.Make(OnLogoutButtonWarningResult),
                true,
                false,
                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }

        void OnLogoutButtonWarningResult(GameObject obj)
        {
            if ( obj != null )
            {
                // The result object is matched against the "ok" id of the first button; any other
                // result, or none, leaves the session logged in.
                if ( obj.name == "ok" )
                {
                    Game.Inst.Logout();
                }
            }
        }

        public void OnCustomerSupportButtonClicked()
        {
            // Saves first so edits are not lost when the support form opens.
            SaveSettings();
            Singleton<UIManager>.Inst.QueueDialog("CSDialog", 
                 "UIAssets/Prefabs/CustomerSupport/CustomerSupportForm.prefab",
                 Call<GameObject>.Make(OnCustomerSupportDialogLoaded), RootView.LAYER_PRIMARY_DIALOGS);             
        }

        private void OnCustomerSupportDialogLoaded(GameObject obj)
        {
        }

        public void SwitchAllNotifications()
        {
            if (mTurnOffAllNotifications == null)
                return;

            // The master switch being selected means all notifications are off, so each switch is
            // set to the opposite value and locked while all are off.
            bool mOffAll = mTurnOffAllNotifications.Selected;
            FrameworkPlayerSettingsDescr framework = Singleton<RootView>.Inst.FrameworkPlayerSettings;
            int mLength = mSettings.Length;
            log.Info("Switch All Offline Notifications Clicked!");
            for (int i = 0; i < mLength; i++)
            {
                if (mSettings[i].Switch != null)
                {
                    mSettings[i].Switch.Selected = !mOffAll;
                    mSettings[i].Switch.ButtonEnabled = !mOffAll;
                    // This write keys the dictionary by the component's name, not by SettingKey.
                    framework.NotificationSettings[mSettings[i].name] = !mOffAll;

                    log.Info("Switching Offline Notification ", mSettings[i].name, " to state ", mOffAll.ToString());
                }
            }
        }

        public override void OnTabContentDisabled()
        {
            base.OnTabContentDisabled();

            SaveSettings();
        }

        void SaveSettings()
        {
            FrameworkPlayerSettingsDescr framework = Singleton<RootView>.Inst.FrameworkPlayerSettings;
            DebugUtils.Assert(framework != null, "Player settings are null");
            // Nothing is saved without framework settings or switches. The assert reports a
            // missing framework in debug builds first.
            if (framework == null || mSettings == null)
            {
                return;
            }

            bool haveSettingsChanged = false;
            // Save email
            if (mEmailLabel != null && mEmailLabel.value != framework.Email)
            {
                haveSettingsChanged = true;
                framework.Email = mEmailLabel.value;
            }

            
            int mLength = mSettings.Length;
            for (int i = 0; i < mLength; i++)
            {
                NotificationSettingsButton b = mSettings[i];
                if (b.Switch != null)
                {
                    // Only values that differ are copied, so an unchanged tab does not trigger a
                    // save.
                    if (b.Switch.Selected != framework.NotificationSettings[b.SettingKey])
                    {
                        haveSettingsChanged = true;
                        framework.NotificationSettings[b.SettingKey] = b.Switch.Selected;
                    }
                }
            }

            if (haveSettingsChanged)
            {
                Singleton<RootView>.Inst.SaveFrameworkPlayerSettings();
            }
        }
        
        void Update()
        {
            if (mRefreshTable)
            {
                UpdateTable();
                // Two frames of UpdateTable, then the table is made visible again and Update turns
                // itself off.
                mRefreshCount--;
                if (mRefreshCount <= 0)
                {
                    UIWidget wid = SettingsTable.GetComponent<UIWidget>();
                    if( wid != null)
                    {
                        wid.alpha = 1.0f;
                    }
                    mRefreshTable = false;
                    enabled = false;
                }
            }
        }
    }
}
