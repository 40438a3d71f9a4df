/*
 * Switches the root view between base, map, combat and replay views, and manages the network
 * connections each view needs. Meta map connections are reference-counted per map id in
 * mMetaConnections. ConnectMeta creates or upgrades a map controller and sends the socket connect.
 * MakeMetaConnectionHandle raises the count and returns a handle stamped with mMetaResetCount.
 * OnMetaConnectionHandleDisposed lowers the count and then downgrades or disconnects the map.
 * Combat requests parse the battle id, open a BattleSocketConnection and request the combat view
 * once the battle is joined. RequestView records the requested type and either asks base comms to
 * show the base or calls SetCurrentView, which shows the loading screen and defers the start until
 * UpdateSetCurrentView counts the delay down.
 */
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using System.Collections.Generic;
using System;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.Graphics;

using Game.Comms;
using Game.Comms.Combat;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Combat;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.PlayerSettingsDialog;
using Game.Utils;
using Game.Entity;


namespace Game.Entity
{

    public partial class RootView : Singleton<RootView>
    {
        #region Self Reloading

        /// <summary>
        /// A pending deferred view switch. SetCurrentView creates it and UpdateSetCurrentView
        /// consumes it; it is null when no switch is waiting.
        /// </summary>
        private class SetCurrentViewInfo
        {
            public ViewType viewType;
            public object initParams;
            /// <summary>
            /// Seconds left before the view starts. UpdateSetCurrentView subtracts each frame's dt,
            /// and at zero or below the switch fires.
            /// </summary>
            public float delay;
        }

        #endregion Self Reloading

        //----------------------------------------------------------------------------------------------------

        #region Root UI Commands

        public void OnPlayerSettingsDialogLoaded(GameObject dialog, string tab)
        {
            var settingsDialog = dialog.GetComponent<PlayerSettingsDialog>();
            settingsDialog.Init(tab, mFeedManager);
        }

        public void SpawnMissionsDialog(string missionId)
        {
            var uiMgr = Singleton<UIManager>.Inst;
            // The mission id is bound into the load callback, so OnMissionsDialogLoaded receives
            // it once the prefab instance exists.
            uiMgr.QueueDialog("Missions", "UIAssets/Prefabs/Missions/MissionsDialog.prefab", Lib.Core.Process.Call<GameObject>.Make<string>(OnMissionsDialogLoaded, missionId), LAYER_PRIMARY_DIALOGS, 10);
        }

        public void OnMissionsDialogLoaded(GameObject dialog, string missionId)
        {
            var missionDialog = dialog.GetComponent<MissionsDialogController>();
            missionDialog.Init(missionId);
        }

        public void SpawnCustomContextMenu(string tag, string state, string contextString, Vector2 position)
        {
            // The menu is shown only if the menu object exists and SetContextMenuDisabled has not
            // disabled it; otherwise the call does nothing.
            if (mContextMenu && !mContextMenuDisabled)
            {
                mContextMenu.Show();
                mContextMenu.SpawnCustomMenu(tag, state, contextString, position);
            }
        }
        public void SetContextMenuController(ObjectController targetController)
        {
            // A pending escort is cancelled even when the menu is disabled or missing, so
            // retargeting always clears that state.
            Singleton<FleetManager>.Inst.HasPendingEscort = false;
            if (mContextMenu && !mContextMenuDisabled)
            {
                mContextMenu.Show();
                mContextMenu.SetController(targetController);
            }
        }

        /// <summary>
        /// Both disabling and enabling hide the menu at once. After enabling, it reappears only on
        /// the next SpawnCustomContextMenu or SetContextMenuController call.
        /// </summary>
        public void SetContextMenuDisabled(bool disable = true)
        {
            mContextMenuDisabled = disable;
            if (mContextMenu)
            {
                mContextMenu.Hide();
            }
        }

        public Vector2 GetContextMenuTargetPoint()
        {
            if (mContextMenu)
            {
                // Without a menu object the method returns a zero vector, so callers cannot tell a
                // missing menu from a target point at the origin.
                return mContextMenu.ContextMenuTargetPoint;
            }
            return new Vector2();
        }

