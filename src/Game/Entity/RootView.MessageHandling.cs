/*
 * Routes text commands from the game, chat, alliance and proxy connections to the right controller
 * or view, and queues popup dialogs. Each popup is queued through UIManager with a prefab path, a
 * layer and a bound Call; once the prefab loads, that Call runs one of the On...Loaded methods
 * here, which set up the dialog's controller. DispatchBase switches on the first token and handles
 * a few commands itself; commands that break out of the switch go to mBaseController and then, if
 * it declines, to the current view. Persistent "vp" events are buffered until initial data is
 * loaded and only reach the controllers once "vx" has been seen. The file also subscribes to and
 * unsubscribes from the rate-game and event controllers, and Dispose tears all of this down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Game.Comms;
using Game.Comms.Framework;
using Game.Comms.Base;
using Game.Comms.Sector;
using Game.Comms.Combat;
using Game.Comms.Platform;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.RateGame;
using Game.Utils;
using Game.UIControllers.BattleReportDialog;
using Game.UIControllers.PersistentBaseHUD;

namespace Game.Entity
{
	public partial class RootView : Singleton<RootView>
	{
		/// <summary>
		/// Queues a popup that button input cannot close; the five-argument OnUnClosablePopupLoaded
		/// overload sets up its controller once the prefab loads.
		/// </summary>
		public void AddUnclosablePopupDialog(string tag, string title, string message, string contextPath = "")
		{
			// The tag built here through the shared StringUtil.EmptyStringBuilder is the same
			// string that GetGenericPopupTag(tag) returns.
			UIManager.Inst.QueueDialog(StringUtil.EmptyStringBuilder.Append("GenericPopup_").Append(tag).ToString(), "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", Call<GameObject>.Make(OnUnClosablePopupLoaded, tag, title, message, contextPath), LAYER_WARNING_DIALOGS);
		}

		/// <summary>
		/// Every cancel dialog uses the fixed tag "ProcessCancelPopup", whatever contextStr is
		/// passed.
		/// </summary>
		public void AddProcessCancelDialog(string contextStr, Call<GameObject> callback, ModuleController controller, string contextBindString)
		{
			UIManager.Inst.QueueDialog("ProcessCancelPopup", "UIAssets/Prefabs/UI/Popups/CancelProcessConfirmationDialog.prefab", Call<GameObject>.Make(OnContextCancelPopupLoaded, contextStr, callback, controller, contextBindString), LAYER_WARNING_DIALOGS);
		}

		/// <summary>
		/// info is optional; OnAllianceInfoPopupLoaded chooses the Init overload by whether it is
		/// null.
		/// </summary>
		public void AddAllianceInfoPopup(string allianceId, Call<string> onInviteAccepted, AllianceInfoBasic info = null)
		{
			UIManager.Inst.QueueDialog("AllianceInfoPopup", "UIAssets/Prefabs/UI/Popups/AllianceInfoDialog.prefab", Call<GameObject>.Make(OnAllianceInfoPopupLoaded, allianceId, onInviteAccepted, info), LAYER_WARNING_DIALOGS);
		}

		
		/// <summary>
		/// Sets IsDismissable and DefaultAction before Init, so the back-button action is in place
		/// when the dialog is set up with its context.
		/// </summary>
		private void OnContextPopupLoaded(object obj, string context, Call<GameObject> callback, string contextPath, string backButtonCallback)
		{
			GameObject go = obj as GameObject;
			GenericPopupDialogController controller = go.GetComponent<GenericPopupDialogController>();
			controller.IsDismissable = true;
			controller.DefaultAction = backButtonCallback;
			controller.Init(context, callback, contextPath);
		}

		/// <summary>
		/// Sets CanCloseOnButtonInput to false after Init, so the popup can only be closed through
		/// its own controller logic.
		/// </summary>
		private void OnUnClosablePopupLoaded(object obj, string context, Call<GameObject> callback, string contextPath)
		{
			GameObject go = obj as GameObject;
			GenericPopupDialogController controller = go.GetComponent<GenericPopupDialogController>();            
            controller.Init(context, callback, contextPath);
			controller.CanCloseOnButtonInput = false;
		}

		/// <summary>
		/// The tag argument is not read here; it only named the queued dialog.
		/// </summary>
		private void OnUnClosablePopupLoaded(object obj, string tag, string title, string message, string contextPath)
		{
			GameObject go = obj as GameObject;
			GenericPopupDialogController controller = go.GetComponent<GenericPopupDialogController>();
			// A null callback and a button count of 0 mean this popup is set up with no buttons.
			controller.Init(title, message, null, 0, contextPath, false); // false because tutorial shouldnt block
			controller.CanCloseOnButtonInput = false;
		}

		private void OnContextCancelPopupLoaded(object obj, string context, Call<GameObject> callback, ModuleController controller, string contextBindString)
		{
			GameObject go = obj as GameObject;
			var cancelConfirmation = go.GetComponent<global::Game.UIControllers.CancelProcessConfirmationDialog.CancelProcessConfirmationDialogController>();
			// The process controller is passed in before the general Init with context and
			// callback.
			cancelConfirmation.InitProcessDialog(controller);
			cancelConfirmation.Init(context, callback, contextBindString);
		}

		private void OnAllianceInfoPopupLoaded(object obj, string allianceId, Call<string> onInviteAccepted, AllianceInfoBasic info = null)
		{
			GameObject go = obj as GameObject;
			var allianceInfoController = go.GetComponent<global::Game.UIControllers.AllianceInfoDialog.AllianceInfoDialogController>();

			// A null info selects the two-argument Init overload.
			if (info != null)
			{
				allianceInfoController.Init(allianceId, onInviteAccepted, info);
			}
			else
			{
				allianceInfoController.Init(allianceId, onInviteAccepted);
			}
		}

		/// <summary>
		/// Calls base.Dispose first, then detaches from meta maps, event sources and controllers,
		/// and only then disposes the owned comms and controllers.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			DisconnectAllMetaMaps();
			UnRegisterFromEventController();
			UnregisterFromGlobalAnalyticsEvents();
			UnRegisterFromPlayerInfoController();
			UnRegisterFromRateGameController();

			Disposable.SafeDispose(ref mBaseController);
			Disposable.SafeDispose(ref mCombatController);
			Disposable.SafeDispose(ref mBattleComms);
			Disposable.SafeDispose(ref mPlatformComms);
			Disposable.SafeDispose(ref mGatewayComms);
			Disposable.SafeDispose(ref mHydraComms);
			Disposable.SafeDispose(ref mFrameworkComms);
			Disposable.SafeDispose(ref mBaseComms);
			Disposable.SafeDispose(ref mSectorComms);
			Disposable.SafeDispose(ref mBattleReplayStream);
			Disposable.SafeDispose(ref mHUDNotificationManager);
			Disposable.SafeDispose(ref mAllianceController);
			Disposable.SafeDispose(ref mGlobalParams);

			// The rate-game spawner process is removed from the Scheduler as well as disposed, so
			// it cannot fire its callback after teardown.
			Scheduler.Inst.SafeUnregisterAndDispose(ref mRateGameDialogSpawner);

			mCurrentView = null;
			mContextMenu = null;
			mPersistentBaseHUD = null;
			mPendingChatCommands = null;
			mChatUI = null;
			// With both mChatUI and mPendingChatCommands cleared, any later DispatchChat call
			// reaches the Fatal log branch.
			mPendingBattleResultCalls = null;
			// Resetting this flag means a later "vp" event is again treated as part of the initial
			// batch and returns before it reaches the controllers.
			mInitialPersistentEventsReceived = false;
			mUIManagerIsReady = false;

			// These are static events, so they are removed here explicitly; otherwise they would
			// keep calling this disposed instance.
			UIEventController.onContextMenuClick -= OnContextMenuClick;
			global::Game.Controllers.Base.BaseAllianceInviteController.OnNewAllianceInvite -= OnNewAllianceInvite;
		}

		#region RateGame

		/// <summary>
		/// Unsubscribes from any previous controller first, so calling this again cannot
		/// double-subscribe; passing null just detaches.
		/// </summary>
		private void RegisterToRateGameController(RateGameController controller)
		{
			UnRegisterFromRateGameController();
			mRateGameController = controller;
			if (mRateGameController != null)
			{
				mRateGameController.OnTriggerRateGame += OnRateGameController_TriggerRateGame;
				mRateGameController.OnDisposing += OnRateGameController_Disposing;
			}
		}

		/// <summary>
		/// Removes the handlers but leaves mRateGameController set; callers that want it gone must
		/// also null the field.
		/// </summary>
		private void UnRegisterFromRateGameController()
		{
			if (mRateGameController != null)
			{
				mRateGameController.OnTriggerRateGame -= OnRateGameController_TriggerRateGame;
				mRateGameController.OnDisposing -= OnRateGameController_Disposing;
			}
		}

		/// <summary>
		/// Ignores disposal notices from any object other than the current controller, so the
		/// reference is only cleared for the controller actually held.
		/// </summary>
		private void OnRateGameController_Disposing(ObjectController obj)
		{
			if (ReferenceEquals(obj, mRateGameController))
			{
				UnRegisterFromRateGameController();
				mRateGameController = null;
			}
		}

		/// <summary>
		/// Runs at most once per instance: mHasTriggeredRateGame blocks every later trigger, even
		/// if the user picks remind later.
		/// </summary>
		private void OnRateGameController_TriggerRateGame(string responseCode)
		{
			if (mHasTriggeredRateGame)
			{
				return;
			}
			mHasTriggeredRateGame = true;

			// Create dialog spawn process to run as soon as it detects there are no other dialogs open or in queue
			mRateGameDialogSpawner = new RateGameDialogSpawnerProcess(responseCode, Call<RateGameDialogSpawnerProcess>.Make((spawner) =>
			{
				// Check process is done and is the latest registered process
				if (ReferenceEquals(spawner, mRateGameDialogSpawner))
				{
					// Clear process
					mRateGameDialogSpawner = null;

					// Each button's id becomes the GameObject name that the result callback
					// switches on.
					GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]
					{
						new GenericPopupDialogController.ButtonSetup()
						{
							buttonType = GenericPopupDialogController.ButtonType.Gold,
							id = "ratenow",
							label = "[/s.rate_now:U]"
						},
						new GenericPopupDialogController.ButtonSetup()
						{
							buttonType = GenericPopupDialogController.ButtonType.GenBlue,
							id = "remindlater",
							label = "[/s.remind_later:U]"
						},
						new GenericPopupDialogController.ButtonSetup()
						{
							buttonType=GenericPopupDialogController.ButtonType.GenBlue,
							id = "nothanks",
							label = "[/s.no_thanks:U]"
						}
					};

					// Spawn dialog
					AddPopupDialog("RATEGAME_DIALOG", "[/s.rate_dialog_title:U]", "[/s.rate_dialog_description]", buttons,
						Call<GameObject>.Make((go) =>
						{
							// The callback receives the pressed button's GameObject, and its name
							// is one of the ids set above.
							log.Info("[RateGameDialog] Button selected: ", go.name);

							// The controller may have been disposed while the dialog was open; in
							// that case the choice is only logged remotely.
							if (mRateGameController == null)
							{
								log.Remote("ERROR.RootView.RateGameResult", "[RateGameDialog] Recieved rate dialog response but rate game controller does not exist");
								return;
							}

							switch (go.name)
							{
								case "ratenow":
									log.Info("[RateGameDialog] User has selected rate now");

									// Asserts in debug builds but still guards with the null
									// check, so release builds skip opening the store without
									// throwing.
									DebugUtils.Assert(mPlatformComms != null, "Cannot open store if platform comms is null");
									if (mPlatformComms != null)
									{
										mPlatformComms.GotoGameInStore();
									}

									if (mRateGameController != null)
									{
										// Rate now and no thanks both call MarkComplete; remind
										// later logs the choice and does not.
										mRateGameController.MarkComplete();
									}

									break;
								case "nothanks":
									log.Info("[RateGameDialog] User has selected no thanks");

									if (mRateGameController != null)
									{
										mRateGameController.MarkComplete();
									}

									break;
								case "remindlater":
									log.Info("[RateGameDialog] User has selected remind later");

									break;
								default:
									log.Remote("ERROR.RootView.RateGameResult", "[RateGameDialog] Unknown rate game dialog response: ", go.name);
									break;
							}
						}), true, false, "UIAssets/Prefabs/UI/Popups/FeaturePicturePopupDialog.prefab");
				}
			}));

			// The field is assigned before registration, so the completion callback's
			// ReferenceEquals check matches this spawner. If a newer spawner replaced it, the
			// older one's completion is ignored.
			Scheduler.Inst.Register(mRateGameDialogSpawner);
		}

		#endregion RateGame

		#region EventController
		/// <summary>
		/// Same unsubscribe-then-subscribe pattern as the rate-game controller; the event
		/// notification is shown only once a non-null controller is hooked up.
		/// </summary>
		private void RegisterToEventController(DestroyCargoEventController controller)
		{
			UnRegisterFromEventController();

			mActiveEventController = controller;
			if (mActiveEventController != null)
			{
				mActiveEventController.OnEventStarted += OnEventStarted;
				mActiveEventController.OnEventCompleted += OnEventCompleted;
				mActiveEventController.OnShopClosed += OnEventShopClosed;
				mActiveEventController.OnDisposed += OnEventShopDisposed;
				mActiveEventController.OnClaim += OnClaim;

				LoadEventNotification();
			}
		}

		#endregion EventController

		#region PlayerInfoController

		private void RegisterToPlayerInfoController(BasePlayerInfoController controller)
		{
			UnRegisterFromPlayerInfoController();

			mPlayerInfo = controller;
		}

		/// <summary>
		/// Only the reference is dropped, because RegisterToPlayerInfoController subscribes to no
		/// events on it.
		/// </summary>
		private void UnRegisterFromPlayerInfoController()
		{
			if (mPlayerInfo == null) return;

			mPlayerInfo = null;
		}

		#endregion PlayerInfoController

		#region EventNotification
		/// <summary>
		/// Does nothing without a notification manager or an event controller, or while the
		/// tutorial is active. ResponseOnIsTutorial calls this again once the tutorial ends.
		/// </summary>
		private void LoadEventNotification()
		{
			if (NotificationManager == null) return;
			if (mActiveEventController == null) return;
			if (mTutorialState == TutorialStateType.Active) return;

			// Closes any existing event notification first, so at most one is open at a time.
			CloseEventNotification();
			// The notification is timestamped with Time.time and limited to the
			// "Base,Sector,Planet" contexts. It uses a dedicated event item prefab with empty text
			// fields.
			mActiveEventNotification = NotificationManager.AddNotification("Event", string.Empty, string.Empty, string.Empty, false, false, false, true, Time.time, "Base,Sector,Planet", 0, null, "UIAssets/Prefabs/UI/HUD/EventNotificationItem.prefab", string.Empty, string.Empty);
		}

		private void CloseEventNotification()
		{
			if (NotificationManager == null) return;
			if (mActiveEventNotification == null) return;

			NotificationManager.CloseItem(mActiveEventNotification);
			mActiveEventNotification = null;
		}

		/// <summary>
		/// Clearing the controller before CloseEventNotification is fine, since closing only checks
		/// the manager and the stored notification.
		/// </summary>
		private void UnRegisterFromEventController()
		{
			if (mActiveEventController != null)
			{
				mActiveEventController.OnEventStarted -= OnEventStarted;
				mActiveEventController.OnEventCompleted -= OnEventCompleted;
				mActiveEventController.OnShopClosed -= OnEventShopClosed;
				mActiveEventController.OnDisposed -= OnEventShopDisposed;
				mActiveEventController.OnClaim -= OnClaim;
			}

			mActiveEventController = null;
			CloseEventNotification();
		}
		#endregion

		#region UILayers
		/// <summary>
		/// Returns false with priority 0 when the layer name is not in mUILayerNameToLayer.
		/// </summary>
		public bool TryParseUILayer(string layerName, out int priority)
		{
			return mUILayerNameToLayer.TryGetValue(layerName, out priority);
		}
		#endregion

		#region HUD
		private void InitHUDNotificationManager()
		{
			mHUDNotificationManager = new HUDNotificationManager();
			// The HUD notification manager always starts in Base mode.
			mHUDNotificationManager.SetGameMode(RootView.ViewType.Base);
		}

		private void InitFeedManager()
		{
			mFeedManager = new FeedManager();
		}

		#endregion HUD

		#region Warping
		/// <summary>
		/// HomeSector -1 means no home sector. For example, with HomeSector 5, mapId 5 is allowed
		/// without looking in mAllowedWarpLocations; with HomeSector -1 every id goes to the set
		/// lookup.
		/// </summary>
		public bool IsAllowedWarpLocation(int mapId)
		{
			if (mapId == HomeSector && HomeSector != -1)
				return true;
			return mAllowedWarpLocations.Contains(mapId);
		}

		public bool IsValidPlanet(int mapId)
		{
			if (mapId == HomePlanet && HomePlanet != -1)
				return true;
			return mValidPlanets.Contains(mapId);
		}

		/// <summary>
		/// MetaUtils.IsSectorMap chooses the rule: sector ids use the warp-location check, and all
		/// others use the planet check.
		/// </summary>
		public bool IsValidMetaMapId(int mapId)
		{
			if (global::Game.Utils.MetaUtils.IsSectorMap(mapId))
				return IsAllowedWarpLocation(mapId);
			else
				return IsValidPlanet(mapId);
		}
		#endregion Warping

		#region Property Delegation
		public void OnBasePropertySet(string id, string name, object value, bool isInstanceProperty)
		{
			// No null check, so this must not be called before mBaseController exists or after
			// Dispose.
			mBaseController.OnBasePropertySet(id, name, value, isInstanceProperty);
		}
		#endregion

		#region Message Handling
		// B-proxy
		public void DispatchBProxy(string msg)
		{
			// Only a MetaView receives proxy messages; for any other current view the message is
			// dropped.
			if (mCurrentView is MetaView)
				((MetaView)mCurrentView).DispatchBProxy(msg);
		}
		// Alliance server
		public void OnAlliancePropertySet(string id, string name, object value, bool isInstanceProperty)
		{
			
		}
		// Chat server
		public void DispatchChat(string command)
		{
			// Chat that arrives before the chat UI exists is buffered in mPendingChatCommands.
			// With neither the UI nor the buffer present, the command is lost and logged as fatal.
			if (mChatUI != null)
				mChatUI.DispatchChat(command);
			else if (mPendingChatCommands != null)
			{
				mPendingChatCommands.Add(command);
			}
			else
				log.Fatal("Recieved chat command but no pending array or UI: ", command);
		}

		public void DispatchAlliance(string command)
		{
			// Forwards without a null check on mAllianceController.
			mAllianceController.DispatchAlliance(command);
		}
		// Game server
		public void DispatchBase(string[] msgTokens)
		{
			// msgTokens must hold at least one token. Cases that return are handled only here;
			// cases that break go on to mBaseController and the current view.
			switch (msgTokens[0])
			{
				case "ista":
					this.ResponseOnIsTutorial(msgTokens);
					break;
				case "mid":
					this.SetHomePlanet(msgTokens[1], msgTokens[2], msgTokens[3], msgTokens[4], msgTokens[5], msgTokens[6]);
					break;
				case "lb":
					// The float coordinates are parsed with the invariant culture, so "1.5" reads
					// the same on any device locale; the map id uses int.Parse with the current
					// culture.
					this.ResponseOnBaseLocationRequested(int.Parse(msgTokens[1]), float.Parse(msgTokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(msgTokens[3], System.Globalization.CultureInfo.InvariantCulture));
					return;
				case "lg":
					this.ResponseOnBattleLootGained(msgTokens[1], msgTokens[2], int.Parse(msgTokens[3]), msgTokens[4]);
					return;
                case "pg":
                    this.ResponseOnBattleEventPointsGained(msgTokens[1], int.Parse(msgTokens[2]));
                    return;
				case "rnc":
					this.ResponseOnRequestNameChangeDialog();
					return;
				case "v":	// server event
					// HandleServerEvent runs for every "v" event; ResponseOnEvent then decides
					// whether it is consumed or passed on to the controllers.
					HandleServerEvent(msgTokens);

					if (ResponseOnEvent(msgTokens))
						return;

					break;
				case "vp":
					// server events for persistent notifications (mail, reports, etc)
					// component 1 is special message containing event information
					// component 2 is needed for the script's own systems
					int splitIndex = Math.Max(0, Array.IndexOf<string>(msgTokens, "|"));
					string[] persistentEvent = new string[splitIndex];
					Array.Copy(msgTokens, persistentEvent, persistentEvent.Length);
					string[] actualEvent = new string[msgTokens.Length - splitIndex];
					Array.Copy(msgTokens, splitIndex, actualEvent, 0, actualEvent.Length);
					// The first token of the event part is replaced with "v", so later handlers
					// treat it like an ordinary server event.
					actualEvent[0] = "v";
					// Reassigning msgTokens means the dispatch after the switch sees the rewritten
					// "v" event, not the original "vp" message.
					msgTokens = actualEvent;


                    // Before the base's initial data has loaded, notification creation is deferred
                    // as a Call in mPendingFeedCalls, created on first use.
                    if (BaseControl.InitialDataLoaded)
                    {
                        CreatePersistentNotification(persistentEvent, actualEvent);
                    }
                    else
                    {
                        if (mPendingFeedCalls == null)
                        {
                            mPendingFeedCalls = new List<Call>();
                        }
                        mPendingFeedCalls.Add(Call.Make(CreatePersistentNotification, persistentEvent, actualEvent));
                    }

					// Until "vx" arrives, persistent events only produce notifications and return
					// early. They are not confirmed and do not reach ResponseOnEvent or the
					// controllers.
					if (mInitialPersistentEventsReceived)
					{
						mBaseComms.ConfirmEventsReceived();

						if (ResponseOnEvent(actualEvent))
							return;
					}
					else
						return;

					break;
				case "vx":
					// "vx" marks the end of the initial persistent batch; from here on, each "vp"
					// event is confirmed as it arrives.
					mInitialPersistentEventsReceived = true;
					mBaseComms.ConfirmEventsReceived();
					return;
			}

			if (mBaseController.DispatchBase(msgTokens))
				return;

			if (mCurrentView != null)
				mCurrentView.DispatchBase(msgTokens);
		}

		private void ResponseOnIsTutorial(string[] tokens)
		{
			// Tutorial mode is on only when tokens[1] is exactly "1". isAtInitialCheckpoint falls
			// back to isTutorial when the third token is missing, and it is only logged.
			bool isTutorial = (tokens[1] == "1" ? true : false);
			bool isAtInitialCheckpoint = (tokens.Length >= 3) ? (tokens[2] == "1" ? true : false) : isTutorial;
			log.Info("ResponseOnIsTutorial. isTutorial: ", isTutorial, ", isAtInitialCheckpoint: ", isAtInitialCheckpoint);

			// The old mTutorialState is read before it is overwritten below. Going from Active to
			// not-tutorial forces an avatar upload, and the first answer while state is Unknown
			// calls GetBaseOnGameReady.
			if (!isTutorial && mTutorialState == TutorialStateType.Active)
			{
				Singleton<AvatarLoader>.Inst.ForceUploadUserAvatar();
			}
            else if (mTutorialState == TutorialStateType.Unknown)
            {
                log.Info("Check for tutorial. state: ", isTutorial);

                Game.Inst.GetBaseOnGameReady();
            }
		
			mTutorialState = isTutorial ? TutorialStateType.Active : TutorialStateType.Inactive;

			if (!isTutorial) //do not query feeds - we only want the query when the player reaches the base, this is fired from GlobalUIController too
			{
				if (!mWhatsNewHasBeenQueried)
				{
					// Release notes are requested at most once. If the first answer comes during
					// the tutorial, the request is made with an empty handler and the flag is
					// still set, so no content is generated later.
					mFrameworkComms.GetReleaseNotes("0", Call<FrameworkResponse>.Make(GenerateWhatsNewContent));
				}

				//if we are no longer in tutorial load the context available notification
				LoadEventNotification();

				//if we are no longer in the tutorial, let's show the new user rate popup
				if(!mNewUserHasBeenQueried)
					QueryNewUserSale();
			}
			else
			{
				if (!mWhatsNewHasBeenQueried)
				{
					mFrameworkComms.GetReleaseNotes("0", Call<FrameworkResponse>.Make((FrameworkResponse r) => { }));
				}
			}

			mWhatsNewHasBeenQueried = true;
		}

		public void ResponseOnBaseLocationRequested(int mapId, float x, float y)
		{
			if (CurrentView == null)
				return;

			// Ids below MetaUtils.SECTOR_ID_STRIDE, and ids that fail IsValidMetaMapId, show a
			// locate-failed popup instead of moving the camera.
			if (mapId < MetaUtils.SECTOR_ID_STRIDE ||
				!IsValidMetaMapId(mapId))
			{
				// @LOC:START
				GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]
					{
						new GenericPopupDialogController.ButtonSetup()
						{
							buttonType = GenericPopupDialogController.ButtonType.GenBlue,
							id = "ok",
							label = "[/s.ok:U]"
						}
					};
				// @LOC:STOP
				AddPopupDialog("LOCATE_FAILED", "[/s.relocation_fail_title]", "[/s.relocation_cant_reach_location]", buttons,
					Call<GameObject>.Make(OnCloseLocateFailed), true);
				return;
			}
			// Closes the PlayerSettings dialog before navigating; the coordinates are passed as
			// world coordinates (posInUserCoords false).
			UIManager.Inst.CloseDialogWithTag("PlayerSettings");
			NavigateToMetaViewCoords(mapId, new Vector2(x, y), false);
		}

		/// <summary>
		/// If the target map is already shown, the camera lerps there over 0.25; otherwise a new
		/// meta view is requested at pos. User coordinates are converted only in the same-map case,
		/// and RequestMetaView receives the flag otherwise.
		/// </summary>
		public void NavigateToMetaViewCoords(int mapId, Vector2 pos, bool posInUserCoords)
		{
			if (CurrentView is MetaView)
			{
				MetaView view = (MetaView)CurrentView;
				if (view.MapId == mapId)
				{
					if (posInUserCoords)
						pos = view.FromUserCoords(pos);
					view.ScrollCamera.LerpTo(pos, 0.25f);
				}
				else
				{
					RequestMetaView(mapId, null, null, pos, -1, string.Empty, false, null, posInUserCoords);
				}
			}
			else
			{
				RequestMetaView(mapId, null, null, pos, -1, string.Empty, false, null, posInUserCoords);
			}
		}

		/// <summary>
		/// The locate-failed popup has only an OK button, so nothing needs to happen when it
		/// closes.
		/// </summary>
		void OnCloseLocateFailed(GameObject obj)
		{
		}

		/// <summary>
		/// battleId is bound into the confirm callback. The warning sound is played right after the
		/// dialog is queued, not when it appears.
		/// </summary>
		private void LoadBaseUnderAttackForcedDialog(string battleId = null)
		{
			// @LOC:START
			GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]
			{
				new GenericPopupDialogController.ButtonSetup()
				{
					buttonType= GenericPopupDialogController.ButtonType.GenBlue,
					id="ok",
					label="[/s.dialog_fleetbattle_join]",
					isBackButtonDefault=true
				}
			};
			// @LOC:STOP
			log.Info("BASECOMBAT: Adding Popup");
			AddPopupDialog("BASE_ATTACK", "[/s.dialog_atkv_title]", "[/s.base_under_attack]", buttons, Call<GameObject>.Make(OnBaseUnderAttackConfirm, battleId), true);
			log.Info("BASECOMBAT: Playing Sound");
			Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattlewarning"));
		}
		#endregion

		#region Popup Dialogs
		/// <summary>
		/// Separate prefixes keep generic and error popups that share a tag from colliding in the
		/// dialog queue.
		/// </summary>
		public string GetGenericPopupTag(string tag)
		{
			return "GenericPopup_" + tag;
		}

		public string GetErrorPopupTag(string tag)
		{
			return "ErrorPopup_" + tag;
		}

		/// <summary>
		/// dismissable and forceInteractableInTutorial are passed through to OnPopupLoaded
		/// unchanged. prefab lets callers such as the rate-game dialog use a different layout with
		/// the same controller.
		/// </summary>
		public void AddPopupDialog(string tag,
									string title,
									string message,
									GenericPopupDialogController.ButtonSetup[] buttonList,
									Call<GameObject> callback,
									bool dismissable = false, /* Used for cosmetic things like dragging a window out of bounds */
									bool forceInteractableInTutorial = false, /*Used to prevent blocking beginning tutorial buttons*/
									string prefab="UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab")
		{
			UIManager.Inst.QueueDialog(GetGenericPopupTag(tag), prefab, Call<GameObject>.Make(OnPopupLoaded, title, message, buttonList, callback, dismissable, forceInteractableInTutorial), LAYER_WARNING_DIALOGS);
		}

		public void AddErrorPopupDialog(string tag,
			string title,
			string message,
			GenericPopupDialogController.ButtonSetup[] buttonList,
			Call<GameObject> callback,
			bool dismissable = false,
			bool forceInteractableInTutorial = false)
		{
			UIManager.Inst.QueueDialog(GetErrorPopupTag(tag), "UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab", Call<GameObject>.Make(OnPopupLoaded, title, message, buttonList, callback, dismissable, forceInteractableInTutorial), LAYER_WARNING_DIALOGS);
		}

		/// <summary>
		/// Certain popups need to display above other warning dialogs. These dialogs will have a priority higher than the LAYER_WARNING_DIALOGS by default
		/// </summary>
		public void AddPriorityErrorPopupDialog(string tag,
			string title,
			string message,
			GenericPopupDialogController.ButtonSetup[] buttonList,
			Call<GameObject> callback,
			bool dismissable = false,
			bool forceInteractableInTutorial = false)
		{
			// Identical to AddErrorPopupDialog except for the higher
			// LAYER_PRIORITY_WARNING_DIALOGS layer.
			UIManager.Inst.QueueDialog(GetErrorPopupTag(tag), "UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab", Call<GameObject>.Make(OnPopupLoaded, title, message, buttonList, callback, dismissable, forceInteractableInTutorial), LAYER_PRIORITY_WARNING_DIALOGS);
		}

		private void OnPopupLoaded(object obj, string title, string message, GenericPopupDialogController.ButtonSetup[] buttonList, Call<GameObject> callback, bool dismissable = false, bool forceInteractableInTutorial = false)
		{
			GameObject go = obj as GameObject;
			GenericPopupDialogController controller = go.GetComponent<GenericPopupDialogController>();
			// Init receives the button count before the buttons are added one by one, so the count
			// must match the array that AddButton then walks.
			controller.Init(title, message, callback, buttonList.Length, string.Empty, forceInteractableInTutorial);
			for (int i = 0; i < buttonList.Length; ++i)
				controller.AddButton(buttonList[i]);

			// For cosmetic purposes only. Do NOT update the dismissable param from init here.
			if (dismissable)
			{
				// Only ever sets true; a false argument leaves whatever Init chose.
				controller.IsDismissable = dismissable;
			}

		}

		private void OnMissionResourcesFullConfirmation(GameObject g, string missionId)
		{
			// Only the "yes" button collects, and only when the base controller and its
			// MissionsController are present.
			if (g.name == "yes" && mBaseController != null)
			{
				var missions = mBaseController.FindFirstObj<MissionsController>();
				if (missions != null)
				{
					missions.ForceCollectMission(missionId);
				}
			}
		}
		#endregion // Popup Dialogs

		#region View Management

		public void DisposeView()
		{
			// Shuts down using the stored view type and then resets it to None.
			ShutDownCurrentView(mCurrentViewType);
			mCurrentViewType = ViewType.None;
		}

		#endregion // View Management
	}
}
