/*
 * Runs several RootView flows: relocation timers that drive countdown contexts under
 * /dialog.relocate, a What's New dialog built from a framework response, guest-upgrade and
 * account-linking prompts, the new-user sale HUD notification, and the Google-link login dialog.
 * Most flows queue a dialog prefab through UIManager with a Call that carries extra arguments,
 * then set up the loaded GameObject's controller in the callback. Timers are ProgressProcess
 * objects held in fields, registered with the Scheduler, and cleared when they complete. The sale
 * path runs QueryNewUserSale, then OnBlocksLoaded, then SpawnNewUserNotification, and keeps the
 * notification item until its OnClose fires.
 */
using System;
using Game.Event;
using Game.UIControllers.WhatsNew;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using Game.Comms.Framework;
using Game.Comms;
using Game.Data;
using Game.Descriptor;
using Game.Descriptor.Framework;
using Game.UIControllers;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.Relocation;
using UnityEngine;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Controllers;
using Game.Controllers.Base;
using Assets.Game.Src.Game.Descriptor.Framework;

namespace Game.Entity
{
    public partial class RootView : Singleton<RootView>
    {
        #region Tutorial
        /// <summary>
        /// Only Inactive lets QueryNewUserSale go ahead; Unknown and Active both make it return
        /// early.
        /// </summary>
        public enum TutorialStateType
        {
            Unknown             = 0,
            Active              = 1,
            Inactive            = 2,
        };
        #endregion

        #region Simulate
        //-----------------------------------------------------------------------------
        private void SetRelocateInstTimer(int duration)
        {
            // Refreshes an open relocation dialog before the timer changes, and the type check
            // skips any other dialog that uses the same tag.
            var dialog = UIManager.Inst.GetDialogPackageWithTag("Relocation");
            if (dialog != null && dialog.Dialog is RelocationController)
            {
                ((RelocationController)dialog.Dialog).UpdateContext();
            }
            // A running timer is disposed and cleared first, so the recursive call finds the field
            // null and takes the else branch; each call therefore ends with a fresh process for
            // the new duration.
            if (mRelocateInstProcess != null)
            {
                mRelocateInstProcess.Dispose();
                mRelocateInstProcess = null;

                SetRelocateInstTimer(duration);
            }
            else
            {
                // The countdown context is found by path or, if it is missing, created and
                // attached under /dialog.relocate as instTimeRemaining, so the dialog and the
                // process share one node.
                var ctx = Context.Root.Get("/dialog.relocate.instTimeRemaining");
                if (ctx == null)
                {
                    ctx = new Context();

                    var dlgCtx = Context.Root.Get("/dialog.relocate");
                    dlgCtx["instTimeRemaining"] = ctx;
                }
                
                // Counts the given duration from zero progress, writes into ctx, and calls
                // OnRelocateInstTimerComplete at the end.
                var delayedProcess = new ProgressProcess();
                delayedProcess.Init(Call.Make(OnRelocateInstTimerComplete),
                    duration,
                    0f,
                    ctx);

                // Stored before it is registered, so a later SetRelocateInstTimer can find and
                // replace it.
                mRelocateInstProcess = delayedProcess;

                Scheduler.Inst.Register(mRelocateInstProcess);
            }
        }

        /// <summary>
        /// Refreshes the relocation dialog so it shows the finished timer, then disposes and clears
        /// the process so the next SetRelocateInstTimer takes the else branch.
        /// </summary>
        private void OnRelocateInstTimerComplete()
        {
            var dialog = UIManager.Inst.GetDialogPackageWithTag("Relocation");
            if (dialog != null && dialog.Dialog != null && dialog.Dialog is RelocationController)
            {
                ((RelocationController)dialog.Dialog).UpdateContext();
            }

            if (mRelocateInstProcess != null)
            {
                mRelocateInstProcess.Dispose();
                mRelocateInstProcess = null;
            }
        }

        //-----------------------------------------------------------------------------
        private void SetRelocateTimeoutTimer(int duration)
        {
            // Unlike the instant timer, an existing timeout process is reset in place with the new
            // duration and zero progress, not replaced.
            if (mRelocateTimeOutProcess != null)
            {
                mRelocateTimeOutProcess.Reset(duration, 0f, true);
            }
            else
            {
                // Same context setup as the instant timer, but under the timeoutTimeRemaining key.
                var ctx = Context.Root.Get("/dialog.relocate.timeoutTimeRemaining");
                if (ctx == null)
                {
                    ctx = new Context();

                    var dlgCtx = Context.Root.Get("/dialog.relocate");
                    dlgCtx["timeoutTimeRemaining"] = ctx;
                }
                
                var delayedProcess = new ProgressProcess();
                delayedProcess.Init(Call.Make(OnRelocateTimeOutTimerComplete),
                    duration,
                    0f,
                    ctx);

                mRelocateTimeOutProcess = delayedProcess;

                Scheduler.Inst.Register(mRelocateTimeOutProcess);
            }
        }