        public bool TriggerContextMenuFromKey(int key)
        {
            // Key shortcuts are ignored while a full-screen dialog is open. The result reports
            // whether the menu handled the key.
            if (mContextMenu != null && !Singleton<UIManager>.Inst.IsFullScreenDialogOpen())
            {
                return mContextMenu.TriggerContextMenuFromKey(key);
            }
            return false;
        }

        private void OnContextMenuClick(ObjectController controller, ContextMenuController.ContextButton type)
        {
            Singleton<FleetManager>.Inst.HasPendingEscort = false;
            // For proxy fleets FleetManager gets the click first. If it returns true, the click is
            // consumed and the current view never sees it.
            if (controller is ProxyFleet && Singleton<FleetManager>.Inst.OnContextMenuClick(controller as ProxyFleet, type))
            {
                return;
            }
            CurrentView.OnContextMenuClick(controller, type);
        }

        public void HudReady()
        {
            if (OnHudReady != null)
            {
                OnHudReady();
            }
        }

        public void OnBackgroundRelease()
        {
            // With no current view there is nothing to deselect, and the context menu is left as
            // it is.
            if (CurrentView == null)
            {
                return;
            }

            if (mContextMenu)
            {
                mContextMenu.Hide();
            }
            CurrentView.SelectedEntity = null;
        }

        #endregion Root UI Commands

        #region Meta connection handling

        /// <summary>
        /// Callback when a meta connection handle has closed
        /// </summary>
        private void OnMetaConnectionHandleDisposed(int resetId, int mapId, MetaConnectionType connectionType)
        {
            // if a reset has occurred the connection handle is no longer release   
            if (resetId != mMetaResetCount)
            {
                // Handles stamped with a reset count from before DisconnectAllMetaMaps belong to a
                // dictionary that has since been replaced, so their release must not change the
                // current counts.
                return;
            }

            MetaConnectionInfo connectionInfo;
            // The map entry may already be gone, for example after the final release removed it;
            // then there is nothing to count down.
            if (!mMetaConnections.TryGetValue(mapId, out connectionInfo))
            {
                return;
            }
            log.Info("Destroying meta connection handle. MapId: ", mapId, ", ConnectionType: ", connectionType, ", Fleet: ", connectionInfo.Fleet, ", Fleet Extended: ", connectionInfo.FleetExtended, ", Spectator: ", connectionInfo.Spectator);

            // This is captured before the decrement so the downgrade branch can tell whether this
            // release removed the last spectator.
            bool wasSpectatorConnected = connectionInfo.Spectator > 0;

            switch (connectionType)
            {
                case MetaConnectionType.Fleet:
                    connectionInfo.Fleet--;
                    // An underflow is reported remotely, clamped to zero, and returns before the
                    // disconnect and downgrade checks below run.
                    if (connectionInfo.Fleet < 0)
                    {
                        log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Too many fleet connections destroyed");
                        connectionInfo.Fleet = 0;
                        return;
                    }
                    break;
                case MetaConnectionType.FleetExtended:
                    connectionInfo.FleetExtended--;
                    if (connectionInfo.FleetExtended < 0)
                    {
                        log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Too many fleet extended connections destroyed");
                        connectionInfo.FleetExtended = 0;
                        return;
                    }
                    break;
                case MetaConnectionType.Spectator:
                    connectionInfo.Spectator--;
                    if (connectionInfo.Spectator < 0)
                    {
                        log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Too many spectator connections destroyed");
                        connectionInfo.Spectator = 0;
                        return;
                    }
                    break;
                default:
                    log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Unknown connection type: ", Enum.GetName(typeof(MetaConnectionType), connectionType));
                    return;
            }

            // Example: counts Fleet 0, FleetExtended 0, Spectator 1. Releasing the spectator gives
            // a total of 0, so the socket is disconnected, the controller is disposed and the map
            // entry is removed.
            if (connectionInfo.Fleet + connectionInfo.Spectator + connectionInfo.FleetExtended == 0)
            {
                log.Info("Closing map connection as there are no more references to ", mapId);
                mSectorComms.DisconnectMeta(mapId);

                connectionInfo.Controller.Dispose();

                mMetaConnections[mapId] = new MetaConnectionInfo(null);
                mMetaConnections.Remove(mapId);
            }
            // Downgrade meta spectate connection to fleet connection if no more spectators are held
            else if ((connectionInfo.Fleet > 0 || connectionInfo.FleetExtended > 0) && wasSpectatorConnected && connectionInfo.Spectator == 0)
            {
                // Example: Fleet 1, FleetExtended 1, Spectator 1. Releasing the spectator leaves
                // 1, 1, 0 with wasSpectatorConnected true, so the connection drops to
                // FleetExtended. Plain Fleet is chosen only when no extended handles remain.
                if (connectionInfo.FleetExtended > 0)
                {
                    connectionInfo.Controller.ConnectionType = MetaConnectionType.FleetExtended;
                    mSectorComms.ConnectToMetaFleetExtended(mapId);
                }
                else
                {
                    connectionInfo.Controller.ConnectionType = MetaConnectionType.Fleet;
                    mSectorComms.ConnectToMetaFleet(mapId);
                }
                mMetaConnections[mapId] = connectionInfo;
            }
            else
            {
                // Any other release only stores the reduced counts and keeps the connection at its
                // current type.
                mMetaConnections[mapId] = connectionInfo;
            }
        }

