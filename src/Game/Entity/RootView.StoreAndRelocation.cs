/*
 * Handles the store, alliance and base-relocation side of the root view: cancelling module
 * processes, the coin store and alliance dialogs, bulk resource purchase prompts, event sound
 * hooks and the relocation flow. Relocation goes through several stages. QueryRelocate clears the
 * "/dialog.relocate" context and shows a blocker before querying the server.
 * HandleShowBaseRelocate then opens either a failure popup or the main dialog, and the friend path
 * fills that context with friends before asking the server to filter their planets. The
 * confirmation popup sends the relocate request, and HandleRelocateComplete finishes the move.
 * Shared state includes mBuyCoinsUI, mAllianceUI, mLocale, mRelocateFreeProcess and the
 * "/dialog.relocate" context tree, which several of these methods read and write in turn.
 */
using System.Collections.Generic;
using Game.Comms.Base;
using Game.Comms.Framework;
using Game.Controllers;
using Game.UIControllers.Relocation;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Event;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Lib.Engine.Audio;
using Event = Lib.Engine.Event;
using Game.Controllers.Base;
using Game.UIControllers;
using Game.UIControllers.AllianceDialog;
using Game.UIControllers.BuyCoins;
using System;
using System.Text;
using Game.Event;
using MiniJSON;
using Lib.Engine.GameData;

namespace Game.Entity
{
    public partial class RootView : Singleton<RootView>
    {
        #region Process Cancel

        /// <summary>
        /// Routes a cancel request by tag, which falls back to the module's ActivityType.
        /// "research", "build" and "upgrade" first show a confirmation dialog that calls
        /// OnCancelConfirmation with the module. "conship", "concomp" and "repairfleet" go straight
        /// to the server. Any other tag only logs an error.
        /// </summary>
        public void OnCancelProcess(ModuleController moduleController, string tag = null)
        {
            // A caller-supplied tag overrides the activity type, so a module whose ActivityType is
            // "build" but is called with tag "repairfleet" takes the repairfleet branch.
            if (string.IsNullOrEmpty(tag))
            {
                tag = moduleController.ActivityType;
            }

            switch (tag)
            {
                case "research":
                    string researchType;
                    // The research dialog is shown only when the context holds "researching.type";
                    // without it this case does nothing. For example, type "laser" gives the
                    // context path "objects.laser".
                    if (moduleController.CurrentContext.TryGetValue("researching.type", out researchType))
                    {
                        Singleton<RootView>.Inst.AddProcessCancelDialog("/dialog.messagebox.sres",
                            Call<GameObject>.Make<ModuleController>(Singleton<RootView>.Inst.OnCancelConfirmation, moduleController),
                            moduleController,
                            StringUtil.EmptyStringBuilder.Append("objects.").Append(researchType).ToString());
                    }
                    break;
                case "build":
                    Singleton<RootView>.Inst.AddProcessCancelDialog("/dialog.messagebox.smod",
                        Call<GameObject>.Make<ModuleController>(Singleton<RootView>.Inst.OnCancelConfirmation, moduleController),
                        moduleController,
                        moduleController.FullContextStr);
                    break;
                case "conship":
                    // No confirmation here: the cancel request is sent at once, keyed by the
                    // module id.
                    Singleton<RootView>.Inst.BaseComms.CancelRequest(moduleController.Id);
                    break;
                case "upgrade":
                    Singleton<RootView>.Inst.AddProcessCancelDialog("/dialog.messagebox.smod",
                        Call<GameObject>.Make<ModuleController>(Singleton<RootView>.Inst.OnCancelConfirmation, moduleController),
                        moduleController,
                        moduleController.FullContextStr);
                    break;
                case "concomp":
                    Singleton<RootView>.Inst.BaseComms.CancelRequest(moduleController.Id);
                    break;
                case "repairfleet":
                    // Unlike the two CancelRequest branches, this one names the process to cancel
                    // explicitly.
                    Singleton<RootView>.Inst.BaseComms.CancelProcess(moduleController.Id, "repairfleet");
                    break;
                default:
                    log.Error("Error: BaseView.OnCancel - " + moduleController.ActivityType + " is not handled");
                    break;
            }
        }

        #endregion

        #region Buy Coins UI

