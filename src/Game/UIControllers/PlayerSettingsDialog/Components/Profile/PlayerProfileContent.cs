/*
 * Drives the profile tab of the settings dialog. It shows XP to the next level, planet and sector
 * leaderboard ranks, nemesis and domination summaries, and the editable player name, and it
 * handles the relocate, avatar-refresh, leaderboard and achievements buttons. Start connects
 * player-info events, the achievements bind, the profanity character validator and two leaderboard
 * requests, and OnDestroy undoes each of these. A name change goes through OnNameChangedClicked,
 * then OnChangeName's confirmation popup, then OnConfirmationClick, which sends the request; the
 * result comes back through OnNameChangedReturn to NameChangeButton. Many handlers call
 * UpdatePlayerName, which puts the stored name back in the input and drops any edit that was not
 * submitted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Game.UIControllers.PersistentBaseHUD;
using Game.UIControllers.PersistentBaseHUD.Components;
using Game.UIControllers.Common.Tab;
using Game.Entity;
using Game.Controllers.Base;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Utils;
using Game.Controllers.Managers;
using UIControllers.PersistentBaseHUD.Components.Desktop;
using Game.UIControllers.Common.MultiStateButton;
using Game.Leaderboard;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
    public class PlayerProfileContent : TabContent
    {
        /// <summary>
        /// The context key that OnBindUpdate reads to decide whether the achievements button is
        /// shown.
        /// </summary>
        private const string ACH_ENABLED_PATH = "/instances.base.Achievements.enabled";
        /// <summary>
        /// Bracketed binding handed to mBindDispatch in Start; bind updates for it arrive in
        /// OnBindUpdate.
        /// </summary>
        private const string BIND_STR = "[/instances.base.Achievements.enabled]";
        private const string mBattleLogContextPath = "dialog.playersettings.battleLog";
        
        [SerializeField] UILabel mToNextLevelLevelLabel;
        [SerializeField] UILabel mPlanetRank;
        [SerializeField] UIInput mNameLabel;
        [SerializeField] UILabel mSectorRank;
        [SerializeField] ContextPathComponent mContextPathC;
        [SerializeField] NameChangeButton mNameChangeButton;

        [SerializeField] UITable mCurrentProcessTable;
        [SerializeField] GameObject mSpeedUpItemPrefab;
        [SerializeField] TotalBattleResult mNemesis;
        [SerializeField] TotalBattleResult mDominating;
        [SerializeField] UIStretch mStretch;  			   //contrains the profile tab background to the height of the settingsdialog
        [SerializeField] UIAnchor mAnchor;                 //constrains the profile tab content to the height of the settingsdialog
        [SerializeField] MultiStateButton mRelocateButton;
        [SerializeField] PlayerProfilePicture mPlayerAvatar;
        [SerializeField] UIWidget mAchievementsButton;
        [SerializeField] ContextBindDispatchComponent mBindDispatch;
        
        private static readonly Logger log = Log.GetLoggerForClass(typeof(PlayerProfileContent));
        /// <summary>
        /// The popup callbacks compare the clicked GameObject's name with these two ids, which
        /// match the id given in each ButtonSetup.
        /// </summary>
        private static string ID_CHANGE = "change";
        private static string ID_FAIL = "fail";

        private BasePlayerInfoController mPlayerInfo;
        /// <summary>
        /// Set in Start before the two leaderboard requests go out, and reset by whichever request
        /// callback runs.
        /// </summary>
        private bool mLoadingData = false;
        private PlayerLeaderboardRequest mPlayerRequest;
        private PlayerLeaderboardRequest mSectorRequest;
        /// <summary>
        /// The achievements widget's designed width, kept so it can be restored after OnBindUpdate
        /// has shrunk it to 0.
        /// </summary>
        private int mInitialAchievementWidth;

        //Initialize data
        void Start()
        {
            // Can be null when the main base object is not a BasePlayerInfoController; the XP and
            // name-event wiring below is then skipped.
            mPlayerInfo = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("PlayerInfo") as BasePlayerInfoController;
            
            // Read before any bind update can set the width to 0, so the real width is what gets
            // stored.
            if(mAchievementsButton != null && mInitialAchievementWidth <= 0)
            {
                mInitialAchievementWidth = mAchievementsButton.width;
            }
            
            if(mBindDispatch != null)
            {
                // Removing the handler before adding it means OnBindUpdate is subscribed at most
                // once.
                mBindDispatch.OnBindUpdate -= OnBindUpdate;
                mBindDispatch.OnBindUpdate += OnBindUpdate;
                mBindDispatch.SetBindString(BIND_STR);
            }
            
            if (mPlayerInfo != null)
            {
                mPlayerInfo.OnXPtoNextLevelUpdated += OnXPChanged;
                mPlayerInfo.OnNameChanged += OnNameChangedReturn;
                // Fills the XP label straight away instead of waiting for the next XP change.
                OnXPChanged(mPlayerInfo.XPtoNextLevel);
            }

            if (! mLoadingData)
            {
                mLoadingData = true; //prevents plowing through every time tab is switched

                // Ranks start empty while the requests are pending, and stay empty if a response
                // has no rows.
                mSectorRank.text = string.Empty;
                mPlanetRank.text = string.Empty;

                // Asks for one row around this player; OnInitPlanetData reads only Rows[0].
                mPlayerRequest = Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboardByPlayer(
                    Singleton<RootView>.Inst.HomePlanet,
                    Singleton<Config>.Inst.USER_ID,
                    1,
                    Call<LeaderboardResponse>.Make(OnInitPlanetData));

                mSectorRequest = Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboardByPlayer(
                    Singleton<RootView>.Inst.HomeSector,
                    Singleton<Config>.Inst.USER_ID,
                    1,
                    Call<LeaderboardResponse>.Make(OnInitSectorData));
            }
            
            TotalBattleResults();
            UpdatePlayerName();
            
            // Same remove-then-add pattern, so each keystroke is checked by the profanity filter
            // exactly once.
            mNameLabel.onValidate -= Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
            mNameLabel.onValidate += Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
            
            // Relocating is only offered in the base view; OnRelocateClick checks the view type
            // again.
            mRelocateButton.ButtonEnabled = Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base;
        }
        
        private void OnBindUpdate(Context obj)
        {
            if(mAchievementsButton == null)
            {
                return;
            }
            
            int achievementsEnabled;

            // A missing value counts as disabled (0).
            if (!obj.TryGetValue(ACH_ENABLED_PATH, out achievementsEnabled))
            {
                achievementsEnabled = 0;
            }

            // Achievements are always shown for accounts not linked to Google.
            UserAccountManager userAccountManager = Singleton<UserAccountManager>.Inst;
            if (userAccountManager.CurrentAccountType != UserAccountManager.AccountType.GOOGLE)
            {
                achievementsEnabled = 1;
            }

            // Any value other than 1 hides the button. For example, a Google account with the
            // value 0 gets width 0 and is deactivated.
            if (achievementsEnabled == 1)
            {
                // The width is restored only if a positive width was recorded in Start.
                if(mInitialAchievementWidth > 0)
                {
                    mAchievementsButton.width = mInitialAchievementWidth;
                }
                mAchievementsButton.gameObject.SetActive(true);
            }
            else
            {
                mAchievementsButton.width = 0;
                mAchievementsButton.gameObject.SetActive(false);
            }
        }
        
        private void TotalBattleResults()
        {
            // Get data for your most recent nemisis.
            Context dialogContext = Context.Root.Get("dialog.playerProfile");
            
            // A null or empty id means there is no nemesis, and the "no opponent" text is shown
            // instead.
            string attackerId = Singleton<BattleResultManager>.Inst.GetNemisis();
            if (string.IsNullOrEmpty(attackerId))
            {
                mNemesis.mNoOpponent.text = Context.Root.Process("[/s.no_nemesis:U]");
                mNemesis.HasOpponent(false);
            }
            else
            {
                BattleResultController summary = Singleton<BattleResultManager>.Inst.GetMostRecentSummaryOfAttackByOpponentId(attackerId);
                mNemesis.mOpponentId.text = attackerId;


                // These context values fill the s.nemesis_player and s.nemesis_count templates
                // when Process runs below.
                dialogContext["nemesis"] = summary.OpponentName;
                dialogContext["nemesisCount"] = Singleton<BattleResultManager>.Inst.GetNumOfSucessfullAttacksByOpponentAgainstPlayer(attackerId);
                // Underscores in the processed name are shown as spaces.
                mNemesis.mOpponentName.text = dialogContext.Process("[/s.nemesis_player]").Replace('_',' ');
                mNemesis.mTotalSuccessfulAttacks.text = dialogContext.Process("[/s.nemesis_count]");
                mNemesis.HasOpponent(true);
            }

            // Get data for your most recent domination
            string targetId = Singleton<BattleResultManager>.Inst.GetDominating();
            if (string.IsNullOrEmpty(targetId))
            {
                mDominating.mNoOpponent.text = Context.Root.Process("[/s.no_domination:U]");
                mDominating.HasOpponent(false);
            }
            else
            {
                BattleResultController summary = Singleton<BattleResultManager>.Inst.GetMostRecentSummaryOfAttackByPlayerAgainst(targetId);

                dialogContext["domination"] = summary.OpponentName;
                int numOfSuccessfullAttacks = Singleton<BattleResultManager>.Inst.GetNumOfSuccessfulAttacksByPlayerAgainst(targetId);
                dialogContext["dominationCount"] = numOfSuccessfullAttacks;

                mDominating.mOpponentId.text = targetId;
                mNemesis.mOpponentName.text = dialogContext.Process("[/s.nemesis_player]").Replace('_',' ');
                mNemesis.mTotalSuccessfulAttacks.text = dialogContext.Process("[/s.nemesis_count]");
                mDominating.mOpponentName.text = dialogContext.Process("[/s.domination_player]").Replace('_',' ');
                mDominating.mTotalSuccessfulAttacks.text = dialogContext.Process("[/s.domination_count]");
                mDominating.HasOpponent(true);
            }
            // The values written into dialog.playerProfile are only needed while the labels are
            // built, so they are cleared afterwards.
            Context.Root.ClearData("dialog.playerProfile");
        }
        
        
        void OnDestroy()
        {
            // Reverses the subscriptions made in Start, using the same singleton validator
            // delegate.
            mNameLabel.onValidate -= Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;

            if (mPlayerInfo != null)
            {
                mPlayerInfo.OnXPtoNextLevelUpdated -= OnXPChanged;
                mPlayerInfo.OnNameChanged -= OnNameChangedReturn;
            }

            // A request field is nulled by its callback only when a row arrived, so a request
            // whose response had no rows is also passed to CancelRequest here.
            if (mPlayerRequest != null)
            {
                Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mPlayerRequest);
                mPlayerRequest = null;
            }
            
            if (mSectorRequest != null)
            {
                Singleton<LeaderboardRequestManager>.Inst.CancelRequest(mSectorRequest);
                mSectorRequest = null;
            }

            if(mBindDispatch != null)
            {
                mBindDispatch.OnBindUpdate -= OnBindUpdate;
            }
        }

        public void OnInitPlanetData(LeaderboardResponse data)
        {
            // A response that is not a PlayerLeaderboardResponse, or one with no rows, leaves the
            // rank label empty.
            PlayerLeaderboardResponse playerData = data as PlayerLeaderboardResponse;

            //set text and data values
            if (playerData != null && playerData.Rows.Length > 0)
            {
                // For example, a PlayerRank of 42 gives the text "#42".
                mPlanetRank.text = StringUtil.EmptyStringBuilder.Append("#")
                        .Append(playerData.Rows[0].PlayerRank.ToString())
                        .ToString();

                mPlayerRequest = null;
            }

            //plowing through data is done
            mLoadingData = false;
        }

        public void OnInitSectorData(LeaderboardResponse data)
        {
            PlayerLeaderboardResponse playerData = data as PlayerLeaderboardResponse;

            //set text and data values
            if (playerData != null && playerData.Rows.Length > 0)
            {
                mSectorRank.text = StringUtil.EmptyStringBuilder.Append("#")
                        .Append(playerData.Rows[0].PlayerRank.ToString())
                        .ToString();

                mSectorRequest = null;
            }

            //plowing through data is done
            mLoadingData = false;
        }

        //when the leaderboards button is clicked
        public void OnOpenLeaderboards()
        {
            // Once the dialog prefab is loaded, the callback starts the leaderboard on the
            // "Planet" view.
            Singleton<UIManager>.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/Leaderboard/Leaderboard.prefab",
                                                  Call<GameObject>.Make((GameObject g) =>
            {
                g.GetComponent<LeaderboardController>().Init("Planet");
            }),
                                                  RootView.LAYER_PRIMARY_DIALOGS,
                                                  10);
            
            // Puts the stored name back in the input, dropping any name edit that was not
            // submitted.
            UpdatePlayerName();
        }
        
        public void OnOpenLeaderboardsPlanet()
        {
            Singleton<UIManager>.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/Leaderboard/Leaderboard.prefab",
                                                  Call<GameObject>.Make((GameObject g) =>
            {
                g.GetComponent<LeaderboardController>().Init("Planet");
            }),
                                                  RootView.LAYER_PRIMARY_DIALOGS,
                                                  10);
            
            UpdatePlayerName();
        }
        
        public void OnOpenLeaderboardsSector()
        {
            Singleton<UIManager>.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/Leaderboard/Leaderboard.prefab",
                                                  Call<GameObject>.Make((GameObject g) =>
            {
                // Same dialog as the planet variant, but started on the "Sector" view.
                g.GetComponent<LeaderboardController>().Init("Sector");
            }),
                                                  RootView.LAYER_PRIMARY_DIALOGS,
                                                  10);
            
            UpdatePlayerName();
        }
        
        public void OnXPChanged(float newVal)
        {
            if (mPlayerInfo != null)
            {
                // The label is rebuilt from the s.xp_of_total template in the controller's
                // context, not from newVal.
                mToNextLevelLevelLabel.text = mPlayerInfo.CurrentContext.Process("[/s.xp_of_total]");
            }
        }
        
        private void OnNameChangedReturn(string name)
        {
            // Updates the button's label to the confirmed name and disables it.
            mNameChangeButton.SucessfulNameChange(name);
        }

        public void OnNameChangedClicked()
        {
            // Checks the whole proposed name here; single characters are already filtered while
            // typing through onValidate.
            bool valid = Singleton<ProfanityFilter>.Inst.IsAcceptableBaseName(mNameLabel.value);

            if (valid)
            {
                OnChangeName();
            }
            else
            {
                // The error popup has one red accept button with id ID_FAIL, which is also the
                // back-button default, so it reaches OnOKClick.
                GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]{
                    new GenericPopupDialogController.ButtonSetup(){
                        buttonType = GenericPopupDialogController.ButtonType.Red, label = "[/s.common_dialog_genbragpanel_accept_value]", id = ID_FAIL, contextpath = String.Empty, isBackButtonDefault = true
                    }};
                
                Singleton<RootView>.Inst.AddErrorPopupDialog("NAME_CHANGE_ERROR", "[/s.unity_generic_error]",
                                                "[/s.unity_name_change_error]",
                                                buttons, Call<GameObject>.Make(OnOKClick));
            }
        }
        
        private void OnOKClick(GameObject g)
        {
            // Only the fail button disables the name-change button, but the input is reset in
            // every case.
            if (g.name == ID_FAIL)
            {
                mNameChangeButton.FailedNameChange();
            }
            
            UpdatePlayerName();
        }
        
        private void OnConfirmationClick(GameObject g)
        {
            String btnName = g.name;
            // The change button sends the name to the server, and the result arrives later in
            // OnNameChangedReturn; cancel or any other button restores the stored name.
            if (btnName == ID_CHANGE)
            {                
                Singleton<RootView>.Inst.BaseComms.ChangePlayerName(mNameLabel.value);
            }
            else
            {
                UpdatePlayerName();
            }
        }

        private void UpdatePlayerName()
        {
            // "[name]" is resolved against the player-info context and written to both the value
            // and the placeholder text.
            string playerName = mPlayerInfo.CurrentContext.Process("[name]");
            mNameLabel.value = playerName;
            mNameLabel.defaultText = playerName;
        }
        
        private void OnChangeName()
        {
            // Nothing happens, not even a popup, when the proposed name matches the stored one.
            if (!mNameChangeButton.IsProposedNameDifferent) return;
            
            Context dialogContext = Context.Root.Get(mContextPathC.Path);
            
            String dialogString = string.Empty;
            
            int isfreeNameChange;
            dialogContext.TryGetValue("isNameChangeFree", out isfreeNameChange);
            
            int cost;
            dialogContext.TryGetValue("type.nameChangeCost", out cost);
            
            // Set the selected name
            Context newNameContext = Context.Root.Get("dialog.nameChange");
            // newName is available to the dialog templates only while the popup is being built; it
            // is cleared after AddPopupDialog.
            newNameContext["newName"] = mNameLabel.value;
            
            // Button set up
            GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2];
            buttons[0] = new GenericPopupDialogController.ButtonSetup();
            buttons[0].buttonType = GenericPopupDialogController.ButtonType.Gold;

            // A value of 0 means a paid change, and the gold button shows the cost (for example
            // 500 shows as "500"); a value of 1 shows the free label.
            if (isfreeNameChange == 0)
            {
                dialogString = "[/s.name_change_gold]";
                buttons[0].label = cost.ToString();
                buttons[0].id = ID_CHANGE;
                buttons[0].contextpath = String.Empty;
            }
            else if (isfreeNameChange == 1)
            {
                dialogString = "[/s.name_change_free]";
                buttons[0].label = "[/s.common_free]";
                buttons[0].id = ID_CHANGE;
                buttons[0].contextpath = String.Empty;
            }

            buttons[1] = new GenericPopupDialogController.ButtonSetup();
            // The cancel id does not match ID_CHANGE, so OnConfirmationClick takes its else branch
            // and restores the name.
            buttons[1].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            buttons[1].label = "[/s.contextbutton_cancel:U]";
            buttons[1].id = "cancel";
            buttons[1].contextpath = String.Empty;

            dialogString = dialogContext.Process(dialogString);

            Singleton<RootView>.Inst.AddPopupDialog("CHANGE_NAME",
                                               "[/s.coin_store_message_name_change_title]",dialogString,
                                                buttons, Call<GameObject>.Make(OnConfirmationClick));
            
            Context.Root.ClearData("dialog.nameChange");
        }

        public void OnRelocateClick()
        {
            UpdatePlayerName();
            
            // The relocate query runs only in the base view.
            if (Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base)
            {
                Singleton<RootView>.Inst.QueryRelocate();
            }
        }

        /**
         * Refresh button lives over the player avatar image 
         */
        public void OnAvatarRefreshClicked()
        {
            // Refreshes are throttled to one per 10 seconds of game time. For example, after a
            // refresh at 100s, a click at 105s is ignored and a click at 111s goes through.
            if (Time.time - Singleton<AvatarLoader>.Inst.LastAvatarRefreshTime > 10f)
            {
                log.Info("Refresh Avatar Image");
                
                // The cached image is keyed by the numeric user id parsed from USER_ID.
                Singleton<AvatarLoader>.Inst.ClearAvatarImage(Int32.Parse(Singleton<Config>.Inst.USER_ID));

                // The refresh time is recorded before the new fetch starts, so quick repeated
                // clicks are throttled.
                Singleton<AvatarLoader>.Inst.LastAvatarRefreshTime = Time.time;

                Singleton<AvatarLoader>.Inst.GetNativeDeviceAccountImage();
                
                if(mPlayerAvatar != null)
                {
                    // Shows the default picture and re-registers for the loaded image without
                    // starting a second download.
                    mPlayerAvatar.ResetToDefaultAvatar();
                    Singleton<AvatarLoader>.Inst.AddCallbackWithoutTriggeringDownload(mPlayerAvatar.PlayerId, mPlayerAvatar.OnAvatarLoaded);
                }
                
                // The top-left HUD avatar is reset the same way, so both pictures pick up the new
                // image.
                List<BaseHUDComponent> topleftComps = Singleton<RootView>.Inst.HudController.GetComponentsByAnchor(BaseHudController.AnchorPoint.TopLeft);

                for(int i = 0; i < topleftComps.Count; i++)
                {
                    DesktopTopLeftController topLeftController = topleftComps[i] as DesktopTopLeftController;
                    
                    if(topLeftController != null)
                    {
                        PlayerProfilePicture playerImage = topLeftController.PlayerAvatar;
                        
                        if(playerImage != null)
                        {
                            playerImage.ResetToDefaultAvatar();
                            Singleton<AvatarLoader>.Inst.AddCallbackWithoutTriggeringDownload(playerImage.PlayerId, playerImage.OnAvatarLoaded);
                            
                            log.Info("Reinit Top Left Hud Avatar ready for refreshed image");
                        }
                    }
                }
            }
        }        
        
        public void OnPlayerXPBarPressed()
        {
            UpdatePlayerName();
        }

        public void OnAchievementButtonClicked()
        {
            log.Info("OnAchievementButtonClicked");

            UpdatePlayerName();

            // Does nothing when there is no platform comms object.
            if (Singleton<RootView>.Inst.PlatformComms != null)
            {
                UserAccountManager userAccountManager = Singleton<UserAccountManager>.Inst;
                if (userAccountManager.CurrentAccountType != UserAccountManager.AccountType.GOOGLE)
                {
                    // Accounts not linked to Google see the link dialog first;
                    // ShowAchievementWindow is passed as its follow-up action.
                    Singleton<RootView>.Inst.ShowLinkToGoogleDialog(Singleton<RootView>.Inst.PlatformComms.ShowAchievementWindow);
                }
                else
                {
                    Singleton<RootView>.Inst.PlatformComms.ShowAchievementWindow();
                }
            }
        }

        public override void OnTabContentDisabled()
        {
            // Hiding or showing the tab resets the name input to the stored name.
            UpdatePlayerName();
            base.OnTabContentDisabled();
        }

        public override void OnShow ()
        {
            UpdatePlayerName();
            base.OnShow();
        }

    }
}