        /// <summary>
        /// Precondition: mapId must already be a key in mMetaConnections, or the indexer throws.
        /// ConnectMeta adds the entry first. The handle carries the reset count, map id and type,
        /// matching the parameters OnMetaConnectionHandleDisposed checks when it is released.
        /// </summary>
        private MetaConnectionHandle MakeMetaConnectionHandle(int mapId, MetaConnectionType connectionType)
        {
            var connectionInfo = mMetaConnections[mapId];

            switch (connectionType)
            {
                case MetaConnectionType.Fleet:
                    connectionInfo.Fleet++;
                    break;
                case MetaConnectionType.FleetExtended:
                    connectionInfo.FleetExtended++;
                    break;
                case MetaConnectionType.Spectator:
                    connectionInfo.Spectator++;
                    break;
                default:
                    DebugUtils.Break("Unknown connection type: ", Enum.GetName(typeof(MetaConnectionType), connectionType));
                    break;
            }

            mMetaConnections[mapId] = connectionInfo;

            return new MetaConnectionHandle(RootView.mMetaResetCount, mapId, connectionType, connectionInfo.Controller, mOnMetaHandleClosed);
        }

        /// <summary>
        /// Returns null when there is no sector comms object. Callers such as RequestMetaView then
        /// store a null connection.
        /// </summary>
        public MetaConnectionHandle ConnectMeta(int mapId, MetaConnectionType connectionType)
        {
            if (mSectorComms != null)
            {
                // If a connection is present check to see if a upgrade is required
                if (mMetaConnections.ContainsKey(mapId) && mMetaConnections[mapId].Controller.ConnectionType >= connectionType)
                {
                    // The >= comparison uses the enum's declared order as a rank. A controller
                    // already at that rank or higher serves the request with only a new handle and
                    // no new socket request.
                    return MakeMetaConnectionHandle(mapId, connectionType);
                }

                // Make sure there is a controller for this map id
                if (!mMetaConnections.ContainsKey(mapId))
                {
                    MetaController controller;

                    // Sector map ids get a SectorController and all other ids a PlanetController.
                    // Init runs before the controller is stored, so later lookups always find an
                    // initialised controller.
                    if (MetaUtils.IsSectorMap(mapId))
                    {
                        controller = new SectorController(mSectorComms, mapId);
                    }
                    else
                    {
                        controller = new PlanetController(mSectorComms, mapId);
                    }
                    controller.Init();

                    mMetaConnections.Add(mapId, new MetaConnectionInfo(controller));
                }

                // Reaching this point means either a new controller or an upgrade. The controller
                // is switched to the new type and prepared for a server reload before the connect
                // request is sent.
                mMetaConnections[mapId].Controller.ConnectionType = connectionType;
                mMetaConnections[mapId].Controller.PrepareForServerReload();

                switch (connectionType)
                {
                    case MetaConnectionType.Fleet:
                        {
                            mSectorComms.ConnectToMetaFleet(mapId);
                        }
                        break;
                    case MetaConnectionType.FleetExtended:
                        {
                            mSectorComms.ConnectToMetaFleetExtended(mapId);
                        }
                        break;
                    case MetaConnectionType.Spectator:
                        {
                            mSectorComms.ConnectToMeta(mapId);
                        }
                        break;
                    default:
                        // An unknown type sends no connect request, but a handle is still returned
                        // below.
                        log.Error("[ConnectMeta] Unknown connection type: ", Enum.GetName(typeof(MetaConnectionType), connectionType));
                        break;
                }

                return MakeMetaConnectionHandle(mapId, connectionType);
            }

            return null;
        }