        /// <summary>
        /// Opens nothing directly. It asks the server for the coin store through CoinStore, or
        /// shows the "buac" popup while the base is in combat. The call is ignored when a coin
        /// dialog is already open or comms are missing, which keeps a second store from stacking.
        /// </summary>
        public void OpenBuyCoinsDialog()
        {
            if (mBuyCoinsUI == null && BaseComms != null)
            {
                if (BaseInCombat)
                {
                    AddPopupDialog("buac",
                        "/dialog.messagebox.buac",
                        null,
                        string.Empty, string.Empty,
                        "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
                }
                else
                {
                    BaseComms.CoinStore();
                }
            }
        }      

        /// <summary>
        /// Queues the coin store prefab and binds the context id, so OnBuyCoinsDialogLoaded
        /// receives it once the prefab is loaded.
        /// </summary>
        private void LoadBuyCoinsDialog(string id)
        {
            Singleton<UIManager>.Inst.QueueDialog("Buy Coins",
                "UIAssets/Prefabs/BuyCoins/BuyCoinsDialog.prefab",
                Call<GameObject>.Make<string>(OnBuyCoinsDialogLoaded, id),
                LAYER_PRIMARY_DIALOGS);
        }

        void OnBuyCoinsDialogLoaded(GameObject dialog, string id)
        {
            CloseNUSNotification();

            // reference to the manager
            BuyCoinsController bctl = mBaseController.FindFirstObj<BuyCoinsController>();
            DebugUtils.Assert(bctl != null);

            // get the peartaining context
            Context ctx = (id != null
                               ? mBaseController.CurrentContext.Exists(id) as Context
                               : null);

            // NOT every refils require to make a transaction
            string rid = null;
            string r = null;
            // didTrans is true only when all four checks pass: a context was found, the controller
            // has a transaction id other than -1, and both "rid" and "r" exist. Short-circuiting
            // leaves rid and r null when an earlier check fails.
            bool didTrans = (ctx != null)
                && (bctl.GetCurrentTransactionId() != -1)
                && ctx.TryGetValue("rid", out rid)
                && ctx.TryGetValue("r", out r);

            // Matches the guard in OpenBuyCoinsDialog: only one coin dialog is tracked at a time.
            DebugUtils.Assert(mBuyCoinsUI == null);
            mBuyCoinsUI = dialog.GetComponent<BuyCoinsDialogController>();
            // The close handler clears the field only if it still points at this dialog. If
            // CloseCoinStoreUI already nulled it, or a newer dialog replaced it, nothing is lost.
            mBuyCoinsUI.OnDialogClosed += () =>
            {
                if (mBuyCoinsUI != null && mBuyCoinsUI.gameObject == dialog)
                {
                    mBuyCoinsUI = null;
                }
            };
            // Init gets the shared BuyCoinsController and whether a transaction was made for this
            // refill.
            mBuyCoinsUI.Init(bctl, didTrans);
        }

        /// <summary>
        /// Opens the alliance dialog only when the game feature controller exists and reports
        /// "alliances" enabled. If the controller is null or the feature is off, a disabled-feature
        /// popup with one OK button is shown instead.
        /// </summary>
        public void SpawnAllianceDialog(string tab = null)
        {
            GameFeatureController featureCheck = BaseControl.GameFeatures;

            if (featureCheck != null && featureCheck.IsEnabled("alliances"))
            {
                //Queue the dialog to be opened
                Singleton<UIManager>.Inst.QueueDialog("Alliance",
                    "UIAssets/Prefabs/Alliance/Alliance.prefab",
                    Call<GameObject>.Make<string>(OnAllianceDialogLoaded, tab),
                    LAYER_PRIMARY_DIALOGS,
                    10);
            }
            else
            {
                Singleton<RootView>.Inst.AddPopupDialog("alliancesdisabled",
                    "[/s.dialog_mr_title]", "[/s.alliance_disabled_message]",
                    GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
                    null,
                    true);
            }
        }

        /// <summary>
        /// Null whenever no alliance dialog is open, since the close handler in
        /// OnAllianceDialogLoaded resets it.
        /// </summary>
        public AllianceDialogController AllianceUI
        {
            get
            {
                return mAllianceUI;
            }
            
        }

        /// <summary>
        /// Subscribes the dialog's AllianceCreated to OnAllianceUIRefresh only while the dialog
        /// lives. The close handler unsubscribes before clearing the field so refreshes never reach
        /// a closed dialog. The average-level context is updated after Init.
        /// </summary>
        void OnAllianceDialogLoaded(GameObject dialog, string tab)
        {
            mAllianceUI = dialog.GetComponent<AllianceDialogController>();
            mAllianceUI.OnDialogClosed += () =>
            {
                if (mAllianceUI != null)
                {
                    mAllianceController.OnAllianceUIRefresh -= mAllianceUI.AllianceCreated;
                    mAllianceUI = null;
                }
            };
            mAllianceController.OnAllianceUIRefresh += mAllianceUI.AllianceCreated;
            mAllianceUI.Init(tab, PlayerLevel);

            mAllianceController.UpdateAverageLevelContext();
        }

        /// <summary>
        /// A completed coin purchase closes the store through the completed path.
        /// </summary>
        void CoinTransactionComplete()
        {
            CloseCoinStoreUI(true);
        }

        /// <summary>
        /// Does nothing if no coin dialog is open. On completion it notifies the dialog and, for
        /// guest accounts, prompts an account upgrade; in every case the dialog is closed and the
        /// field cleared.
        /// </summary>
        void CloseCoinStoreUI(bool completed)
        {
            if (mBuyCoinsUI != null)
            {
                if (completed)
                {
                    mBuyCoinsUI.OnCompleted();
                    if (IsGuest())
                    {
                        PromptUserToUpgradeFromGuest();
                    }                    
                }
                mBuyCoinsUI.Close();
                mBuyCoinsUI = null;
            }
        }

        /// <summary>
        /// Builds an accept/cancel popup for a bulk resource purchase found by controller id. The
        /// button ids "ok" and "cancel" are what OnBulkBuyResourcesPress checks, so changing them
        /// breaks the accept path.
        /// </summary>
        void LoadBulkBuyResources(string id)
        {
            BuyBulkResourcesController bundle = mBaseController.FindObj<BuyBulkResourcesController>(id);

            if (bundle == null)
            {
                log.Error("Unable to open bulk buy resources as controller is null");
                return;
            }

            GenericPopupDialogController.ButtonSetup[] es
                = new GenericPopupDialogController.ButtonSetup[]
                  {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "ok",
                        label = "[/s.dialog_confirmresourcepurchase_visual_accept_value]"
                    },
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        label = "[/s.dialog_confirmresourcepurchase_visual_cancel_value]",
                        id = "cancel"
                    },
                  };

