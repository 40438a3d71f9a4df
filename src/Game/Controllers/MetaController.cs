/*
 * Base for the controllers of sector and planet maps. It receives tokenized server messages
 * through DispatchMeta. The size message clears state, sets the map bounds and marks the
 * controller connected. Later messages create object controllers, report warp-ins, mark the end of
 * initial data, or go to the object whose id is in the second token. Each object's data lives
 * under a per-map context path derived from the map id. The class also keeps a registry of battles
 * and their participants. Its static helpers compare fleet levels against configured thresholds to
 * set the context menu's level-difference state.
 */
using Game.Comms.Sector;
using Game.Controllers.Fleet;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Controllers.Meta.Sector;
using Game.Data;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = System.Object;

namespace Game.Controllers
{
	public abstract class MetaController : GameController
	{
        /// <summary>
        /// Results of the level checks below: the target is too far below the allowed level gap,
        /// within it, or too far above it.
        /// </summary>
        public const int TARGET_TOO_LOW = -1;
        public const int TARGET_OK = 0;
        public const int TARGET_TOO_HIGH = 1;

        private static Logger log = Log.GetLoggerForClass(typeof(MetaController));

        protected SectorGatewayConnection mSectorComms;
        protected readonly string mInstanceIdPrefix;
        protected readonly string mMetaInstanceContext;
        protected readonly string mMetaInstanceContextPrefix;
        /// <summary>
        /// Root context node for this map's instances; CurrentContext returns it, and Dispose sets
        /// it to null.
        /// </summary>
        protected Context mInstancesContext;
        protected bool mInitialDataLoaded;
        protected bool mConnected;

        /// <summary>
        /// Maps battle id to participant list; RegisterBattle creates it lazily, so it stays null
        /// until the first battle.
        /// </summary>
        protected Dictionary<string, List<MetaObjectController>> mActiveBattles;

        #region Events

        public event Action<MetaObjectController> OnNewObject;
        public event Action<Rect> OnMetaViewReady;
        public event Action<Rect> OnMetaSizeChanged;
        public event Action<Vector2, float, int> OnWarpIn;
        public event Action OnInitialDataLoaded;

        #endregion

        #region properties

        public override string ControllerTypeName
        {
            get { return "MetaController"; }
        }

        public override Context CurrentContext
        {
            get { return mInstancesContext; }
        }

        public bool IsConnected
        {
            get { return mConnected; }
        }

        public SectorGatewayConnection SectorComms
        {
            get { return mSectorComms; }
            set { mSectorComms = value; }
        }

        public abstract bool IsSectorMap
        {
            get;
        }

        public MetaConnectionType ConnectionType { get; set; }

        public bool InitialDataLoaded
        {
            get { return mInitialDataLoaded; }
        }
        #endregion


        #region constructor

        public MetaController(SectorGatewayConnection sectorComms, int mapId)
        {
            // The shared builder is reused. After Empty() it holds "instances.meta.<mapId>", and
            // appending '.' to that same content gives the child prefix. For map 12 this yields
            // "12:", "instances.meta.12" and "instances.meta.12.".
            var sb = StringUtil.EmptyStringBuilder;
            mSectorComms = sectorComms;
            mMapId = mapId;
            mInstanceIdPrefix = sb.Append(mapId).Append(':').ToString();
            mMetaInstanceContext = sb.Empty().Append("instances.meta.").Append(mapId).ToString();
            mMetaInstanceContextPrefix = sb.Append('.').ToString();
            mInstancesContext = Context.Root.Get(mMetaInstanceContext);

            // RegisterTypes is virtual and runs from the base constructor, so subclass overrides
            // execute before the subclass constructor body and must not rely on fields that body
            // sets.
            RegisterTypes();
        }

        #endregion

        public void PrepareForServerReload()
        {
            Clear();
        }

        // Public Methods
        public override void Dispose()
        {
            mSectorComms = null;
            // Removes all instance data stored under this map's context path before the references
            // are dropped.
            Context.Root.ClearData(mMetaInstanceContext);
            mActiveBattles = null;
            mInstancesContext = null;

            base.Dispose();
        }