        /// <summary>
        /// Only the home planet and home sector are pinged, and only when each has an entry in
        /// mMetaConnections. Other open maps get no keep-alive from here.
        /// </summary>
        public void SendMetaKeepAlive(string pingTimestamp)
        {
            if (mSectorComms != null && mSectorComms.Connected)
            {
                if (mMetaConnections.ContainsKey(HomePlanet))
                {
                    mSectorComms.Ping(mHomePlanet, pingTimestamp);
                }

                if (mMetaConnections.ContainsKey(HomeSector))
                {
                    mSectorComms.Ping(mHomeSector, pingTimestamp);
                }
            }
        }

        /// <summary>
        /// Each map is disconnected only while the socket is connected, but its controller is
        /// disposed either way.
        /// </summary>
        private void DisconnectAllMetaMaps()
        {
            foreach (var meta in mMetaConnections)
            {
                if (mSectorComms != null && mSectorComms.Connected)
                {
                    mSectorComms.DisconnectMeta(meta.Key);
                }

                meta.Value.Controller.Dispose();
            }

            // Raising the reset count makes every outstanding handle stale, so its later disposal
            // returns early. The dictionary is replaced rather than edited while being enumerated.
            mMetaResetCount++;
            mMetaConnections = new Dictionary<int, MetaConnectionInfo>();
        }

        #endregion

        #region BATTLES

        private void DisposeBattleComms()
        {
            if (mBattleComms != null)
            {
                // mBattleComms is cleared before the connection is disposed, so
                // OnBattleDisconnected, which compares against mBattleComms, treats this
                // connection as no longer current.
                BattleSocketConnection connection = mBattleComms;
                mBattleComms = null;

                connection.Dispose();

                connection.OnBattleJoined -= OnBattleCommsBattleJoined;
                connection.OnConnected -= OnBattleCommsConnected;
                connection.OnConnectionFailed -= OnBattleCommsConnectionFailed;
            }
            if (mCombatController != null)
            {
                // The combat controller is torn down together with the socket, so neither outlives
                // the other here.
                mCombatController.Dispose();
                mCombatController = null;
            }
        }

        private void ConnectToCombatServer()
        {
            var config = Singleton<Config>.Inst;

            var battleId = mCombatInitParams.BattleId;
            var host = config.COMBAT_SERVER_HOST;
            var ports = config.COMBAT_SERVER_PORTS;

            // Example: the id "h:p#7|u" splits on '#' into "h:p" and "7|u". The host becomes "h",
            // the part after ':' is dropped while the configured ports are kept, and then '|'
            // gives BattleId "7" and BattleUID "u". An id without '#' keeps the configured host.
            var hostBattleIdSplit = battleId.Split('#');
            battleId = hostBattleIdSplit[0];
            if (hostBattleIdSplit.Length > 1)
            {
                battleId = hostBattleIdSplit[1];
                host = hostBattleIdSplit[0].Split(':')[0];
            }

            var battleAndUID = battleId.Split('|');
            mCombatInitParams.BattleId = battleAndUID[0];
            if (battleAndUID.Length > 1)
            {
                mCombatInitParams.BattleUID = battleAndUID[1];
            }

            // Any earlier socket and combat controller are disposed before the new connection is
            // built, so only one battle socket is ever held.
            DisposeBattleComms();

            mBattleComms = new BattleSocketConnection(config.USER_ID_INT, host, ports);

            mBattleComms.OnBattleJoined += OnBattleCommsBattleJoined;
            mBattleComms.OnConnected += OnBattleCommsConnected;
            mBattleComms.OnConnectionFailed += OnBattleCommsConnectionFailed;
        }

        private void OnBattleCommsConnectionFailed()
        {
            // A failed connect removes the battle objects and the loading screen but requests no
            // other view, so the previous view stays in place.
            log.Error("Failed to connect to battle");
            DisposeBattleComms();
            DisableLoadingScreen();
        }