        /// <summary>
        /// When the timeout expires, the RelocationBlocker dialog is removed, then the process is
        /// unregistered, disposed and cleared so a later SetRelocateTimeoutTimer creates a new one.
        /// </summary>
        private void OnRelocateTimeOutTimerComplete()
        {
            UIManager.Inst.CloseDialogWithTag("RelocationBlocker");

            if (mRelocateTimeOutProcess != null)
            {
                Scheduler.Inst.Unregister(mRelocateTimeOutProcess);
                mRelocateTimeOutProcess.Dispose();
                mRelocateTimeOutProcess = null;
            }
        }

        //-----------------------------------------------------------------------------
        private void OnRelocateNoteClick()
        {
        }

        #endregion Relocate

        #region Marketplace responses

        public void SpawnWhatsNewDialog(FrameworkReleaseNotesDescr descr)
        {
            // Queued on the unclosable system layer; OnWhatsNewDialogLoad gets the loaded
            // GameObject plus the bound descriptor.
            UIManager.Inst.QueueDialog(
                "WhatsNew",
                "UIAssets/Prefabs/WhatsNew/WhatsNewDlg.prefab",
                Call<GameObject>.Make<FrameworkReleaseNotesDescr>(OnWhatsNewDialogLoad, descr),
                RootView.LAYER_UNCLOSABLE_SYSTEM_DIALOG,
                5 // "Base"
            );
        }

        public void OnWhatsNewDialogLoad(GameObject obj, FrameworkReleaseNotesDescr descr)
        {
            var dialogController = obj.GetComponent<WhatsNewController>();
            // A prefab without a WhatsNewController leaves the dialog uninitialised and logs
            // nothing.
            if (dialogController != null)
            {
                dialogController.Init(descr);
            }

        }
        
        private void GenerateWhatsNewContent(FrameworkResponse resp)
        {
            // An unsuccessful response is dropped silently; a successful one shows the dialog only
            // when the payload reports error 0 and has release notes.
            if (resp.Successful)
            {
                // The raw payload is logged before parsing, so its content is in the log even when
                // no dialog follows.
                log.Info("Received initial What's New response: ", resp.Data);
                var data = JSONUtils.DeserialiseStr<FrameworkReleaseNotesDescr>(resp.Data);

                if (data.error != 0 || data.releaseNotes == null)
                {
                    return;
                }
                SpawnWhatsNewDialog(data);
            }
        }

        private void DEBUGWhatsNew()
        {
            // Builds a successful response by hand from a fixed JSON payload and passes it to
            // GenerateWhatsNewContent, running the same parse-and-spawn path as a live framework
            // response.
            string json = "{\"releaseNotes\":{\"noteId\":5,\"archived\":0,\"popupTitle\":\"Test6\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"Test6\",\"popupDate\":\"2014-10-25\",\"localisation\":[{\"lang\":\"de_DE\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"en_US\",\"popupTitle\":\"Test6\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"Test6\"},{\"lang\":\"es_ES\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"fr_FR\",\"popupTitle\":\"Test7\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"Test7\"},{\"lang\":\"it_IT\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"ja_JP\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"ko_KR\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"pt_BR\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"ru_RU\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"tr_TR\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"zh_CN\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"},{\"lang\":\"zh_TW\",\"popupTitle\":\"\",\"youtubeCode\":\"\",\"imageLink\":\"\",\"body\":\"\"}]},\"paging\":{\"previousId\":2,\"nextId\":0}}";
            FrameworkResponse resp;
            resp        = new FrameworkResponse();
            resp.Data   = json;
            resp.Successful = true;
            GenerateWhatsNewContent(resp);
        }

        #endregion
        public float TimeFleetDepleted
        {
            get
            {
                return mTimeFleetDepleted;
            }
            set
            {
                mTimeFleetDepleted = value;
            }
        }
        //-----------------------------------------------------------------------------
        #region Guest Upgrade

        public bool IsGuest()
        {
            // Guest status is read from UserAccountManager on each call and not stored on
            // RootView.
            return Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GUEST;
        }

