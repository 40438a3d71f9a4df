/*
 * Handles server event tokens and meta-map replies for the root view, turning them into view
 * switches, HUD notifications, popups and server requests. Base-combat state lives in BaseInCombat
 * and mBaseBattleHudNotification, and per-fleet battle alerts live in mBattleItems, keyed by fleet
 * id. Home-sector meta replies collect allowed warp gates, and the home "eof" reply then opens one
 * fleet meta connection per gate. Planet lists are accepted only from the home sector or from one
 * of those pending connections, and each connection is disposed once it answers. The HUD dialogs
 * are queued the first time base data loads, and each load callback wires its controller back into
 * this view.
 */
using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Controllers;
using UnityEngine;
using Lib.Core.Process;
using Game.UIControllers.StoreDialog;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Managers;
using Game.UIControllers;
using Lib.Core;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Controllers.Fleet;
using Game.Leaderboard;
using Lib.Engine.Audio;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.FleetTabs;
using Game.UIControllers.FleetTabs.Components;
using Game.UIControllers.PersistentBaseHUD;
using Game.UIControllers.ShipFactoryDialog;
using Game.UIControllers.ShipFactoryHullSelectorDialog;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using System.Diagnostics;
using Game.UIControllers.PlayerFeed;
namespace Game.Entity
{
	public partial class RootView : Singleton<RootView>
	{
		/// <summary>
		/// Switches on the event code in tokens[2], while tokens[1] and tokens[3] carry ids or
		/// payloads, so the array needs at least three entries and most cases need four. It returns
		/// false for "s", battle-ended, both recycle-data events and any unmatched code; every
		/// other case returns true.
		/// </summary>
		public bool ResponseOnEvent (string[] tokens)
		{
			switch (tokens [2]) {
			case "s":
				if (OnStoreReady != null) {
					OnStoreReady ();
				}
				return false;
			case "c":
				log.Info ("BASECOMBAT: Battle Started", new object[0]);
				this.BaseInCombat = true;
				log.Info ("BASECOMBAT: mRequestedViewType:", new object[] {
					mRequestedViewType
				});
				// A Base or BaseCombat request fetches base meta if it has not loaded yet, locks
				// the view and opens combat for the attacker id in tokens[3] at the home
				// coordinates.
				if (mRequestedViewType == RootView.ViewType.Base || mRequestedViewType == RootView.ViewType.BaseCombat) {
					log.Info ("BASECOMBAT: mBaseController == null:", new object[] {
						mBaseController == null
					});
					log.Info ("BASECOMBAT: InitialDataLoaded:", new object[] {
						mBaseController.InitialDataLoaded
					});
					if (!mBaseController.InitialDataLoaded) {
						mBaseComms.GetMeta ();
					}
					UIManager.Inst.LockView ();
					this.RequestCombatView (tokens [3], this.HomeClientCoords, false, true, true, true, false);
				} else if (mRequestedViewType == RootView.ViewType.WarpGateInteraction) {
					log.Info ("BASECOMBAT: mCurrentViewType:", new object[] {
						mCurrentViewType
					});
					if (mCurrentViewType == RootView.ViewType.Base || mCurrentView is CombatTutorialView) {
						this.LoadBaseUnderAttackForcedDialog (tokens [3]);
					} else {
						// Detaching from the previous notification first means the item being
						// replaced no longer calls OnBattleNotificationDismiss when it closes.
						if (mBaseBattleHudNotification != null) {
							mBaseBattleHudNotification.OnClose -= new Action (this.OnBattleNotificationDismiss);
						}
						mBaseBattleHudNotification = mHUDNotificationManager.AddNotification ("Battle", "baseUnderAttack", Context.Root.Process ("[/s.notification_BaseUnderAttack_upper]"), string.Empty, false, false, false, true, Time.time, "Planet,Combat,Sector,CombatReplay", 10, Call.Make<string> (new Delegate<string> (this.OnBaseCombatAlertClick), tokens [3]), "UIAssets/Prefabs/UI/HUD/NotificationItemWarning.prefab", string.Empty, string.Empty);
						if (mBaseBattleHudNotification != null) {
							mBaseBattleHudNotification.OnClose += new Action (this.OnBattleNotificationDismiss);
						}
						// The join/dismiss popup and the warning sound play only in the Planet or
						// Sector views. Other views get just the HUD notification.
						if (mCurrentViewType == RootView.ViewType.Planet || mCurrentViewType == RootView.ViewType.Sector) {
							GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[] {
								new GenericPopupDialogController.ButtonSetup {
									buttonType = GenericPopupDialogController.ButtonType.GenBlue,
									id = "ok",
									label = "[/s.dialog_fleetbattle_join]"
								},
								new GenericPopupDialogController.ButtonSetup {
									buttonType = GenericPopupDialogController.ButtonType.GenBlue,
									id = "cancel",
									label = "[/s.dismiss]"
								}
							};
							log.Info ("BASECOMBAT: Adding Popup", new object[0]);
							this.AddPopupDialog ("BASE_ATTACK", "[/s.dialog_atkv_title]", "[/s.base_under_attack]", buttons, Call<UnityEngine.GameObject>.Make<string> (new Delegate<GameObject, string> (this.OnBaseUnderAttackConfirm), tokens [3]), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
							log.Info ("BASECOMBAT: Playing Sound", new object[0]);
							Singleton<AudioEngine>.Inst.Play (Singleton<AudioEngine>.Inst.GetSoundFromBankName ("uibattlewarning", null));
						}
					}
				}
				log.Info ("BASECOMBAT: Event Processed", new object[0]);
				return true;
			// Clears the combat flag, closes any base-attack notification and asks the server for
			// the recent attackers list.
			case EVENT_BATTLEENDED:
				this.BaseInCombat = false;
				if (mBaseBattleHudNotification != null) {
					mHUDNotificationManager.CloseItem (mBaseBattleHudNotification);
				}
				BaseComms.RequestRecentAttackers ();
				return false;
			case "v":
				// Only a request for Base, BaseCombat or CombatReplay switches back to the Base
				// view; any other requested view is left alone.
				if (mRequestedViewType == RootView.ViewType.Base || mRequestedViewType == RootView.ViewType.BaseCombat || mRequestedViewType == RootView.ViewType.CombatReplay) {
					this.SetCurrentView (RootView.ViewType.Base, null, 0.0333f);
				}
				return true;
			case EVENT_RELOADBASE:
				this.mBaseController.ReloadBase ();
				return true;
			case "l":
				if (mCurrentViewType == RootView.ViewType.Base) {
					// tokens[1] is parsed as the map id, and int.Parse throws if it is not
					// numeric. The meta view opens only from the Base view.
					this.RequestMetaView (int.Parse (tokens [1]), null, null, default(Vector2), -1, string.Empty, false, null, false);
				}
				return true;
			// Both the cancel and the store event reopen the repair dialog for store id tokens[1],
			// but only while in the Base view.
			case EVENT_REPAIRALLSTORECANCEL:
			case EVENT_REPAIRALLSTORE:
				if (mCurrentViewType == RootView.ViewType.Base) {
					this.SpawnBaseRepairDialog (tokens [1]);
				}
				return true;
			case EVENT_REPAIRALLSTOREPURCHASED:
				this.OnRepairBaseStarted ();
				return true;
			case EVENT_SHOW_CANCEL_SHIP_DIALOG: {
					ModuleController modKey = BaseControl.GetMainBaseObject ("ShipFactory") as ModuleController;
					// The confirmation acts on the main ShipFactory, while the dialog text uses
					// the instance path for tokens[1]; for tokens[1] = "42" that path is
					// "/instances.base.42".
					this.AddProcessCancelDialog ("/dialog.messagebox.sship", Call<GameObject>.Make<ModuleController> (new Delegate<GameObject, ModuleController> (this.OnCancelConfirmation), modKey), modKey, "/instances.base." + tokens [1]);
					return true;
				}
			case EVENT_SHOW_CANCEL_MODULE_COMPONENT_DIALOG: {
					// Unlike the ship case, the module is looked up by the id in tokens[1], so the
					// confirmation and the text path point at the same object.
					ModuleController modKey2 = BaseControl.FindObj (tokens [1]) as ModuleController;
					this.AddProcessCancelDialog ("/dialog.messagebox.smod", Call<GameObject>.Make<ModuleController> (new Delegate<GameObject, ModuleController> (this.OnCancelConfirmation), modKey2), modKey2, "/instances.base." + tokens [1]);
					return true;
				}
			case EVENT_BATTLELOG: {
					// Rejoins every token from index 5 onward with commas, restoring a payload
					// that was split on commas. For eight tokens, indices 5, 6 and 7 become
					// "a,b,c", and exactly five tokens give an empty string. tokens[3] is parsed
					// as an int.
					string tokenString = string.Join (",", tokens, 5, tokens.Length - 5);
					this.LoadBattleLog (tokenString, string.Empty, int.Parse (tokens [3]));
					return true;
				}
			case EVENT_MODULE_RECYCLE_DATA:
				// The recycle dialogs exist only on BaseView, so the event is dropped in any other
				// view.
				if (CurrentView is BaseView) {
					((BaseView)CurrentView).SpawnModuleRecycleDialog (tokens [1]);
				}
				return false;
			case EVENT_SHIP_RECYCLE_DATA:
				if (CurrentView is BaseView) {
					((BaseView)CurrentView).SpawnScrapShipConfirmation (tokens [1]);
				}
				return false;
			case EVENT_ACTION_DENIED: {
					string customToken = string.Empty;
					// The optional fifth token becomes the custom token, left empty when the event
					// has four or fewer entries.
					if (tokens.Length > 4) {
						customToken = tokens [4];
					}
					// Any reason containing "stk" is first dispatched to the object named by
					// tokens[1], then handled as a denial.
					if (tokens [3].Contains ("stk")) {
						BaseControl.FindObj (tokens [1]).Dispatch (tokens);
						this.HandleActionDeniedEvent (tokens [3], tokens [1], customToken);
					} else {
						// For "rshipb" the main ShipFactory's "conship" process is accelerated and
						// no denial is shown. With no factory found, it falls through to the
						// generic denial.
						if (tokens [3] == "rshipb") {
							ModuleController factory = BaseControl.GetMainBaseObject ("ShipFactory") as ModuleController;
							if (factory != null) {
								BaseComms.AccelProcess (factory.Id, "conship");
								return true;
							}
						}
						this.HandleActionDeniedEvent (tokens [3], tokens [1], customToken);
					}
					return true;
				}
			case EVENT_MISSION_STORAGE_FULL:
				// The confirmation callback gets tokens[3], so the handler knows which payload the
				// storage-full prompt is about.
				this.AddPopupDialog ("nesmiss", "/dialog.messagebox.nesmiss", Call<GameObject>.Make<string> (new Delegate<GameObject, string> (this.OnMissionResourcesFullConfirmation), tokens [3]), string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
				return true;
			case EVENT_OPENCOINSSTORE:
				this.LoadBuyCoinsDialog (tokens [1]);
				return true;
			case EVENT_COINTRANSACTIONCOMPLETE:
				this.CoinTransactionComplete ();
				return true;
			case EVENT_CANCELCOINTRANSACTION:
			// Cancel and close share one path, and both close the coin store UI with the same true
			// argument.
			case EVENT_CLOSECOINSSTORE:
				this.CloseCoinStoreUI (true);
				return true;
			case EVENT_BULK_PURCHASE_RESOURCES:
				// tokens[1] names the resource type for the bulk-buy dialog.
				string restypeName = tokens [1];
				this.LoadBulkBuyResources (restypeName);
				return true;
			}
			return false;
		}

		/// <summary>
		/// A notification appears only when the invite context has a "sourceName" entry, which
		/// becomes the lower text. Clicking it opens the "invitations" page.
		/// </summary>
		private void OnNewAllianceInvite (BaseAllianceInviteController invite)
		{
			string allianceName;
			if (invite.CurrentContext.TryGetValue ("sourceName", out allianceName)) {
				mHUDNotificationManager.AddNotification ("Alliance", "alliinvite", invite.CurrentContext.Process ("[/s.notification_alliance_AllianceInvite_upper]"), allianceName, true, false, true, true, Time.time, "Base,Planet,Sector", 3, Call.Make<string> (new Delegate<string> (this.OnAllianceNotificationClick), "invitations"), "UIAssets/Prefabs/UI/HUD/NotificationItem.prefab", string.Empty, string.Empty);
			}
		}

		/// <summary>
		/// Keeps at most one battle alert per fleet id, so repeat calls are ignored while the id is
		/// in mBattleItems. If AddNotification returns null, nothing is stored, and a later call
		/// for that fleet tries again.
		/// </summary>
		public void BattleInitiated (string fleetName, string fleetId)
		{
			if (!mBattleItems.ContainsKey (fleetId)) {
				HUDNotificationItem sharedItem = mHUDNotificationManager.AddNotification ("Battle", fleetName, Context.Root.Process ("[/s.notification_FleetInCombat_upper]"), fleetName, true, false, true, true, Time.time, "Base,Sector,Planet,BaseCombat,Combat,CombatReplay", 11, Call.Make<string> (new Delegate<string> (this.OnCombatAlertClick), fleetId), "UIAssets/Prefabs/UI/HUD/NotificationItemWarning.prefab", string.Empty, string.Empty);
				if (sharedItem != null) {
					mBattleItems.Add (fleetId, sharedItem);
				}
				// The join/ignore popup is added only while a full-screen dialog is open and the
				// view is Base, Planet or Sector.
				if (UIManager.Inst.IsFullScreenDialogOpen ()) {
					if (CurrentViewType == RootView.ViewType.Base || CurrentViewType == RootView.ViewType.Planet || CurrentViewType == RootView.ViewType.Sector) {
						GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[] {
							new GenericPopupDialogController.ButtonSetup {
								buttonType = GenericPopupDialogController.ButtonType.GenBlue,
								id = "ok",
								label = "[/s.dialog_fleetbattle_join]"
							},
							new GenericPopupDialogController.ButtonSetup {
								buttonType = GenericPopupDialogController.ButtonType.GenBlue,
								label = "[/s.dialog_fleetbattle_ignore]",
								id = "cancel"
							}
						};
						// Texts are resolved against the fleet's instance context, so the title
						// and message can refer to that fleet.
						Context battleContext = Context.Root.Get ("instances.base." + fleetId);
						// The "FleetInCombat" + fleetId tag is the same one BattleEnd closes
						// through GetErrorPopupTag.
						AddPriorityErrorPopupDialog ("FleetInCombat" + fleetId, battleContext.Process ("[/s.dialog_fleetbattle_title]"), battleContext.Process ("[/s.dialog_fleetbattle_message]"), buttons, Call<GameObject>.Make<string> (new Delegate<GameObject, string> (this.OnFleetCombatJoinConfirm), fleetId), true, false);
					}
				}
			}
		}

		/// <summary>
		/// Marks the fleet's alert read, closes it and removes the entry. The tagged popup is
		/// closed even when no alert was recorded.
		/// </summary>
		public void BattleEnd (string fleetId)
		{
			if (mBattleItems.ContainsKey (fleetId)) {
				HUDNotificationItem sharedItem = null;
				mBattleItems.TryGetValue (fleetId, out sharedItem);
				if (sharedItem != null) {
					sharedItem.HasBeenRead = true;
					mHUDNotificationManager.CloseItem (sharedItem);
				}
				mBattleItems.Remove (fleetId);
			}
			UIManager.Inst.CloseDialogWithTag (GetErrorPopupTag ("FleetInCombat" + fleetId));
		}

		/// <summary>
		/// Closes and forgets every fleet alert. Tagged fleet popups are not touched here.
		/// </summary>
		public void ClearAllBattleNotifications ()
		{
			foreach (HUDNotificationItem item in mBattleItems.Values) {
				if (item != null) {
					item.HasBeenRead = true;
					mHUDNotificationManager.CloseItem (item);
				}
			}
			mBattleItems.Clear ();
		}

		/// <summary>
		/// Codes known here run first. "lbrd" then returns, while every other code also goes to the
		/// controller for that map. If the controller reports it handled the tokens, dispatch
		/// stops; otherwise the current view gets them.
		/// </summary>
		public void DispatchMeta (string[] tokens, int mapId)
		{
			switch (tokens [0]) {
			case "pli":
				this.ResponseOnPlanetInfo (tokens, mapId);
				break;
			case "g":
				this.ResponseOnWarpGate (tokens [4], mapId);
				break;
			case "eof":
				this.ResponseOnMetaEOF (mapId);
				break;
			case "ea":
				this.ResponseOnMetaEscort (tokens [2], tokens [3]);
				break;
			case "lbrd":
				Singleton<LeaderboardRequestManager>.Inst.ResponseOnLeaderboardData (tokens, mapId);
				return;
			}
			if (mMetaConnections.ContainsKey (mapId) && mMetaConnections [mapId].Controller.DispatchMeta (tokens, mapId)) {
				return;
			}
			if (mCurrentView != null) {
				mCurrentView.DispatchMeta (tokens, mapId);
			}
		}

		/// <summary>
		/// A planet list counts only when it comes from the home sector or from a map with a
		/// pending fleet connection. Disposed handles are pruned on the way, with i stepped back so
		/// no entry is skipped.
		/// </summary>
		private void ResponseOnPlanetInfo (string[] tokens, int mapId)
		{
			bool valid = false;
			if (mapId == this.HomeSector) {
				valid = true;
			} else if (this.mWaitingForPlanetRequests != null) {
				for (int i = 0; i < this.mWaitingForPlanetRequests.Count; i++) {
					MetaConnectionHandle connection = this.mWaitingForPlanetRequests [i];
					if (connection.IsDisposed) {
						this.mWaitingForPlanetRequests.RemoveAt (i);
						i--;
					} else if (connection.Controller.MapId == mapId) {
						valid = true;
						// A matched connection is removed and disposed, and the list becomes null
						// once empty, so later replies for that map are ignored.
						this.mWaitingForPlanetRequests.Remove (connection);
						connection.Dispose ();
						if (this.mWaitingForPlanetRequests.Count == 0) {
							this.mWaitingForPlanetRequests = null;
						}
						break;
					}
				}
			}
			if (!valid) {
				return;
			}
			// Tokens after the code are planet ids, added without duplicates. For
			// ["pli","12","x","12"], 12 is added once and "x" is logged.
			for (int j = tokens.Length, k = 1; k < j; k++) {
				int id = 0;
				if (int.TryParse (tokens [k], out id)) {
					if (!mValidPlanets.Contains (id)) {
						mValidPlanets.Add (id);
					}
				} else {
					log.Error ("Failed to parse planet id: ", new object[] {
						tokens [k]
					});
				}
			}
		}

		/// <summary>
		/// The gate id comes from tokens[4]. Only the home sector's gates are recorded, each gate
		/// once, and a parsed -1 is skipped.
		/// </summary>
		private void ResponseOnWarpGate (string gateIdStr, int mapId)
		{
			int gateId = -1;
			if (!int.TryParse (gateIdStr, out gateId)) {
				log.Error ("Failed to parse warp gate id: ", new object[] {
					gateIdStr
				});
				return;
			}
			if (mapId == this.HomeSector && gateId != -1 && !this.mAllowedWarpLocations.Contains (gateId)) {
				this.mAllowedWarpLocations.Add (gateId);
			}
		}

		private void ResponseOnMetaEOF (int mapId)
		{
			// Runs once per warp-location request, because the handle is disposed and nulled here
			// and later home "eof" replies then fail the check.
			if (this.HomeSector == mapId && this.mAllowedWarpLocationRequestHandle != null) {
				this.mAllowedWarpLocationRequestHandle.Dispose ();
				this.mAllowedWarpLocationRequestHandle = null;
				if (this.mWaitingForPlanetRequests != null) {
					// Any connections still waiting from an earlier round are disposed before the
					// list is rebuilt.
					for (int size = this.mWaitingForPlanetRequests.Count, i = 0; i < size; i++) {
						this.mWaitingForPlanetRequests [i].Dispose ();
					}
					this.mWaitingForPlanetRequests = null;
				}
				this.mWaitingForPlanetRequests = new List<MetaConnectionHandle> ();
				// Opens one fleet meta connection per allowed warp location. Two recorded gates
				// give two pending handles, and ResponseOnPlanetInfo consumes them as replies
				// arrive.
				for (int size2 = this.mAllowedWarpLocations.Count, j = 0; j < size2; j++) {
					this.mWaitingForPlanetRequests.Add (this.ConnectMeta (this.mAllowedWarpLocations [j], MetaConnectionType.Fleet));
				}
			}
		}

		private void ResponseOnMetaEscort (string targetIdString, string state)
		{
			// tokens[2] must hold at least three ';'-separated parts, target id, player id and
			// target map id, as in "a;b;c". The state is int-parsed.
			string[] data = targetIdString.Split (new char[] {
				';'
			});
			string targetId = data [0];
			string playerId = data [1];
			string targetMapId = data [2];
			FleetManager.Inst.ProcessPlayerEscort (targetId, playerId, targetMapId, int.Parse (state));
		}

		private void OnInitialBaseDataLoaded (bool isFullData)
		{
			// mUIManagerIsReady makes the chat, fleet tabs, main HUD and notification dialogs
			// queue only once, even when base data reloads.
			if (!mUIManagerIsReady) {
				UIManager uiManager = UIManager.Inst;
				uiManager.OnGameReady ();
				uiManager.QueueDialog ("ChatHUD", "UIAssets/Prefabs/UI/HUD/Chat.prefab", Call<GameObject>.Make (new Delegate<GameObject> (this.OnChatDialogLoaded)), LAYER_HUD_CHAT, 0);
				uiManager.QueueDialog ("FleetTabs", "UIAssets/Prefabs/UI/FleetTabs/FleetTabGroup.prefab", Call<GameObject>.Make (new Delegate<GameObject> (this.OnFleetTabsLoaded)), LAYER_HUD_FLEET_TABS, 6);
				uiManager.QueueDialog ("MainHUD", "UIAssets/Prefabs/UI/HUD/PersistentBaseHUD/PersistentBaseHUD.prefab", Call<GameObject>.Make (new Delegate<GameObject> (this.OnPersistentBaseHudLoaded)), LAYER_HUD, 5);
				uiManager.QueueDialog ("NotificationHUD", "UIAssets/Prefabs/UI/HUD/NotificationPanel.prefab", Call<GameObject>.Make (new Delegate<GameObject> (this.OnNotificationPanelLoaded)), LAYER_HUD, 0);
				this.mUIManagerIsReady = true;
			}
			// Feed events are requested only for a full data load before the first persistent
			// events arrive. The new-user sale query also needs the tutorial to be inactive.
			if (isFullData && !this.mInitialPersistentEventsReceived) {
				BaseComms.RequestFeedEvents ();
			}
			if (isFullData && this.mTutorialState == RootView.TutorialStateType.Inactive) {
				this.QueryNewUserSale ();
			}
		}

		/// <summary>
		/// Runs each queued call in order, then drops the list; a null list means nothing is
		/// queued.
		/// </summary>
		public void ProcessPendingFeedCalls ()
		{
			if (this.mPendingFeedCalls == null) {
				return;
			}
			for (int i = 0; i < this.mPendingFeedCalls.Count; i++) {
				this.mPendingFeedCalls [i].Process ();
			}
			this.mPendingFeedCalls.Clear ();
			this.mPendingFeedCalls = null;
		}

		/// <summary>
		/// Empties the queue but keeps the list, so later calls can still be added and processed.
		/// </summary>
		public void ClearPendingFeedCalls ()
		{
			if (this.mPendingFeedCalls != null) {
				this.mPendingFeedCalls.Clear ();
			}
		}

		private void OnViewLoaded ()
		{
			// Undoes the UIManager view lock taken when combat view is requested, then shows the
			// HUD.
			UIManager.Inst.UnlockView ();
			UIManager.Inst.SetHUDVisible ();
			if (mContextMenu == null) {
				UIManager.Inst.QueueDialog ("ContextMenu", "UIAssets/Prefabs/UI/ContextMenu/ContextMenu.prefab", Call<GameObject>.Make (new Delegate<GameObject> (this.OnContextMenuLoaded)), LAYER_CONTEXT_MENUS, 1);
			}
			// The damaged-base and return-to-base callbacks run only when the loaded view is a
			// BaseView, damaged first. Both are then cleared, so each fires once.
			if (mCurrentView is BaseView) {
				if (mCallIfBaseDamaged != null) {
					mCallIfBaseDamaged.Process ();
				}
				if (mCallOnReturnToBase != null) {
					mCallOnReturnToBase.Process ();
				}
				mCallOnReturnToBase = null;
				mCallIfBaseDamaged = null;
			}
			BaseComms.RequestRecentAttackers ();
			log.Info ("Game Load Finished. Reload Callback - ", new object[] {
				Game.Inst.GameReloadCallback
			});
			// The reload callback is cleared after it runs, so a later view load does not repeat
			// it.
			if (Game.Inst.GameReloadCallback != null) {
				Game.Inst.GameReloadCallback ();
				Game.Inst.GameReloadCallback = null;
			}
		}

		public void OpenLeaderboard ()
		{
			// The leaderboard controller is always initialised on its "Planet" setting.
			UIManager.Inst.QueueDialog ("Leaderboard", "UIAssets/Prefabs/Leaderboard/Leaderboard.prefab", Call<GameObject>.Make (new Delegate<GameObject> (delegate(GameObject g) {
				g.GetComponent<LeaderboardController> ().Init ("Planet");
			})), LAYER_PRIMARY_DIALOGS, 10);
		}

		public void OnScriptTriggerCompleted ()
		{
			// One-shot, because the callback is cleared whether or not it was set.
			if (this.mCallOnScriptTriggerConcluded != null) {
				this.mCallOnScriptTriggerConcluded.Process ();
			}
			this.mCallOnScriptTriggerConcluded = null;
		}

		private void OnPersistentBaseHudLoaded (object obj)
		{
			DebugUtils.Assert (obj != null);
			// Any earlier HUD instance is disposed before the new one is taken from the "MainHUD"
			// package.
			Disposable.SafeDisposeGameObject<BaseHudController> (ref this.mPersistentBaseHUD);
			DialogPackage dialogPackage = UIManager.Inst.GetDialogPackageWithTag ("MainHUD");
			this.mPersistentBaseHUD = (dialogPackage.Dialog as BaseHudController);
			this.mPersistentBaseHUD.Init ();
			this.mPersistentBaseHUD.OnViewSwitch (RootView.ViewType.Base);
			// A battle that started before the HUD loaded is passed on now, so the HUD does not
			// miss the combat state.
			if (this.BaseInCombat) {
				this.mPersistentBaseHUD.OnBaseCombat (this.BaseInCombat);
			}
		}

		private void OnRepairBaseStarted ()
		{
			// An attack report is requested only when the base leaves a non-Normal state. The
			// state is then forced to Normal.
			if (BaseControl.CurrentBaseState != BaseController.BaseState.Normal) {
				BaseComms.RequestAttackReport ();
			}
			BaseControl.CurrentBaseState = BaseController.BaseState.Normal;
		}

		private void OnRepairBaseButtonPress (GameObject button, string storeId)
		{
			// The pressed button's name picks the path: ID_START starts a normal repair, while
			// ID_INSTANT buys the store item with "-1".
			if (button.name == ID_START) {
				BaseComms.RepairAllBase ();
				this.OnRepairBaseStarted ();
			} else if (button.name == ID_INSTANT) {
				BaseComms.PurchaseFromStore (storeId, "-1");
			}
		}

		private void OnFleetTabsLoaded (object obj)
		{
			DebugUtils.Assert (obj != null);
			// Any earlier tab group is disposed before the new one is taken from the "FleetTabs"
			// package.
			Disposable.SafeDisposeGameObject<FleetTabGroupController> (ref this.mFleetTabs);
			DialogPackage dialogPackage = UIManager.Inst.GetDialogPackageWithTag ("FleetTabs");
			this.mFleetTabs = (dialogPackage.Dialog as FleetTabGroupController);
			this.mFleetTabs.Init ();
		}

		/// <summary>
		/// Presses the tab of the fleet at the given index, unless the tabs are not loaded or a
		/// full-screen dialog is open. It returns true whether or not a tab was found.
		/// </summary>
		public bool SelectFleetTab (int index)
		{
			if (this.mFleetTabs != null && !UIManager.Inst.IsFullScreenDialogOpen ()) {
				ProxyFleet fleet = FleetManager.Inst.GetFleetFromIndex (index);
				if (fleet != null) {
					FleetTabController tab = this.mFleetTabs.FindTabForFleet (fleet);
					if (tab != null) {
						this.mFleetTabs.OnFleetTabPressed (tab);
					}
				}
			}
			return true;
		}

		private void OnNotificationPanelLoaded (object obj)
		{
			Disposable.SafeDispose (ref this.mNotificationPanel);
			this.mNotificationPanel = UIManager.Inst.GetDialogPackageWithTag ("NotificationHUD").DialogObj;
			this.mNotificationController = this.mNotificationPanel.GetComponent<NotificationDisplayController> ();
			if (this.mNotificationController != null) {
				this.mNotificationController.Init ();
			}
			// The manager and display controller are linked both ways before queued notifications
			// are added. HUDReady is set last, after the invite count is posted.
			this.mNotificationController.Manager = this.mHUDNotificationManager;
			this.mHUDNotificationManager.Controller = this.mNotificationController;
			this.AddConnectedNotifications ();
			this.mHUDNotificationManager.HUDReady = true;
		}

		private void AddConnectedNotifications ()
		{
			// Counts unviewed alliance invites. With two, "count" is set to "2" and one summary
			// notification is added; with none, nothing is added.
			int alertCount = 0;
			foreach (BaseAllianceInviteController invite in BaseControl.FindAllObjectsOf<BaseAllianceInviteController>()) {
				if (!invite.Viewed) {
					alertCount++;
				}
			}
			if (alertCount > 0) {
				Context ctx = Context.Root.Get ("dialog.allianceController.feedBuilder");
				// The old "count" value is cleared before the new one is written into the shared
				// feed-builder context.
				ctx.ClearData ("count");
				ctx ["count"] = alertCount.ToString ();
				mHUDNotificationManager.AddNotification ("Alliance", "inviteCount", ctx.Process ("[/s.notification_alliance_InviteCount_upper]"), ctx.Process ("[/s.notification_alliance_InviteCount_lower]"), true, false, true, true, Time.time, "Base,Planet,Sector", 3, Call.Make<string> (new Delegate<string> (this.OnAllianceNotificationClick), "invitations"), "UIAssets/Prefabs/UI/HUD/NotificationItem.prefab", string.Empty, string.Empty);
			}
		}

		private void OnContextMenuLoaded (object obj)
		{
			DebugUtils.Assert (obj != null);
			Disposable.SafeDisposeGameObject<ContextMenuController> (ref this.mContextMenu);
			DialogPackage dialogPackage = UIManager.Inst.GetDialogPackageWithTag ("ContextMenu");
			this.mContextMenu = (dialogPackage.Dialog as ContextMenuController);
			this.mContextMenu.Init ();
			// Removing the handler before adding it keeps one subscription, even when the context
			// menu loads more than once.
			UIEventController.onContextMenuClick -= this.OnContextMenuClick;
			UIEventController.onContextMenuClick += this.OnContextMenuClick;
		}

		public void SpawnStoreDialog (string tab, string blueprintId)
		{
			GameFeatureController gameFeatures = BaseControl.GameFeatures;
			// The store opens only when the "events" feature is enabled. Otherwise a
			// disabled-events popup is shown instead.
			if (gameFeatures != null && gameFeatures.IsEnabled ("events")) {
				UIManager.Inst.QueueDialog ("Store", "UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", Call<GameObject>.Make<string, string> (new Delegate<GameObject, string, string> (this.OnStoreDialogLoaded), tab, blueprintId), LAYER_PRIMARY_DIALOGS, 10);
			} else {
				Singleton<RootView>.Inst.AddPopupDialog ("eventdisabled", "[/s.dialog_mr_title]", "[/s.events_disabled_click]", GenericPopupDialogController.OkButtonSetup (GenericPopupDialogController.ButtonType.GenBlue), null, true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
			}
		}

		private void OnStoreDialogLoaded (GameObject dialog, string tab, string blueprintId)
		{
			StoreDialogController storeController = dialog.GetComponent<StoreDialogController> ();
			storeController.Init (tab, blueprintId);
		}

		public void SpawnShipFactoryHullSelector ()
		{
			// The prefab is picked from ShipFactoryPrefabs by SHIPFACTORY_STYLE, not from a fixed
			// path.
			UIManager.Inst.QueueDialog ("Ship Factory Hull Selector", UIManager.Inst.ShipFactoryPrefabs [UIManager.SHIPFACTORY_STYLE], Call<GameObject>.Make (new Delegate<GameObject> (this.OnHullSelectorLoaded)), LAYER_PRIMARY_DIALOGS, 10);
		}

		private void OnHullSelectorLoaded (GameObject dialog)
		{
			ShipFactoryHullSelectorDialogController ctrl = dialog.GetComponent<ShipFactoryHullSelectorDialogController> ();
			if (ctrl != null) {
				ctrl.Init ();
			}
		}

		public void SpawnShipFactoryForEditController (EditHullController controller, bool isRefit)
		{
			UIManager.Inst.QueueDialog ("Ship Factory", "UIAssets/Prefabs/ShipFactoryDialog/ShipFactoryDialog.prefab", Call<GameObject>.Make<EditHullController, bool> (new Delegate<GameObject, EditHullController, bool> (this.OnShipFactoryDialogLoaded), controller, isRefit), LAYER_PRIMARY_DIALOGS, 8);
		}

		private void OnShipFactoryDialogLoaded (GameObject dialog, EditHullController controller, bool isRefit)
		{
			ShipFactoryDialogController ctrl = dialog.GetComponent<ShipFactoryDialogController> ();
			if (ctrl != null) {
				// A refit fires the "SR1" script trigger when the trigger system exists, then
				// loads from the refit. Otherwise the dialog loads from the edit-hull controller.
				if (isRefit) {
					if (BaseControl != null && BaseControl.ScriptTriggerSystem != null) {
						BaseControl.ScriptTriggerSystem.Trigger ("SR1");
					}
					ctrl.LoadDialogFromRefit (controller);
				} else {
					ctrl.LoadDialogFromEditHullController (controller);
				}
			}
		}

		public void SpawnPlayerSettings (string tab)
		{
			UIManager.Inst.QueueDialog ("PlayerSettings", "UIAssets/Prefabs/PlayerSettingsDialog/PlayerSettings.prefab", Call<GameObject>.Make<string> (new Delegate<GameObject, string> (this.OnPlayerSettingsDialogLoaded), tab), LAYER_PRIMARY_DIALOGS, 10);
		}

		/// <summary>
		/// Passes straight to the notification manager, which removes every notification of that
		/// type.
		/// </summary>
		public void RemoveAllNotificationsByType (string type)
		{
			this.NotificationManager.RemoveAllNotificationsByType (type);
		}
	}
}