        private void OnBattleCommsConnected()
        {
            log.Info("[combat] onCombatSocketConnected: connecting to " + mCombatInitParams.BattleId);
            string playerName = mPlayerInfo != null ? mPlayerInfo.PlayerName : string.Empty;

            // Once the socket is up, the battle is joined with the already-parsed id and UID. The
            // player name is empty when there is no player info.
            BattleSocketConnection.CurrentPortSuccessful = true;

            mBattleComms.ConnectToBattle(mCombatInitParams.BattleId, mCombatInitParams.BattleUID, mCombatInitParams.IsSpectator, playerName);
        }

        private void OnBattleCommsBattleJoined()
        {
            // With the flag set, this join is used only to send a restart. The flag is cleared
            // first, so the reconnect scheduled below, which reparses the already split id
            // unchanged and replaces this socket, continues on to the combat view.
            if (mWaitingForCombatResetCommand_HACK)
            {
                mWaitingForCombatResetCommand_HACK = false;
                mBattleComms.SendBattleRestartCommand();

                // wait a little bit for the server to reset the battle
                Process _cj = new Process();
                _cj.Init(Lib.Core.Process.Call.Make(ConnectToCombatServer), 0.25f, 0.0f);
                Singleton<Scheduler>.Inst.Register(_cj);
                return;
            }

            log.Info("[combat] Joined Battle");
            RequestView(ViewType.Combat);
        }

        public void SetCombatMaxDamage(float maxDamage)
        {
            // Without a battle connection the request is silently dropped.
            if (mBattleComms != null)
            {
                mBattleComms.SendMaxDamageCommand(maxDamage);
            }
        }

        public void RequestCombatReplayView(string filename, bool secure = true)
        {
            // An empty filename is rejected before the loading screen appears, so nothing needs
            // undoing.
            if (string.IsNullOrEmpty(filename))
            {
                log.Error("Ignoring request to load a null/empty battle");
                return;
            }

            EnableLoadingScreen(ViewType.CombatReplayPending);

            // Any earlier replay stream is disposed before the new load starts, so only one load
            // callback can be outstanding. The gateway time offset is passed to the loader.
            Disposable.SafeDispose(ref mBattleReplayStream);
            mBattleReplayStream = new BattleReplayStream();
            mBattleReplayStream.LoadReplay(filename, mGatewayComms.TimeOffsetSeconds, Lib.Core.Process.Call<bool>.Make(OnReplayStreamLoaded), secure);
        }