            string level;
            // The title includes the research level only when the context has
            // "purchaserType.researchItem.level"; otherwise only the purchaser name is processed
            // into the title.
            if (bundle.CurrentContext.TryGetValue("purchaserType.researchItem.level", out level))
            {
                AddPopupDialog("BULK_BUY_RESOURCES",
                               bundle.CurrentContext.Process("[purchaserType.name:U] [purchaserType.researchItem.level:L]"),
                               bundle.CurrentContext.
                                  Process("[/s.dialog_confirmresourcepurchase_visual_body_value]"),
                               es,
                               Call<GameObject>.Make<string>(OnBulkBuyResourcesPress, id));
            }
            else
            {
                AddPopupDialog("BULK_BUY_RESOURCES",
                               bundle.CurrentContext.Process("[purchaserType.name:U]"),
                               bundle.CurrentContext.
                                  Process("[/s.dialog_confirmresourcepurchase_visual_body_value]"),
                               es,
                               Call<GameObject>.Make<string>(OnBulkBuyResourcesPress, id));
            }

        }

        /// <summary>
        /// Looks the controller up again by id because it may be gone by the time a button is
        /// pressed. Only the "ok" button accepts the purchase; any other button name passes false.
        /// </summary>
        void OnBulkBuyResourcesPress(GameObject button, string id)
        {
            BuyBulkResourcesController bbrc = mBaseController.FindObj<BuyBulkResourcesController>(id);

            if (bbrc == null)
            {
                log.Error("Accept purchase of bulk buy resources as controller is null");
                return;
            }
            DebugUtils.Assert(button.name == "ok" || button.name == "cancel");

            bbrc.AcceptPurchase(button.name == "ok");
        }
        #endregion

        /// <summary>
        /// Parses a server timestamp and divides by 1000, so "1500" gives 1.5f. A non-numeric
        /// string or "0" returns 0. A float keeps about seven significant digits, so large
        /// timestamps come back rounded.
        /// </summary>
        public static float ServerTimeStampToFloat(string timeStamp)
        {
            long value = 0;
            long.TryParse(timeStamp, out value);
            if (value == 0)
            {
                return 0;
            }

            return (value / 1000.0f);
        }

        #region Custom Event Dialog

        /// <summary>
        /// When the event shop is disposed, this view unregisters from the event controller.
        /// </summary>
        private void OnEventShopDisposed()
        {
            UnRegisterFromEventController();
        }

