/*
 * Handles the root view's responses to notification clicks, popups and battle-report events. Many
 * click handlers act at once when the base view is showing. Otherwise they open a confirm popup
 * that stores a self-call in mCallOnReturnToBase and requests the base view, so the same handler
 * can run again there. Popups are built from GenericPopupDialogController.ButtonSetup arrays, and
 * their callbacks compare the clicked GameObject's name with a button id. Events that arrive
 * before the battle report dialog exists are queued per battle id in mPendingBattleResultCalls and
 * replayed once OnLoadBattleLog has initialised that dialog.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Process;
using Game.Controllers.Base;
using Game.Comms.Base;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Controllers.Managers;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Audio;
using Game.UIControllers.Bookmarks;
using Game.UIControllers.Tooltip;
using Lib.Core;
using Game.UIControllers.BattleReportDialog;
using Game.UIControllers.EventPointsSplash;

using Game.Descriptor;
using Game.UIControllers.PlayerFeed;
using Game.Entity.Base;
using Game.UIControllers.FleetManagerDialogV2;
using Game.Controllers.Fleet;

namespace Game.Entity
{
    public partial class RootView : Singleton<RootView>
    {
        /// <summary>
        /// Opens the research dialog for a module only if its context reports full health, powered
        /// equal to 1, and no active build or refit. For example, health 0.8 returns silently, and
        /// so does a module whose id matches the current "edit" module.
        /// </summary>
        private void OnResearchCompleteClick(string controllerId)
        {
            Context tContext = Context.Root.Get("/instances.base." + controllerId);

            float healthVal = 0.0f;
            int poweredVal = 0;
            string activity = string.Empty;

            // The out values replace the defaults above, so the early returns below test whatever
            // the context holds for this controller.
            tContext.TryGetValue("health", out healthVal);
            tContext.TryGetValue("powered", out poweredVal);
            ModuleController buildingModule = mBaseController.GetCurrentBuildingModule("build");
            ModuleController refittingModule = mBaseController.GetCurrentBuildingModule("edit");

            if (buildingModule != null)
            {
                if (buildingModule.Id == controllerId)
                {
                    activity = "building";
                }
            }
            // This check runs after the build check, so a module that matches both the "build" and
            // "edit" slots ends up as "refitting". Either value is non-empty, so the outcome below
            // is the same.
            if (refittingModule != null)
            {
                if (refittingModule.Id == controllerId)
                {
                    activity = "refitting";
                }
            }
            if (healthVal < 1.0f)
            {
                return;
            }
            if (poweredVal != 1)
            {
                return;
            }
            if (activity != string.Empty)
            {
                return;
            }

            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                (mCurrentView as BaseView).SpawnResearchDialog(controllerId);
            }
            else
            {
                // Outside the base view, the same handler with the same id is handed to the
                // return-to-base confirm. If the player accepts, the checks above run again once
                // the base view is current.
                SpawnConfirmBaseReturnDialog(Call.Make<string>(OnResearchCompleteClick, controllerId));
            }
        }

        private void OnBlueprintNotificationClick(string controllerId)
        {
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                (mCurrentView as BaseView).SpawnStoreDialogAtTab("blueprints", controllerId);
            }
            else
            {
                // Unlike OnBluePrintPieceClicked, this offers the return-to-base confirm even when
                // BaseInCombat is set.
                SpawnConfirmBaseReturnDialog(Call.Make<string>(OnBlueprintNotificationClick, controllerId));
            }
        }

		public void OnAllianceNotificationClick(string tab)
        {
            SpawnAllianceDialog(tab);
        }

		/// <summary>
		/// Builds a two-button Cancel/Yes popup tagged "quitgame". Only the "yes" button leads to a
		/// quit, through OnQuitGameConfirmAction.
		/// </summary>
		public void SpawnQuitGamePopup()
        {
            // The tag check means repeated requests, such as several back presses, never stack a
            // second quit popup.
            if (UIManager.Inst.DialogPackageWithTagExists(GetGenericPopupTag("quitgame")))
            {
                return;
            }

            GenericPopupDialogController.ButtonSetup[] tButtonDataCancelYes = new GenericPopupDialogController.ButtonSetup[2];
            tButtonDataCancelYes[0] = new GenericPopupDialogController.ButtonSetup();
            tButtonDataCancelYes[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            tButtonDataCancelYes[0].label = "[/s.contextbutton_cancel:U]";
            tButtonDataCancelYes[0].id = "cancel";
            tButtonDataCancelYes[0].contextpath = string.Empty;
            tButtonDataCancelYes[1] = new GenericPopupDialogController.ButtonSetup();
            tButtonDataCancelYes[1].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            tButtonDataCancelYes[1].label = "[/s.yes:U]";
            tButtonDataCancelYes[1].id = "yes";
            tButtonDataCancelYes[1].contextpath = string.Empty;
            AddPopupDialog("quitgame", "[/s.quit_game:U]", "[/s.quit_game_question]", tButtonDataCancelYes, Call<GameObject>.Make(OnQuitGameConfirmAction), true, true, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }

        private void OnQuitGameConfirmAction(GameObject obj)
        {
            // The name is compared against the button id "yes" set in SpawnQuitGamePopup, so any
            // other button simply leaves the popup's result unused.
            if (obj.name == "yes")
            {
                Game.Inst.DelayedGameQuit();
            }
        }

        /// <summary>
        /// Unlike the existence check in SpawnQuitGamePopup, this also requires the popup to be
        /// visible, so a queued but hidden popup counts as not visible.
        /// </summary>
        public bool IsQuitGameVisible()
        {
            return UIManager.Inst.DialogPackageWithTagExistsAndVisible(RootView.Inst.GetGenericPopupTag("quitgame"));
        }

		/// <summary>
		/// Shared confirm popup for handlers that need the base view. The given call runs only
		/// after the player picks "ok" and the base view has been requested.
		/// </summary>
		private void SpawnConfirmBaseReturnDialog(Call callbackOnReturnConfirm)
        {
            GenericPopupDialogController.ButtonSetup[] tButtonData = new GenericPopupDialogController.ButtonSetup[2];
            tButtonData[0] = new GenericPopupDialogController.ButtonSetup();
            tButtonData[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            tButtonData[0].label = "[/s.proceed]";
            tButtonData[0].id = "ok";
            tButtonData[0].contextpath = string.Empty;

            tButtonData[1] = new GenericPopupDialogController.ButtonSetup();
            tButtonData[1].buttonType = GenericPopupDialogController.ButtonType.Red;
            tButtonData[1].label = "[/s.contextbutton_cancel:U]";
            tButtonData[1].id = "cancel";
            tButtonData[1].contextpath = string.Empty;
            // Cancel is the back-button default, so backing out never triggers a view change or
            // the stored callback.
            tButtonData[1].isBackButtonDefault = true;

            AddPopupDialog("returntobaseconfirm", "[/s.common_confirm]", "[/s.proceed_to_base]", tButtonData, Call<GameObject>.Make<Call>(OnReturnToBaseConfirmAction, callbackOnReturnConfirm), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }

        /// <summary>
        /// The callback is stored before RequestView, so it is already in place when the base view
        /// arrives. A cancel leaves mCallOnReturnToBase unchanged.
        /// </summary>
        private void OnReturnToBaseConfirmAction(GameObject g, Call callback)
        {
            if (g.name == "ok")
            {
                mCallOnReturnToBase = callback;
                RequestView(ViewType.Base, null);
            }
        }

        /// <summary>
        /// Closes the player settings dialog by tag before locating, so the base view is not
        /// covered when scrolling starts.
        /// </summary>
        private void OnClosePlayerSettingsAndLocateModule(string id)
        {
            UIManager.Inst.CloseDialogWithTag("PlayerSettings");
            OnLocateModule(id);
        }

        /// <summary>
        /// Finds a base object by id and scrolls the base view to it. Outside the base view, it
        /// goes through the return-to-base confirm with the same id.
        /// </summary>
        private void OnLocateModule(string id)
        {
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                // If the id no longer resolves to a BaseObjectController, the player gets an
                // OK-only error popup and nothing scrolls.
                BaseObjectController tController = mBaseController.FindObj<BaseObjectController>(id);
                if (tController == null)
                {
                    GenericPopupDialogController.ButtonSetup[] tButtonData = new GenericPopupDialogController.ButtonSetup[1];
                    tButtonData[0] = new GenericPopupDialogController.ButtonSetup();
                    tButtonData[0].buttonType = GenericPopupDialogController.ButtonType.Red;
                    tButtonData[0].label = "[/s.ok:U]";
                    tButtonData[0].id = "ok";
                    tButtonData[0].contextpath = string.Empty;
                    AddErrorPopupDialog("locatemodulefail", "[/s.locate_module_failed]", "[/s.locate_module_failed_body]", tButtonData, Call<GameObject>.Make(OnAcceptMissingModuleClick), true, false);
                    return;
                }

                // The view may have no entity for a controller that does exist, so scrolling is
                // skipped when the cast result is null.
                Base.BaseObject tBaseObj = (Base.BaseObject)mCurrentView.GetEntityFromController(tController);
                if (tBaseObj != null)
                {
                    (mCurrentView as BaseView).ScrollToBaseObject(tBaseObj, 0.25f);
                }
            }
            else
            {
                SpawnConfirmBaseReturnDialog(Call.Make<string>(OnLocateModule, id));
            }
        }

        private void OnAcceptMissingModuleClick(GameObject g)
        {
        }

        /// <summary>
        /// Opens the repair yard with an empty fleet id and a null second argument. Outside the
        /// base view, it re-enters itself through the return-to-base confirm.
        /// </summary>
        private void OnConstructionCompleteClick()
        {
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                (mCurrentView as BaseView).SpawnRepairYardAtFleet(string.Empty, null);
            }
            else
            {
                SpawnConfirmBaseReturnDialog(Call.Make(OnConstructionCompleteClick));
            }
        }

        private void OnConstructionCompleteFeedClick()
        {

        }
		private void OnFWRItemClicked()
		{
		}

        /// <summary>
        /// The missions dialog opens only in the base, planet or sector view, but the matching
        /// mission item is removed from mMissionItems in every view.
        /// </summary>
        private void OnMissionCompleteClick(string mId)
        {
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView || mCurrentViewType == ViewType.Planet && mCurrentView is PlanetView || mCurrentViewType == ViewType.Sector && mCurrentView is SectorView)
            {
                SpawnMissionsDialog(mId);
            }
            // Builds the note type key by prefixing "Mission". For example, mId "42" gives
            // "Mission42".
            string missionWithId = StringUtil.EmptyStringBuilder.Append("Mission").Append(mId).ToString();
            // Only the first matching item is removed. The item is not marked read or closed in
            // mHUDNotificationManager here, unlike RemoveMissionNotification.
            for (int i = 0; i < mMissionItems.Count; i++)
            {
                if (mMissionItems[i].NoteType == missionWithId)
                {
                    mMissionItems.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Scans from the end of mMissionItems, so it takes the last item with the key. It marks
        /// that item read and closes it in the HUD manager before dropping it from the list.
        /// </summary>
        public void RemoveMissionNotification(string missionId)
        {
            string missionWithId = StringUtil.EmptyStringBuilder.Append("Mission").Append(missionId).ToString();
            for (int i = mMissionItems.Count - 1; i >= 0; i--)
            {
                if (mMissionItems[i].NoteType == missionWithId)
                {
                    mMissionItems[i].HasBeenRead = true;
                    mHUDNotificationManager.CloseItem(mMissionItems[i]);
                    mMissionItems.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Same action as OnBlueprintNotificationClick in the base view. Elsewhere it offers the
        /// return-to-base confirm only while BaseInCombat is false, and otherwise it does nothing.
        /// </summary>
        private void OnBluePrintPieceClicked(string blueprintId)
        {
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                (mCurrentView as BaseView).SpawnStoreDialogAtTab("blueprints", blueprintId);
            }
            else if (!BaseInCombat)
            {
                SpawnConfirmBaseReturnDialog(Call.Make<string>(OnBluePrintPieceClicked, blueprintId));
            }
        }

		/// <summary>
		/// Shows an OK-only error popup. The title and body tokens are processed against the given
		/// context path when it exists; otherwise the raw token strings are passed on.
		/// </summary>
		public void SpawnModuleUnpoweredDialog(string context, bool refit = false)
        {
            GenericPopupDialogController.ButtonSetup[] tButtonData = new GenericPopupDialogController.ButtonSetup[1];
            tButtonData[0] = new GenericPopupDialogController.ButtonSetup();
            tButtonData[0].buttonType = GenericPopupDialogController.ButtonType.Red;
            tButtonData[0].label = "[/s.ok:U]";
            tButtonData[0].id = "ok";
            tButtonData[0].contextpath = string.Empty;
            string title = "[/s.dialog_mr_title_uppercase]";
            string desc = "[/s.dialog_unpowered_message]";

            if (Context.Root.Exists(context) != null)
            {
                Context tContext = Context.Root.Get(context);
                title = tContext.Process(title);
                desc = tContext.Process(desc);
            }
            AddErrorPopupDialog("UNPOWERED", title, desc, tButtonData, null, true, false);
        }

		public void SpawnBookmarksDialog()
        {
            // The dialog is queued under the tag "Bookmarks", which BookmarksPackage later uses to
            // find it.
            UIManager.Inst.QueueDialog("Bookmarks", "UIAssets/Prefabs/Bookmarks/Bookmarks.prefab", Call<GameObject>.Make(OnBookmarksDialogLoaded), LAYER_PRIMARY_DIALOGS, 10);
        }

        /// <summary>
        /// The context is set to "instances.base" before Init and ShowBookmarks, so the bookmarks
        /// are bound to base instance data when first shown.
        /// </summary>
        private void OnBookmarksDialogLoaded(GameObject dialog)
        {
            BookmarkDialogController tBook = dialog.GetComponent<BookmarkDialogController>();
            ComponentExtentions.SetContext(tBook.gameObject, "instances.base");
            tBook.Init();
            tBook.ShowBookmarks();
        }

        /// <summary>
        /// Shows the base-damaged popup with start or continue repair and instant repair options.
        /// Outside the base view, it only stores a self-call in mCallIfBaseDamaged and returns.
        /// </summary>
        private void SpawnBaseRepairDialog(string storeId)
        {
            if (mCurrentViewType != ViewType.Base)
            {
                mCallIfBaseDamaged = Call.Make<string>(SpawnBaseRepairDialog, storeId);
                return;
            }
            string tButtonLabel;
            string tButtonId;
            string tDesc;
            // The first button starts a repair when none is running. It is relabelled as continue,
            // with ID_CONTINUE, while BaseState is Repairing.
            if (BaseControl.CurrentBaseState != BaseController.BaseState.Repairing)
            {
                tButtonLabel = "[/s.dialog_baserepair_visual_accept_value]";
                tButtonId = ID_START;
                tDesc = Context.Root.Process("[/s.base_damaged_start]");
            }
            else
            {
                tButtonLabel = "[/s.continue_repairing]";
                tButtonId = ID_CONTINUE;
                tDesc = Context.Root.Process("[/s.base_damaged_accel]");
            }
            // Reads the repair cost from "/instances.base.<storeId>.repairAll" and writes it to
            // "dialog.repairAll.cost". The instant button's contextpath "dialog.repairAll" makes
            // that cost available to the button.
            string repairInstanceString = StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(storeId).Append(".repairAll").ToString();
            int repairCost = -1;
            Context.Root.TryGetValue(repairInstanceString, out repairCost);
            Context.Root["dialog.repairAll.cost"] = repairCost;
            GenericPopupDialogController.ButtonSetup[] tButtonData = new GenericPopupDialogController.ButtonSetup[2]
            {
                new GenericPopupDialogController.ButtonSetup(){buttonType=GenericPopupDialogController.ButtonType.GenBlue,id = tButtonId, label = tButtonLabel, isBackButtonDefault=true},
                new GenericPopupDialogController.ButtonSetup(){buttonType=GenericPopupDialogController.ButtonType.Instant,label="[/s.dialog_baserepair_visual_instantrepair_value]",id=ID_INSTANT, contextpath="dialog.repairAll"}
            };
            // storeId is bound into the press callback so OnRepairBaseButtonPress knows which
            // store the repair refers to.
            AddPopupDialog("BASE_DAMAGED", "[/s.as_base_basedamaged_title]", tDesc, tButtonData, Call<GameObject>.Make<string>(OnRepairBaseButtonPress, storeId), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }

        /// <summary>
        /// Builds at once in the base view. Otherwise the build is queued in mCallOnReturnToBase,
        /// but only while the base is not in combat and no other return call is pending, so an
        /// earlier queued call is kept.
        /// </summary>
        public void ConstructModuleOnBaseLoad(string moduleType, bool buyResources, bool instant)
        {
            if (mCurrentViewType == ViewType.Base)
            {
                ConstructModule(moduleType, buyResources, instant);
            }
            else if (!BaseInCombat && mCallOnReturnToBase == null)
            {
                mCallOnReturnToBase = Call.Make<string, bool, bool>(ConstructModule, moduleType, buyResources, instant);
            }
        }

        /// <summary>
        /// buyResources selects a resource purchase for the module type, and instant is then
        /// ignored. Otherwise a build request is sent with the instant flag.
        /// </summary>
        private void ConstructModule(string moduleType, bool buyResources, bool instant)
        {
            if (buyResources)
            {
                BaseComms.PurchaseNewObjectResources(moduleType);
            }
            else
            {
                Inst.BaseComms.Build(moduleType, instant);
            }
        }

		/// <summary>
		/// Unlike ConstructModuleOnBaseLoad, this overwrites any pending mCallOnReturnToBase. It
		/// also switches to the base view itself unless the current view is BaseCombat.
		/// </summary>
		public void SpawnRepairYardAtFleetRoot(string fleetId)
        {
            if (mCurrentViewType == ViewType.Base)
            {
                SpawnRepairYardWithFleet(fleetId);
            }
            else if (!BaseInCombat)
            {
                mCallOnReturnToBase = Call.Make<string>(SpawnRepairYardWithFleet, fleetId);
                if (mCurrentViewType != ViewType.BaseCombat)
                {
                    SetCurrentView(ViewType.Base, null, 0.0333f);
                }
            }
        }

        private void SpawnRepairYardWithFleet(string fleetId)
        {
            UIManager.Inst.QueueDialog("Repair Yard", "UIAssets/Prefabs/FleetManager/FleetManagerDialogV2.prefab", Call<GameObject>.Make<string>(OnFleetManagementDialogLoaded, fleetId), LAYER_PRIMARY_DIALOGS, 10);
        }

        /// <summary>
        /// The fleet id reaches the loaded FleetManagerControllerV2 through the bound callback. If
        /// the prefab lacks that component, Init is skipped.
        /// </summary>
        private void OnFleetManagementDialogLoaded(GameObject dialog, string fleetId)
        {
            FleetManagerControllerV2 ctrl = dialog.GetComponent<FleetManagerControllerV2>();
            if (ctrl != null)
            {
                ctrl.Init(fleetId);
            }
        }

        /// <summary>
        /// Acts only in the base view, with no return-to-base fallback, so clicks elsewhere have no
        /// effect.
        /// </summary>
        private void OnFleetReturnedClick(string fleetId)
        {
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                (mCurrentView as BaseView).SpawnRepairYardAtFleet(fleetId, null);
            }
        }

        public void CloseBookmarksPanel()
        {
            DialogPackage pkg = BookmarksPackage;
            if (pkg != null)
            {
                pkg.Dialog.Close();
            }
        }

        /// <summary>
        /// Looks the dialog up by the "Bookmarks" tag on every access and yields null when no such
        /// dialog is open. The methods below all check for that null.
        /// </summary>
        public DialogPackage BookmarksPackage
        {
            get { return UIManager.Inst.GetDialogPackageWithTag("Bookmarks"); }
        }

        /// <summary>
        /// Sends the bookmark id to Recycle through the base comms first, then disposes the local
        /// controller.
        /// </summary>
        public void DeleteBookmark(BookmarkController bookmark)
        {
            mBaseComms.Recycle(bookmark.Id);
            bookmark.Dispose();
        }

        public void OpenBookmarkInPanel(string id)
        {
            DialogPackage pkg = BookmarksPackage;
            if (pkg != null && pkg.Dialog is BookmarkDialogController)
            {
                (pkg.Dialog as BookmarkDialogController).OpenBookmarkWithId(id);
            }
        }

        /// <summary>
        /// Returns early when the fleet's battle is already the combat view on screen, so a second
        /// join is not sent. Any other case joins the fleet's combat.
        /// </summary>
        private void OnCombatAlertClick(string fleetId)
        {
            ProxyFleet tFleet = FleetManager.Inst.GetFleetFromBaseId(fleetId);
            if (mCurrentViewType == ViewType.Combat && mCurrentView is CombatView && tFleet.MetaFleet.BattleServerID == CurrBattleID)
            {
                return;
            }
            else
            {
                FleetManager.Inst.JoinCombat(tFleet);
            }
        }

        private void OnBaseCombatAlertClick(string battleID)
        {
            RequestCombatView(battleID, HomeClientCoords, false, true, true, true, false);
        }

        /// <summary>
        /// An empty or null battle id means the attack is over, so only the base view is requested.
        /// Otherwise the home combat view for that battle opens, with the HUD made visible in both
        /// cases.
        /// </summary>
        private void OnBaseUnderAttackConfirm(GameObject obj, string battleID)
        {
            string name = obj.name;
            if (name == "ok")
            {
                UIManager.Inst.SetHUDVisible();
                if (string.IsNullOrEmpty(battleID))
                {
                    RequestBaseView();
                }
                else
                {
                    RequestCombatView(battleID, HomeClientCoords, false, true, true, true, false);
                }
            }
        }

        private void OnFleetCombatJoinConfirm(GameObject obj, string fleetId)
        {
            string name = obj.name;
            if (name == "ok")
            {
                ProxyFleet tFleet = FleetManager.Inst.GetFleetFromBaseId(fleetId);
                FleetManager.Inst.JoinCombat(tFleet);
            }
        }


		/// <summary>
		/// A base index of -1 reaches OnLoadBattleLog, and because that check needs a value above
		/// 0, no BattleResultController is looked up.
		/// </summary>
		public void LoadBattleLog(string json, string battleId)
        {
            LoadBattleLog(json, battleId, -1);
        }
        public void LoadBattleLog(string json, string battleId, int baseIndex)
        {
            LoadBattleLog(BattleResultDescr.LoadFromJSON(json, battleId), baseIndex);
        }
		
		/// <summary>
		/// The descriptor and base index are bound into the load callback, so the report is filled
		/// in only once the dialog prefab has loaded.
		/// </summary>
		public void LoadBattleLog(BattleResultDescr descr, int baseIndex)
        {
            UIManager.Inst.QueueDialog("BattleLog", "UIAssets/Prefabs/UI/Dialogs/BattleReportDialog.prefab", Call<GameObject>.Make<int, BattleResultDescr>(OnLoadBattleLog, baseIndex, descr), LAYER_PRIMARY_DIALOGS, 0);
        }

        /// <summary>
        /// The order matters: Init gives the dialog its BattleId, pending loot and point calls for
        /// that id are replayed into it, and then recent-attacker actions in the bookmarks panel
        /// are unlocked.
        /// </summary>
        private void OnLoadBattleLog(GameObject obj, int baseIndex, BattleResultDescr descr)
        {
            // The base index is used as the string id of a BattleResultController. For example, 3
            // looks up "3", while 0 or -1 yields null.
            BattleResultController battleDataController = baseIndex > 0 && mBaseController != null ? mBaseController.FindObj<BattleResultController>(baseIndex.ToString()) : null;
            BattleResultDialogController tPostBattleDialog = obj.GetComponent<BattleResultDialogController>();
            tPostBattleDialog.Init(descr, battleDataController);
            ProcessPendingBattleResultCalls(tPostBattleDialog);
            LockAllRecentAttackers(false);

			int playerCount = descr.players.Length;
			int battleOutcome = 0;
			// Every player entry whose id equals the parsed local user id sets the outcome and
			// plays its sound.
			for (int i = 0; i < playerCount; i++)
			{
                if (descr.players[i].id == int.Parse(Config.Inst.USER_ID))
				{
					battleOutcome = descr.players[i].outcome;
					playAudioForBattleOutcome(battleOutcome);
				}
			}
        }
		
		/// <summary>
		/// Outcome 0 plays the defeat sound and 1 plays the victory sound. Any other value falls
		/// through to the draw sound.
		/// </summary>
		private void playAudioForBattleOutcome(int outcome)
		{
			if (outcome == 0)
			{
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uibattleslapdefeat"));
			}
			else if (outcome == 1)
			{
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uibattleslapvictory"));
			}
			else
			{
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uibattleslapdraw"));
			}
		}

        /// <summary>
        /// Does nothing when the bookmarks panel is closed or its dialog is not a
        /// BookmarkDialogController.
        /// </summary>
        public void LockAllRecentAttackers(bool locked)
        {
            DialogPackage pkg = BookmarksPackage;
            if (pkg != null && pkg.Dialog is BookmarkDialogController)
            {
                (pkg.Dialog as BookmarkDialogController).SetRecentAttackersFunctionsLocked(locked);
            }
        }

        /// <summary>
        /// Prepares the "/dialogs.&lt;messageType&gt;" context and shows a popup bound to it, then
        /// clears that context when the popup closes.
        /// </summary>
        public void HandleActionDeniedEvent(string messageType, string instanceTarget, string objTarget)
        {
            string contextStr = StringUtil.EmptyStringBuilder.Append("/dialogs.").Append(messageType).ToString();
            Context tContext = Context.Root.Get(contextStr);
            // The ">" prefixed path makes the dialog context inherit data from the targeted base
            // instance.
            tContext["_inherits"] = StringUtil.EmptyStringBuilder.Append(">/instances.base.").Append(instanceTarget).ToString();
            if (!string.IsNullOrEmpty(objTarget))
            {
                // Clearing first stops an "obj" link from an earlier denial from carrying over to
                // this one.
                tContext.ClearData("obj");
                // The object link resolves to a base instance if one exists, else to an object
                // definition, and otherwise the raw string is stored as it is.
                if (Context.Root.Exists("/instances.base." + objTarget) != null)
                {
                    tContext["obj"] = ">/instances.base." + objTarget;
                }
                else if (Context.Root.Exists("/objects." + objTarget) != null)
                {
                    tContext["obj"] = ">/objects." + objTarget;
                }
                else
                {
                    tContext["obj"] = objTarget;
                }
            }
            AddPopupDialog(messageType, StringUtil.EmptyStringBuilder.Append("/dialog.messagebox.").Append(messageType).ToString(), Call<GameObject>.Make<string>(OnActionDeniedPopupClose, contextStr), contextStr, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }

        /// <summary>
        /// Clears the whole per-message context built in HandleActionDeniedEvent, so the next
        /// denial starts from fresh data.
        /// </summary>
        private void OnActionDeniedPopupClose(GameObject obj, string contextStr)
        {
            Context.Root.ClearData(contextStr);
        }

        private void OnTooltipLoaded(GameObject obj)
        {
            mTooltip = obj.GetComponent<global::Game.UIControllers.Tooltip.TooltipUIController>();
        }

		/// <summary>
		/// Chat commands that arrived before the chat UI loaded are replayed in order once Init has
		/// linked it to the base comms.
		/// </summary>
		private void OnChatDialogLoaded(GameObject obj)
        {
            mChatUI = obj.GetComponent<ChatUIController>();
            mChatUI.Init(mBaseComms);
            if (mPendingChatCommands != null)
            {
                // The field is set to null before replaying, so this list is consumed exactly
                // once.
                List<string> pending = mPendingChatCommands;
                mPendingChatCommands = null;
                for (int i = 0, n = pending.Count; i < n; i++)
                {
                    mChatUI.DispatchChat(pending[i]);
                }
            }
        }

        private void ResponseOnRequestNameChangeDialog()
        {
            // The name-change dialog is not queued again while one with the "TutNameChange" tag
            // already exists.
            if (UIManager.Inst.DialogPackageWithTagExists("TutNameChange"))
            {
                return;
            }
            UIManager.Inst.QueueDialog("TutNameChange", "UIAssets/Prefabs/NUX/SupportDialogs/NameChangeDialog.prefab", Call<GameObject>.Make(delegate(GameObject onDialogLoaded) { }), LAYER_TUTORIAL, 0);
        }
		
		/// <summary>
		/// If the open battle report belongs to this battle, the points splash callback is attached
		/// straight away. Otherwise it is queued under the battle id until
		/// ProcessPendingBattleResultCalls runs.
		/// </summary>
		private void ResponseOnBattleEventPointsGained(string battleId, int number)
        {
            DialogPackage postBattleDialogPackage = UIManager.Inst.GetDialogPackageWithTag("BattleLog");
            BattleResultDialogController tPostBattleDialog = null;
            if (postBattleDialogPackage != null && postBattleDialogPackage.Dialog != null)
            {
                tPostBattleDialog = postBattleDialogPackage.Dialog.GetComponent<BattleResultDialogController>();
            }
            Call tCall = Call.Make<int>(ShowEventPointsDialog, number);
            if (tPostBattleDialog != null && tPostBattleDialog.BattleId == battleId)
            {
                tPostBattleDialog.SetPointsCallback(tCall);
            }
            else
            {
                if (!mPendingBattleResultCalls.ContainsKey(battleId))
                {
                    mPendingBattleResultCalls[battleId] = new List<Call<BattleResultDialogController>>();
                }
                mPendingBattleResultCalls[battleId].Add(Call<BattleResultDialogController>.Make<Call>(SetEventsPointCallback, tCall));
            }
        }

        /// <summary>
        /// Adapter that lets a queued Call&lt;BattleResultDialogController&gt; attach the points
        /// callback once the dialog exists.
        /// </summary>
        private void SetEventsPointCallback(BattleResultDialogController dialog, Call callback)
        {
            dialog.SetPointsCallback(callback);
        }

        /// <summary>
        /// Queues the splash on the HUD layer. The number is passed on to the splash's Init once
        /// the prefab loads.
        /// </summary>
        public void ShowEventPointsDialog(int number)
        {
            UIManager.Inst.QueueDialog("Points Splash", "UIAssets/Prefabs/UI/Popups/EventsPointSplash.prefab", Call<GameObject>.Make<int>(OnEventsPointDialogLoaded, number), LAYER_HUD, 0);
        }

        private void OnEventsPointDialogLoaded(GameObject obj, int number)
        {
            EventPointsSplashDialogController tDialog = obj.GetComponent<EventPointsSplashDialogController>();
            tDialog.Init(number);
            AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uieventpointsearned"));
        }
		
		/// <summary>
		/// Works like ResponseOnBattleEventPointsGained, but adds loot. The BlueprintController is
		/// looked up now, when the event arrives, even if the loot is applied later from the queue.
		/// </summary>
		private void ResponseOnBattleLootGained(string battleId, string item, int number, string instanceId)
        {
            DialogPackage postBattleDialogPackage = UIManager.Inst.GetDialogPackageWithTag("BattleLog");
            BattleResultDialogController tPostBattleDialog = null;
            BlueprintController tBlueprintController = BaseControl.FindObj<BlueprintController>(instanceId);
            if (postBattleDialogPackage != null && postBattleDialogPackage.Dialog != null)
            {
                tPostBattleDialog = postBattleDialogPackage.Dialog.GetComponent<BattleResultDialogController>();
            }
            if (tPostBattleDialog != null && tPostBattleDialog.BattleId == battleId)
            {
                tPostBattleDialog.AddLoot(item, number, tBlueprintController);
            }
            else
            {
                if (!mPendingBattleResultCalls.ContainsKey(battleId))
                {
                    mPendingBattleResultCalls[battleId] = new List<Call<BattleResultDialogController>>();
                }
                // The item, count and blueprint controller are bound into the call, so the values
                // replayed later are the ones captured here.
                mPendingBattleResultCalls[battleId].Add(Call<BattleResultDialogController>.Make<string, int, BlueprintController>(AddLoot, item, number, tBlueprintController));
            }
        }

        private void AddLoot(BattleResultDialogController battleResultDialog, string item, int number, BlueprintController controller)
        {
            battleResultDialog.AddLoot(item, number, controller);
        }

        /// <summary>
        /// Replays the queued calls for the dialog's battle id and then starts a new, empty
        /// dictionary. Calls queued for any other battle id are dropped.
        /// </summary>
        public void ProcessPendingBattleResultCalls(BattleResultDialogController postBattleDialog)
        {
            if (mPendingBattleResultCalls.ContainsKey(postBattleDialog.BattleId))
            {
                List<Call<BattleResultDialogController>> calls = mPendingBattleResultCalls[postBattleDialog.BattleId];
                mPendingBattleResultCalls = new Dictionary<string, List<Call<BattleResultDialogController>>>();
                // The list is walked from the end, so calls replay in reverse order of arrival.
                // For example, loot A queued before loot B is added as B then A.
                for (int i = calls.Count - 1; i >= 0; i--)
                {
                    Call<BattleResultDialogController> call = calls[i];
                    call.Process(postBattleDialog);
                }
            }
            else
            {
                // With no entry for this battle, the dictionary is still replaced, which discards
                // calls queued for other battles.
                mPendingBattleResultCalls = new Dictionary<string, List<Call<BattleResultDialogController>>>();
            }
        }
    }
}