        private void OnReplayStreamLoaded(bool wasSuccessfull)
        {
            // This also covers a stream that was disposed while loading; the field is then null
            // and the callback is treated as a failure. The popup uses an empty callback.
            if (!wasSuccessfull || mBattleReplayStream == null)
            {
                DisableLoadingScreen();

                Disposable.SafeDispose(ref mBattleReplayStream);

                AddPopupDialog("battleReplayFail", "/dialog.messagebox.battleReplayFail", Lib.Core.Process.Call<GameObject>.Make(delegate(GameObject o){}), string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
                return;
            }

            // A replay runs as a spectator with an empty battle id and returns to base afterwards.
            mCombatInitParams = new CombatInitParams
            {
                BattleId = string.Empty,
                BattleLocClientCoords = null,
                IsSpectator = true,
                IsBaseCombat = false,
                ReturnToBase = true,
                IsClientBase = false,
            };

            RequestView(ViewType.CombatReplay);
        }

        public void RequestCombatView(string battleId, string locationClientCoords, bool isSpectator = false, bool isBaseCombat = false, bool returnToBase = false, bool isClientBase = false, bool isTutorial = false)
        {
            DebugUtils.Assert(!string.IsNullOrEmpty(battleId), "Requested to join a null battle");
            if (string.IsNullOrEmpty(battleId))
            {
                log.Error("Ignoring request to join null battle");
                return;
            }

            // A repeat request for the battle already being joined while its socket exists is
            // ignored, before the loading screen is touched.
            if (mCombatInitParams.BattleId == battleId && mBattleComms != null)
            {
                return;
            }
            // Base combats show the BaseCombatPending loading screen and all others show
            // CombatPending.
            EnableLoadingScreen(isBaseCombat ? ViewType.BaseCombatPending : ViewType.CombatPending);

            mCurrBattleId = battleId;

            mCombatInitParams = new CombatInitParams
            {
                IsTutorial = isTutorial,
                BattleId = battleId,
                BattleLocClientCoords = locationClientCoords,
                IsSpectator = isSpectator,
                IsBaseCombat = isBaseCombat,
                ReturnToBase = returnToBase,
                IsClientBase = isClientBase,
            };

            ConnectToCombatServer();
        }

        #endregion BATTLES
        #region META GAMES

        public void RequestMetaView(int mapId, string showBattleLog = null, string viewFleet = null, Vector2 viewPosition = default(Vector2), int warpLocation = -1, string targetId = "", bool pendingFleet = false, string battleID = null, bool posInUserCoords = false)
        {
            log.Info("Requesting meta view: ", mapId);
            DebugUtils.Assert(mapId >= MetaUtils.SECTOR_ID_STRIDE, "Request to connect to an invalid map ID: ", mapId);
            // Map ids below SECTOR_ID_STRIDE are rejected. RequestPreviousView uses the same bound
            // to decide whether a map was ever set.
            if (mapId < MetaUtils.SECTOR_ID_STRIDE)
            {
                log.Error("Invalid map ID: ", mapId);
                log.Remote("ERROR.RequestMetaView", "Requested to connect to an invalid map id");
                return;
            }

            // The same map is ignored only while a sector or planet view is the requested type, so
            // after leaving to combat the same map can be requested again.
            if (mRequestedViewType == ViewType.Sector || mRequestedViewType == ViewType.Planet)
            {
                if (mMetaInitParams.MapId == mapId)
                {
                    log.Info("Ignoring request to load the same map");
                    return;
                }
            }

            if (!pendingFleet)
            {
                // Unless a fleet is pending, fleet following stops before the new map is shown.
                Singleton<FleetManager>.Inst.FollowFleet(null);
            }
            // init battle id to null, incase a previous battle has ended and a battle log is being shown
            mCurrBattleId = string.Empty;

            // The old handles are released only after the new ones are taken. Example: moving
            // between two planets of one sector raises that sector's count to 2 before the old
            // release drops it to 1, so the sector is never disconnected in between.
            var prevPrimary = mMetaInitParams.PrimaryConnection;
            var prevSecondary = mMetaInitParams.SecondaryConnection;

            if (MetaUtils.IsSectorMap(mapId))
            {
                mMetaInitParams = new MetaInitParams
                {
                    MapId = mapId,
                    ShowBattleLog = showBattleLog,
                    BattleId = battleID,
                    PrimaryConnection = ConnectMeta(mapId, MetaConnectionType.Spectator),
                    SecondaryConnection = null,
                    ViewFleetId = viewFleet,
                    ViewPosition = viewPosition,
                    PosInUserCoords = posInUserCoords,
                    ViewPreviousDestination = warpLocation,
                };

                RequestView(ViewType.Sector, mMetaInitParams);
            }
            else
            {
                // A planet view holds a spectator connection to the planet plus a FleetExtended
                // connection to its parent sector.
                var primary = ConnectMeta(mapId, MetaConnectionType.Spectator);
                var secondary = ConnectMeta(MetaUtils.GetSectorMap(mapId), MetaConnectionType.FleetExtended);

                mMetaInitParams = new MetaInitParams
                {
                    MapId = mapId,
                    ShowBattleLog = showBattleLog,
                    BattleId = battleID,
                    PrimaryConnection = primary,
                    SecondaryConnection = secondary,
                    ViewFleetId = viewFleet,
                    ViewPosition = viewPosition,
                    PosInUserCoords = posInUserCoords,
                    ViewPreviousDestination = warpLocation,
                };

                RequestView(ViewType.Planet, mMetaInitParams);
            }

            // Release the old map callers
            Disposable.SafeDispose(ref prevPrimary);
            Disposable.SafeDispose(ref prevSecondary);
        }

        public void RequestBaseView()
        {
            // init battle id to null, incase a previous battle has ended and a battle log is being shown
            mCurrBattleId = string.Empty;

            RequestView(ViewType.Base);
        }

        #endregion META GAMES

        #region VIEW


        /// <summary>
        /// Does nothing once RootView is disposed.
        /// </summary>
        private void RequestView(ViewType view, object initParams = null)
        {
            if (IsDisposed)
            {
                log.Info("Ignoring request to change view as RootView is disposed");
                return;
            }

            // A request for the type already requested, including a map change from one sector to
            // another, starts no view switch here. It only closes the PlayerSettings dialog.
            if (mRequestedViewType == view)
            {
                //check to see if the settings are open and need to be closed
                Singleton<UIManager>.Inst.CloseDialogWithTag("PlayerSettings");
                
                return;
            }


            CloseBookmarksPanel();

            // Leaving sector or planet views clears the handles held in mMetaInitParams. Disposing
            // them lowers the map counts and may disconnect those maps.
            if (view != ViewType.Sector && view != ViewType.Planet)
            {
                // This is not a map request. Release any pending primary and secondary connections
                if (mRequestedViewType == ViewType.Sector || mRequestedViewType == ViewType.Planet)
                {
                    log.Info("Clearing pending meta view connections");

                    var prevPrimary = mMetaInitParams.PrimaryConnection;
                    var prevSecondary = mMetaInitParams.SecondaryConnection;

                    mMetaInitParams.PrimaryConnection = null;
                    mMetaInitParams.SecondaryConnection = null;

                    Disposable.SafeDispose(ref prevPrimary);
                    Disposable.SafeDispose(ref prevSecondary);
                }
            }

            log.Info("Requested view: ", Enum.GetName(typeof(ViewType), view));
            mRequestedViewType = view;

            switch (view)
            {
                // The base view does not go through SetCurrentView here. It asks base comms to
                // show the base, and only logs an error if comms are not ready, although the
                // requested type is already Base.
                case ViewType.Base:
                    {
                        Singleton<FleetManager>.Inst.FollowFleet(null);

                        if (mBaseComms.Ready && mBaseComms.Connected)
                        {
                            mBaseComms.ViewBase();
                        }
                        else
                        {
                            log.Error("Failed to view base");
                        }
                    }
                    break;

                default:
                    SetCurrentView(view, initParams);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the current view with its stored params. Calling SetCurrentView directly
        /// bypasses the same-type check in RequestView.
        /// </summary>
        public void ReloadView()
        {
            SetCurrentView(mCurrentViewType, mCurrentInitParams);
        }

        #endregion VIEW

        #region CONNECTION EVENT HANDLERS

        public void OnCombatRejected(uint reason)
        {
            log.Info("Combat Rejected.  Reason: ", reason);
            RequestBaseView();
        }

        public void OnBattleDisconnected(BattleSocketConnection connection)
        {
            // Disconnect events from a socket that has already been replaced are ignored.
            if (connection != mBattleComms)
            {
                return;
            }

            var combatView = CurrentView as CombatView;
            // Only a non-tutorial combat view returns to the previous view on disconnect;
            // tutorials stay where they are.
            if (combatView != null && !(combatView is CombatTutorialView))
            {
                RequestPreviousView();
            }
        }

        #endregion CONNECTION EVENT HANDLERS

        public void RequestPreviousView(string battleLog = null, string battleid = null, bool forceExit = false)
        {
            if (CurrentViewType == ViewType.Combat)
            {
                // From combat, a non-base battle with a valid map returns to that map, centred on
                // the viewed fleet if one is set, or else on the stored position. Otherwise
                // forceExit goes to the home planet, and the default is the base.
                if (!BaseInCombat && mMetaInitParams.MapId >= MetaUtils.SECTOR_ID_STRIDE)
                {
                    if (string.IsNullOrEmpty(mMetaInitParams.ViewFleetId))
                    {
                        RequestMetaView(mMetaInitParams.MapId, battleLog, null, mMetaInitParams.ViewPosition, -1, null, false, battleid);
                    }
                    else
                    {
                        RequestMetaView(mMetaInitParams.MapId, battleLog, mMetaInitParams.ViewFleetId, Vector2.zero, -1, null, false, battleid);
                    }
                }
                else
                {
                    if (forceExit)
                    {
                        RequestMetaView(mHomePlanet);
                    }
                    else
                    {
                        RequestBaseView();
                    }

                }
            }
            else
            {
                // Outside combat, the return target comes from mPreviousViewData, which
                // ShutDownCurrentView fills only when the outgoing view supplies return params.
                switch (mPreviousViewData.View)
                {
                    case ViewType.None:
                    case ViewType.Base:
                    case ViewType.BaseCombat:
                        RequestBaseView();
                        break;

                    case ViewType.Planet:
                    case ViewType.Sector:
                        {
                            DebugUtils.Assert(mPreviousViewData.InitParms is MetaInitParams, "Invalid init params for previous view: ", mPreviousViewData.View, ", Init Params Type: ", mPreviousViewData.InitParms != null ? mPreviousViewData.InitParms.GetType().Name : "null");
                            var prevMapInitParams = (MetaInitParams)mPreviousViewData.InitParms;
                            RequestMetaView(prevMapInitParams.MapId, battleLog, null, prevMapInitParams.ViewPosition,  -1, string.Empty, false, battleid);
                        }
                        break;

                    default:
                        DebugUtils.Break("Invalid previous view type: ", mPreviousViewData.View);
                        break;
                }
            }
        }

        //----------------------------------------------------------------------------------------------------

        public bool IsFirstLoadingFrame
        {
            // True from the update that brings the delay to zero or below until the next update,
            // which starts the view and clears the pending info.
            get { return mSetCurrentViewInfo == null ? false : mSetCurrentViewInfo.delay <= 0.0f; }
        }

        /// <summary>
        /// Example with the default delay 0.0333 and dt 0.016: the delay goes to 0.0173, then
        /// 0.0013, then -0.0147, and on the fourth call the view starts.
        /// </summary>
        private void UpdateSetCurrentView(float dt)
        {
            if (mSetCurrentViewInfo != null)
            {
                if (mSetCurrentViewInfo.delay <= 0.0f)
                {
                    StartCoroutineImmediate(mSetCurrentViewInfo.viewType, mSetCurrentViewInfo.initParams);
                    mSetCurrentViewInfo = null;
                }
                else
                {
                    mSetCurrentViewInfo.delay -= dt;
                }
            }
        }

        private void SetCurrentView(ViewType viewType, object initParams, float delay = 0.0333f)
        {
            // The loading screen is enabled first in both paths, so it is up before any view work
            // begins.
            EnableLoadingScreen(viewType);
            if (delay <= 0.0f)
            {
                StartCoroutineImmediate(viewType, initParams);
            }
            else
            {
                // A new call replaces any pending info, so only the latest deferred switch ever
                // starts.
                mSetCurrentViewInfo = new SetCurrentViewInfo();
                mSetCurrentViewInfo.viewType = viewType;
                mSetCurrentViewInfo.initParams = initParams;
                mSetCurrentViewInfo.delay = delay;
            }
        }

        private void ShutDownCurrentView(ViewType viewType)
        {
            // Current view
            if (mCurrentView != null)
            {
                // The outgoing view's FPS buckets are reported under its type name before it is
                // destroyed.
                Singleton<PerformanceManager>.Inst.ReportFpsBuckets(mCurrentViewType.ToString());

                if (mCombatController != null) mCombatController.DisposeDebug();

                // Get the return to port for nice reloads
                object returnToParams;
                // mPreviousViewData is updated only when the outgoing view supplies return params.
                // Otherwise the older entry remains for RequestPreviousView.
                if (mCurrentView.GetReturnToViewInitParams(out returnToParams))
                {
                    mPreviousViewData.View = mCurrentViewType;
                    mPreviousViewData.InitParms = returnToParams;
                }

                Singleton<EntityManager>.Inst.EntityRoot.RemoveChild(mCurrentView.RootEntity);
                mCurrentView.DestroySelf();
                mCurrentView = null;

                // The descriptor cache is cleared only on low-memory devices. Data cache, textures
                // and unused assets are released on every teardown.
                if (Singleton<Gfx>.Inst.QualitySettings.IsLowMemoryDevice())
                {
                    Singleton<DescrManager>.Inst.ClearCache();
                }

                Singleton<DataManager>.Inst.ClearCache();
                Singleton<Gfx>.Inst.UnloadTextures();
                Resources.UnloadUnusedAssets();
            }

            if (mCombatController != null || mBattleComms != null || mBattleReplayStream != null)
            {
                // Battle objects survive a switch into Combat, CombatReplay or BaseCombat, and are
                // disposed for any other target view.
                if (viewType != ViewType.Combat && viewType != ViewType.CombatReplay && viewType != ViewType.BaseCombat)
                {
                    Disposable.SafeDispose(ref mCombatController);

                    Disposable.SafeDispose(ref mBattleComms);

                    Disposable.SafeDispose(ref mBattleReplayStream);
                }
            }
        }


    }

}