        protected override void Clear()
        {
            if(mActiveBattles != null)
            {
                mActiveBattles.Clear();
            }

            // Resetting the flag lets the next "eof" raise OnInitialDataLoaded again after a
            // reload.
            mInitialDataLoaded = false;
            base.Clear();
        }

        protected override void OnObjectDisposing(ObjectController controller)
        {
            var controllerAsMeta = controller as MetaObjectController;
            List<MetaObjectController> battleParticipants = null;

            // Drops a disposed object from its battle so participant lists hold no disposed
            // controllers; a battle left empty is removed entirely.
            if(mActiveBattles != null && controllerAsMeta != null && controllerAsMeta.BattleId != null &&
                mActiveBattles.TryGetValue(controllerAsMeta.BattleId, out battleParticipants) && battleParticipants.Contains(controllerAsMeta))
            {
                log.Error("Battle '", controllerAsMeta.BattleId, "' removing participant ", controller.Id, " as participant has been disposed");
                battleParticipants.Remove(controllerAsMeta);

                if(battleParticipants.Count == 0)
                {
                    mActiveBattles.Remove(controllerAsMeta.BattleId);
                }
            }

            base.OnObjectDisposing(controller);
        }

        protected virtual void RegisterTypes()
        {
            // Object types without a registered tag fall back to MetaObjectController; "Fleet"
            // maps to the fleet controller, and subclasses add their own tags.
            this.SetDefaultType<MetaObjectController>();
            this.Register<MetaFleetController>("Fleet");
        }

        public MetaObjectController GetFirstPlayerBattleObject(MetaObjectController obj)
        {
            if(mActiveBattles != null && obj != null && obj.BattleId != null)
            {
                List<MetaObjectController> battleParticipants;

                if(mActiveBattles.TryGetValue(obj.BattleId, out battleParticipants))
                {
                    var objCount = battleParticipants.Count;

                    // Participants are scanned in registration order, so the earliest-registered
                    // participant owned by the local player wins; the result is null when there is
                    // none or the battle is unknown.
                    for(var i = 0; i < objCount; i++)
                    {
                        if(battleParticipants[i].IsOwnedByLocalPlayer)
                        {
                            return battleParticipants[i];
                        }
                    }
                }
            }

            return null;
        }

        public List<MetaObjectController> GetBattleParticipants(string battleId)
        {
            if(mActiveBattles != null)
            {
                List<MetaObjectController> battleParticipants;

                // The returned list is the registry's own list, not a copy, so callers see later
                // additions and removals.
                if(!mActiveBattles.TryGetValue(battleId, out battleParticipants))
                {
                   battleParticipants = null;
                }

                return battleParticipants;
            }

            return null;
        }

        public void RegisterBattle(string battleId, MetaObjectController controller)
        {
            if(mActiveBattles == null)
            {
                mActiveBattles = new Dictionary<string, List<MetaObjectController>>();
            }

            List<MetaObjectController> battleParticipants;

            if(!mActiveBattles.TryGetValue(battleId, out battleParticipants))
            {
                battleParticipants = new List<MetaObjectController>();
                mActiveBattles.Add(battleId, battleParticipants);
            }

            // Registering the same controller twice for one battle keeps a single entry.
            if(!battleParticipants.Contains(controller))
            {
                battleParticipants.Add(controller);
            }
        }

        public void RegisterBattleRemoved(string battleId, MetaObjectController controller)
        {
            // Removes the whole battle entry together with all of its participants.
            if(mActiveBattles != null && mActiveBattles.ContainsKey(battleId))
            {
                mActiveBattles.Remove(battleId);
            }
        }