        public void OnGuestLevelUp(int level)
        {
            log.Info("OnGuestLevelUp - ", mPreviousLevel, " -> ", level);

            // A previous level of -1 means no level has been seen yet, so the first call only
            // records the level and does not prompt.
            if(mPreviousLevel > -1)
            {
                // Prompts once for each threshold crossed in this step: with prompt levels 5 and
                // 10, going from 3 to 11 crosses both and prompts twice, while going from 5 to 6
                // crosses none because 5 is not below 5.
                foreach(int promptLevel in mGuestUpgradePromptLevels)
                {
                    if(mPreviousLevel < promptLevel && level >= promptLevel)
                    {
                        PromptUserToUpgradeFromGuest();
                    }
                }
            }

            // Recorded after the loop so the next call compares against this level.
            mPreviousLevel = level;
        }

        public void PromptUserToUpgradeFromGuest()
        {
            // Any visible fullscreen dialog is closed before the popup is added.
            UIManager.Inst.CloseCurrentVisibleFullscreenDialog();

            log.Info("PromptUserToUpgradeFromGuest");
            // The ids ok and cancel are what OnPromptAccountLinkButtonPressed tells apart through
            // the pressed GameObject's name.
            var buttons = new GenericPopupDialogController.ButtonSetup[]
            {
                new GenericPopupDialogController.ButtonSetup()
                {
                    buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                    id = "ok",
                    label = "[/s.ok:U]"
                },
                new GenericPopupDialogController.ButtonSetup()
                {
                    buttonType = GenericPopupDialogController.ButtonType.Red,
                    id = "cancel",
                    label = "[/s.not_now]"
                },
            };

            AddPopupDialog(
                "PROMPT_TO_ACCOUNT_LINK",
                "[/s.prompt_account_link_title]",
                "[/s.prompt_account_link_body]",
                buttons,
                Call<GameObject>.Make(OnPromptAccountLinkButtonPressed),
                true,
                false,
                "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab"
            );
        }

        public void OnPromptAccountLinkButtonPressed(GameObject go)
        {
            log.Info("OnPromptAccountLinkButtonPressed: ", go.name);
            // Only ok goes on, to linking an existing account; cancel or any other name does
            // nothing here.
            if(go.name == "ok")
            {
                SpawnAccountLinkingDialog(false);
            }
        }

        public void SpawnAccountLinkingDialog(bool newGame)
        {
            log.Info("SpawnAccountLinkingDialog. New Game: ", newGame);

            // Clears the visible fullscreen dialog before queuing, as the guest prompt does, so
            // the two flows behave the same from either entry point.
            UIManager.Inst.CloseCurrentVisibleFullscreenDialog();

            UIManager.Inst.QueueDialog(
                "Account Linking",
                "UIAssets/Prefabs/AccountLinking/Mobile-AccountLinkingDialog.prefab",
                Call<GameObject>.Make<bool>(OnAccountLinkingDialogLoaded, newGame),
                LAYER_PRIMARY_DIALOGS,
                10   // This needs to be higher than 0 or else it will spawn under other fullscreen dialogs, no matter where they are in the order
            );
        }

        public void OnAccountLinkingDialogLoaded(GameObject go, bool newGame)
        {
            log.Info("OnAccountLinkingDialogLoaded. New Game: ", newGame);
            
            var dialogController = go.GetComponent<AccountLinkingDialogController>();

            // Unity's bool conversion on a component is false when it is missing or destroyed, so
            // a prefab without the controller logs an error instead of throwing.
            if(dialogController)
            {
                // newGame true starts NEW_GAME linking; false, as the guest prompt passes, links
                // the existing account.
                AccountLinkType linkType = newGame ? AccountLinkType.NEW_GAME : AccountLinkType.LINK_EXISTING;
                dialogController.Init(linkType);
            }
            else
            {
                log.Error("OnAccountLinkingDialogLoaded. Cannot get DialogController");
            }
        }
        #endregion

        public void QueryNewUserSale()
        {
            // Three guards: no BuyCoinsController to attach to, a query already sent, or a
            // tutorial state other than Inactive.
            if(BuyCoinsController == null ||    // Happens when loading saved game and already active base is completed
                    mNewUserHasBeenQueried ||
                        mTutorialState != TutorialStateType.Inactive)
            {

                return;
            }

            // The flag is set before the request goes out, so while it stays set, later calls send
            // no second request, whether the first is still pending or done.
            mNewUserHasBeenQueried = true;
            log.Info("Query framework for new user sale active");
            this.FrameworkComms.GetCreditsBlockTimer( Call<FrameworkResponse>.Make( OnBlocksLoaded ) );
        }

