/*
 * Exposes a script function library named "meta" that lets a script open meta map connections and
 * fill them with sector objects, fleets and asteroids. Init binds each script function name to a
 * private method. Some of those methods build string token messages and push them through Dispatch
 * into RootView.Inst.DispatchMeta for the primary connection's map. Others look up fleet or
 * asteroid controllers through that connection and call them directly. Most functions need
 * connectMeta to have run first; until then they log an error and do nothing. Both connection
 * handles are disposed by disposeMetaConnections or by Dispose.
 */
#region

using System;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Script;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Entity;
using Game.Utils;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

#endregion

namespace Game.Script {
  public sealed class ScriptFunctionMetaLibrary : ScriptFunctionLibrary {
    private static readonly Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionMetaLibrary));

    public const string NAME = "meta";

    public override string Name {
      get { return NAME; }
    }

    /// <summary>
    /// Primary connection. Its Controller supplies the MapId for dispatched messages and the
    /// FindObj lookups for fleets and asteroids.
    /// </summary>
    private MetaConnectionHandle mMetaHandle;
    /// <summary>
    /// Secondary connection, set only by SetPlanetBackgroundInfo and read only by
    /// DispatchSecondary.
    /// </summary>
    private MetaConnectionHandle mSecondaryMetaHandle;

    #region ScriptFunctionLibrary Servies

    /// <summary>
    /// Each generic argument list matches its lambda's parameters. The sector functions take
    /// strings because their values go straight into token arrays.
    /// </summary>
    public override void Init(ScriptInstance instance) {
      base.Init(instance);

      //================ GENERAL ================
      Register<int, MetaConnectionType>("connectMeta",
        (mapId, type) => ConnectMeta(mapId, type));
      Register<bool>("enableMetaConnections", enabled => EnableMetaConnections(enabled));
      // Lets a script drop both connections while the library stays registered.
      Register("disposeMetaConnections", CleanupConnections);

      //================ SECTOR ================
      Register<string, string, string, string>("setPlanetSize",
        (width, height, visual, battleLocked) => SetPlanetSize(width, height, visual, battleLocked));
      Register<string, string, string, string, string, string, bool>("createBase",
        (id, baseType, posX, posY, name, level, protection) =>
          CreateBase(id, baseType, posX, posY, name, level, protection));
      Register<string, string, string, string, string, string, string>("createAsteroid",
        (id, type, level, posX, posY, spawnLevel, spawnTime) =>
          CreateAsteroid(id, type, level, posX, posY, spawnLevel, spawnTime));
      Register<string, string, string, string, string, string, string, string, string, string, string>("createFleet",
        (id, owner, baseFleetId, fleetType, level, playerLevel, name, playerName, posX, posY, rotation) =>
          CreateFleet(id, owner, baseFleetId, fleetType, level, playerLevel, name, playerName, posX, posY, rotation));
      Register<string, string, string, string>("setFleetStats", (id, health, cargo, capacity) =>
        SetFleetStats(id, health, cargo, capacity));
      Register<string, int, int, float>("moveFleet", (id, x, y, secondsRemaining) =>
        MoveFleet(id, x, y, secondsRemaining));
      Register<string, string, float, float, float>("moveFleetToInterceptAtPos",
        (id, targetId, endX, endY, secondsRemaining) =>
          MoveFleetToInterceptAtPos(id, targetId, endX, endY, secondsRemaining));
      Register<string, string>("removeFleet", (id, reason) => RemoveFleet(id, reason));
      Register<string, bool, float>("setFleetInBattle", (id, isBaseAttack, rem) => SetFleetInBattle(id, isBaseAttack, rem));
      Register<string, string>("setFleetBattleResolved", (id, result) => SetFleetBattleResolved(id, result));
      Register<string>("resetFleetIdle", id => ResetFleetIdle(id));
      Register<string>("selectFleet", id => SelectFleet(id));
      Register<string, float>("setAsteroidTimer", (id, time) => SetAsteroidTimer(id, time));
      Register<string, float>("setMaxElapsedTimer", (id, max) => SetMaxElapsedTimer(id, max));

      //================ CAMERA ================
      Register<Vector2>("setCameraAtMetaPos", (pos) => SetCameraAtMetaPos(pos));

      //================ VIEWS ================
      Register<string>("setPlanetBackgroundInfo", type => SetPlanetBackgroundInfo(type));
    }

    public override void Dispose() {
      base.Dispose();
      CleanupConnections();
    }

    private void CleanupConnections() {
      Disposable.SafeDispose(ref mMetaHandle);
      Disposable.SafeDispose(ref mSecondaryMetaHandle);
    }

    #endregion

    #region ScriptFunctionLibrary Implementation

    //================ GENERAL METHODS ================
    private void EnableMetaConnections(bool enabled) {
      RootView.Inst.SectorComms.Enable(enabled);
    }

    private void ConnectMeta(int mapId, MetaConnectionType type) {
      // The old handle is disposed before it is replaced, so calling connectMeta again does not
      // leave the previous connection open.
      Disposable.SafeDispose(ref mMetaHandle);
      mMetaHandle = RootView.Inst.ConnectMeta(mapId, type);
    }

    /// <summary>
    /// A handle whose Controller is null counts as not established. The logError flag only controls
    /// logging, and GetFleet forwards its own flag here.
    /// </summary>
    private bool CheckMetaHandle(bool logError = true) {
      if (mMetaHandle == null || mMetaHandle.Controller == null) {
        if (logError) {
          log.Error(LogPrefix(), "Meta connection not yet established");
        }
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns null when there is no usable connection or no fleet with that id. Callers simply
    /// return on null.
    /// </summary>
    private MetaFleetController GetFleet(string id, bool logError = true) {
      if (!CheckMetaHandle(logError)) {
        return null;
      }
      var fleet = mMetaHandle.Controller.FindObj<MetaFleetController>(id);
      if (fleet == null) {
        if (logError) {
          log.Error(LogPrefix(), "Unable to find fleet: ", id);
        }
        return null;
      }
      return fleet;
    }

    /// <summary>
    /// Sends one message to the primary connection's map; the first token is the message code.
    /// Exceptions are caught and logged remotely along with the joined tokens, so one bad message
    /// does not propagate out of the script call.
    /// </summary>
    private void Dispatch(string[] tokens) {
      if (!CheckMetaHandle()) {
        return;
      }
      try {
        RootView.Inst.DispatchMeta(tokens, mMetaHandle.Controller.MapId);
      }
      catch (Exception e) {
        log.Remote("CRITICAL.Script.DispatchMeta", LogPrefix(), "Failed processing tutorial message [",
          mMetaHandle.Controller.MapId, "]: ", string.Join(",", tokens), " Error: ", e);
      }
    }

    private void DispatchSecondary(string[] tokens) {
      // Only the handle is null-checked here, not its Controller.
      if (mSecondaryMetaHandle == null) {
        return;
      }
      try {
        RootView.Inst.DispatchMeta(tokens, mSecondaryMetaHandle.Controller.MapId);
      }
      catch (Exception e) {
        log.Remote("CRITICAL.Script.DispatchMeta", LogPrefix(), "Failed processing tutorial message [",
          mSecondaryMetaHandle.Controller.MapId, "]: ", string.Join(",", tokens), " Error: ", e);
      }
    }

    //================ SECTOR METHODS ================

    private void SetPlanetSize(string width, string height, string visual, string battleLocked) {
      if (!CheckMetaHandle()) {
        return;
      }
      // Width, height, visual and battle-locked values are passed through unchanged as an "s"
      // message.
      Dispatch(new[] {"s", width, height, visual, battleLocked});
    }

    private void CreateBase(string id, string baseType, string posX, string posY, string name, string level,
      bool protection) {
      if (!CheckMetaHandle()) {
        return;
      }
      // Tokens are strings, so the protection flag is sent as "1" or "0".
      string isProtected = protection ? "1" : "0";
      // Three messages share the same id: "t" with the base type, then "ac" with position and the
      // local USER_ID, then "av" with level, protection flag and name.
      Dispatch(new[] { "t", id, baseType});
      Dispatch(new[] { "ac", id, posX, posY, Config.Inst.USER_ID });
      Dispatch(new[] { "av", id, level, isProtected, name });
    }

    private void CreateAsteroid(string id, string type, string level, string posX, string posY, string spawnLevel,
      string spawnTime) {
      if (!CheckMetaHandle()) {
        return;
      }
      Dispatch(new[] {"t", id, type});
      // For asteroids, "ac" carries the level and "0", "p" sets the position, and "av" starts with
      // "1" followed by spawn level and spawn time.
      Dispatch(new[] {"ac", id, level, "0"});
      Dispatch(new[] {"p", id, posX, posY});
      Dispatch(new[] {"av", id, "1", spawnLevel, spawnTime});
    }

    private void CreateFleet(string id, string owner, string baseFleetId, string fleetType, string level,
      string playerLevel, string name, string playerName, string posX, string posY, string rotation) {
      if (!CheckMetaHandle()) {
        return;
      }
      Dispatch(new[] { "t", id, fleetType });
      // Every scripted fleet gets the fixed template string and empty placeholder fields here.
      Dispatch(new[] {"ac", id, owner, baseFleetId, level, string.Empty, "FleetTemplateAsteroid0002", string.Empty});
      // Builds the invalid alliance id and tag joined by a colon, sent as the last field of the
      // "an" message.
      string alliance = StringUtil.EmptyStringBuilder.Append(BaseAllianceController.INVALID_ALLIANCE_ID).Append(':').Append(BaseAllianceController.INVALID_ALLIANCE_TAG).ToString();
      Dispatch(new[] {"an", id, name, level, playerName, playerLevel, alliance});
      Dispatch(new[] { "p", id, posX, posY, rotation });
    }
    
    /// <summary>
    /// Needs both the primary connection and an open PlanetView. It reconnects the secondary handle
    /// to the sector map derived from the primary map id, using FleetExtended.
    /// </summary>
    private void SetPlanetBackgroundInfo(string type) {
      if (!CheckMetaHandle()) {
        return;
      }
      var view = this.GetView<PlanetView>();
      if (view == null) {
        return;
      }
      Disposable.SafeDispose(ref mSecondaryMetaHandle);
      mSecondaryMetaHandle = RootView.Inst.ConnectMeta(
        MetaUtils.GetSectorMap(mMetaHandle.Controller.MapId),
        MetaConnectionType.FleetExtended);
      // The object id is the sector map id, a colon and the planet map id; for example, sector 12
      // and planet 345 give "12:345".
      string id = StringUtil.EmptyStringBuilder
        .Append(mSecondaryMetaHandle.Controller.MapId)
        .Append(':')
        .Append(mMetaHandle.Controller.MapId).ToString();
      // Sets a 1000 by 1000 sector, types the object, sends an "o" message that carries the planet
      // map id, and ends with "eof".
      DispatchSecondary(new[] { "s", "1000", "1000", string.Empty, "0" });
      DispatchSecondary(new[] { "t", id, type});
      DispatchSecondary(new[] { "o", id, "0", "0", "100", "0", mMetaHandle.Controller.MapId.ToString(), string.Empty });
      DispatchSecondary(new[] { "eof" });
    }

    //================ FLEET METHODS ================

    private void SetFleetStats(string id, string health, string cargo, string capacity) {
      if (!CheckMetaHandle()) {
        return;
      }
      // Sends health, cargo and capacity as an "av" message with a trailing "0".
      Dispatch(new[] {"av", id, health, cargo, capacity, "0"});
    }

    private void MoveFleet(string id, int x, int y, float totalTime) {
      var fleet = GetFleet(id);
      if (fleet == null) {
        return;
      }

      // The current position is truncated to ints. The last argument is totalTime scaled by 0.001,
      // so a totalTime of 5 passes 0.005.
      Vector2 start = fleet.Pos;
      fleet.TutorialResponseOnInstanceMove((int)start.x, (int)start.y, x, y, 0, totalTime, totalTime * 0.001f);
    }

    private void MoveFleetToInterceptAtPos(
      string id,
      string targetId,
      float endX,
      float endY,
      float totalTime) {
      var fleet = GetFleet(id);
      if (fleet == null) {
        return;
      }
      Vector2 start = fleet.Pos;
      Vector2 end = new Vector2(endX, endY);
      Vector2 diff = end - start;
      // A target less than one unit away is rejected before normalizing the offset.
      if (diff.sqrMagnitude < 1) {
        log.Error(LogPrefix(), "Fleets are already on top of each other");
        return;
      }
      // The end point is pulled back 40 units toward the start. Start (0,0) and end (100,0) give
      // an adjusted end of (60,0). If the target is closer than 40, the point lands behind the
      // start: end (10,0) gives (-30,0).
      diff = diff.normalized * 40;
      Vector2 adjustedEnd = end - diff;
      // Passes the target id with a fixed "1", and the same 0, totalTime and 0.001 scaling as
      // MoveFleet.
      fleet.TutorialResponseOnInstanceIntercept(targetId, 1, (int)start.x, (int)start.y,
        (int)adjustedEnd.x, (int) adjustedEnd.y, 0, totalTime, totalTime * 0.001f);
    }

    private void RemoveFleet(string id, string reason) {
      var fleet = GetFleet(id);
      if (fleet == null) {
        return;
      }
      fleet.TutorialResponseOnRemove(reason);
    }

    private void SetFleetInBattle(string id, bool isBaseAttack, float rem) {
      MetaFleetController fleet = GetFleet(id);
      if (fleet == null) {
        return;
      }
      // Every scripted battle uses the fixed battle id "1", the same one SetFleetBattleResolved
      // passes.
      fleet.TutorialResponseOnBattleCreated("1", rem, isBaseAttack);
    }

    private void SetFleetBattleResolved(string id, string result) {
      MetaFleetController fleet = GetFleet(id);
      if (fleet == null) {
        return;
      }
      fleet.TutorialResponseOnBattleResolved("1", result);
    }

    private void ResetFleetIdle(string id) {
      MetaFleetController fleet = GetFleet(id);
      if (fleet == null) {
        return;
      }
      fleet.TutorialResetFleetIdle();
    }

    private void SelectFleet(string id) {
      MetaFleetController fleet = GetFleet(id);
      if (fleet == null) {
        return;
      }
      // Fleets not owned by the local player are refused with an error.
      if (!fleet.IsOwnedByLocalPlayer) {
        log.Error(LogPrefix(), "Cannot select a fleet that doesn't belong to the player: ", id);
        return;
      }
      if (fleet.IsOwnedByLocalPlayer) {
        // FleetManager selects by the controller's FleetId, not by the script id.
        FleetManager.Inst.SelectFleet(fleet.FleetId.ToString());
      }
    }

    private void SetAsteroidTimer(string id, float time) {
      if (!CheckMetaHandle()) {
        return;
      }
      // Unlike GetFleet, asteroid lookup always logs when the id is not found.
      var asteroid = mMetaHandle.Controller.FindObj<PlanetAsteroidController>(id);
      if (asteroid == null) {
        log.Error(LogPrefix(), "Unable to find asteroid: ", id);
        return;
      }
      // Sets the timer with the fixed label "timer" and zeros for the other two arguments.
      asteroid.SetTimer(time, 0, "timer", 0);
    }

    private void SetMaxElapsedTimer(string id, float max) {
      if (!CheckMetaHandle()) {
        return;
      }
      var asteroid = mMetaHandle.Controller.FindObj<PlanetAsteroidController>(id);
      if (asteroid == null) {
        log.Error(LogPrefix(), "Unable to find asteroid: ", id);
        return;
      }
      // Passes the script's maximum straight to the asteroid controller.
      asteroid.SetMaxElapsedTimer(max);
    }

    //================ CAMERA METHODS ================

    private void SetCameraAtMetaPos(Vector2 pos) {
      // Needs no meta connection, only an open MetaView; without one the call does nothing.
      MetaView view = this.GetView<MetaView>();
      if (view == null) {
        return;
      }
      view.ScrollToCentredCoordinates(pos);
    }

    #endregion
  }
}