        public bool DispatchMeta(string[] tokens, int mapId)
        {
            // Token 0 is the message tag. The size message "s" is handled even before connection:
            // it resets the map, sets the connected flag and then announces that the view is ready
            // with the new bounds.
            DebugUtils.Assert(mapId == mMapId, "Message dispatched to the wrong meta controller");

            if(tokens[0] == "s")
            {
                ResponseOnMetaSize(tokens);
                ResponseOnConnected();

                if (OnMetaViewReady != null)
                    OnMetaViewReady(Bounds);

                return true;
            }
            else
            {
                // Until a size message has arrived, every other message is ignored and reported as
                // unhandled.
                if(mConnected)
                {
                    switch(tokens[0])
                    {
                        case "t":
                            ResponseOnInstanceCreated(tokens);
                            return true;

                        case "wi":
                            if(OnWarpIn != null)
                            {
                                // Warp-in tokens are x, y, fleet info, progress, duration and
                                // receiver info. Parsing is skipped when nobody listens, though
                                // the message still counts as handled.
                                ResponseOnWarpIn(new Vector2(int.Parse(tokens[1]), int.Parse(tokens[2])), tokens[3], float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), int.Parse(tokens[5]), tokens[6]);
                            }
                            return true;

                        case "wic":
                            ResponseOnWarpInCancel(tokens[1]);
                            return true;

						case "eof":

							// Only the first "eof" after a clear raises the event; repeats are
							// acknowledged silently.
							if (!mInitialDataLoaded) {
								log.Info("Initial data has loaded for map: ", MapId);

								mInitialDataLoaded = true;

								if (OnInitialDataLoaded != null)
									OnInitialDataLoaded();
							}

							return true;
                        
                        default:
                            // Any other tag goes to the object whose id is tokens[1]; a message
                            // with only one token is left unhandled.
                            return tokens.Length >= 2 && DispatchToObject(tokens[1], tokens);
                    }
                }
            }

            return false;
        }

        protected virtual void ResponseOnConnected()
        {
            mConnected = true;
        }

        protected void InvokeOnMetaSizeChanged()
        {
            if (OnMetaSizeChanged != null)
                OnMetaSizeChanged(Bounds);
        }

        protected virtual void ResponseOnMetaSize(string[] tokens)
        {
            // Clearing first removes every object of the previous map state before the new bounds
            // apply.
            Clear();

            var mapSize = float.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture);

            // The map is square: a size token of 500 gives a rect from (0,0) to (500,500).
            Bounds = new Rect(0, 0, mapSize, mapSize);