        private void OnEventShopClosed(bool playSound)
        {
        }
        /// <summary>
        /// The start and completion sounds play only when the caller asks for them; OnClaim below
        /// always plays its sound.
        /// </summary>
        private void OnEventStarted(bool playSound)
        {
            if (playSound)
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uieventstart"));
        }
        private void OnEventCompleted(bool playSound)
        {
            if (playSound)
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uieventend"));
        }
        private void OnClaim()
        {
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uieventclaimreward"));
        }
        #endregion

        #region NUX Landing Page
        /// <summary>
        /// Queues the NUX landing page; its load callback does nothing further.
        /// </summary>
        public void LoadNUXLandingDialog()
        {
            Singleton<UIManager>.Inst.QueueDialog("NUXLanding",
                                                  "UIAssets/Prefabs/NUX/SupportDialogs/LandingPage.prefab",
                                                  Call<GameObject>.Make(OnLandingDialogLoad),
                                                  LAYER_PRIMARY_DIALOGS,
                                                  2);
        }

        void OnLandingDialogLoad(GameObject obj)
        {
        }

        #endregion
        #region Portable Base (Relocation)

        /// <summary>
        /// Reads the server's relocation availability reply. It needs at least nine tokens, and the
        /// checks run in a fixed order: tokens[8] == "1" means in progress, tokens[5] == "1" means
        /// event or disabled, and tokens[6] == "0" means fleet out. Only if none of these match
        /// does it open the main dialog.
        /// </summary>
        private void HandleShowBaseRelocate(string[] tokens)
        {
            // Stored before any check because OnFriendListRequestComplete later prefixes the
            // planet filter request with it.
            mLocale = tokens[7];

            if (tokens[8] == "1")
            {
                SpawnRelocationFailedDialog(RELOCATE_FAIL_INPROGRESS);
            }
            else if (tokens[5] == "1")
            {
                string strValue = string.Empty;
                Context.Root.TryGetValue("instances.base.Event", out strValue);

                // Any value other than exactly "true" counts as no event, so the disabled reason
                // is used.
                bool eventEnabled = (strValue == "true");

                if (eventEnabled)
                {
                    SpawnRelocationFailedDialog(RELOCATE_FAIL_EVENT);
                }
                else
                {
                    SpawnRelocationFailedDialog(RELOCATE_FAIL_DISABLED);
                }
            }
            else if (tokens[6] == "0")
            {
                SpawnRelocationFailedDialog(RELOCATE_FAIL_FLEETOUT);
            }
            else
            {
                // tokens[3] and tokens[4] are passed as the instant and free time remaining, in
                // that order.
                SpawnBaseRelocationDialog(tokens[3], tokens[4]);
            }
        }

