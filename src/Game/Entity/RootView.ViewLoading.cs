/*
 * Switches the game between its base, planet, sector and combat views, and runs the per-frame
 * update and server-event handling for whichever view is active. A view change locks the UI, shuts
 * down the current view and records the new view type and init params. It then forces a garbage
 * collection and asks DescrManager to load that view's descriptor with a callback bound to the
 * right parameters. Each On…ViewLoaded callback builds the view object, initialises it with its
 * controller, sets the audio state and HUD mode, and unlocks the UI. Update drives the
 * controllers, comms, replay stream and current view every frame, while HandleServerEvent
 * dispatches mission, relocation and language events by the event token.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Audio;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.Params;
using Lib.Engine.Script;

using UnityEngine;
using Vector2 = UnityEngine.Vector2;

using Game.Comms;
using Game.Comms.Base;
using Game.Comms.Combat;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Data;
using Game.Descriptor;
using Game.Entity.Base;
using Game.UIControllers;
using Game.UIControllers.FleetTabs;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.PersistentBaseHUD;
using Game.UIControllers.PlayerFeed;
using Game.Utils;

namespace Game.Entity
{
    /// <summary>
    /// Handles the switching of different game modes the need there own view specific code.
    /// </summary>
    public partial class RootView : Singleton<RootView>
    {
        #region API


        // Note: Designed only to request immediate loading of resources when it is safe
        //	eg. can end current view, and then start the coroutine on the next Update()
        //  Waits until Unity has cleared all old resources, then loads new resources using
        //  copied data from the Def, Factory, Controller and InitParams. Also register
        //  global vars so both the ViewController and Descriptor can use them.
        private void StartCoroutineImmediate(ViewType viewType, object initParams)
        {
            // A disposed root returns before locking, so it never leaves the UI locked. Past this
            // point the lock is released only by one of the On…ViewLoaded callbacks, so a view
            // type with no case in the switch below leaves the UI locked.
            if (IsDisposed) return;
            UIManager.Inst.LockView();

            ScriptManager.Inst.OnViewChangeInitiated(viewType);

            // We want to stop incoming packets at this point, so the comms doesn't generate events that end up
            // in the next view
            ShutDownCurrentView(viewType);

            log.Info("Setting view to: ", viewType);

            // Clearing the requested type consumes the pending request. mCurrentViewType is set
            // before the load finishes, so code that reads it during loading already sees the new
            // type.
            mRequestedViewType = ViewType.None;
            mCurrentInitParams = initParams;
            mCurrentViewType = viewType;

            if (mHUDNotificationManager != null)
            {
                // A combat started from the client's own base is reported to the notification
                // manager as BaseCombat, even though the view type stays Combat.
                if (mCurrentViewType == ViewType.Combat && mCombatInitParams.IsClientBase)
                {
                    mHUDNotificationManager.SetGameMode(ViewType.BaseCombat);
                }
                else
                {
                    mHUDNotificationManager.SetGameMode(viewType);
                }
            }
            else
            {
                log.Error("Hud notification manager is null");

                DebugUtils.Break("Hud notification manager is null");
            }

            if (mPersistentBaseHUD != null)
            {
                mPersistentBaseHUD.OnViewSwitch(viewType);
            }

            log.Info("Running GC");
            // Force unload and garbage collect so Unity has memory to load our new resources
            GC.Collect();
            // WaitForPendingFinalizers blocks until the finalizers queued by the collection have
            // run, so objects released by the shutdown are finalized before the new descriptor
            // starts loading.
            GC.WaitForPendingFinalizers();

            log.Info("Loading view: ", viewType);

            // Load new file descriptor for view
            switch (viewType)
            {
                case ViewType.Base:
                    {
                        // The base view takes no extra arguments; its controller is the long-lived
                        // mBaseController rather than one passed in.
                        DescrManager.Inst.Load(
                                "game/TestBaseDescriptor.txt",
                                Call<Descr>.Make(OnBaseViewLoaded));
                        break;
                    }
                case ViewType.Planet:
                    {
                        // Take ownership of the planet connection
                        DebugUtils.Assert(initParams is MetaInitParams,
                            "Missing MetaInitParams");

                        // The planet view needs two live connections: primary is passed as the
                        // planet connection and secondary as the sector connection, matching
                        // OnPlanetViewLoaded's parameter order.
                        MetaInitParams metaParams = (MetaInitParams)initParams;

                        DebugUtils.Assert(
                            metaParams.PrimaryConnection != null && metaParams.SecondaryConnection != null,
                            "Planet view expects a full to planet, and a fleet connection to sector");

                        // The stored meta params drop their connection references, and the handles
                        // reach the view only through the arguments bound into the load callback.
                        mMetaInitParams.PrimaryConnection = null;
                        mMetaInitParams.SecondaryConnection = null;

                        DescrManager.Inst.Load(
                            "game/TestPlanetDescriptor.txt",
                            Call<Descr>.Make<MetaInitParams, MetaConnectionHandle, MetaConnectionHandle>(OnPlanetViewLoaded,
                            metaParams, metaParams.PrimaryConnection, metaParams.SecondaryConnection));

                        break;
                    }
                case ViewType.Sector:
                    {
                        DebugUtils.Assert(initParams is MetaInitParams,
                            "Missing MetaInitParams");

                        MetaInitParams metaParams = (MetaInitParams)initParams;

                        // Unlike the planet case, a sector view must have no secondary connection;
                        // only the primary handle is bound into the callback.
                        DebugUtils.Assert(
                            metaParams.PrimaryConnection != null && metaParams.SecondaryConnection == null,
                            "Sector view expects a full connection to sector map and no secondary connection");

                        mMetaInitParams.PrimaryConnection = null;
                        mMetaInitParams.SecondaryConnection = null;

                        // Take ownership of the planet connection
                        DescrManager.Inst.Load(
                            "game/TestSectorDescriptor.txt",
                            Call<Descr>.Make<MetaInitParams, MetaConnectionHandle>(OnSectorViewLoaded,
                            metaParams, metaParams.PrimaryConnection));

                        break;
                    }
                case ViewType.Combat:
                    {
                        // Combat, BaseCombat and CombatReplay all load the same descriptor and
                        // pass the stored mCombatInitParams rather than initParams. Only the bool
                        // differs, and it is true just for replays.
                        DescrManager.Inst.Load(
                            "game/TestCombatDescriptor.txt",
                            Call<Descr>.Make<bool, CombatInitParams>(OnCombatViewLoaded, false, mCombatInitParams));

                        break;
                    }
                case ViewType.BaseCombat:
                    {
                        DescrManager.Inst.Load(
                            "game/TestCombatDescriptor.txt",
                            Call<Descr>.Make<bool, CombatInitParams>(OnCombatViewLoaded, false, mCombatInitParams));

                        break;
                    }
                case ViewType.CombatReplay:
                    {
                        DescrManager.Inst.Load(
                            "game/TestCombatDescriptor.txt",
                            Call<Descr>.Make<bool, CombatInitParams>(OnCombatViewLoaded, true, mCombatInitParams));

                        break;
                    }
            }
        }

        private void OnBaseViewLoaded(Descr d)
        {
            // Runs when the base descriptor has loaded. It is the only callback here that reports
            // progress to the loading screen.
            DebugUtils.Assert(d is ViewDescr);

            // Will only ask for base light once
            if (mBaseController.InitialDataLoaded)
            {
                BaseComms.GetBaseLight();
            }

            mCurrentView = new BaseView();
            mCurrentView.Init(d as ViewDescr, mBaseController);

            AudioStateMixer.Inst.CurrentView = "base";
            LoadingScreen.ItemFinishedLoading(1.0f);

            SetHUDInCombatMode(false);

            UIManager.Inst.UnlockView();

            OnViewLoaded();
        }

        private void OnPlanetViewLoaded(Descr d,
            MetaInitParams initParams,
            MetaConnectionHandle planetConnection,
            MetaConnectionHandle sectorConnection)
        {
            // Both connections are checked for disposal because the view takes them as they were
            // when the load was requested, and one may have closed while loading.
            DebugUtils.Assert(d is ViewDescr, "Descriptor is not a ViewDescr");
            DebugUtils.Assert(!MetaUtils.IsSectorMap(initParams.MapId), "Loading a planet view but map ID is a sector");

            DebugUtils.Assert(!planetConnection.IsDisposed, "Planet connection disposed");
            DebugUtils.Assert(!sectorConnection.IsDisposed, "Sector connection disposed");

            // The planet view is initialised with the planet connection's controller, so the
            // planet map, not the sector, drives this view's entities.
            mCurrentView = new PlanetView(planetConnection, sectorConnection, initParams);
            mCurrentView.Init(d as ViewDescr, planetConnection.Controller);
            AudioStateMixer.Inst.CurrentView = "planet";
            SetHUDInCombatMode(false);

            UIManager.Inst.UnlockView();

            OnViewLoaded();
        }

        private void OnSectorViewLoaded(Descr d, MetaInitParams initParams, MetaConnectionHandle sectorConnection)
        {
            DebugUtils.Assert(d is ViewDescr, "Descriptor is not a ViewDescr");
            // This mirrors the planet check: the map ID must be a sector map here, and a planet
            // map there.
            DebugUtils.Assert(MetaUtils.IsSectorMap(initParams.MapId), "Loading a sector view but map ID is a planet");
            DebugUtils.Assert(!sectorConnection.IsDisposed, "Sector connection disposed");

            mCurrentView = new SectorView(sectorConnection, initParams);
            mCurrentView.Init(d as ViewDescr, sectorConnection.Controller);
            AudioStateMixer.Inst.CurrentView = "sector";
            SetHUDInCombatMode(false);

            UIManager.Inst.UnlockView();

            OnViewLoaded();
        }

        private void OnCombatViewLoaded(Descr d, bool isReplay, CombatInitParams initParams)
        {
            // Picks the combat controller, then the view, and initialises the view with that
            // controller.
            DebugUtils.Assert(d is ViewDescr);

            // mCombatController must already be cleared, presumably by the previous shutdown,
            // because this assignment replaces it unconditionally.
            DebugUtils.Assert(mCombatController == null);
            if (isReplay)
            {
                // A replay gets a comms object with no live traffic and plays from
                // mBattleReplayStream, so it never touches mBattleComms.
                mCombatController = new CombatReplayController(new NullBattleComms(), mBattleReplayStream);
            }
            else if (initParams.IsTutorial)
            {
                // mBattleComms is cast once to each interface; with `as`, an interface it does not
                // implement comes through as null.
                mCombatController =
                    new CombatTutorialController(mBattleComms as IClientBattleComms, mBattleComms as IServerBattleComms);
            }
            else
            {
                mCombatController = new CombatController(mBattleComms as IClientBattleComms,
                                                            mBattleComms as IServerBattleComms);
            }

            // The controller is initialised before the view is built, because the view receives it
            // in Init on the next lines.
            mCombatController.Init();
            if (initParams.IsTutorial)
            {
                mCurrentView = new CombatTutorialView(initParams);
            }
            else
            {
                mCurrentView = new CombatView(initParams);
            }
            mCurrentView.Init(d as ViewDescr, mCombatController);

            AudioStateMixer.Inst.CurrentView = "space";
            // This switches the HUD into combat mode, which hides the fleet tabs. Unlike the other
            // three callbacks, this one does not call OnViewLoaded.
            SetHUDInCombatMode(true);

            UIManager.Inst.UnlockView();

            if (mCurrentView is CombatTutorialView) // In the case of a combat tutorial forced down from RequestCombatView()
            {                                       // we need to ensure the base under attack dialog is shown
                if(BaseInCombat)
                {
                    LoadBaseUnderAttackForcedDialog(null);
                }
            }
        }
        
        /// <summary>
        /// Called on every view load. The context menu is hidden in both modes, so a menu opened in
        /// the old view never carries over.
        /// </summary>
        public void SetHUDInCombatMode(bool combat)
        {
            if(mContextMenu != null)
            {
                mContextMenu.Hide();
            }

            if(mFleetTabs != null)
            {
                // The fleet tabs are hidden in combat and shown otherwise; UIManagerHide then
                // applies the full-screen dialog state, so tabs under an open full-screen dialog
                // stay hidden.
                mFleetTabs.gameObject.SetActive(!combat);

                mFleetTabs.UIManagerHide(UIManager.Inst.IsFullScreenDialogOpen());

                if (!combat) 
                {
                    // The tabs are re-sorted only when leaving combat, because in combat they are
                    // inactive.
                    mFleetTabs.ResortIfRequired(false);
                }    
            }
        }

        /// <summary>
        /// Used for going to different views using the temporary menu
        /// </summary>
        public void HandleTempMenu(string name, List<string> args)
        {
            // A numeric first argument picks a map. For example, ("Planet", ["42"]) requests meta
            // view 42, while ("Planet", ["abc"]) logs an invalid map and requests nothing.
            if ((name == "Planet" || name == "Sector") && args.Count > 0 && args[0].Length > 0
                && !args[0].Equals("Home", StringComparison.OrdinalIgnoreCase))
            {
                int plnId;

                if (int.TryParse(args[0], out plnId))
                {
                    RequestMetaView(plnId);
                }
                else
                {
                    log.Error("Invalid map: ", args[0]);
                }
            }
            else
            {
                // With no argument, an empty one or "Home" in any case, Planet and Sector go to
                // the home planet or home sector. Combat-related names always land here, whatever
                // their args.
                if (name == "Planet")
                {
                    RequestMetaView(HomePlanet);
                }
                else if (name == "Sector")
                {
                    RequestMetaView(HomeSector);
                }
                else if (name == "Combat")
                {
                    // Both test combats set this flag before the request and differ only in the
                    // configured combat ID. Any other name is ignored.
                    mWaitingForCombatResetCommand_HACK = true;
                    RequestCombatView(Config.Inst.COMBAT_SERVER_TEST_COMBAT, HomeClientCoords);
                }
				else if (name == "Combat 2")
                {
                    mWaitingForCombatResetCommand_HACK = true;
                    RequestCombatView(Config.Inst.COMBAT_SERVER_TEST_COMBAT2, HomeClientCoords);
                }
                else if (name == "Base")
                {
                    RequestBaseView();
                }
            }
        }

        public bool IsCombat()
        {
            // CombatReplay is not counted as combat here.
            if (mCurrentViewType == ViewType.BaseCombat || mCurrentViewType == ViewType.Combat)
            {
                return true;
            }

            return false;
        }

        public bool IsBase()
        {
            // BaseCombat counts as both base and combat, so IsBase and IsCombat can both be true
            // at once.
            return mCurrentViewType == ViewType.BaseCombat || mCurrentViewType == ViewType.Base;
        }

        public void OnGUI()
        {

            if (mCurrentView != null)
            {
                mCurrentView.OnGUI();
            }
        }
        #endregion
        #region system

        /// <summary>
        /// Handles the change in scenes.
        /// </summary>
        public void Update(float dt)
        {
            // Once disposed, nothing below runs, including the pending view switch.
            if (IsDisposed)
            {
                return;
            }

            // The order matters: parameters and any pending view switch come first, so a switch
            // started this frame is in place before the controllers run.
            RealtimeParameters<ParamsBase>.Update();
            if (mSetCurrentViewInfo != null)
            {
                UpdateSetCurrentView(dt);
            }

            if (mBaseController != null)
            {
                mBaseController.Update(dt);
            }



            // Comms and the replay stream are updated before the combat controller and view, so
            // data they advance this frame is in place before those two run.
            if (mBattleComms != null)
            {
                mBattleComms.Update(dt);
            }

            if (mBattleReplayStream != null)
            {
                mBattleReplayStream.Update(dt);
            }

            if (mCombatController != null)
            {
                mCombatController.Update(dt);
            }
            
            if (mCurrentView != null)
            {
                mCurrentView.OnUpdate(dt);
            }

            // Meta connections are updated last, after the view has had its update.
            FleetManager.Inst.UpdateMetaConnections();
        }
        #endregion

        #region meta
        /// <summary>
        /// All inputs arrive as strings and are parsed here. int.Parse throws on non-numeric text,
        /// and the position floats use the invariant culture, so "12.5" parses the same in every
        /// locale.
        /// </summary>
        private void SetHomePlanet(string homePlanetStr,
            string x,
            string y,
            string homePlanetWidth,
            string homePlanetHeight,
            string homePlanetInfo)
        {
            int newHomePlanet = int.Parse(homePlanetStr);

            // -1 marks no home planet yet, so the first assignment does not count as a change. A
            // real change disconnects every meta map; the bool compares the new sector with the
            // old mHomeSector before it is overwritten.
            if (mHomePlanet != -1 && newHomePlanet != mHomePlanet)
            {
                OnHomePlanetChanged(MetaUtils.GetSectorMap(newHomePlanet) != mHomeSector);
            }

            // The planet type is the text before the first ';'. For example, "desert;…" gives the
            // context path "objects.desert". Without a ';', IndexOf returns -1 and Substring
            // throws.
            string planetType = homePlanetInfo.Substring(0, homePlanetInfo.IndexOf(';'));

            mHomePlanetTypeContext = Context.Root.Get("objects." + planetType);
            mHomePlanetPos = new Vector2(float.Parse(x, System.Globalization.CultureInfo.InvariantCulture), float.Parse(y, System.Globalization.CultureInfo.InvariantCulture));
            mHomePlanet = newHomePlanet;
            mHomePlanetWidth = int.Parse(homePlanetWidth);
            mHomePlanetHeight = int.Parse(homePlanetHeight);

            // Only a positive planet ID yields a home sector; 0 or less leaves -1, and then no
            // fleet connection is opened below.
            if (mHomePlanet > 0)
            {
                mHomeSector = MetaUtils.GetSectorMap(mHomePlanet);
            }
            else
            {
                mHomeSector = -1;

                // Home planet is 0, so we have no home
                log.Info("Error: Home planet is set to '", mHomePlanet, "', check outpost meta id");

            }
			
			// The planet and warp-location data belong to the previous home, so they are cleared.
			// Its outstanding request handle and waiting requests are disposed too, so their
			// results never arrive against the new home.
			mValidPlanets.Clear();
            mAllowedWarpLocations.Clear();

            Disposable.SafeDispose(ref mAllowedWarpLocationRequestHandle);

            if (mWaitingForPlanetRequests != null)
            {
                for (int i = 0, count = mWaitingForPlanetRequests.Count; i < count; ++i)
                {
                    mWaitingForPlanetRequests[i].Dispose();
                }

                mWaitingForPlanetRequests = null;
            }
			
			if(mHomeSector != -1)
			{
				// The handle is kept so the next home change can dispose this connection.
				mAllowedWarpLocationRequestHandle =	ConnectMeta(mHomeSector, MetaConnectionType.Fleet);
			}
        }

        private void OnHomePlanetChanged(bool newSector = false)
        {
            DisconnectAllMetaMaps();
        }

        #endregion

        #region RealmCommaderComs

        #region DataAccess
        /// <summary>
        /// These accessors return mGameState's values directly; the arrays are returned as they
        /// are, not copied here.
        /// </summary>
        public int CalculateInstantCost(float time)
        {
            return mGameState.CalculateInstantCost(time);
        }

        public string[] ShipEquipmentTypeList()
        {
            return mGameState.ShipEquipmentList;
        }

        public string[] ResearchItemTypesList()
        {
            return mGameState.ResearchList;
        }

        public string[] NALResearchItems()
        { 
            return mGameState.ResearchListNAL;
        }
        
        public string[] WELResearchItems()
        {
            return mGameState.ResearchListWEL;
        }

        public string[] TALResearchItems()
        {
            return mGameState.ResearchListTAL;
        }

        public string[] BlueprintsList()
        {
            return mGameState.BlueprintsList;
        }

        public string[] EventBlueprints()
        {
            return mGameState.EventBlueprintsList;
        }

        public string[] ModuleComponentTypeList()
        {
            return mGameState.ModuleComponentList;
        }

        public string[] ModuleList()
        {
            return mGameState.ModuleList;
        }

        public FleetLevelRange[] AttackableFleetLevels()
        {
            return mGameState.AttackableFleetLevels;
        }

        public float CenterOffset()
        {
            // The offset is a constant zero.
            return 0.0f;
        }

        public bool BeginBookmarkDrag()
        {
            // Dragging is allowed only when the recorded view type and the actual view object
            // agree. During loading the type is already updated but the view object may still be
            // the old one.
            return ((mCurrentViewType == ViewType.Sector && mCurrentView is SectorView) ||   //  YUCK!!
                    (mCurrentViewType == ViewType.Planet && mCurrentView is PlanetView));
        }

        public bool BeginChatDrag()
        {
            // Chat dragging also allows the base view, matched on the GameView type rather than
            // BaseView.
            return  ((mCurrentViewType == ViewType.Sector && mCurrentView is SectorView) ||   //  YUCK!!
                    (mCurrentViewType == ViewType.Planet && mCurrentView is PlanetView) ||   //  YUCK!!
                    (mCurrentViewType == ViewType.Base && mCurrentView is GameView));
        }

        public bool IsObjectAtLocationBookmarkContextual(Vector2 targetPos)
        {
            // Only sector and planet views answer the bookmark query; every other view reports
            // false.
            if (mCurrentViewType == ViewType.Sector && mCurrentView is SectorView) //  YUCK!!
            {
                return (mCurrentView as SectorView).IsBookmarkableAt(targetPos);
            }
            else if (mCurrentViewType == ViewType.Planet && mCurrentView is PlanetView) //  YUCK!!
            {
                return (mCurrentView as PlanetView).IsBookmarkableAt(targetPos);
            }
            return false;
        }

        public void ScrollToBaseObjectByID(string id, float time)
        {
            // The ID is resolved to a controller in mBaseController, then to that controller's
            // entity in the view. If the entity is missing or not a BaseObject, nothing scrolls.
            if (mCurrentViewType == ViewType.Base && mCurrentView is BaseView)
            {
                var baseObjectController = mBaseController.FindObj<BaseObjectController>(id);
                var baseObject = mCurrentView.GetEntityFromController(baseObjectController) as BaseObject;
                if (baseObject != null)
                {
                    (mCurrentView as BaseView).ScrollToBaseObject(baseObject, time);
                }
            }
        }

        public void BookmarkObjectAtLocation(Vector2 targetPos)
        {
            if (mCurrentView != null)
            {
                // Both forwards do nothing while no view exists, for example before the first view
                // has loaded.
                mCurrentView.BookmarkObjectAt(targetPos);
            }
        }

        public void ChatObjectAtLocation(Vector2 targetPos)
        {
            if (mCurrentView != null)
            {
                mCurrentView.ChatObjectAt(targetPos);
            }
        }

        public void SendToChat(string message)
        {
			if(mChatUI != null)
			{
				// The message is placed in the chat input box, not sent, and is dropped when no
				// chat UI exists.
				mChatUI.AppendToInputBox(message);
			}
        }

        public void HandleServerEvent(string[] tokens)
        {
            // tokens[2] holds the event name. Later tokens are its arguments, and missing tokens
            // throw IndexOutOfRangeException.
            switch (tokens[2])
            {
                case EVENT_MISSION_COMPLETE:
                    {
                        // Mission events are ignored entirely, including the sound, unless both
                        // the notification and feed managers exist.
                        if (mHUDNotificationManager != null && mFeedManager != null)
                        {
                            bool show = false;
                            if(CurrentController != null)
                            {
                                // Every token from index 3 on is a mission ID. For example, […,
                                // EVENT_MISSION_COMPLETE, "m1", "m2"] looks up "missions.m1" and
                                // then "missions.m2".
                                for (int i = 3; i < tokens.Length; i++)
                                {
                                    // The shared builder is reset before use because it may still
                                    // hold text from earlier calls.
                                    StringBuilder sb = StringUtil.EmptyStringBuilder;
                                    sb.Length = 0;
                                    string path = sb.Append("missions.").Append(tokens[i]).ToString();

                                    Context context = Context.Root.Get(path);
                                    MissionsController missionController = CurrentController.FindFirstObj<MissionsController>();
                                    if (missionController != null)
                                    {
                                        if (context != null)
                                        {
                                            string id = missionController.Id;
                                            // The completed mission is reported through BaseComms
                                            // under the missions controller's own ID, on every
                                            // device type.
                                            RootView.Inst.BaseComms.SeeCompletedMission(id, tokens[i]);
                                            if (GfxQualitySettings.Inst.CurrentDevice == GfxQualitySettings.DeviceType.Desktop)
                                            {
                                                string notificationId = StringUtil.EmptyStringBuilder.Append("Mission").Append(tokens[i]).ToString();
                                                Call callback = null;
                                                bool clickable = false;
                                                bool classicNotification = true;

                                                // The mission is a mandatory one. The user will be guided through the different steps.
                                                // The mission will be eventually cleared for us clicking on it no user intervation will be requested
                                                // Hiding any notifications in case the user clicks on it.
                                                if (!tokens[i].StartsWith("SCRIPT_") || TutorialState == TutorialStateType.Inactive)
                                                {
                                                    callback = Call.Make(OnMissionCompleteClick, tokens[i]);
                                                    clickable = true;
                                                    classicNotification = false;
                                                }

                                                HUDNotificationItem notification = mHUDNotificationManager.AddNotification(notificationId, "mission." + tokens[i],
                                                    Context.Root.Process("[/s.notification_MissionComplete_upper]"), context.Process("[name]"),
                                                    true, clickable, true, classicNotification, Time.time, "Base", 20, callback);

                                                if (notification != null)
                                                {
                                                    // Added notifications are kept in mMissionItems.
                                                    mMissionItems.Add(notification);
                                                }

                                                // On desktop, show stays true once any mission is
                                                // notified.
                                                show = true;
                                            }
                                            else
                                            {
                                                string hideMission = string.Empty;
                                                bool result = context.TryGetValue("state", out hideMission);
                                                if (result)
                                                {
                                                    // On other devices show is reassigned for each
                                                    // mission, so the last mission with a context
                                                    // decides. A state of "claim" or "hide", or no state
                                                    // at all, gives false.
                                                    show = hideMission != "claim" && hideMission != "hide";
                                                }
                                                else
                                                {
                                                    show = false;
                                                }
                                            }
                                        }
                                    }
                                }                            
                            }

                            if (mSoundInitParams_MissionComplete == null)
                            {
                                // The sound parameters are fetched once and cached; DelayIncrease
                                // is set only on that first fetch.
                                mSoundInitParams_MissionComplete = AudioEngine.Inst.GetSoundFromBankName("uimissioncomplete", null);
                                mSoundInitParams_MissionComplete.DelayIncrease = 3000;
                            }

                            // Nothing plays until the initial persistent events have been
                            // received, so the first batch of completions is silent.
                            if (mInitialPersistentEventsReceived && show)
                            {
                                // Play a mission complete sound if at least 1 mission complete is received
                                AudioEngine.Inst.Play(mSoundInitParams_MissionComplete);
                            }
                        }
                        break;
                    }
                case EVENT_HIDE_MISSION:
                    {
                        // The mission ID is tokens[3]; the relocation handlers below get the whole
                        // token array and read their own arguments.
                        RemoveMissionNotification(tokens[3]);
                        break;
                    }
                case EVENT_RELOCATE_SHOW:
                    {
                        HandleShowBaseRelocate(tokens);
                        break;
                    }
                case EVENT_RELOCATE_COMPLETE:
                {
                    HandleRelocateComplete(tokens);
                    break;
                }
                case EVENT_RELOCATE_CONFIRM:
                {
                    HandleRelocationConfirmation(tokens);
                    break;
                }
                case EVENT_RECEIVED_FILTERED_PLANET_LIST_FOR_RELOCATION:
                {
                    HandleReceivedFilteredPlanetListForRelocation(tokens);
                    break;
                }
                case EVENT_LANGUAGE_CHANGED:
                {
                    // tokens[3] carries the language value and is passed straight through.
                    Game.Inst.ResponseOnSetLanguage(tokens[3]);
                    break;
                }
            }
        }
        #endregion

        #endregion
    }
}