            InvokeOnMetaSizeChanged();
        }

        protected virtual void ResponseOnInstanceCreated(string[] tokens)
        {
            var id = tokens[1];
            var name = tokens[2];
            // Example: map 12, id "42" and name "cruiser" give context "instances.meta.12.42" and
            // a type reference to "objects.cruiser".
            var context = mMetaInstanceContextPrefix + id;
            var dataContext = "objects." + name;

            var metaInstanceContext = Context.Root.Get(context);
            var objectDataContext = Context.Root.Get(dataContext);

            metaInstanceContext["type"] = ">/" + dataContext;

            var tagStr = objectDataContext["tag"] as string;

            // The controller class is chosen by the object data's tag, or by the object name when
            // it has no tag, from the types registered in RegisterTypes.
            if (tagStr == null)
                tagStr = name;

            var obj = Create(id, tagStr) as MetaObjectController;
            obj.Init(this, context);

			if (OnNewObject != null)
				OnNewObject(obj);
        }

        protected virtual void ResponseOnWarpIn(UnityEngine.Vector2 pos, string fleetInfo, float progress, int duration, string receiverInfo)
        {
            // Only warp-ins that have barely started, with progress below 0.1, are announced; ones
            // already under way are not.
            if (OnWarpIn != null && progress < 0.1f)
            {
                OnWarpIn(pos, progress, duration);
            }
        }

        protected virtual void ResponseOnWarpInCancel(string instId)
        {
        }



        #region ContextMenu Methods

        private static int CanFleetAttackTarget(int attackerLevel, int targetLevel, int attackThreshold, int levelFFA)
        {
            // Level gaps are enforced only when either side is below the free-for-all level; if
            // both are at or above it, any target is allowed. Example: threshold 5, free-for-all
            // 30, attacker 10 and target 3 give a gap of -7, which is below -5, so TARGET_TOO_LOW.
            // Attacker 31 and target 40 give TARGET_OK.
            if (targetLevel < levelFFA || attackerLevel < levelFFA)
            {
                int levelDiff = targetLevel - attackerLevel;

                if (levelDiff < -attackThreshold)
                {
                    return TARGET_TOO_LOW;
                }
                else if (levelDiff > attackThreshold)
                {
                    return TARGET_TOO_HIGH;
                }
                else
                {
                    return TARGET_OK;
                }
            }
            
            return TARGET_OK;
        }

        public static bool IsSafeFleetTarget(int playerLevel, int targetLevel)
        {
            FleetLevelRange[] attackableFleetLevels = Singleton<RootView>.Inst.AttackableFleetLevels();
            if (attackableFleetLevels != null)
            {
                foreach (var item in attackableFleetLevels)
                {
                    // Ranges whose maximum is below the player's level are skipped. The first
                    // range that contains the player and whose offsets cover the target decides.
                    // Example: range 1 to 10 with offsets -2 and +3, player 5, target 7: 7 lies
                    // within 3 to 8, so the result is true. No ranges, or no match, gives false.
                    if (playerLevel > item.playerFleetMaxLevel)
                    {
                        continue;
                    }

                    if (playerLevel >= item.playerFleetMinLevel && playerLevel <= item.playerFleetMaxLevel && targetLevel >= playerLevel + item.targetMinOffset && targetLevel <= playerLevel + item.targetMaxOffset)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static int CanFleetAttackFleet(int attackerLevel, int targetLevel, int mapId)
        {
            const string fleetVsFleetSector = "fleetVsFleetSector";
            const string fleetVsFleetPlanet = "fleetVsFleetPlanet";
            const string fleetVsFleetSectorFFA = "fleetVsFleetSectorFFA";
            const string fleetVsFleetPlanetFFA = "fleetVsFleetPlanetFFA";

            var threshContext = Context.Root.Get(CONTEXT_ATTACK_THRESHOLDS);
            if(threshContext != null)
            {
                string fleetVsFleetThresh;
                string fleetVsFleetThreshFFA;
                // Sector and planet maps use separate threshold keys. If either value is missing
                // or empty, no restriction applies and TARGET_OK is returned; a present but
                // non-numeric value makes int.Parse throw.
                bool isSector = MetaUtils.IsSectorMap(mapId);
                if(isSector)
                {
                    threshContext.TryGetValue(fleetVsFleetSector, out fleetVsFleetThresh);
                }
                else
                {
                    threshContext.TryGetValue(fleetVsFleetPlanet, out fleetVsFleetThresh);
                }

                if(isSector)
                {
                    threshContext.TryGetValue(fleetVsFleetSectorFFA, out fleetVsFleetThreshFFA);
                }
                else
                {
                    threshContext.TryGetValue(fleetVsFleetPlanetFFA, out fleetVsFleetThreshFFA);
                }

                if(!string.IsNullOrEmpty(fleetVsFleetThresh) && !string.IsNullOrEmpty(fleetVsFleetThreshFFA))
                {
                    return CanFleetAttackTarget(attackerLevel, targetLevel, int.Parse(fleetVsFleetThresh), int.Parse(fleetVsFleetThreshFFA));
                }
            }

            return TARGET_OK;
        }

        private static int CanFleetAttackBase(int attackerLevel, int targetLevel)
        {
            var threshContext = Context.Root.Get(CONTEXT_ATTACK_THRESHOLDS);
            string fleetVsBase;
            string fleetVsBaseFFA;

            // Both base keys must be present for the check to apply; otherwise the target is
            // accepted.
            if(threshContext != null && threshContext.TryGetValue("fleetVsBase", out fleetVsBase) && threshContext.TryGetValue("fleetVsBaseFFA", out fleetVsBaseFFA))
            {
                return CanFleetAttackTarget(attackerLevel, targetLevel, int.Parse(fleetVsBase), int.Parse(fleetVsBaseFFA));
            }

            return TARGET_OK;
        }

        private static int CanFleetGuardBase(int guardLevel, int targetLevel)
        {
            // Guarding a base uses exactly the attack-base thresholds.
            return CanFleetAttackBase(guardLevel, targetLevel);
        }

        public static int CanFleetEscortFleet(int escortLevel, int targetLevel)
        {
            var threshContext = Context.Root.Get(CONTEXT_ATTACK_THRESHOLDS);
            string fleetVsFleetPlanet;
            string fleetVsFleetSector;
            string fleetVsFleetPlanetFFA;
            string fleetVsFleetSectorFFA;

            if(threshContext != null &&
                threshContext.TryGetValue("fleetVsFleetPlanet", out fleetVsFleetPlanet) &&
                threshContext.TryGetValue("fleetVsFleetSector", out fleetVsFleetSector) &&
                threshContext.TryGetValue("fleetVsFleetPlanetFFA", out fleetVsFleetPlanetFFA) &&
                threshContext.TryGetValue("fleetVsFleetSectorFFA", out fleetVsFleetSectorFFA))
            {
                // Escorting does not depend on map type, so the smaller, stricter of the planet
                // and sector values is used. Example: planet 5 and sector 3 give a threshold of 3.
                var fleetThresh = Mathf.Min(int.Parse(fleetVsFleetPlanet), int.Parse(fleetVsFleetSector));
                var fleetThreshFFA = Mathf.Min(int.Parse(fleetVsFleetPlanetFFA), int.Parse(fleetVsFleetSectorFFA));

                return CanFleetAttackTarget(escortLevel, targetLevel, fleetThresh, fleetThreshFFA);
            }

            return TARGET_OK;
        }

        private static string levelDiffContextState(int selectedFleetLevel, MetaObjectController target)
        {
            string contextState = "unknown";

            // A negative fleet level leaves the state "unknown".
            if (selectedFleetLevel >= 0)
            {
                int canSelectedFleetAttackFleet = TARGET_OK;

                if (target is PlanetBaseController)
                {
                    if (!target.IsOwnedByLocalPlayer)
                    {
                        canSelectedFleetAttackFleet = CanFleetAttackBase(selectedFleetLevel, target.Level);
                    }
                    else
                    {
                        canSelectedFleetAttackFleet = CanFleetGuardBase(selectedFleetLevel, target.Level);
                    }
                }
                else
                {
                    // Non-base targets owned by the local player keep TARGET_OK, so they always
                    // show "normal".
                    if (!target.IsOwnedByLocalPlayer)
                    {
                        // do not check levels against npc-owned targets
                        if (int.Parse(target.PlayerId) < 1000)
                        {
                            canSelectedFleetAttackFleet = TARGET_OK;
                        }
                        else
                        {
                            canSelectedFleetAttackFleet = CanFleetAttackFleet(selectedFleetLevel, target.Level, target.MapId);
                        }
                    }
                }

                switch (canSelectedFleetAttackFleet)
                {
                    case TARGET_TOO_LOW:
                        contextState = "toolow";
                        break;
                    case TARGET_TOO_HIGH:
                        contextState = "toohigh";
                        break;
                    case TARGET_OK:
                        contextState = "normal";
                        break;
                }
            }

            return contextState;
        }

        public void UpdateLevelDiffContextState(ProxyFleet selected, MetaObjectController target)
        {
            // Without both a selected fleet and a target the state resets to "normal", so an older
            // value does not remain.
            var levelDiffState = "normal";

            if (selected != null && target != null)
            {
                levelDiffState = levelDiffContextState(selected.Level, target);
            }

            Context.Root["meta.contextMenu.levelDiffState"] = levelDiffState;
        }

        /// <summary>
        /// Shared root-context paths; the threshold keys read by the checks above live under
        /// CONTEXT_ATTACK_THRESHOLDS.
        /// </summary>
        public static string CONTEXT_META_CONTEXT_MENU = "meta.contextMenu";
        public static string CONTEXT_META_CONTEXT_MENU_MAPTYPE = "meta.contextMenu.mapType";
        public static string CONTEXT_META_CONTEXT_MENU_MAPID = "meta.contextMenu.mapId";
        public static string CONTEXT_ATTACK_THRESHOLDS = "attackThresholds";
        public static string ATTACKABLE_FLEET_LEVELS = "attackThresholds.attackableFleetLevel";

        #endregion
    }
}
