/*
 * Mirrors the player's home base on the client. Server messages arrive as token arrays in
 * DispatchBase, which creates or confirms object controllers, forwards per-object messages and
 * events, and handles base-wide events such as combat start and end. Each new instance gets a
 * context at instances.base.<id>. Some kinds also get a fixed shortcut path and an entry in the
 * main-object, blueprint, feature or feed lookups, so callers need not search every object. Init
 * must run before any instance message so RegisterTypes has mapped kinds to controller classes.
 * Update runs every frame; it counts down server-requested refreshes and runs any deferred
 * unbuilt-module count. A separate group of methods tracks which module occupies each build queue
 * and mirrors that into buildqueues.* contexts.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Comms.Base;

using Game.Controllers.Base;
using ModuleStates = Game.Controllers.Base.ModuleStates;


namespace Game.Controllers
{
    /// <summary>
    /// Owns the controllers for the objects in the player's base, with BaseObjectController set as
    /// the default type for kinds not registered in RegisterTypes.
    /// </summary>
    public sealed class BaseController : GameController
    {

        /// <summary>
        /// Within this class only the repair event changes the state, setting it to Damaged;
        /// anything else goes through the public CurrentBaseState setter.
        /// </summary>
        public enum BaseState
        {
            Normal = 0,
            Repairing,
            Damaged,
            Under_attack
        }


        /// <summary>
        /// Starts at 2 and is replaced by the server's "d" message; changes reach listeners only
        /// through the PowerDistance setter.
        /// </summary>
        private int mPowerDistance = 2;
        /// <summary>
        /// Cached instances.base context, returned as CurrentContext and fetched again by
        /// RefreshInstancesContext.
        /// </summary>
        private Context mInstancesContext;
        private BaseGatewayConnection mBaseComms;
        /// <summary>
        /// Set by the "hs" message and cleared by ReloadBase. It gates the refresh countdown in
        /// Update and decides whether a combat end also requests the full base.
        /// </summary>
        private bool mInitialDataLoaded = false;
        /// <summary>
        /// Deferred flag, so any number of "cur" property changes in one frame cost a single
        /// CalculateUnbuiltModuleCount in Update.
        /// </summary>
        private bool mRefreshModuleCount = false;
        /// <summary>
        /// Seconds left before the server-requested refresh. The Last copy holds the starting value
        /// so Update can fire one extra refresh when a countdown that began above 30 s drops below
        /// 30 s.
        /// </summary>
        private float mTimeToRequestedRefresh = 0f;
        private float mLastTimeToRequestedRefresh = 0f;

        // Dictionary of the base object to the context name for that object.
        // Note: These can have only 1 per base so only used when we can get at the object directly and perform calculations
        private Dictionary<string, BaseObjectController> mMainBaseObjects;
        /// <summary>
        /// Keyed by the object's type name rather than its kind, so each production type keeps its
        /// own blueprint controller.
        /// </summary>
        private Dictionary<string, BlueprintController> mBlueprintControllers;

        /// <summary>
        /// Tracks the users base state, i.e. repairing, damaged, combat, etc.
        /// </summary>
        private BaseState mBaseState = BaseState.Normal;
        /// <summary>
        /// Both are assigned in TryCreateStaticLink when such an object is created, and cleared
        /// when that same object is disposing.
        /// </summary>
        private GameFeatureController mGameFeatures = null;
        private BaseFeedController mBaseFeed = null;

        private static Logger log = Log.GetLoggerForClass(typeof(BaseController));

        /// <summary>
        /// Root path for all instance contexts; for example, an instance with id 42 lives at
        /// instances.base.42.
        /// </summary>
        public const string INSTANCE_CONTEXT_PATH = "instances.base";

        /// <summary>
        /// Code in the third token of a "v" event with target "-1"; it marks the base as damaged.
        /// </summary>
        public const string EVENT_NEEDREPAIR = "r";

        public const string EVENT_CONTEXT_NAME = "Event";
        /// <summary>
        /// Resolves to instances.base.Event, the shared shortcut that every kind in TAG_EVENTS
        /// links from.
        /// </summary>
        public const string EVENT_CONTEXT_PATH = INSTANCE_CONTEXT_PATH + "." + EVENT_CONTEXT_NAME;
        
        /// <summary>
        /// Kinds whose newest instance TryCreateStaticLink links from EVENT_CONTEXT_PATH.
        /// </summary>
        public readonly string[] TAG_EVENTS = new string[] { "DestroyCargoEvent" };

        // These are used in several places so making them constants to keep from scattering bare strings throughout the code.

        // Kinds of modules, i.e. modules built with a design, as well as buildings
		public const string TAG_MODULE              = "Module";         
		public const string TAG_PLAYER_INFO         = "PlayerInfo";
        public const string TAG_OUTPOST             = "Outpost";        // Command Center
		public const string TAG_PRODUCTION          = "Production";
		public const string TAG_SHIPFACTORY         = "ShipFactory";
		public const string TAG_REPAIRYARD          = "RepairYard";
        public const string TAG_RESEARCH            = "Research";
        public const string TAG_MINEFEILD           = "Minefield";

        public const string TAG_EMPTYHULL           = "EmptyHull";
        public const string TAG_STORE               = "Store";
        public const string TAG_BUY_COINS           = "BuyCoins";
        public const string TAG_ALLIANCE            = "BaseAlliance";
        public const string TAG_GAME_FEATURES       = "GameFeatures";
        /// <summary>
        /// Kind registered to BaseFeedController; its instance supplies LastFeedReadTime.
        /// </summary>
        public const string TAG_BASE_FEED           = "PersistingEventMessageManager";
        public const string TAG_SCRIPT_TRIGGER_SYS  = "ScriptTriggerSystem";
        public const string TAG_ACHIEVEMENTS        = "Achievements";
        public const string TAG_RATE_GAME           = "RateGameTracker";

        // Base tags, matches the top level kinds we can get at in context data, i.e. resources.*
        public static readonly string[] MODULE_TAGS_WITHOUT_PROD_OR_OUTPOST = new string[] { TAG_MODULE, TAG_SHIPFACTORY, TAG_REPAIRYARD, TAG_RESEARCH, TAG_MINEFEILD };
        /// <summary>
        /// Same seven tags that IsModuleTag checks.
        /// </summary>
        public static readonly string[] MODULE_TAGS_ALL = new string[] { TAG_MODULE, TAG_OUTPOST, TAG_SHIPFACTORY, TAG_REPAIRYARD, TAG_RESEARCH, TAG_MINEFEILD, TAG_PRODUCTION };
        /// <summary>
        /// These arrays use constants declared further down, which C# allows because constant
        /// values do not depend on declaration order.
        /// </summary>
        public static readonly string[] RESOURCE_TYPES_MAIN = new string[] {RESOURCE_ORE, RESOURCE_RADS, RESOURCE_ZYN, RESOURCE_VOID};
        public static readonly string[] RESOURCE_TYPES_ALL = new string[] {RESOURCE_ORE, RESOURCE_RADS, RESOURCE_ZYN, RESOURCE_VOID, RESOURCE_AMBER, RESOURCE_COINS, RESORUCE_TIME};

        // Resource type definitions
        public const string RESOURCE_ORE = "Ore";
        public const string RESOURCE_RADS = "Rads";
        public const string RESOURCE_ZYN = "Zyn";
        public const string RESOURCE_VOID = "Void";
        public const string RESOURCE_AMBER = "Amber";
        public const string RESOURCE_COINS = "Coins";
        public const string RESORUCE_TIME = "Time";

        // These are the kind of main base objects, the important thing to note is that these constants represent the 
        // context's name for that object, not it's "kind"
        private static readonly string[] MAIN_BASE_OBJECTS = new string[] { TAG_PLAYER_INFO, 
                                                                            TAG_OUTPOST, 
                                                                            TAG_SHIPFACTORY, 
                                                                            TAG_REPAIRYARD, 
                                                                            TAG_EMPTYHULL,
                                                                            TAG_SCRIPT_TRIGGER_SYS};

        /// <summary>
        /// Maps a message code to the token index that holds the target object's id. Every entry
        /// points at index 1, so a message such as "a 42 ..." is forwarded to object 42.
        /// </summary>
        private static readonly Dictionary<string, int> EVENT_TO_INSTANCE_ID = new Dictionary<string, int>() {
            {"a", 1}
            , {"ac", 1}
            , {"aa", 1}
            , {"rf", 1}
            , {"p", 1}
            , {"e", 1} 
        };

        /// <summary>
        /// Raised with false when metadata completes and with true on each "hs" message, which can
        /// arrive more than once.
        /// </summary>
        public event Action<bool> OnInitialDataLoaded;
        public event Action<BaseObjectController> OnNewBaseObject;
        public event Action<int> OnPowerDistanceChanged;
        public event Action<BookmarkController> OnNewBookmark;
        /// <summary>
        /// Raised by OnStartConstruction and OnStopConstruction after the queue state has been
        /// updated.
        /// </summary>
        public event Action<ModuleController, ModuleStates.ProgressState, string> OnModuleStartConstruction;
        public event Action<ModuleController, string> OnModuleStopConstruction;


        public override string ControllerTypeName
        {
            get { return "BaseController"; }
        }

        // Instances will be stored in the following structure under the root context
        // so 1 Command Center (Outpost) would be instances.base.Outpost context
        // 
        // Multiple objects of the same kind simply get the id positioned after the kind name
        public BaseController(BaseGatewayConnection baseComms)
        {
            // RefreshInstancesContext runs here so CurrentContext is usable straight after
            // construction; the main-object lookup is then sized to the number of main tags.
            mBaseComms = baseComms;
            RefreshInstancesContext();
            mMainBaseObjects = new Dictionary<string, BaseObjectController>(MAIN_BASE_OBJECTS.Length);
            mBlueprintControllers = new Dictionary<string, BlueprintController>();
        }

        public BaseGatewayConnection BaseComms
        {
            get
            {
                return mBaseComms;
            }
            set
            {
                mBaseComms = value;
            }
        }

        public int PowerDistance
        {
            get
            {
                return mPowerDistance;
            }
            private set
            {
                // Listeners fire only on a real change, so receiving the same distance again
                // raises nothing.
                if (mPowerDistance != value)
                {
                    mPowerDistance = value;
                    if (OnPowerDistanceChanged != null) { OnPowerDistanceChanged(mPowerDistance); }
                }
            }
        }

        public bool InitialDataLoaded { get { return mInitialDataLoaded; } }

        public override Context CurrentContext
        {
            get { return mInstancesContext; }
        }

        public BaseState CurrentBaseState
        {
            get { return mBaseState; }
            set { mBaseState = value; }
        }

        public override int MapId
        {
            // The base map is always the home planet held by RootView.
            get { return Singleton<RootView>.Inst.HomePlanet; }
        }

        public GameFeatureController GameFeatures { get { return mGameFeatures; } }

        public long LastFeedReadTime
        {
            // Zero when no feed controller has been created yet or the last one has been disposed.
            get { return mBaseFeed != null ? mBaseFeed.LastReadTime : 0L; }
        }

        public ScriptTriggerController ScriptTriggerSystem
        {
            // Null until an object with this tag has been created, after it is disposed, or if the
            // stored object is another type.
            get { return GetMainBaseObject(TAG_SCRIPT_TRIGGER_SYS) as ScriptTriggerController; }
        }

        public BasePlayerInfoController PlayerInfo
        {
            get { return GetMainBaseObject(TAG_PLAYER_INFO) as BasePlayerInfoController; }
        }

        public override void Dispose()
        {
            // Drops the subscribers of the load, new-object, power-distance and bookmark events,
            // plus the references. The dispose handlers in TryCreateStaticLink check
            // mMainBaseObjects for null because it may already be gone.
            OnInitialDataLoaded = null;
            OnNewBaseObject = null;
            OnPowerDistanceChanged = null;
            OnNewBookmark = null;
            mInstancesContext = null;
            mBaseComms = null;
            mMainBaseObjects = null;
            base.Dispose();
        }

        public override void Init()
        {
            // Types are registered before base initialization and before any "t" or "n" message,
            // because Create in ResponseOnInstanceCreated picks the controller class from these
            // registrations.
            RegisterTypes();
            base.Init();
        }

        /// <summary>
        /// This function reloads our current base.  Normally this should *not* be done,
        /// however it becomes necessary when we do something like change the isola system.
        ///
        /// Ideally, this should never be done.
        ///
        /// reload base means: Reset the base state and request a new base, and ignore currently
        /// queued messages and such.
        /// </summary>
        public void ReloadBase()
        {
            // Reloading is only allowed once the first load has finished; otherwise it just logs
            // an error.
            if (mInitialDataLoaded)
            {
                //send signal that we require a full flush.
                Clear();
                // Cleared before the request so the next "hs" message marks the new load complete;
                // until then Update does not run the refresh countdown.
                mInitialDataLoaded = false;

                BaseComms.GetBase();
            }
            else
            {
                log.Error("Cannot reload base while the base is loading");
            }
        }

        /// <summary>
        /// Something high level calls this when they want our context refreshed
        /// </summary>
        public void RefreshInstancesContext()
        {
            mInstancesContext = Context.Root.Get(INSTANCE_CONTEXT_PATH);
        }

        /// <summary>
        /// called when all the data is linked
        /// currently directly by something high level like GameStateController
        /// </summary>
        public void OnDataReady()
        {
            // Resets all seven build-queue contexts to their idle values; every key exists in
            // mCurrentBuildingModules from construction.
            foreach (KeyValuePair<string, ModuleController> pair in mCurrentBuildingModules)
            {
                CreateDefaultQueueContext(pair.Key);
            }


            // Gets the alliance's current context, then seeds allianceId as invalid and busy as 0
            // so readers see defaults until alliance data arrives.
            Context.Root.Get("instances.base.BaseAlliance.current");
            Context.Root["instances.base.BaseAlliance.allianceId"] = BaseAllianceController.INVALID_ALLIANCE_ID;
            Context.Root["instances.base.BaseAlliance.busy"] = 0;
        }

        /// <summary>
        /// setup the types relating to the various messages we can receive in regards to
        /// things in the Base that are controlled (including events, and not including
        /// Outposts.
        /// </summary>
        private void RegisterTypes()
        {
            SetDefaultType<BaseObjectController>();
            Register<ComponentController>("Component");
            Register<WeaponComponentController>("Weapon");
            // The generic module tags share ModuleController, while Outpost and Production get
            // their own subclasses on the next lines.
            RegisterMultiple<ModuleController>(MODULE_TAGS_WITHOUT_PROD_OR_OUTPOST);
            Register<OutpostController>(TAG_OUTPOST);
            Register<ProductionModuleController>(TAG_PRODUCTION);
            Register<BaseFleetController>("Fleet");
            Register<BaseShipController>("Hull");
            // Two message kinds map to the same EditHullController class.
            Register<EditHullController>("EditHullEquipment", true);
            Register<EditHullController>("RefitHullEquipment", true);
            Register<EditModuleController>("EditModuleEquipment", true);
            Register<BonusNodeController>("BonusNode");

            Register<BookmarkController>("Bookmark");
            Register<BasePlayerInfoController>(TAG_PLAYER_INFO);
            Register<MissionsController>("Missions");
            Register<FWRController>("FirstWeekRetention");
            Register<BuyCoinsController>(TAG_BUY_COINS);
            Register<StoreController>(TAG_STORE);
            Register<BuyBulkResourcesController>("BuyBulkResources");
            Register<BattleResultController>("BattleResult");
            Register<BlueprintController>("Blueprint");
            Register<DestroyCargoEventController>("DestroyCargoEvent");
            Register<BaseAllianceController>(TAG_ALLIANCE);
            Register<BaseAllianceInviteController>("BaseAllianceIncomingInvite");
            Register<GameFeatureController>(TAG_GAME_FEATURES);
            Register<BaseFeedController>(TAG_BASE_FEED);
            Register<ScriptTriggerController>(TAG_SCRIPT_TRIGGER_SYS);
            Register<AchievementController>(TAG_ACHIEVEMENTS);
            Register<RateGameController>(TAG_RATE_GAME);
        }

        public void OnBasePropertySet(string id, string name, object value, bool isInstanceProperty)
        {
            // Non-instance properties are handled by name. Only "cur", the current count that
            // CalculateUnbuiltModuleCount reads, has an effect here: it schedules a recount.
            if (isInstanceProperty == false)
            {
                switch(name)
                {
                    case "cur":
                        mRefreshModuleCount = true;
                        break;

                    default:
                        break;
                }

                return;
            }

            // Instance properties go to the object with that id; properties for unknown ids are
            // ignored.
            BaseObjectController target = (BaseObjectController)FindObj<BaseObjectController>(id);
            if(target != null)
            {
                target.OnBasePropertySet(name, value);
            }
        }

        public bool DispatchBase(string[] tokens)
        {
            // tokens[0] is the message code. For "d" and "q", int.Parse throws a FormatException
            // if tokens[1] is not an integer.
            switch (tokens[0])
            {
                case "hs":
                    ResponseOnHaveDataSent();
                    return true;

                case "t":
                    // "t" creates or confirms an instance with placement false; "n" creates one
                    // with placement true.
                    ResponseOnInstanceCreated(tokens, false);
                    return true;
                case "n":
                    ResponseOnInstanceCreated(tokens, true);
                    return true;
                case "d":
                    ResponseOnPowerDistance(int.Parse(tokens[1]));
                    return true;
                case "q":
                    ResponseOnRefreshRequested(int.Parse(tokens[1]));
                    return true;

                // Events are explained below
                case "v":
                    return DispatchEvent(tokens);

                // Any other mapped code is forwarded to the object named at the mapped token
                // index, and DispatchToObject's result is returned.
                default:
                    int idIndex;
                    if (EVENT_TO_INSTANCE_ID.TryGetValue(tokens[0], out idIndex))
                    {
                        return DispatchToObject(tokens[idIndex], tokens);
                    }
                    break;
            };

            // Returning false tells the caller the message was not handled here.
            return false;
        }

        private bool DispatchEvent(string[] tokens)
        {
            // These are the various battle related events.
            BaseObjectController target = (BaseObjectController)FindObj<BaseObjectController>(tokens[1]);
            // Object ids take priority: if tokens[1] names an existing instance, the event goes
            // only to that instance.
            if(target != null)
            {
                return target.DispatchEvent(tokens);
            }

            // Target "-1" addresses the base itself. tokens[2] holds the event code, and for
            // combat codes tokens[3] holds the battle id.
            if (tokens[1] == "-1")
            {
                switch (tokens[2])
                {
                    // metadata Complete - this is what happens when we're almost all the way setup (Big event)
                    case "mtc":
                        ResponseOnMetaDataComplete();
                        return true;

                        //battle ended
                    case "ce":
                        ResponseOnCombatCompleted(tokens[3]);
                        return true;

                        //start battle (On Combat)
                    case "c":
                        ResponseOnCombatStarted(tokens[3]);
                        return true;

                        // mission event
                    case "mis":
                    case "ms":
                    case "am":
                    case "mcn":
                    case "mds":

                        // Mission codes go to the first MissionsController; if none exists, the
                        // event falls through and is reported as unhandled.
                        MissionsController controller = FindFirstObj<MissionsController>();
                        if (controller != null)
                        {
                            return controller.DispatchEvent(tokens);
                        }
                        break;

                    case EVENT_NEEDREPAIR:
                        // Marks the base damaged and immediately calls RepairAllStore on the
                        // connection.
                        CurrentBaseState = BaseState.Damaged;
                        BaseComms.RepairAllStore();
                        return true;
                }
            }

            return false;
        }

        private void ResponseOnMetaDataComplete()
        {
            if (OnInitialDataLoaded != null) { OnInitialDataLoaded(false); }
        }

        /// <summary>
        /// This can get called multiple times currently, because we can spam it at the server a few times
        /// just to make sure we get a "ready" token.
        /// </summary>
        private void ResponseOnHaveDataSent()
        {
            // Set before raising the event so handlers already see InitialDataLoaded as true.
            mInitialDataLoaded = true;

            if (OnInitialDataLoaded != null) { OnInitialDataLoaded(true); }

            // Every base object then gets OnInitialBaseDataLoaded, and non-base controllers in
            // AllObjects are skipped. A repeated "hs" message repeats all of this.
            List<ObjectController> refList = AllObjects;
            BaseObjectController baseObj;
            for (int i = 0, iMax = refList.Count; i < iMax; ++i)
            {
                baseObj = refList[i] as BaseObjectController;
                if (baseObj != null)
                {
                    baseObj.OnInitialBaseDataLoaded();
                }
            }
        }

        /// <summary>
        /// add the commonly used kinds to a special dictionary for frequenty 
        /// lookup without the massive look up method.
        /// </summary>
        private void TryCreateStaticLink(string id, string type, string kind, BaseObjectController obj)
        {
            string kindLookup = null;
            string idTo = null;
            // Resource-like kinds are keyed by type name, so each type gets its own shortcut. For
            // example, type Ore with id 42 sets instances.base.Ore to ">/instances.base.42".
            if (kind == "Resource" || kind == RESOURCE_COINS || kind == TAG_PLAYER_INFO || kind == TAG_SCRIPT_TRIGGER_SYS || kind == TAG_ACHIEVEMENTS)
            {
                StringBuilder sb = StringUtil.EmptyStringBuilder;
                kindLookup = sb.Append(INSTANCE_CONTEXT_PATH).Append('.').Append(type).ToString();

                sb.Length = 0;
                idTo = sb.Append('>').Append('/').Append(INSTANCE_CONTEXT_PATH).Append('.').Append(id).ToString();
            }
            else if (kind == TAG_OUTPOST || kind == TAG_REPAIRYARD || kind == TAG_SHIPFACTORY || kind == TAG_STORE
                    || kind == TAG_BUY_COINS || kind == TAG_ALLIANCE || kind == TAG_GAME_FEATURES)
            {
                StringBuilder sb = StringUtil.EmptyStringBuilder;
                // Single-instance buildings and services are keyed by kind instead, for example
                // instances.base.Outpost.
                kindLookup = sb.Append(INSTANCE_CONTEXT_PATH).Append('.').Append(kind).ToString();

                sb.Length = 0;
                idTo = sb.Append('>').Append('/').Append(INSTANCE_CONTEXT_PATH).Append('.').Append(id).ToString();
            }
            else
            {
                // All event kinds share EVENT_CONTEXT_PATH, so the newest event's link overwrites
                // the previous one.
                foreach (string tag in TAG_EVENTS)
                {
                    if (tag == kind)
                    {
                        kindLookup = EVENT_CONTEXT_PATH;
                        idTo = StringUtil.EmptyStringBuilder.Append('>').Append('/').Append(INSTANCE_CONTEXT_PATH).Append('.').Append(id).ToString();
                        break;
                    }
                }
            }

            if (idTo != null && kindLookup!= null)
            {
                // Old data at the shortcut is cleared before the new link is written, so a later
                // instance with the same key replaces the earlier one.
                Context.Root.ClearData(kindLookup);
                Context.Root[kindLookup] = idTo;
            }

            // The following is for "main" base objects
            if (mMainBaseObjects != null)
            {
                // The first MAIN_BASE_OBJECTS entry that equals the kind or the type name claims
                // the object, replacing any older object under that tag.
                for (int i = 0, iMax = MAIN_BASE_OBJECTS.Length; i < iMax; ++i)
                {
                    string mainObjType = MAIN_BASE_OBJECTS[i];
                    if (mainObjType == kind || mainObjType == type)
                    {
                        if (mMainBaseObjects.ContainsKey(mainObjType))
                        {
                            mMainBaseObjects.Remove(mainObjType);
                        }
                        mMainBaseObjects.Add(mainObjType, obj);
                        // The handler removes the entry only if it still points to this object, so
                        // disposing a replaced older object leaves the newer entry intact.
                        obj.OnDisposed += () =>
                            {
                                BaseObjectController checkObj;
                                if (mMainBaseObjects != null 
                                    && mMainBaseObjects.TryGetValue(mainObjType, out checkObj) 
                                    && checkObj == obj)
                                {
                                    mMainBaseObjects.Remove(mainObjType);
                                }
                            };
                        break;
                    }
                }
            }

            // And for Blueprint Controllers
            if (mBlueprintControllers != null && obj is BlueprintController)
            {
                // Removing first keeps Add from throwing when a blueprint of the same type already
                // exists.
                mBlueprintControllers.Remove(type);
                mBlueprintControllers.Add(type, (BlueprintController)obj);
                obj.OnDisposed += () =>
                {
                    BlueprintController checkObj;
                    if (mBlueprintControllers != null
                        && mBlueprintControllers.TryGetValue(type, out checkObj)
                        && checkObj == obj)
                    {
                        mBlueprintControllers.Remove(type);
                    }
                };
            }

            // And for GameFeatureController
            if (obj is GameFeatureController && mGameFeatures != obj)
            {
                // The inequality check keeps the same object from subscribing twice; the
                // OnDisposing handler clears the field only if it still holds that object.
                mGameFeatures = (GameFeatureController)obj;
                obj.OnDisposing += (ObjectController disposingObj) =>
                {
                    if (mGameFeatures == disposingObj)
                    {
                        mGameFeatures = null;
                    }
                };
            }

            // And for the BaseFeedController
            if (obj is BaseFeedController && mBaseFeed != obj)
            {
                // Same pattern as the feature controller: the field is cleared only when the
                // object it holds is the one disposing.
                mBaseFeed = (BaseFeedController)obj;
                obj.OnDisposing += (ObjectController disposingObj) =>
                {
                    if (mBaseFeed == disposingObj)
                    {
                        mBaseFeed = null;
                    }
                };
            }
        }

        /// <summary>
        /// Tokens are the code, id, type name and an optional rotation index, for example ["t",
        /// "42", "X", "1"].
        /// </summary>
        private void ResponseOnInstanceCreated(string[] tokens, bool placement, string kindOverride = null)
        {
            StringBuilder sb = StringUtil.EmptyStringBuilder;
            string id = tokens[1];
            string typeName = tokens[2];

            sb.Length = 0;
            // The builder length is reset before each path so no text from the previous path
            // carries over.
            string baseObjectPath = sb.Append(INSTANCE_CONTEXT_PATH).Append('.').Append(id).ToString();
            
            sb.Length = 0;
            string typePath = sb.Append("objects.").Append(typeName).ToString();

            Context typeContext = Context.Root.Get(typePath);
            // The type context is expected to exist. Its "tag" value becomes the kind, and the
            // type name is used when there is no tag.
            DebugUtils.Assert(typeContext != null, "Unable to find type context: ", typePath);

            string kind = kindOverride != null ? kindOverride : (typeContext["tag"] as string);
            if (kind == null) 
            { 
                kind = typeName; 
            }

            BaseObjectController bobj = null;
            // A non-placement message for an existing placement of the same kind confirms that
            // placement instead of creating a new object. Rotation is applied if present and
            // numeric, OnPlacementComplete runs, and no shortcut or OnNewBaseObject follows.
            if (placement == false)
            {
                bobj = FindObj<BaseObjectController>(id);

                if (bobj != null)
                {
                    if (bobj.IsPlacement && bobj.Kind == kind)
                    {
                        int rot = 0;
                        if (bobj is BaseGridPositionableController && tokens.Length > 3 && int.TryParse(tokens[3], out rot))
                        {
                            BaseGridPositionableController gpc = bobj as BaseGridPositionableController;
                            gpc.GridRot = rot;
                        }

                        bobj.OnPlacementComplete();
                        return;
                    }
                }
            }

            // Otherwise the controller class registered for the kind is instantiated.
            ObjectController controller = Create(id, kind);
            bobj = controller as BaseObjectController;
            
            DebugUtils.Assert(bobj != null, "Failed creating instance ", id, ", of kind \"", kind, "\". Type created: ", (controller == null ? "null" : controller.GetType().Name));
            // The instance's "type" entry links to objects.<type>, so reads such as type.gridSize
            // and type.level through the instance resolve to the type definition.
            Context.Root.Get(baseObjectPath)["type"] = sb.Empty().Append(">/").Append(typePath).ToString();

            // Init runs after the type link is set and before grid setup, which reads through the
            // instance's context.
            bobj.Init(this, baseObjectPath, placement);

            // Bonus nodes are checked first and always occupy one cell, so the grid-size parsing
            // below never runs for them.
            if (bobj is BonusNodeController)
            {
                ((BonusNodeController)bobj).GridSize = Vector2.one;
            }
            else if (bobj is BaseGridPositionableController)
            {
                BaseGridPositionableController gpc = bobj as BaseGridPositionableController;
                int rot = 0;
                // Rotation stays 0 when the token is missing or not a number.
                if (tokens.Length > 3 && int.TryParse(tokens[3], out rot))
                {
                    gpc.GridRot = rot;
                }

                // gridSize holds one WxH entry per rotation, separated by commas. For example,
                // "2x3,3x2" with rotation 1 gives "3x2" and GridSize (3, 2). The rotation is used
                // as the index, so it must be below the entry count.
                string gridSizeStr = gpc.CurrentContext["type.gridSize"] as string;
                if (!string.IsNullOrEmpty(gridSizeStr))
                {
                    string[] widthHeights = gridSizeStr.Split(',');
                    DebugUtils.Assert(widthHeights.Length > rot,
                            "Grid size invalid for instance ", id, ", of kind \"", kind,
                            "\". Grid size string: ", gridSizeStr);
                    string[] sizes = widthHeights[rot].Split('x');
                    DebugUtils.Assert(sizes.Length == 2,
                            "Rotation string invalid for instance ", id, ", of kind \"", kind,
                            "\". Rotation string: ", widthHeights[rot]);
                    gpc.GridSize = new Vector2(float.Parse(sizes[0]), float.Parse(sizes[1]));
                }
            }

            if (bobj is BaseAllianceController)
            {
                // RootView's alliance control is pointed at the newest alliance controller.
                Singleton<RootView>.Inst.AllianceControl.BaseAlliance = bobj as BaseAllianceController;
            }

            // Lookups and shortcuts are set before OnNewBaseObject fires, so listeners can already
            // find the object through them.
            TryCreateStaticLink(id, typeName, kind, bobj);

            TriggerNewObjectCallback(bobj);
        }

        protected override void OnObjectDisposing(ObjectController controller)
        {
            base.OnObjectDisposing(controller);
        }

        private void TriggerNewObjectCallback(BaseObjectController obj)
        {
            if (OnNewBaseObject != null) { OnNewBaseObject(obj); }
        }

        private void ResponseOnPowerDistance(int distance)
        {
            PowerDistance = distance;
        }

        /// <summary>
        /// this comes in from our current tactic as milliseconds
        /// </summary>
        private void ResponseOnRefreshRequested(int ms)
        {
            // The server sends milliseconds; for example, 45000 becomes 45 s. The Last copy lets
            // Update detect the 30 s crossing.
            mTimeToRequestedRefresh = ms/1000f;
            mLastTimeToRequestedRefresh = mTimeToRequestedRefresh;
        }

        private void ResponseOnCombatStarted(string battleId)
        {
            log.Info("Combat started: ", battleId);
            
            // Combat start and end switch the audio mixer's peace state off and on.
            Singleton<AudioStateMixer>.Inst.OnPeaceStateChanged(peace: false);
        }

        private void ResponseOnCombatCompleted(string battleId)
        {
            log.Info("Combat completed: ",battleId);
            // If combat ends before the first load has finished, the full base and the battle log
            // are requested; post-combat health is requested either way.
            if (!InitialDataLoaded)
            {
                BaseComms.GetBase();

                BaseComms.RequestBattleLog();
            }
            
            BaseComms.RequestPostCombatHealth();

            Singleton<AudioStateMixer>.Inst.OnPeaceStateChanged(peace: true);
        }


        public void Update(float dt)
        {
            // Based on the last request from our current state, do we need to request a refresh
            // of the mini base?
            if (mTimeToRequestedRefresh > 0f && mInitialDataLoaded == true)
            {
                // Within the last 10 s the countdown runs at 98% speed, so that stretch takes
                // about 10.2 s of real time.
                if (mTimeToRequestedRefresh < 10f)
                {
                    mTimeToRequestedRefresh -= (dt*.98f);
                }
                else
                {
                    mTimeToRequestedRefresh -= dt;
                }

                // A countdown that started above 30 s triggers one early refresh when it drops
                // below 30 s; zeroing the Last value makes this fire only once. For example, 45 s
                // refreshes about 15 s in and again at 0.
                if (mLastTimeToRequestedRefresh > 30f && mTimeToRequestedRefresh < 30f)
                {
                    mLastTimeToRequestedRefresh = 0f;
                    mBaseComms.Refresh();
                }
                
                // At zero the timer is clamped, a final refresh is requested, and the countdown
                // stays idle until the next "q" message.
                if (mTimeToRequestedRefresh <= 0f)
                {
                    mTimeToRequestedRefresh = 0f;
                    mBaseComms.Refresh();
                }
            }

            // However many recounts were requested since the last frame, at most one runs here.
            if (mRefreshModuleCount)
            {
                mRefreshModuleCount = false;
                CalculateUnbuiltModuleCount();
            }
        }

        /// <summary>
        /// Public way to schedule the same deferred recount that a "cur" property change triggers.
        /// </summary>
        public void RequestModuleCount()
        {
            mRefreshModuleCount = true;
        }

        /// <summary>
        /// calculate the number of modules capable of being constructed that are unbuilt
        /// </summary>
        private void CalculateUnbuiltModuleCount()
        {
            // Nothing is written when the base has no Outpost context or it has no type.level, so
            // hud.availabletobuild keeps its old value.
            Context baseOutpost = Context.Root.Exists("instances.base.Outpost") as Context;
            int outpostLevel;
            if (baseOutpost != null && baseOutpost.TryGetValue("type.level", out outpostLevel))
            {
                int count = 0, cur, max, level;
                string[] moduleList = Singleton<RootView>.Inst.ModuleList();
                for (int i = 0; i < moduleList.Length; ++i )
                {
                    Context moduleContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("objects.").Append(moduleList[i]).ToString());
                    
                    // Only type entries whose level is 1 count, and the cap is read from "max"
                    // plus the outpost level. For example, outpost level 3 with cur 1 and max3 4
                    // adds 3, while cur above max adds 0. Types missing any of the keys are
                    // skipped.
                    if (moduleContext.TryGetValue("cur",out cur) &&
                        moduleContext.TryGetValue("max"+outpostLevel,out max) &&
                        moduleContext.TryGetValue("level",out level) &&
                        level == 1)
                    {
                        count += Mathf.Max(max - cur, 0);
                    }
                }

                Context.Root["hud.availabletobuild"] = count;
            }
        }

        // called from expand boundaries notification
        public void SetBounds(Rect bounds)
        {
            Bounds = bounds;
        }

        // called from bookmark controller when instantiated
        public void TriggerNewBookmarkEvent(BookmarkController bookmark)
        {
            if (OnNewBookmark != null) { OnNewBookmark(bookmark); }
        }

        public BaseObjectController GetMainBaseObject(string tag)
        {
            BaseObjectController baseObj;
            // Returns null for unknown tags, for tags whose object has been disposed, and after
            // Dispose.
            if (mMainBaseObjects != null && mMainBaseObjects.TryGetValue(tag, out baseObj))
            {
                return baseObj;
            }
            return null;
        }

        /// <summary>
        /// this is kind of similar to GetMainBaseObject, except instead of getting a specific one, it's a general one for any number of possibilties
        /// specifically for production: Mechs, Tanks, Ships, Buildings (different grid objects I suppose)
        ///
        /// use buildingtype for the type
        /// </summary>
        public BlueprintController GetBlueprint(string type)
        {
            BlueprintController controller;
            // Keys are the type names recorded in TryCreateStaticLink; returns null when there is
            // no match.
            if (mBlueprintControllers != null && mBlueprintControllers.TryGetValue(type,out controller))
            {
                return controller;
            }
            return null;
        }

        public static bool IsModuleTag(string tag)
        {
            return tag == TAG_MODULE || tag == TAG_SHIPFACTORY || tag == TAG_REPAIRYARD || tag == TAG_PRODUCTION || tag == TAG_OUTPOST ||
                   tag == TAG_RESEARCH || tag == TAG_MINEFEILD;
        }

        #region Active module tracking
        /// <summary>
        /// Root context for build-queue state; each queue lives at buildqueues.&lt;queue&gt;.
        /// </summary>
        public const string BUILD_QUEUE = "buildqueues";
        public const string BUILD_QUEUE_BUILD = "build";
        public const string BUILD_QUEUE_REPAIR = "repair";
        public const string BUILD_QUEUE_EDIT = "edit";
        public const string BUILD_QUEUE_RESEARCH = "research";
        public const string BUILD_QUEUE_RESEARCH_TAL = "research_TAL";
        public const string BUILD_QUEUE_RESEARCH_NAL = "research_NAL";
        public const string BUILD_QUEUE_RESEARCH_WEL = "research_WEL";
        public const string BUILD_QUEUE_SHIP_CONSTRUCTION = "shipconstruction";

        /// <summary>
        /// Starts with seven queues, all idle (null). OnStartConstruction sets a slot through the
        /// indexer, which also adds a key for any queue name not listed here.
        /// </summary>
        private Dictionary<string, ModuleController> mCurrentBuildingModules = new Dictionary<string, ModuleController>
        {
            {BUILD_QUEUE_BUILD,null},
            {BUILD_QUEUE_EDIT,null},
            {BUILD_QUEUE_RESEARCH_TAL,null},
            {BUILD_QUEUE_RESEARCH_NAL,null},
            {BUILD_QUEUE_RESEARCH_WEL,null},
            {BUILD_QUEUE_SHIP_CONSTRUCTION,null},
            {BUILD_QUEUE_REPAIR,null},
        };

        /// <summary>
        /// Writes the idle form of a queue: type "none", empty strings, and the build link cleared
        /// before it is emptied.
        /// </summary>
        public void CreateDefaultQueueContext(string queue)
        {
            Context buildQueue = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(BUILD_QUEUE).Append('.').Append(queue).ToString());
            buildQueue["type"] = "none";
            buildQueue["contype"] = string.Empty;
            buildQueue["buildingId"] = string.Empty;

            buildQueue["building"] = string.Empty;
            buildQueue.ClearData(BUILD_QUEUE_BUILD);
            buildQueue[BUILD_QUEUE_BUILD] = string.Empty;
        }

        public void OnStartConstruction(ModuleController module, ModuleStates.ProgressState state, string queue)
        {
            log.Info("OnStartConstruction for module ", module.Id, ". State:", state.Tag, ". Queue:", queue);
            Context mc = module.CurrentContext;
            if (mc != null)
            {
                string cType = state.Tag;
                string nameToken,typeToken;
                // The queue context is filled only when the module's type has both name and type
                // entries. The module is still recorded and the event still raised when they are
                // missing, as long as the module has a context.
                if(mc.TryGetValue("type.name", out nameToken) &&
                   mc.TryGetValue("type.type",out typeToken))
                {
                    Context buildQueue = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(BUILD_QUEUE).Append('.').Append(queue).ToString());
                    buildQueue["type"] = typeToken;
                    buildQueue.ClearData("building");
                    // "building" links to the module's context and "build" to the progress state's
                    // process context; each is cleared before it is written.
                    buildQueue["building"] = StringUtil.EmptyStringBuilder.Append('>').Append('/').Append(module.FullContextStr).ToString();
                    
                    buildQueue.ClearData(BUILD_QUEUE_BUILD);
                    buildQueue[BUILD_QUEUE_BUILD] = StringUtil.EmptyStringBuilder.Append('>').Append('/').Append(state.ProcessFullContextString).ToString();

                    buildQueue["contype"] = cType;
                    buildQueue["buildingId"] = module.Id;
                }
                mCurrentBuildingModules[queue] = module;

                if (OnModuleStartConstruction != null)
                {
                    OnModuleStartConstruction(module, state, queue);
                }
            }
        }

        public void OnStopConstruction(ModuleController module, string queue)
        {
            log.Info("OnStopConstruction for module ", module.Id, ". Queue:", queue);
            // Only the module currently recorded for the queue resets it, so a stop from a module
            // that was already replaced leaves the newer one in place; the event fires in every
            // case.
            if (mCurrentBuildingModules.ContainsKey(queue) && mCurrentBuildingModules[queue] == module)
            {
                mCurrentBuildingModules[queue] = null;
                CreateDefaultQueueContext(queue);
            }

            if (OnModuleStopConstruction != null)
            {
                OnModuleStopConstruction(module, queue);
            }
        }

        public ModuleController GetCurrentBuildingModule(string queue)
        {
            // Returns null for unknown queue names and for idle queues.
            if (mCurrentBuildingModules.ContainsKey(queue))
            {
                return mCurrentBuildingModules[queue];
            }
            return null;
        }

        public List<ModuleController> GetAllActiveQueues()
        {
            // Holds one entry per queue, including nulls for idle queues, so callers must skip
            // nulls.
            List<ModuleController> queues = new List<ModuleController>();
            foreach (KeyValuePair<string, ModuleController> kvp in mCurrentBuildingModules)
            {
                queues.Add(kvp.Value);
            }
            return queues;
        }

        /// <summary>
        /// GetShortestQueue, returns context link to the shortest queue,
        /// matching the use of buildqueues.queue
        /// </summary>
        public string GetShortestQueue()
        {
            // Among busy queues that have a readable build.rem, the smallest remaining value wins,
            // and a tie keeps the queue seen first.
            string shortest = string.Empty;
            float shortestTime = float.PositiveInfinity;
            foreach (KeyValuePair<string, ModuleController> kvp in mCurrentBuildingModules)
            {
                if (!string.IsNullOrEmpty(kvp.Key) && kvp.Value != null)
                {
                    Context queue = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(BUILD_QUEUE).Append('.').Append(kvp.Key).ToString());
                    float rem;
                    if (queue.TryGetValue("build.rem", out rem))
                    {
                        if (rem < shortestTime)
                        {
                            shortestTime = rem;
                            shortest = kvp.Key;
                        }
                    }
                }
            }
            // Empty when every queue is idle or none reports build.rem; otherwise a path such as
            // /buildqueues.repair.build.
            if (string.IsNullOrEmpty(shortest))
            {
                return shortest;
            }
            return StringUtil.EmptyStringBuilder.Append('/').Append(BUILD_QUEUE).Append('.').Append(shortest).Append(".build").ToString();
        }
        #endregion
    }
}