        private void OnBlocksLoaded( FrameworkResponse resp )
        {
            // An empty payload is logged and ignored, with no retry.
            if (resp.Data == string.Empty)
            {
                log.Error("Data not found when loading new user data");
                return;
            }

            FrameworkCreditBlockTimerFullDescr fb = JSONUtils.DeserialiseStr<FrameworkCreditBlockTimerFullDescr>(resp.Data);

            if (fb.error == 0)
            {
                // Only a positive remaining time spawns a notification; a value of 0, for example,
                // returns below.
                long time = fb.timer_data.nus_time_remaining;

                if(time <= 0) {
                    // Already spawned, let the controller deal with it as it knows about the spawned dialog
                    return;
                }

                SpawnNewUserNotification( resp );

            } else
            {
                log.Error("Framework data error when loading new user data:", resp.Data);
            }
        }

        void SpawnNewUserNotification( FrameworkResponse resp )
        {
            // The notification gets the coin controller's FullContextStr and the raw response
            // data, and clicking it opens the buy-coins dialog through OpenNewUserSaleDialog.
            var buyCoinsController = mBaseController.FindFirstObj<BuyCoinsController>();
            mNUSNotificationItem = mHUDNotificationManager.AddNotification("NewUser", 
                                                                            "newuser", 
                                                                            "BONUS", 
                                                                            "TIMER", 
                                                                            true, 
                                                                            false, 
                                                                            true, 
                                                                            true,
                                                                            Time.time,
                                                                            "Base", 
                                                                            1, 
                                                                            Call.Make(OpenNewUserSaleDialog),
                                                                            "UIAssets/Prefabs/UI/HUD/NotificationNUS.prefab", 
                                                                            buyCoinsController.FullContextStr,
                                                                            resp.Data);
            
            // The dismiss handler drops the stored item once the notification closes, so
            // CloseNUSNotification will not act on a closed item.
            mNUSNotificationItem.OnClose += OnNUSNotificationDismiss;
        }

        void OpenNewUserSaleDialog()
        {
            OpenBuyCoinsDialog();
        }

        void OnNUSNotificationDismiss()
        {
            // Unsubscribes before clearing so the handler is not left attached to the old item.
            mNUSNotificationItem.OnClose -= OnNUSNotificationDismiss;
            mNUSNotificationItem = null;
        }

        public void CloseNUSNotification()
        {
            // Does nothing when no item is stored, whether it was never spawned or was already
            // dismissed.
            if (mNUSNotificationItem != null)
                mHUDNotificationManager.CloseItem(mNUSNotificationItem);
        }

        // -----------------------------------------------------------------------
        public BuyCoinsController BuyCoinsController
        {
            get
            {
                // Searched on each access, not cached, so it follows the base controller's current
                // objects and can be null.
                var buyCoinsController = mBaseController.FindFirstObj<BuyCoinsController>();
                return buyCoinsController;
            }
        }

        /// <summary>
        /// Groups three counters, all zero when constructed, with the MetaController they belong
        /// to.
        /// </summary>
        struct MetaConnectionInfo
        {
            public int Fleet;
            public int FleetExtended;
            public int Spectator;

            public MetaController Controller;

            public MetaConnectionInfo( MetaController control )
            {
                Fleet = 0;
                FleetExtended = 0;
                Spectator = 0;
                Controller = control;
            }
        }

        // Track previous view to make sure we can go back to it
        struct PreviousViewData
        {
            public ViewType View;
            public object InitParms;

            public PreviousViewData( ViewType view, object initParams )
            {
                View = view;
                InitParms = initParams;
            }
        };

        public enum ViewType
        {
            None,
            Base,
            Planet,
            Sector,
            Combat,
            CombatTutorial,
            BaseCombat,
            CombatReplay,
            CombatReplayPending,
            BaseCombatPending,
            CombatPending,
            WarpGateInteraction,
            Loading
        };

        public void ShowLinkToGoogleDialog(System.Action callbackAfterGoogleIsPrimaryAccount)
        {

            UIManager.Inst.QueueDialog(
                "LINK_TO_GOOGLE",
                "UIAssets/Prefabs/Android-LoginWindowGPLonly.prefab",
                Call<GameObject>.Make<System.Action>(OnShowLinkToGoogleDialogLoaded, callbackAfterGoogleIsPrimaryAccount),
                LAYER_PRIMARY_DIALOGS,
                0
                );
        }

        private void OnShowLinkToGoogleDialogLoaded(GameObject dialog, System.Action callbackAfterGoogleIsPrimaryAccount)
        {
            var linkGoogleController = dialog.GetComponent<LoginControllerGoogleOnly>();

            // A prefab without LoginControllerGoogleOnly logs an error and leaves the dialog
            // uninitialised.
            if (linkGoogleController == null)
            {
                log.Error("Prefab not setup correctly");
                return;
            }

            // With a null callback the controller is never initialised.
            if (callbackAfterGoogleIsPrimaryAccount != null)
            {
                linkGoogleController.Init(callbackAfterGoogleIsPrimaryAccount);
            }
        }
    }
}