        /// <summary>
        /// On success ("1" in tokens[3]) the relocation is carried out. Otherwise the blocker is
        /// closed, and a non-empty tokens[4] is reported through HandleActionDeniedEvent with "-1"
        /// for its other two arguments.
        /// </summary>
        public void HandleRelocateComplete(string[] tokens)
        {
            if (tokens[3] == "1")
            {
                PerformRelocate();
            }
            else
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");
                if (tokens[4] != string.Empty)
                {
                    HandleActionDeniedEvent(tokens[4], "-1", "-1");
                }
            }
        }

        /// <summary>
        /// A "1" in tokens[3] shows the yes/no confirmation popup; any other value just removes the
        /// blocker.
        /// </summary>
        public void HandleRelocationConfirmation(string[] tokens)
        {
            if (tokens[3] == "1")
            {
                SpawnRelocateConfirmationDialog();
            }
            else
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");   
            }
        }

        /// <summary>
        /// Joins tokens from index 2 onward with commas, so ["x","y","p1","p2"] gives "p1,p2". With
        /// fewer than three tokens nothing is generated or shown.
        /// </summary>
        public void HandleReceivedFilteredPlanetListForRelocation(string[] tokens)
        {
            StringBuilder planetList = new StringBuilder();

            if (tokens.Length >= 3)
            {
                for (int i = 2; i < tokens.Length; i++)
                {
                    planetList.Append(tokens[i]);
                    if (i < tokens.Length - 1)
                    {
                        planetList.Append(",");
                    }
                }

                GenerateFriendsList(planetList.ToString());
            }
        }

        /// <summary>
        /// Clears "/dialog.relocate" so target and friend data from an earlier attempt cannot carry
        /// over. The server query is deferred until the "stage1" blocker has loaded.
        /// </summary>
        public void QueryRelocate()
        {
            string context = "/dialog.relocate";

            Context.Root.ClearData(context);

            Singleton<UIManager>.Inst.QueueDialog("RelocationBlocker",
                                                  "UIAssets/Prefabs/Relocation/RelocationBlocker.prefab",
                                                  Call<GameObject>.Make(OnRelocationBlockerLoaded,
                                                                        Lib.Core.Process.Call.Make(BaseComms.QueryRelocate), 
                                                                        "stage1"), 
                                                                        LAYER_PRIMARY_DIALOGS,
                                                                        8);
        }

        /// <summary>
        /// Shared by every blocker stage. Init sets the stage shown, and only then is the deferred
        /// request run, so the blocker is on screen before the server can reply.
        /// </summary>
        public void OnRelocationBlockerLoaded(GameObject go, Lib.Core.Process.Call callback, string stage)
        {
            CanRelocateBlockController ctl = go.GetComponent<CanRelocateBlockController>();
            DebugUtils.Assert(ctl != null);
            ctl.Init(stage);
            callback.Process();
        }

        /// <summary>
        /// int.TryParse overwrites the -1 starting values, so a non-numeric string yields 0. Both
        /// timers are set before the dialog is queued, so their context is already filled when the
        /// dialog initialises.
        /// </summary>
        public void SpawnBaseRelocationDialog(string instTimeRemaining, string freeTimeRemaining)
        {
            int freeTimerValue = -1;
            int.TryParse(freeTimeRemaining, out freeTimerValue);
            int instTimerValue = -1;
            int.TryParse(instTimeRemaining, out instTimerValue);

            SetRelocateFreeTimer(freeTimerValue);
            SetRelocateInstTimer(instTimerValue);
            
            Singleton<UIManager>.Inst.QueueDialog("Relocation",
                                                  "UIAssets/Prefabs/Relocation/Reloc_Main.prefab",
                                                  Call<GameObject>.Make(OnRelocationDialogOpen),
                                                  LAYER_PRIMARY_DIALOGS,
                                                  7);
        }

        /// <summary>
        /// The blocker is closed first, so it does not stay behind the main relocation dialog.
        /// </summary>
        void OnRelocationDialogOpen(GameObject go)
        {
            Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");

            RelocationController ctl = go.GetComponent<RelocationController>();
            DebugUtils.Assert(ctl != null);

            ctl.Init();
        }

        /// <summary>
        /// Guests are sent to the account upgrade prompt instead of the friend selector, since the
        /// friend path needs framework friend data.
        /// </summary>
        public void SpawnRelocFriendSelector()
        {
            if (IsGuest())
            {
                PromptUserToUpgradeFromGuest();
            }
            else
            {
                RequestFriendsData();
            }
        }

        /// <summary>
        /// Reached from GenerateFriendsList only when at least one friend's planet survived the
        /// server filter.
        /// </summary>
        void OnFriendDataReady()
        {
            Singleton<UIManager>.Inst.QueueDialog("RelocationFriends",
                                           "UIAssets/Prefabs/Relocation/Reloc_FriendSelect.prefab",
                                           Call<GameObject>.Make(OnRelocationFriendsDialogOpen),
                                           LAYER_PRIMARY_DIALOGS,
                                           5);
        }

        void OnRelocationFriendsDialogOpen(GameObject go)
        {
            FriendSelectionController ctl = go.GetComponent<FriendSelectionController>();
            DebugUtils.Assert(ctl != null);

            ctl.Init();
        }

        /// <summary>
        /// Closes the blocker and shows a priority error popup with one OK button. A reason
        /// matching none of the three cases keeps the generic unavailable body text.
        /// </summary>
        void SpawnRelocationFailedDialog(string reason)
        {
            Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");

            GenericPopupDialogController.ButtonSetup[] b = new GenericPopupDialogController.ButtonSetup[1];
            b[0] = new GenericPopupDialogController.ButtonSetup();
            b[0].buttonType = GenericPopupDialogController.ButtonType.Red;
            b[0].label = "[/s.ok:U]";
            b[0].id = "ok";
            b[0].contextpath = string.Empty;

            string bodyContent = "[/s.relocation_fail_unavailable]";

            switch (reason)
            {
                case RELOCATE_FAIL_INPROGRESS:
                    bodyContent = "[/s.relocation_fail_inProgress]";
                    break;
                case RELOCATE_FAIL_EVENT:
                    bodyContent = "[/s.relocation_fail_event]";
                    break;
                case RELOCATE_FAIL_FLEETOUT:
                    bodyContent = "[/s.relocation_fail_fleet]";
                    break;
            }

            AddPriorityErrorPopupDialog("relocateinitfail", 
                                        "[/s.relocation_fail_title]",
                                        bodyContent,
                                        b, 
                                        Call<UnityEngine.GameObject>.Make(OnRelocateFailClick));
        }

        void OnRelocateFailClick(GameObject go)
        {
        }

        /// <summary>
        /// Second blocker stage: once "stage2" is showing, RelocateBase sends the purchase request
        /// to the server.
        /// </summary>
        public void PurchaseRelocate()
        {
            Singleton<UIManager>.Inst.QueueDialog("RelocationBlocker",
                                                  "UIAssets/Prefabs/Relocation/RelocationBlocker.prefab",
                                                  Call<GameObject>.Make(OnRelocationBlockerLoaded, 
                                                                        Lib.Core.Process.Call.Make(RelocateBase), 
                                                                        "stage2"),
                                                  LAYER_PRIMARY_DIALOGS,
                                                  6);
        }

        void RelocateBase()
        {
            BaseComms.PurchaseRelocate();
        }

        /// <summary>
        /// Reads "target.type" from "/dialog.relocate". For "friends" the friend-specific text is
        /// processed through that context so its placeholders are filled; any other type uses the
        /// random-relocation text unprocessed. Cancel is the back-button default.
        /// </summary>
        void SpawnRelocateConfirmationDialog()
        {
            string relocateType = string.Empty;
            Context relocateBase = Context.Root.Get("/dialog.relocate");
            relocateBase.TryGetValue("target.type", out relocateType);

            GenericPopupDialogController.ButtonSetup[] b = new GenericPopupDialogController.ButtonSetup[2];
            b[0] = new GenericPopupDialogController.ButtonSetup();
            b[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            b[0].label = "[/s.ok:U]";
            b[0].id = "ok";
            b[1] = new GenericPopupDialogController.ButtonSetup();
            b[1].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            b[1].label = "[/s.contextbutton_cancel:U]";
            b[1].id = "cancel";
            b[1].isBackButtonDefault = true;

            string bodyCopy = "[/s.relocation_are_you_sure_random]";
            if (relocateType == "friends")
            {
                bodyCopy = "[/s.relocation_are_you_sure_friend]";
                bodyCopy = relocateBase.Process(bodyCopy);
            }

            AddPopupDialog("relocateconfirm", 
                            "[/s.relocation_confirm_title]",
                            bodyCopy,
                            b,
                            Call<GameObject>.Make(OnRelocateConfirmLoaded));
        }

        /// <summary>
        /// Receives the pressed button. For "ok" it reuses the blocker in "stage3" if one is still
        /// open, or closes whatever has that tag. It then sends either a random or a targeted
        /// relocate and starts a timeout timer in case the server reply is late. Any other button
        /// closes the blocker.
        /// </summary>
        void OnRelocateConfirmLoaded(GameObject go)
        {
            if (go.name == "ok")
            {
                // put the view into "verifying" mode
                DialogPackage dp = Singleton<UIManager>.Inst.GetDialogPackageWithTag("RelocationBlocker");
            
                if (dp != null && dp.Dialog is CanRelocateBlockController)
                {
                    (dp.Dialog as CanRelocateBlockController).Init("stage3");
                }
                else
                {
                    Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");
                }

                string relocateID = string.Empty;
                string relocateLocation = string.Empty;
                Context relocateBase = Context.Root.Get("/dialog.relocate");
            
                string relocateType = "random";
                relocateBase.TryGetValue("target.type", out relocateType);
                relocateBase.TryGetValue("target.id", out relocateID);
                relocateBase.TryGetValue("target.location", out relocateLocation);

                // Only the exact value "random" picks a random move; every other type sends the
                // stored target id and location.
                if (relocateType == "random")
                {
                    BaseComms.RelocateRandom();
                }
                else
                {
                    DebugUtils.Assert(relocateID != "-1");
                    BaseComms.Relocate(relocateID, relocateLocation);
                }

                // failsafe for server delay
                SetRelocateTimeoutTimer(RELOCATE_TIMEOUT_DELAY);
            }
            else
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");   
            }
        }

        /// <summary>
        /// Updates chat for the move, resets to no view and then requests the base view, closes
        /// player settings and queues the relocation video. The view reset comes before the base
        /// view request.
        /// </summary>
        public void PerformRelocate()
        {
            mChatUI.UpdateForRelocate();

            RequestView(RootView.ViewType.None);
            RequestBaseView();

            Singleton<UIManager>.Inst.CloseDialogWithTag("PlayerSettings");

            Singleton<UIManager>.Inst.QueueDialog("RelocationVid",
                                           "UIAssets/Prefabs/Relocation/RelocationVideo.prefab",
                                           Call<GameObject>.Make(OnRelocateAnimationLoad),
                                           LAYER_PRIMARY_DIALOGS,
                                           1);
        }

        void OnRelocateAnimationLoad(GameObject go)
        {
            RelocationVideo ctl = go.GetComponent<RelocationVideo>();
            DebugUtils.Assert(ctl != null);

            ctl.Init();
        }

        /// <summary>
        /// The null check keeps the request from running when framework comms is missing, even
        /// where the assert only reports.
        /// </summary>
        void RequestFriendsData()
        {
            DebugUtils.Assert(mFrameworkComms != null, "Framework comms is null while requesting friends data");

            if (mFrameworkComms != null)
            {
                mFrameworkComms.GetFriendsData(Call<FrameworkResponse>.Make(OnFriendListRequestComplete));
            }
        }

        /// <summary>
        /// GameCenter friend ids are forwarded to the framework; its reply goes through the same
        /// handler as RequestFriendsData.
        /// </summary>
        void OnGetGameCenterFriendIDs(string param)
        {
            log.Info("Received friends list from GameCenter. Forwarding to Framework: ", param);

            if (mFrameworkComms != null)
            {
                mFrameworkComms.PostFriendsData(param, Call<FrameworkResponse>.Make(OnFriendListRequestComplete));
            }
            else
            {
                log.Error("Framework not available to PostFriendsData");
            }
        }

        /// <summary>
        /// Parses the framework's JSON reply. Each dictionary entry is stored under
        /// "friendsList.&lt;userid&gt;" with name, location and level, and its id is added to a
        /// comma list. Distinct locations other than "0" are collected and sent, prefixed by
        /// mLocale and a space, to the server for filtering. For friends A at "12", B at "0" and C
        /// at "12", friendIds becomes "A,B,C" and the request is "&lt;mLocale&gt; 12".
        /// </summary>
        void OnFriendListRequestComplete(FrameworkResponse friendData)
        {
            StringBuilder friendIdsList = new StringBuilder();
            Context ctx = Context.Root.Get("/dialog.relocate");
            List<string> locationDump = new List<string>();

            if (friendData.Successful)
            {
                log.Info("Friends List Request Complete: ", friendData.Data);
            
                Dictionary<string, object> data = Json.Deserialize(friendData.Data) as Dictionary<string, object>;
                if (data.ContainsKey("friends"))
                {
                    object friends = data["friends"];

                    if (friends is List<object>)
                    {
                        List<object> fs = friends as List<object>;

                        for (int i = 0; i < fs.Count; i++)
                        {
                            object obj = fs[i];

                            if (obj is Dictionary<string, object>)
                            {
                                Dictionary<string, object> f = obj as Dictionary<string, object>;
                                string name = f["nickname"].ToString();
                                string userID = f["userid"].ToString();
                                string lastLocation = f["location"].ToString();
                                string level = f["level"].ToString();

                                friendIdsList.Append(userID.ToString());

                                if (i < fs.Count - 1)
                                {
                                    friendIdsList.Append(",");
                                }

                                ctx["friendsList." + userID.ToString() + ".name"] = name;
                                ctx["friendsList." + userID.ToString() + ".location"] = lastLocation;
                                ctx["friendsList." + userID.ToString() + ".level"] = level;

                                if (lastLocation != "0" && !locationDump.Contains(lastLocation))
                                {
                                    locationDump.Add(lastLocation);
                                }
                            }
                        }

                        // Written only when "friends" is a list; otherwise friendIds keeps
                        // whatever the context already held.
                        ctx["friendIds"] = friendIdsList.ToString();
                    }
                }

                if (locationDump.Count > 0)
                {
                    mBaseComms.FilterFriendsPlanetsListForRelocation(mLocale + " " + string.Join(",", locationDump.ToArray()));
                }
                else
                {
                    // No usable location means no server round trip; the empty string makes
                    // GenerateFriendsList show the no-friends warning.
                    GenerateFriendsList(string.Empty);
                }
            }
            else
            {
                log.Warn("Friend relocate data load failed.");
            }
        }

        /// <summary>
        /// Calls to this method are compiled only when UNITY_EDITOR is defined, and its body is
        /// empty.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        void DEBUGLoadDummyFriendData()
        {
        }

        /// <summary>
        /// Keeps only friends whose stored location appears in the server-filtered planet list and
        /// overwrites friendIds with them. For friendIds "A,B,C" with locations 12, 0 and 7 and
        /// planets "12,9", the result is "A". An empty list, or no match, shows the no-friends
        /// warning.
        /// </summary>
        void GenerateFriendsList(string planetIdList)
        {
            if (planetIdList == string.Empty)
            {
                SpawnNoFriendsWarningDialog();
                return;
            }

            string[] planets = planetIdList.Split(',');
            Context ctx = Context.Root.Get("/dialog.relocate");

            string friendListRaw = string.Empty;
            ctx.TryGetValue("friendIds", out friendListRaw);
            string[] friends = friendListRaw.Split(',');

            List<string> filteredFriendIds = new List<string>();

            for (int l = 0; l < friends.Length; l++)
            {
                string planetId = string.Empty;
                string id = friends[l];
                ctx.TryGetValue("friendsList." + id + ".location", out planetId);

                for (int i = 0; i < planets.Length; i++)
                {
                    // A friend is added once for each matching planet entry, so a planet id
                    // repeated in the list adds that friend twice.
                    if (planetId == planets[i])
                    {
                        filteredFriendIds.Add(id);
                    }
                }
            }

            string result = string.Join(",", filteredFriendIds.ToArray());
            ctx["friendIds"] = result;

            if (filteredFriendIds.Count > 0)
            {
                OnFriendDataReady();
            }
            else
            {
                SpawnNoFriendsWarningDialog();
            }
        }

        /// <summary>
        /// One-button warning; its callback OnNoFriendsLoaded does nothing.
        /// </summary>
        void SpawnNoFriendsWarningDialog()
        {
            GenericPopupDialogController.ButtonSetup[] b = new GenericPopupDialogController.ButtonSetup[1];
            b[0] = new GenericPopupDialogController.ButtonSetup();
            b[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            b[0].label = "[/s.ok:U]";
            b[0].id = "ok";

            AddPopupDialog("nofriendsavail", "[/s.no_friends_added]", "[/s.no_friends_added_details]", b, Call<GameObject>.Make(OnNoFriendsLoaded));
        }


        void OnNoFriendsLoaded(GameObject obj)
        {
        }

        /// <summary>
        /// Restarts the free-relocation countdown. An existing process is disposed and cleared,
        /// then the method calls itself, and the second call takes the else branch. The
        /// "freeTimeRemaining" context node is created under "/dialog.relocate" if missing, so the
        /// process always has a context to write its progress to before it is registered with the
        /// scheduler.
        /// </summary>
        void SetRelocateFreeTimer(int duration)
        {
            if (mRelocateFreeProcess != null)
            {
                mRelocateFreeProcess.Dispose();
                mRelocateFreeProcess = null;

                SetRelocateFreeTimer(duration);
            }
            else
            {
                Context ctx = Context.Root.Get("/dialog.relocate.freeTimeRemaining");
                if (ctx == null)
                {
                    ctx = new Context();
                    Context currCtx = Context.Root.Get("/dialog.relocate");
                    currCtx["freeTimeRemaining"] = ctx;
                }
            
                ProgressProcess process = new ProgressProcess();
                process.Init(Call.Make(OnRelocateFreeTimerComplete), duration, 0.0f, ctx);
                mRelocateFreeProcess = process;
                Scheduler.Inst.Register(mRelocateFreeProcess);
            }
        }

        /// <summary>
        /// If the relocation dialog is open, its context is refreshed so it reflects the expired
        /// timer. The finished process is then disposed and cleared so the next
        /// SetRelocateFreeTimer starts fresh.
        /// </summary>
        void OnRelocateFreeTimerComplete()
        {
            DialogPackage dp = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Relocation");

            if (dp != null && dp.Dialog != null && dp.Dialog is RelocationController)
            {
                (dp.Dialog as RelocationController).UpdateContext();
            }

            if (mRelocateFreeProcess != null)
            {
                mRelocateFreeProcess.Dispose();
                mRelocateFreeProcess = null;
            }
        }
        #endregion
    }
}
