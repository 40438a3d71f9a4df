/*
 * Builds the game's static data tree under Context.Root from JSON data files, then derives lists,
 * coin costs and slot counts from it. LoadObjectList reads a manifest whose "gamestate" URLs are
 * each fetched through LoadData and whose "testData" section records A/B test override files, and
 * LoadStaticLists is bound as the follow-up that sorts the loaded object keys into research,
 * blueprint, equipment, module and component lists. Each data file flows OnDataLoaded → ParseData
 * → ParseObjects/ParseObject → ParseProperty, which creates typed contexts by tag, converts values
 * by key lists, and applies optional modifiers read from A/B operations files.
 * SetupPostABStaticData then fills coin costs and slot counts, and Serialize saves or restores
 * this static state together with the root context.
 */
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using MiniJSON;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Game.Data;
using Newtonsoft.Json;

namespace Game {

    /// <summary>
    /// The derived lists and A/B override map live in static fields shared by every instance, while
    /// the coin scalar, discount state and cost formula parameters belong to the instance.
    /// </summary>
    public class GameState : TaldevexObject {

        private const int    CAN_BUILD_DEFAULT                  = 0;
        /// <summary>
        /// Keys of raw JSON object records that ParseObject treats specially: a cost or refund
        /// value holding an item array becomes a CostContext child of the object under the same
        /// name.
        /// </summary>
        private const string REFUND_KEY                         = "refund";
        private const string COST_KEY                           = "cost";
        private const string REPAIR_KEY                         = "repair";
        private const string OBJECT_PREFIX                      = "objects.";
        /// <summary>
        /// Values starting with "&gt;/" are references into the root tree; ParseProperty and
        /// CreateObject prepend these, so upgradesTo "Laser2" is stored as "&gt;/objects.Laser2".
        /// </summary>
        private const string OBJECT_REFERENCE                   = ">/objects";
        private const string UPGRADE_STATS_REFERENCE            = ">/dialog.stats";
        private const string INSTANCE_REFERENCE                 = ">/instances.base";
        private const string DEPENDSON_KEY                      = "dependsOn";
        private const string AMOUNT_KEY                         = "@amount";
        private const string ID_KEY                             = "@id";
        private const string ITEM_ARRAY_KEY                     = "item";
        private const string DESCRIPTOR_NAME                    = "descriptor.txt";
        private const string LAYOUT_SLOT_MAP_NAME               = "layoutslotmap.txt";
        private const string LAYOUT_SLOT_MAP_KEY                = "layoutslotmap";
        private const string LAYOUT_SLOT_MAP_IMAGE_NAME         = "vis_layouticon.txt";
        private const string LAYOUT_SLOT_MAP_IMAGE_HULL_NAME    = "layouticon.txt";
        private const string LAYOUT_SLOT_MAP_IMAGE_KEY          = "layoutimage";
        private const string ICON_ATLAS                         = "iconAtlas";
        private const string LARGE_ICON_ATLAS                   = "largeIconAtlas";
        private const string ICON_SPRITE                        = "iconSprite";
        private const string BLUEPRINT_ICON_SPRITE              = "blueprinticonSprite";
        private const string LARGE_ICON_SPRITE                  = "largeIconSprite";
        private const string ICON_MINI_SPRITE                   = "miniIconSprite";
        private const string LEVELICON_KEY                      = "levelicon";
        private const string DESCRIPTOR_KEY                     = "descriptor";
        private const string ROOT_PATH_KEY                      = "rootPath";
        private const string UPGRADES_TO_KEY                    = "upgradesTo";
        private const string UPGRADE_STATS                      = "upgradeStats";
        private const string GENERIC_STATS                      = "stats";
        private const string TYPE_KEY                           = "type";
        private const string ROTATED_DESCRIPTOR_KEY             = "rotateddescriptor";
        /// <summary>
        /// Comma-separated lists kept as strings in the root tree; AddToList appends
        /// "objects.&lt;type&gt;" entries to the weapon list.
        /// </summary>
        private const string WEAPON_LIST_KEY                    = "objects.weaponList.all.list";
        private const string MODULE_LIST_KEY                    = "objects.moduleList.all.list";
        private const string WEAPON_BOOST_DAMAGE_MATRIX         = "weaponBoost_damageMatrix";
        private const string INFO_PANEL_URL                     = "infopanel.txt";
        private const string INFO_PANEL_KEY                     = "infopanelurl";
        public const  string EMPTY_MODULE_SLOT                  = "EmptyModuleComponent";
        public const  string EMPTY_HULL_SLOT                    = "EmptyHullComponent";

        /// <summary>
        /// Values of an object's "tag" property; CreateObject, GenerateExtraFields,
        /// ProcessTagProperty and GenerateModuleSlotCounts switch on these strings.
        /// </summary>
        public const string TAG_MODULE         = "Module";
        public const string TAG_MINEFIELD      = "Minefield";
        public const string TAG_PRODUCTION     = "Production";
        public const string TAG_OUTPOST        = "Outpost";
        public const string TAG_REPAIR_YARD    = "RepairYard";
        public const string TAG_SHIP_FACTORY   = "ShipFactory";
        public const string TAG_RESEARCH       = "Research";
        public const string TAG_COMPONENT      = "Component";
        public const string TAG_WEAPON         = "Weapon";
        public const string TAG_TECH           = "Tech";
        public const string TAG_BATTLERESULT   = "BattleResult";
        public const string TAG_BOOKMARK       = "Bookmark";

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(GameState));

        /// <summary>
        /// Fields given to every object that has a descriptor: LoadAdditonalFieldsToContext stores
        /// descriptor + "/" + file name, so descriptor "ships/hull01" yields descriptor =
        /// "ships/hull01/descriptor.txt".
        /// </summary>
        private readonly KeyValuePair<string, string>[] EXTRA_FIELDS = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>(DESCRIPTOR_KEY, DESCRIPTOR_NAME)
        };

        /// <summary>
        /// Extra file paths added to Hull objects the same way: each key becomes a context property
        /// whose value is the descriptor folder plus the paired file name, e.g. layoutslotmap =
        /// "ships/hull01/layoutslotmap.txt".
        /// </summary>
        private readonly KeyValuePair<string, string>[] HULL_DATA_PROPERTIES =
        {
            new KeyValuePair<string, string>("layoutslotmap",       "layoutslotmap.txt"),
            new KeyValuePair<string, string>("layoutimage",         "layouticon.txt"),
            new KeyValuePair<string, string>("cardpopupimage",      "cardpopupicon.txt"),
            new KeyValuePair<string, string>("cardpopupslotmap",    "cardpopupslotmap.txt"),
            new KeyValuePair<string, string>("cardpopupdialog",     "cardpopupdialog.txt"),
            new KeyValuePair<string, string>("shipcard",            "shipcard.txt")
        };

        /// <summary>
        /// Fire-pattern file paths added to Weapon objects under their descriptor folder.
        /// </summary>
        private readonly KeyValuePair<string, string>[] WEAPON_DATA_PROPERTIES =
        {
            new KeyValuePair<string, string>("turretfire",    "turretfire.txt"),
            new KeyValuePair<string, string>("broadsidefire", "broadsidefire.txt")
        };

        /// <summary>
        /// Empty, so Component objects get no per-type file paths, only the level icon that
        /// GenerateTypePropertyData adds.
        /// </summary>
        private readonly KeyValuePair<string, string>[] COMPONENT_DATA_PROPERTIES =
        {
        };

        /// <summary>
        /// File paths added to module-like objects (Module, Production, Outpost and the other base
        /// tags handled by GenerateModuleData).
        /// </summary>
        private readonly KeyValuePair<string, string>[] MODULE_DATA_PROPERTIES =
        {
            new KeyValuePair<string, string>(LAYOUT_SLOT_MAP_KEY,   LAYOUT_SLOT_MAP_NAME),
            new KeyValuePair<string, string>(LAYOUT_SLOT_MAP_IMAGE_KEY, LAYOUT_SLOT_MAP_IMAGE_NAME),
            new KeyValuePair<string, string>(INFO_PANEL_KEY, INFO_PANEL_URL)
        };

        /// <summary>
        /// Properties written as "no" or "yes" in the data; ParseProperty stores their index in {
        /// "no", "yes" }, so "yes" becomes 1, and logs an error without writing for any other text.
        /// </summary>
        private readonly string[] mYNKeysDictionary = new string[]
        {
            "fireAtWill",
            "expTargetRange",
        };

        /// <summary>
        /// Properties parsed with bool.TryParse, which accepts "true" or "false" in any letter
        /// case, and stored as 1 or 0.
        /// </summary>
        private readonly string[] mBoolKeysDictionary = new string[]
        {
            "sequentialPrizes",
            "consumePoints",
            "splitPoints",
            "showBreadcrumbOnModule",
            "contextMenuIconIgnoresModuleRestriction",
        };

        /// <summary>
        /// Properties stored as int when int.TryParse succeeds. ParseProperty checks the float list
        /// before this one, so a key listed in both would be stored as float.
        /// </summary>
        private readonly string[] mIntKeysDictionary = new string[]
        {
            "cb",
            "rarity",
            "ignoreGlobalMax",
            "objectorder",
            "startingAmount",
            "globalStorage",
            "numSlots",
            "nodeAmount",
            "cargo_capacity",
            "bonusNodes",
            "maxModules",
            "fleets",
            "rate",
            "mass",
            "max",
            "max1",
            "max2",
            "max3",
            "max4",
            "max5",
            "specmaxlevel",
            "metamaxlevel",
            "pyromaxlevel",
            "logimaxlevel",
            "gravmaxlevel",
            "power",
            "aoeSize",
            "minModuleLevel",
            "techVersion",
            "canStackSpecial",
            "rangeProj",
            "deviation",

            "expProximity",
            "shield_health",
            "shield_rechargeRate",
            "shield_rechargeDelay",
            "shield_overloadHits",
            "shield_overloadTime",
            "shield_overloadedDuration",
            "speedBoost_speed",
            "speedBoost_sideSpeed",
            "speedBoost_rearSpeed",
            "speedBoost_accel",
            "speedBoost_rotation",
            "weaponBoost_rangeMin",
            "weaponBoost_rangeMax",
            "weaponBoost_speed",
            "weaponBoost_delayBeforeFire",
            "weaponBoost_delayAfterFire",
            "weaponBoost_shotsPerBurst",
            "weaponBoost_burstDuration",
            "weaponBoost_aoeSize",
            "weaponBoost_deviation",
            "stasisAmount",
            "hasVideo",
            "pieces",
            "cost",
            "combatSpeed",
            "mapSpeed",
            "turnSpeed",
            "health",
            "armour",
            "shields",
            "dps",
            "cargo",
            "basemass",
            "currHealth",
            "accel",
            "speed",
            "level",
            "maxFleetMass",
            "maxMass",
            "accelall",
            "armor_health",
            "discountAmount",
            "version",
            "order",

            // Resources
            "Rads",
            "Ore",
            "Zyn",
            "Void",
            "Amber",
            "Coins",

            "ok",
            "cancel",
            "speedUp",
            "yes",
            "no",
            "turret",
            "broadside",
            "forward",
            "hangar",
            "hidden",
            "crewSize",
            "length",
            "collisionHeight",
            "shieldRadius",
            "scannerBattleRange",
            "scannerMetaRange",
            "sectorSpeed",
            "aoeDamage",
            "xp",
            "attackThreshold",
            "moreMedalsAttackThreshold",
            "index",
            "maxClaim",
            "playerFleetMinLevel",
            "playerFleetMaxLevel",
            "targetMinOffset",
            "targetMaxOffset",
            "showScriptButton",
            "characterIdx"
        };

        /// <summary>
        /// Properties stored as float when float.TryParse succeeds; a failed parse is logged and
        /// leaves any earlier value in place.
        /// </summary>
        private readonly string[] mFloatKeysDictionary = new string[]
        {
            "sidespeed",
            "rearspeed",

            "turretRangeModifier",

            "speedBoost_rotationPercent",
            "shield_armorVsSpec",
            "shield_armorVsGrav",
            "shield_armorVsPyro",
            "burstDuration",
            "damagePerShot",
            "shotsPerBurst",
            "delayBeforeFire",
            "delayAfterFire",
            "expRadiusModifier",
            "speedBoost_speedPercent",
            "speedBoost_sideSpeedPercent",
            "speedBoost_rearSpeedPercent",
            "speedBoost_accelPercent",
            "weaponBoost_damagePerShot",
            "weaponBoost_rangeMinPercent",
            "weaponBoost_rangeMaxPercent",
            "weaponBoost_speedPercent",
            "weaponBoost_damagePerShotPercent",
            "weaponBoost_delayBeforeFirePercent",
            "weaponBoost_delayAfterFirePercent",
            "weaponBoost_shotsPerBurstPercent",
            "weaponBoost_burstDurationPercent",
            "weaponBoost_aoeSizePercent",
            "weaponBoost_deviationPercent",
            "weaponBoost_penetrationMod",
            "collisionRadius",
            "initialDivisor",
            "finalDivisor",
            "powerTerm",
            "dpsRatio",
            "stealRatio",
            "arc",
            "rangeMin",
            "rangeMax",
        };

        /// <summary>
        /// Multiplier applied to every computed coin cost; SetupAllStaticCosts reads it from
        /// objects "Store.coinScalar" and falls back to 1 when it is missing.
        /// </summary>
        private float                                                                 mCoinScalar                     = 1.0f;
        /// <summary>
        /// Maps a test name to its options, each option (a variant name, or "Ops" for an operations
        /// file) naming a file URL. It stays null until ResetStaticData runs or the manifest's
        /// testData section is read, and SerializeStaticData and LoadABTestOverrides use it without
        /// a null check.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>>   mABTestOverrideFiles            = null;
        private static string[]                                                         mShipEquipmentList              = null;
        private static string[]                                                         mModuleList                     = null;
        private static string[]                                                         mModuleComponentList            = null;
        private static string[]                                                         mResearchList                   = null;
        private static string[]                                                         mResearchListNAL                = null;
        private static string[]                                                         mResearchListWEL                = null;
        private static string[]                                                         mResearchListTAL                = null;
        private static string[]                                                         mBlueprintsList                 = null;
        private static string[]                                                         mEventBlueprints                = null;
        /// <summary>
        /// Built by ParseAttackableFleetLevels from the attackThresholds.attackableFleetLevel
        /// nodes.
        /// </summary>
        private static global::Game.Data.FleetLevelRange[]                                      mAttackableFleetLevelData       = null;
        private Lib.Core.Process.Call                                           mOnComplete;
        /// <summary>
        /// Discount state and the Time formula parameters used by CalculateInstantCost;
        /// LoadCostData reads the four parameters once, and mCostCalcLoaded stays false until all
        /// of them load.
        /// </summary>
        private bool                                                            mCostDiscountEnabled            = false;
        private bool                                                            mCostCalcLoaded                 = false;
        private int                                                             mCostDiscountAmount             = 0;
        private float                                                           mCostInitialDivisor;
        private float                                                           mCostPowerTerm;
        private float                                                           mCostFinalDivisor;

        public float CoinScalar
        {
            get { return mCoinScalar; }
        }

        /// <summary>
        /// These getters return the shared static arrays, which are null until LoadStaticLists or a
        /// deserializing Serialize fills them.
        /// </summary>
        public string[] ShipEquipmentList
        {
            get { return mShipEquipmentList; }
        }

        public string[] ModuleComponentList
        {
            get { return mModuleComponentList; }
        }

        public string[] ModuleList
        {
            get { return mModuleList; }
        }

        public string[] ResearchList
        {
            get { return mResearchList; }
        }

        public string[] ResearchListNAL
        {
            get { return mResearchListNAL; }
        }

        public string[] ResearchListWEL
        {
            get { return mResearchListWEL; }
        }

        public string[] ResearchListTAL
        {
            get { return mResearchListTAL; }
        }

        public string[] BlueprintsList
        {
            get { return mBlueprintsList; }
        }

        public string[] EventBlueprintsList
        {
            get { return mEventBlueprints; }
        }

        public global::Game.Data.FleetLevelRange[] AttackableFleetLevels
        {
            get { return mAttackableFleetLevelData; }
        }

        /// <summary>
        /// Returns every static list to null but gives the override map a fresh empty dictionary,
        /// so code that reads its Count or calls ContainsKey still works right after a reset.
        /// </summary>
        public static void ResetStaticData()
        {
            mABTestOverrideFiles      = new Dictionary<string, Dictionary<string, string>>();
            mShipEquipmentList        = null;
            mModuleComponentList      = null;
            mModuleList               = null;
            mResearchList             = null;
            mResearchListTAL          = null;
            mResearchListWEL          = null;
            mResearchListNAL          = null;
            mBlueprintsList           = null;
            mEventBlueprints          = null;
            mAttackableFleetLevelData = null;
        }

        /// <summary>
        /// Reads or writes the override map and every static list through one serializer. The same
        /// call sequence runs in both directions, so the stream layout is exactly this order and
        /// reordering lines would make older data read into the wrong fields.
        /// </summary>
        public static void SerializeStaticData(ISerializer serializer)
        {
            // The count is written first; when reading, the returned size drives the loop that
            // rebuilds the dictionary entry by entry.
            int size = serializer.SerializeInt(mABTestOverrideFiles.Count);

            if (serializer.IsReader())
            {
                for (int i = 0; i < size; i++)
                {
                    string key  = serializer.SerializeString(null);
                    var    dict = serializer.SerializeDictionary((Dictionary<string, string>)null);

                    // Adds into the existing map, which Serialize empties through ResetStaticData
                    // before reading; reading into a map that already holds a key would throw from
                    // Dictionary.Add.
                    mABTestOverrideFiles.Add(key, dict);
                }
            }
            else
            {
                foreach (var pair in mABTestOverrideFiles)
                {
                    serializer.SerializeString(pair.Key);
                    serializer.SerializeDictionary(pair.Value);
                }
            }

            // Each call passes the current array in and assigns the result back, which writes it
            // when saving and replaces it with the read value when loading.
            mResearchList             = serializer.SerializeArrayOfString(mResearchList);
            mResearchListNAL          = serializer.SerializeArrayOfString(mResearchListNAL);
            mResearchListWEL          = serializer.SerializeArrayOfString(mResearchListWEL);
            mResearchListTAL          = serializer.SerializeArrayOfString(mResearchListTAL);
            mShipEquipmentList        = serializer.SerializeArrayOfString(mShipEquipmentList);
            mModuleComponentList      = serializer.SerializeArrayOfString(mModuleComponentList);
            mModuleList               = serializer.SerializeArrayOfString(mModuleList);
            mBlueprintsList           = serializer.SerializeArrayOfString(mBlueprintsList);
            mEventBlueprints          = serializer.SerializeArrayOfString(mEventBlueprints);
            mAttackableFleetLevelData = serializer.SerializeArrayOfStructs(mAttackableFleetLevelData);
        }

        /// <summary>
        /// Clears all static data of the context node and context types together with this class's
        /// lists, so a fresh load starts from an empty tree.
        /// </summary>
        public static void Reset()
        {
            ContextNode.ResetStaticDataNode();
            Context.ResetStaticDataContext();
            ResetStaticData();
            ObjectContext.ResetStaticData();
            StringsContext.ResetStaticData();
            IntContext.ResetStaticData();
        }

        /// <summary>
        /// Saves or restores all static game data in a fixed order: this class's statics,
        /// ObjectContext, StringsContext, IntContext and finally the root context. When reading,
        /// each part's statics are reset just before it is read so the stream replaces rather than
        /// merges with existing data.
        /// </summary>
        public void Serialize(ISerializer serializer)
        {
            if (serializer.IsReader())
            {
                ResetStaticData();
            }

            SerializeStaticData(serializer);

            if (serializer.IsReader())
            {
                ObjectContext.ResetStaticData();
            }

            ObjectContext.SerializeStaticData(serializer);

            if (serializer.IsReader())
            {
                StringsContext.ResetStaticData();
            }

            StringsContext.SerializeStaticData(serializer);

            if(serializer.IsReader())
            {
                IntContext.ResetStaticData();
            }

            IntContext.SerializeStaticData(serializer);

            // The root context is serialized last, after the static tables the context types use,
            // and the result is installed as the new root when reading.
            Context.SetRootContext((Context)serializer.SerializeClass(Context.Root));
        }

        /// <summary>
        /// Creates a multi-stage callback for the manifest URL with LoadStaticLists (carrying the
        /// caller's onComplete) as its completion call, then hands a child of it to the DataManager
        /// load, so the per-type lists are built only after the manifest and the files it names
        /// have been processed.
        /// </summary>
        public void LoadObjectList(string url, MultiStageCallback onComplete)
        {
            using (var onCompleteCall = MultiStageCallback.Create(url, Call.Make<MultiStageCallback>(LoadStaticLists, onComplete)))
            {
                // The child call reaches OnObjectLoadListLoaded, which makes further children for
                // each data file, all under the same callback created here.
                Singleton<DataManager>.Inst.Load<MultiStageCallback>(url, OnObjectLoadListLoaded, onCompleteCall.CreateChildCall(url));
            }
        }

        /// <summary>
        /// Sorts the keys of the objects node into the static lists using each object's "filter"
        /// property (and, for some lists, "techType" or "race"). Matching is by substring, so an
        /// object whose filter is "Technology,Blueprint" lands in both technologies and blueprints,
        /// then is dropped from the research list.
        /// </summary>
        public void LoadStaticLists(MultiStageCallback onComplete)
        {
            using(onComplete)
            {
                List<string> objects = GetObjects();

                // Extrapolate object types from the global object list
                List<string> technologies = FilterObjects(objects, "Technology", string.Empty);
                // Blueprints whose filter mentions "Event" go to the event list; the rest form the
                // main blueprint list.
                List<string> blueprints = FilterObjects(objects, "Blueprint", string.Empty);
                mBlueprintsList = ExcludeObjects(blueprints, "Event").ToArray();
                mEventBlueprints = FilterObjects(blueprints, "Event", string.Empty).ToArray();
                List<string> technologiesNoBlueprints = ExcludeObjects(technologies, "Blueprint");

                mResearchList = technologiesNoBlueprints.ToArray();

                // The WEL, NAL and TAL research lists filter on the "techType" property instead of
                // "filter".
                mResearchListWEL = FilterObjects(technologiesNoBlueprints, "WEL", "techType").ToArray();
                mResearchListNAL = FilterObjects(technologiesNoBlueprints, "NAL", "techType").ToArray();
                mResearchListTAL = FilterObjects(technologiesNoBlueprints, "TAL", "techType").ToArray();

                // ExcludeObjects also drops objects with no filter at all, so only tagged
                // non-technology objects feed the equipment and component lists.
                List<string> objectsNoTech = ExcludeObjects(objects, "Technology");

                List<string> equipment = FilterObjects(objectsNoTech, "Equipment", string.Empty);
                // Ship equipment is the equipment whose "race" property contains "Rebel".
                mShipEquipmentList = FilterObjects(equipment, "Rebel", "race").ToArray();

                // Line up Module Components
                mModuleComponentList = FilterObjects(objectsNoTech, TAG_COMPONENT, string.Empty).ToArray();

                // Line up Modules
                mModuleList = FilterObjects(objects, TAG_MODULE, string.Empty).ToArray();

                // Runs last because it reads attackThresholds nodes filled by the files that have
                // finished loading.
                ParseAttackableFleetLevels();
            }
        }

        /// <summary>
        /// Converts each child of attackThresholds.attackableFleetLevel into a FleetLevelRange. An
        /// entry missing any of the four integer values is skipped, and with no such node the
        /// result is an empty array rather than null.
        /// </summary>
        void ParseAttackableFleetLevels()
        {
            var tmp = new List<global::Game.Data.FleetLevelRange>();
            var aflList = Context.Root.Get("attackThresholds.attackableFleetLevel");

            if (aflList != null)
            {
                foreach (var key in aflList.Keys)
                {
                    int minLevel, maxLevel, minOffset, maxOffset;
                    var afl = aflList.Get(key);

                    if(afl != null &&
                        afl.TryGetValue("playerFleetMinLevel", out minLevel) &&
                        afl.TryGetValue("playerFleetMaxLevel", out maxLevel) &&
                        afl.TryGetValue("targetMinOffset", out minOffset) &&
                        afl.TryGetValue("targetMaxOffset", out maxOffset)
                      )
                    {
                        tmp.Add(new Data.FleetLevelRange {
                            playerFleetMinLevel = minLevel,
                            playerFleetMaxLevel = maxLevel,
                            targetMinOffset = minOffset,
                            targetMaxOffset = maxOffset
                        });
                    }
                }
            }

            mAttackableFleetLevelData = tmp.ToArray();
        }

        /// <summary>
        /// Reads the manifest as streaming JSON tokens. Every string in a "gamestate" array is a
        /// data file URL loaded through LoadData with its own child call; a "testData" object maps
        /// each test name to an object of option name → file URL; other properties are ignored.
        /// </summary>
        private void OnObjectLoadListLoaded(object data, MultiStageCallback onComplete)
        {
            using (onComplete)
            {
                using (var memoryStream = new MemoryStream(data as byte[]))
                {
                    StreamReader  textReader = new StreamReader(memoryStream);
                    JsonReader  reader = new NewJsonTextReader(textReader);

                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            switch (reader.Value.ToString())
                            {
                                case "gamestate":
                                    // Moves onto the value; the inner loop then reads until the
                                    // matching EndArray, skipping any non-string tokens.
                                    reader.Read();
                                    if (reader.TokenType == JsonToken.StartArray)
                                    {
                                        while (reader.TokenType != JsonToken.EndArray)
                                        {
                                            if(reader.TokenType == JsonToken.String)
                                            {
                                                string url = reader.Value.ToString();
                                                log.Info("Load File: ", url);
                                                this.LoadData(url, onComplete.CreateChildCall(url));
                                            }
                                            reader.Read();
                                        }
                                    }
                                    break;
                                case "testData":
                                {
                                        // A testData section replaces the whole override map, so
                                        // only the last such section in a manifest is kept.
                                        mABTestOverrideFiles = new Dictionary<string, Dictionary<string, string>>();
                                        reader.Read();
                                        if (reader.TokenType == JsonToken.StartObject)
                                        {
                                            while (reader.TokenType != JsonToken.EndObject)
                                            {
                                                if (reader.TokenType == JsonToken.PropertyName)
                                                {
                                                    string testName = reader.Value.ToString();
                                                    Dictionary<string, string> testOptions = new Dictionary<string, string>();
                                                    reader.Read();
                                                    if (reader.TokenType == JsonToken.StartObject)
                                                    {
                                                        // Property names and string values arrive as
                                                        // alternating tokens; the name is remembered until
                                                        // the next string value, and both are cleared after
                                                        // each pair so a value without a preceding name is
                                                        // not added.
                                                        string modifier = string.Empty;
                                                        string file = string.Empty;
                                                        while (reader.TokenType != JsonToken.EndObject)
                                                        {
                                                            if (reader.TokenType == JsonToken.PropertyName)
                                                            {
                                                                modifier = reader.Value.ToString();
                                                            }
                                                            else if (reader.TokenType == JsonToken.String)
                                                            {
                                                                file = reader.Value.ToString();

                                                                // A pair whose option name is empty is dropped; a
                                                                // repeated option name within one test throws from
                                                                // Dictionary.Add.
                                                                if (modifier.Length != 0)
                                                                {
                                                                    testOptions.Add(modifier, file);
                                                                }

                                                                modifier = file = string.Empty;
                                                            }
                                                            reader.Read();
                                                        }
                                                    }
                                                    // The test is added even when its value is not an
                                                    // object, in which case it has no options; a
                                                    // repeated test name throws.
                                                    mABTestOverrideFiles.Add(testName, testOptions);
                                                }
                                                reader.Read();
                                            }
                                        }
                                        break;
                                }
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Seeds default values into the root tree that other code can read before any real fleet
        /// or platform data exists, such as an idle empty fleet and "unknown" device and auth
        /// platform.
        /// </summary>
        public void InitStaticContextData()
        {
            // Set initial state of root object
            Context.Root["meta.emptyFleet.activity.type"]                               = "idle";
            Context.Root["meta.emptyFleet.name"]                                        = string.Empty;
            Context.Root["meta.emptyFleet.health.cur"]                                  = 0;
            Context.Root["meta.emptyFleet.cargo.cur"]                                   = 0;
            Context.Root["meta.emptyFleet.cargo.max"]                                   = 1; // arbitrary division-by-0 guard
            Context.Root["meta.emptyFleet.warpcooldown.rem"]                            = 0;
            Context.Root["meta.emptyFleet.timer.rem"]                                   = 0;
            Context.Root["meta.emptyFleet.map.isPlanet"]                                = 0;
            Context.Root["meta.emptyFleet.escort.state"]                                = 0;
            Context.Root["meta.emptyFleet.escort.isTarget"]                             = 0;
            Context.Root["meta.emptyFleet.escort.fleet.activity.type"]                  = "idle";
            Context.Root["objects.Fleet.name"]                                          = "[/s.fleet_object_name]";
            Context.Root["dialog.baseInCombat"]                                         = 0;
            Context.Root["objects.BaseAllianceIncomingInvite.cur"]                      = 0;
            // Gets the platformInfo node from the root tree and writes its fields directly on that
            // node.
            ContextNode platformInfo                                                    = Context.Root.Get("platformInfo");
            platformInfo["device"]                                                      = "unknown";
            platformInfo["authPlatform"]                                                = "unknown";
            platformInfo["authPlatformStr"]                                             = string.Empty;

            // Setup scratch area
            for(int i=0; i<3; ++i)
            {
                // Creates three scratch slots per value type: f0–f2 as 0.0f, i0–i2 as 0 and s0–s2
                // as empty strings.
                Context.Scratch["f" + i]       = 0.0f;
                Context.Scratch["i" + i]       = 0;
                Context.Scratch["s" + i]       = string.Empty;
            }
        }

        /// <summary>
        /// Loads one data file and passes it to OnDataLoaded as game data; modifiers, when given,
        /// rewrite values while parsing.
        /// </summary>
        public void LoadData(string url, MultiStageCallback onComplete, Dictionary<string, Func<object, object>> modifiers = null)
        {
            Singleton<DataManager>.Inst.Load(url, OnDataLoaded, url, onComplete, modifiers, false);
        }

        /// <summary>
        /// Same as LoadData, but the final flag routes the file to ParseGameText as localized text.
        /// </summary>
        public void LoadLocaleData(string url, MultiStageCallback onComplete, Dictionary<string, Func<object, object>> modifiers = null)
        {
            Singleton<DataManager>.Inst.Load(url, OnDataLoaded, url, onComplete, modifiers, true);
        }

        /// <summary>
        /// Decodes the downloaded bytes as UTF-8 text through StreamReader, deserializes it with
        /// MiniJSON, and parses the top-level object as either text strings or game data. The
        /// callback is disposed after parsing, including when parsing throws.
        /// </summary>
        private void OnDataLoaded(object data, string url, MultiStageCallback onComplete, Dictionary<string, Func<object, object>> modifiers, bool isLocaleData)
        {
            using (onComplete)
            {
                log.Info("Loading: Game state data: ", url);
                Dictionary<string, object> root;
                using (var ms = new MemoryStream(data as byte[]))
                {
                    using (TextReader reader = new StreamReader(ms))
                    {
                        // A top-level value that is not a JSON object leaves root null; both
                        // branches below then skip parsing.
                        root = Json.Deserialize(reader.ReadToEnd()) as Dictionary<string, object>;
                    }
                }
                if (isLocaleData)
                {
                    if(root != null)
                        ParseGameText(root, modifiers);
                }
                else
                {
                    ParseData(root, modifiers);
                }
                log.Info("Completed: Game state data: ", url);
            }
        }

        /// <summary>
        /// For each active test in abTestConfigs (test name → chosen variant), looks up the
        /// variant's override file in the manifest map. If the test also has an "Ops" entry, that
        /// operations file is loaded first and the override file is loaded afterwards with its
        /// modifiers; otherwise the override file is loaded directly. Tests or variants not found
        /// are skipped silently.
        /// </summary>
        public void LoadABTestOverrides(Dictionary<string, string> abTestConfigs, MultiStageCallback onComplete)
        {
            using (onComplete)
            {
                foreach (var test in abTestConfigs)
                {
                    if(mABTestOverrideFiles.ContainsKey(test.Key))
                    {
                        var overrideOptions = mABTestOverrideFiles[test.Key];
                        if (overrideOptions.ContainsKey(test.Value))
                        {
                            var overrideFile = overrideOptions[test.Value];
                            // The "Ops" option applies to every variant of the test, so any chosen
                            // variant of such a test is loaded through its operations file.
                            if (overrideOptions.ContainsKey("Ops"))
                            {
                                string operationsFile = overrideOptions["Ops"];
                                log.Info("Loading: ", operationsFile);
                                // The override file URL rides along as the extra argument and
                                // comes back as abDataToLoad in OnABTestDataOperationsLoaded.
                                Singleton<DataManager>.Inst.Load(operationsFile, OnABTestDataOperationsLoaded, overrideFile, onComplete.CreateChildCall(operationsFile));
                            }
                            else
                            {
                                this.LoadData(overrideFile, onComplete.CreateChildCall(overrideFile));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Second step of an operations-based override: builds the modifier table from the
        /// operations file, then loads the override data file with it under a new child of the same
        /// callback.
        /// </summary>
        private void OnABTestDataOperationsLoaded(object data, string abDataToLoad, MultiStageCallback onComplete)
        {
            using (onComplete)
            {
                var modifiers = LoadModifiers(data as byte[]);
                this.LoadData(abDataToLoad, onComplete.CreateChildCall(abDataToLoad), modifiers);
            }
        }

        /// <summary>
        /// Builds a table from modifier name to a value-rewriting function out of an operations
        /// file whose "objects" is one object or an array of objects, each holding "type",
        /// "command" and "arg1". The "type" string is the name that data files write in place of a
        /// value; for example {"type":"COST_X","command":"Multiply","arg1":"1.5"} lets an override
        /// file give an amount as "COST_X", which ParseCostData turns into the existing amount
        /// times 1.5.
        /// </summary>
        private Dictionary<string, Func<object, object>> LoadModifiers(byte[] data)
        {
            Dictionary<string, Func<object, object>>    modifiers = new Dictionary<string, Func<object, object>>();

            using (var memoryStream = new MemoryStream(data))
            {
                StreamReader         textReader = new StreamReader(memoryStream);
                JsonReader              jr = new NewJsonTextReader(textReader);

                string                  type = null;
                string                  command = null;
                Dictionary<string, string>                  args = new Dictionary<string, string>();
                // Reads one object starting at its StartObject token and stops on its EndObject,
                // resetting type, command and args first so entries do not leak between objects.
                Action extractArgs = () =>
                {
                    type = null;
                    command = null;
                    args.Clear();

                    bool    added = false;

                    while (jr.TokenType != JsonToken.EndObject)
                    {
                        // Once a modifier has been added or rejected, the remaining properties of
                        // the same object are skipped.
                        if (!added && jr.TokenType == JsonToken.PropertyName)
                        {
                            string value = jr.Value.ToString();
                            // Advances to the value; only string values are recorded, so a numeric
                            // arg1 is never seen and the modifier is never built.
                            jr.Read();

                            if (jr.TokenType == JsonToken.String)
                            {
                                switch (value)
                                {
                                    case "type":
                                        type = jr.Value.ToString();
                                        break;
                                    case "command":
                                        command = jr.Value.ToString();
                                        break;
                                    default:
                                        // Any other key is a constant argument; the first
                                        // occurrence wins.
                                        if (!args.ContainsKey(value))
                                        {
                                            // this is a constant arg
                                            args.Add(value, jr.Value.ToString());
                                        }
                                        break;
                                }                                
                            }

                            // A modifier is built as soon as type and command are both known and
                            // arg1 has been seen, so arg1 must come before or with the later of
                            // the two, or the object yields nothing.
                            if(type != null && command != null)
                            {
                                switch (command)
                                {
                                    case "MultiplyAndRound":
                                    {
                                        if (args.ContainsKey("arg1"))
                                        {
                                            float arg;
                                            if (float.TryParse(args["arg1"], out arg))
                                            {
                                                // A type name used by two operation objects throws
                                                // from Dictionary.Add.
                                                modifiers.Add(type, ABTestDataModifier_MultiplyAndRound(arg));
                                            }
                                            else
                                            {
                                                log.Error("Failed parsing modifier: ", type, ". Arg was not a valid float: ", args["arg1"]);
                                            }
                                            // Marked as done even when arg1 failed to parse, so a
                                            // bad value is logged once and the object is otherwise
                                            // ignored.
                                            added = true;
                                        }
                                        break;
                                    }
                                    case "Multiply":
                                    {
                                        if (args.ContainsKey("arg1"))
                                        {
                                            float arg;
                                            if (float.TryParse(args["arg1"], out arg))
                                            {
                                                modifiers.Add(type, ABTestDataModifier_Multiply(arg));
                                            }
                                            else
                                            {
                                                log.Error("Failed parsing modifier: ", type, ". Arg was not a valid float: ", args["arg1"]);
                                            }
                                            added = true;
                                        }
                                        break;
                                    }
                                    default:
                                        log.Error("Unknown modifier command: ", command);
                                        added = true;
                                        break;
                                }
                            }
                        }

                        jr.Read();
                    }
                };

                // Only "objects" properties are acted on; every other token in the file is read
                // past.
                while (jr.Read())
                {
                    if (jr.TokenType == JsonToken.PropertyName && jr.Value.ToString() == "objects")
                    {
                        jr.Read();
                        if (jr.TokenType == JsonToken.StartObject)
                        {
                            extractArgs();
                        }
                        else if (jr.TokenType == JsonToken.StartArray)
                        {
                            // Steps inside the array; extractArgs consumes each object, leaving
                            // the reader on its EndObject, which the else branch then reads past.
                            jr.Read();
                            while (jr.TokenType != JsonToken.EndArray)
                            {
                                if (jr.TokenType == JsonToken.StartObject)
                                {
                                    extractArgs();
                                }
                                else
                                {
                                    jr.Read();
                                }
                            }

                        }
                    }
                }
            }
            return modifiers;
        }

        /// <summary>
        /// Returns a function that multiplies a value by mult and rounds to the nearest whole
        /// number, keeping the kind of value it gets: a float 2.4 with mult 2 gives 5.0f, an int 3
        /// with mult 1.6 gives 5, and a string "10" with mult 1.5 gives "15".
        /// </summary>
        private Func<object, object> ABTestDataModifier_MultiplyAndRound(float mult)
        {
            return (object value) => 
            {
                if (value is float)
                {
                    return Mathf.Round((float)value * mult);
                }
                else if (value is int)
                {
                    return Mathf.RoundToInt((int)value * mult);
                }
                // Any other value is parsed from its text, so a non-numeric value makes
                // float.Parse throw.
                return Mathf.Round(float.Parse(value.ToString()) * mult).ToString();
            };
        }

        /// <summary>
        /// Like the rounding variant, but a float result keeps its fraction: float 2.4 × 2 gives
        /// 4.8f and string "3" × 1.5 gives "4.5". Ints are still rounded, since the result must
        /// stay an int.
        /// </summary>
        private Func<object, object> ABTestDataModifier_Multiply(float mult)
        {
            return (object value) =>
            {
                if (value is float)
                {
                    return (float)value * mult;
                }
                else if (value is int)
                {
                    return Mathf.RoundToInt((int)value * mult);
                }
                return (float.Parse(value.ToString()) * mult).ToString();
            };
        }

        /// <summary>
        /// Normalizes a value that may be one record or a list of records: a missing key gives an
        /// empty list, a List&lt;object&gt; is returned as is, and any other value is wrapped in a
        /// one-element list.
        /// </summary>
        List<object> GetObjectList(Dictionary<string, object> data, string key)
        {
            if( !data.ContainsKey(key) )
                return new List<object>();

            object item = data[key];

            if (item is List<object>)
            {
                return item as List<object>;
            }
            else
            {
                return new List<object>() { item };
            }
        }

        /// <summary>
        /// Dispatches each known section of a data file's "root" object to its parser and the
        /// context path it fills. Sections are optional and independent; unknown sections are
        /// ignored. Each call adds to or overwrites data already in the tree, which is how later
        /// files such as A/B overrides change earlier values.
        /// </summary>
        private void ParseData(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            if(null == data)
                return;

            // A data object without "root" throws KeyNotFoundException; a "root" that is not an
            // object leaves content null and the next line throws.
            Dictionary<string, object> content = data["root"] as Dictionary<string, object>;
            if (content.ContainsKey("objects"))
            {
                ParseObjects(CreateObject, GetObjectList(content, "objects"), modifiers, "objects", TYPE_KEY);
            }

            if (content.ContainsKey("damage.matrix"))
            {
                ParseDamageMatrix("damage.matrix", GetObjectList(content, "damage.matrix"), modifiers);
            }

            if (content.ContainsKey("global.vars"))
            {
                ParseGlobalVars("global.vars", GetObjectList(content, "global.vars"), modifiers);
            }

            if (content.ContainsKey("dialog.messagebox"))
            {
                ParseObjects(CreateDialogObject, GetObjectList(content, "dialog.messagebox"), modifiers, "dialog.messagebox", "id");
            }

            if (content.ContainsKey("dialog.coinStoreMsg"))
            {
                ParseObjects(CreateDialogObject, GetObjectList(content, "dialog.coinStoreMsg"), modifiers, "dialog.coinStoreMsg", "id");
            }

            if(content.ContainsKey("dialog.bragMessages"))
            {
                ParseObjects(CreateDialogObject, GetObjectList(content, "dialog.bragMessages"), modifiers, "dialog.bragMessages", "id");
            }
            
            if (content.ContainsKey("dialog.stats"))
            {
                ParseObjects(CreateDialogStatsObject, GetObjectList(content, "dialog.stats"), modifiers, "dialog.stats", "tag");
            }

            if (content.ContainsKey("dialog.statsCategories"))
            {
                ParseObjects(CreateStatsCategoryObject, GetObjectList(content, "dialog.statsCategories"), modifiers, "dialog.statsCategories", "key");
            }

            if (content.ContainsKey("missions"))
            {
                ParseObjects(CreateMissionObject, GetObjectList(content, "missions"), modifiers, "missions", "missionId");
            }

            if (content.ContainsKey("levels"))
            {
                // The "levels" section is stored under "gamelevels", not under its own name.
                ParseObjects(CreateLevelObject, GetObjectList(content, "levels"), modifiers, "gamelevels", "level");
            }

            if(content.ContainsKey("fleetlevels"))
            {
                ParseObjects(CreateLevelObject, GetObjectList(content, "fleetlevels"), modifiers, "fleetlevels", "level");
            }

            if (content.ContainsKey("thresholds"))
            {
                // Thresholds are one object, so its properties are parsed straight onto the
                // attackThresholds node rather than as a list of records.
                ParseObject(Context.Root.Get("attackThresholds"), "attackThresholds", content["thresholds"] as Dictionary<string, object>, modifiers);
            }

            if(content.ContainsKey("attackableFleetLevel"))
            {
                // Entries are keyed by their playerFleetMaxLevel; ParseAttackableFleetLevels reads
                // them back from this path.
                ParseObjects(CreateAttackableFleetLevelObject, GetObjectList(content, "attackableFleetLevel"), modifiers, "attackThresholds.attackableFleetLevel", "playerFleetMaxLevel");
            }

            if(content.ContainsKey("loot"))
            {
                ParseLoot(Context.Root.Get("lootTables"), content["loot"] as Dictionary<string, object>, modifiers);
            }
            if (content.ContainsKey("prize"))
            {
                ParsePrizes("prizes", content["prize"] as Dictionary<string, object>, modifiers);
            }
            if (content.ContainsKey("scriptTriggers"))
            {
                ParseScriptTriggers("scriptTriggers", content["scriptTriggers"] as List<object>, modifiers);
            }
            if (content.ContainsKey("rarities"))
            {
                ParseObjects(CreateRarityObject, GetObjectList(content, "rarities"), modifiers, "rarities", "level");
            }
        }

        /// <summary>
        /// Stores each trigger record under scriptTriggers.&lt;type&gt;, with the factory lambda
        /// supplying a ScriptTriggerObjectContext for the node. Each record must have a string
        /// "type"; a record of another shape makes the casts throw.
        /// </summary>
        private void ParseScriptTriggers(string rootPath, List<object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            var root = Context.Root.Get(rootPath);

            foreach (var item in data)
            {
                var obj = (Dictionary<string, object>)item;
                var typeName = (string)obj[TYPE_KEY];
                this.ParseObject(root.Get(typeName, () => new ScriptTriggerObjectContext(typeName)), typeName, obj, modifiers);
            }
        }

        /// <summary>
        /// Walks prize groups keyed by prize type, each a list of prize records, and stores every
        /// prize under prizes.&lt;prizeType&gt;.&lt;index&gt; through ParseObject. Every record
        /// needs "index" and "instanceType" or the lookups throw.
        /// </summary>
        private void ParsePrizes(string rootPath, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            var root = Context.Root.Get(rootPath);

            foreach (var prizeType in data)
            {
                var pTypeNode = root.Get(prizeType.Key);
                var prizeTypeContextPath = rootPath + "." + prizeType.Key;
                foreach (var prize in prizeType.Value as List<object>)
                {
                    var pData = (Dictionary<string, object>)prize;
                    var prizeIndex = pData["index"].ToString();
                    var newPrize = pTypeNode.Get(prizeIndex, () => new PrizeObjectContext(prizeIndex));
                    this.ParseObject(newPrize, prizeTypeContextPath + "." + prizeIndex, pData, modifiers);
                    var instanceType = pData["instanceType"].ToString();
                    // Runs after ParseObject so the raw instanceType string that ParseObject
                    // stored is replaced by a reference, e.g. "Laser" becomes ">/objects.Laser".
                    newPrize["instanceType"] = ">/objects." + instanceType;
                }
            }
        }

        /// <summary>
        /// Walks loot tables keyed by table name, storing one LootObjectContext per item type under
        /// the table. Only the type (as a reference into objects) and minVersion are kept; other
        /// fields of a loot record are not read.
        /// </summary>
        private void ParseLoot(Context rootContext, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            foreach(var lootTable in data)
            {
                var tableRootContext = rootContext.Get(lootTable.Key);
                foreach(var loot in lootTable.Value as List<object>)
                {
                    var lData = loot as Dictionary<string, object>;
                    var objType = lData[TYPE_KEY] as string;
                    var lootContext = tableRootContext.Get(objType, () => new LootObjectContext(objType));
                    lootContext[TYPE_KEY] = ">/objects." + objType;
                    object minVersion;
                    // A missing or null minVersion counts as version 0; any value present must be
                    // integer text, or int.Parse throws.
                    if(!lData.TryGetValue("minVersion", out minVersion) || minVersion == null)
                    {
                        minVersion = "0";
                    }
                    lootContext["minVersion"] = int.Parse(minVersion.ToString());
                }
            }
        }

        /// <summary>
        /// Factory used by ParseObjects for new "objects" entries: the "tag" picks the context
        /// class, and a few tags get extra fields, such as max = 1 for module-like tags or cross
        /// references for blueprints and techs. A record without a tag gets whatever plain node
        /// Context.Root.Get(contextPath) provides.
        /// </summary>
        private Context CreateObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            object type = null;
            if (data.TryGetValue("tag", out type))
            {
                Context newObject;
                string tag = type as string;
                string id = data[idKey] as string;
                switch (tag)
                {
                    case "Hull":
                        newObject = new HullObjectContext(id);
                        break;
                    case "Resource":
                        newObject = new ResourceObjectContext(id);
                        break;
                    case "Blueprint":
                        {
                            newObject = new BlueprintObjectContext(id);
                            // Points at the item the blueprint produces by dropping the id's first
                            // four characters, so id "ABC_Laser" yields ">/objects.Laser".
                            newObject["completedItem"] = OBJECT_REFERENCE + "." + id.Substring(4);
                            object blueprintType;
                            data.TryGetValue("blueprintType", out blueprintType);
                            // Stores a four-character slice of the blueprintType value; a record
                            // with no blueprintType leaves it null and the call throws.
                            newObject["blueprintTypeStr"] = blueprintType.ToString().Substring(19, 4);
                            break;
                        }
                    case "Component":
                        {
                            // Components choose a specialized context class by the four-character
                            // prefix of their id; other ids get the plain ComponentObjectContext.
                            if (id.StartsWith("SHI_"))
                            {
                                newObject = new ShieldComponentObjectContext(id);
                            }
                            else if (id.StartsWith("ARM_"))
                            {
                                newObject = new ArmorComponentObjectContext(id);
                            }
                            else if (id.StartsWith("TAC_"))
                            {
                                newObject = new BoostComponentObjectContext(id);
                            }
                            else
                            {
                                newObject = new ComponentObjectContext(id);
                            }
                            break;
                        }
                    case "Tech":
                        {
                            newObject = new TechObjectContext(id);
                            newObject["researchItem"] = OBJECT_REFERENCE + "." + id.Substring(4);
                            break;
                        }
                    case "Weapon":
                        newObject = new WeaponObjectContext(id);
                        break;
                    case "Bookmark":
                    case "Module":
                    case "ShipFactory":
                    case "RepairYard":
                    case "Outpost":
                    case "Research":
                        {
                            newObject = new ModuleObjectContext(id);
                            // Bookmarks share the module context class but do not receive the max
                            // = 1 default that the other module-like tags get.
                            if (tag != "Bookmark")
                                newObject["max"] = 1;
                            break;
                        }
                    case "Production":
                        {
                            newObject = new ProductionObjectContext(id);
                            newObject["max"] = 1;
                            break;
                        }
                    default:
                        newObject = new ContextMap(id);
                        break;
                }
                // The lambda returns the instance built above; ParseObjects only calls this
                // factory when the path does not exist yet.
                return Context.Root.Get(contextPath, () => newObject);
            }

            return Context.Root.Get(contextPath);
        }

        /// <summary>
        /// These factories build one typed context named by the record's id value for a new path.
        /// Each reads data[idKey] with "as string", so an id that is not a string gives the context
        /// a null name.
        /// </summary>
        private Context CreateStatsCategoryObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            string name = data[idKey] as string;
            return Context.Root.Get(contextPath, () => new StatCategoryObject(name));
        }

        /// <summary>
        /// Dialog stats use whatever node Context.Root.Get returns for the path, without a typed
        /// context.
        /// </summary>
        private Context CreateDialogStatsObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            return Context.Root.Get(contextPath);
        }

        Context CreateLevelObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            string name = data[idKey] as string;

            return Context.Root.Get(contextPath, () => new LevelObjectContext(name));
        }

        Context CreateAttackableFleetLevelObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            string name = data[idKey] as string;

            return Context.Root.Get(contextPath, () => new AttackableFleetLevelContext(name));
        }

        Context CreateMissionObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            string name = data[idKey] as string;

            return Context.Root.Get(contextPath, () => new MissionObjectContext(name));
        }

        Context CreateDialogObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            string name = data[idKey] as string;
            return Context.Root.Get(contextPath, () => new DialogObjectContext(name));
        }

        Context CreateRarityObject(Dictionary<string, object> data, string contextPath, string idKey)
        {
            string name = data[idKey] as string;
            return Context.Root.Get(contextPath, () => new RarityObjectContext(name));
        }

        private void ParseGameText(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            var sContext = Context.Root.Get("s", () => new StringsContext("s"));
            foreach (var pair in data)
            {
                var value = pair.Value.ToString();
                if (value.IndexOf('[') != -1)
                {
                    var sb = StringUtil.EmptyStringBuilder;
                    bool ccode = false;
                    for (int i = 0; i < value.Length; ++i)
                    {
                        if (value[i] == '[')
                        {
                            ccode = true;
                        }

                        if (value[i] == ']')
                        {
                            ccode = false;
                        }

                        // ']' has already cleared the flag, and both brackets are ASCII, so the
                        // brackets themselves always stay.
                        if (!ccode || value[i] <= 127)
                        {
                            sb.Append(value[i]);
                        }
                    }
                    sContext[pair.Key] = sb.ToString();
                }
                else
                {
                    sContext[pair.Key] = value;
                }
            }
        }

        /// <summary>
        /// Creates or updates one context per record at contextPrefix.&lt;trimmed id&gt;, then
        /// parses all its properties. Only records whose path is new are given an "objectorder"
        /// value, counted from 0 within this one call, so an override file that adds objects
        /// numbers them from 0 again while existing objects keep their order.
        /// </summary>
        private void ParseObjects(Func<Dictionary<string, object>, string, string, Context> onNew, List<object> data, Dictionary<string, Func<object, object>> modifiers, string contextPrefix = "objects", string idKey = "type")
        {
            int         objectOrder = 0;
            foreach (var item in data)
            {
                var obj = item as Dictionary<string, object>;

                string objectPath = contextPrefix + "." + (obj[idKey] as string).Trim();
                objectPath        = objectPath.Trim();
                // Exists returns the node only if the path is already present, so repeated loads
                // of the same id update one context instead of making a new one.
                var  context      = Context.Root.Exists(objectPath) as Context;
                if (null == context)
                {
                    // The order is inserted into the record itself so ParseObject stores it like
                    // any other property (as an int, since "objectorder" is in the int list); a
                    // record that already has "objectorder" makes Add throw.
                    obj.Add("objectorder", objectOrder++);
                    context = onNew(obj, objectPath, idKey);
                }

                ParseObject(context, objectPath, obj, modifiers);
                // cb is reset to 0 after every parse, overriding any cb value in the record.
                context["cb"] = 0;
            }
        }

        /// <summary>
        /// Copies every property of a record onto the context. Values that are dictionaries holding
        /// an "item" array under the cost, refund or dependsOn keys become structured data; every
        /// other value is converted to trimmed text and handed to ParseProperty, so nested objects
        /// under other keys are stored as their ToString text.
        /// </summary>
        private void ParseObject(Context context, string key, Dictionary<string, object> obj, Dictionary<string, Func<object, object>> modifiers)
        {
            foreach (var pair in obj)
            {
                // The flag stays true unless the value was consumed as a cost, refund or dependsOn
                // item array.
                bool wasItemArray = true;
                var value = pair.Value as Dictionary<string, object>;
                if (value != null && value.ContainsKey(ITEM_ARRAY_KEY))
                {
                    switch (pair.Key)
                    {
                        case COST_KEY:      ParseCostData(context, key, GetObjectList(value, ITEM_ARRAY_KEY), COST_KEY, modifiers); wasItemArray = false; break;
                        case REFUND_KEY:    ParseCostData(context, key, GetObjectList(value, ITEM_ARRAY_KEY), REFUND_KEY, modifiers); wasItemArray = false; break;
                        case DEPENDSON_KEY: AddToDependencyList(context, key, GetObjectList(value, ITEM_ARRAY_KEY), modifiers); wasItemArray = false; break;
                    }
                }

                if (wasItemArray)
                {
                    // A tag also registers the record in tag-based lists before being stored as an
                    // ordinary property.
                    if (pair.Key == "tag")
                    {
                        ProcessTagProperty(pair.Value.ToString().Trim(), obj, modifiers);
                    }

                    ParseProperty(context, key, pair.Key, pair.Value.ToString().Trim(), obj, modifiers);
                }
            }
        }

        /// <summary>
        /// Writes each item's amount as an int into the object's cost or refund child, creating the
        /// child CostContext on first use and overwriting an existing resource amount.
        /// </summary>
        private void ParseCostData(Context context, string rootKey, List<object> data, string costType, Dictionary<string, Func<object, object>> modifiers)
        {
            foreach (var item in data)
            {
                var itemInfo = item as Dictionary<string, object>;
                string id = itemInfo[ID_KEY].ToString();
                string amount = itemInfo[AMOUNT_KEY].ToString();
                var costContext = context.Get(costType, () => new CostContext(costType));
                if (null != modifiers && modifiers.ContainsKey(amount))
                {
                    // When the amount text names a modifier, the resource's existing amount (0 if
                    // absent) is passed through it instead: existing Ore 100 with a Multiply 1.5
                    // modifier gives 150. The final text must be integer, or int.Parse throws.
                    amount = modifiers[amount](costContext.GetOrElse(id, (object)0)).ToString();
                }
                int val = int.Parse(amount);
                costContext[id] = val;
            }
        }

        /// <summary>
        /// Appends each dependency as "objects.&lt;id&gt;" to a comma-separated dependsOn string on
        /// the context, e.g. "objects.A,objects.B", skipping ids already found in the string.
        /// </summary>
        private void AddToDependencyList(Context context, string rootKey, List<object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            foreach (var item in data)
            {
                string column = DEPENDSON_KEY;
                string id = (item as Dictionary<string, object>)[ID_KEY].ToString();

                string depends = context[column] as string;
                int existingIndex = -1;

                if (null == depends || depends.Length == 0)
                {
                    depends = string.Empty;
                }
                else
                {
                    existingIndex = depends.IndexOf(id);
                }

                if (existingIndex < 0)
                {
                    if (depends.Length > 0)
                        depends += ",";

                    depends = depends + OBJECT_PREFIX + id;
                    context[column] = depends;
                }
            }
        }

        /// <summary>
        /// Only weapons are added to a list here; the Module case does nothing.
        /// </summary>
        private void ProcessTagProperty(string tag, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            switch (tag)
            {
                case TAG_WEAPON:        AddToList(WEAPON_LIST_KEY, data);   break;
                case TAG_MODULE:        break;
            }
        }

        /// <summary>
        /// Appends objParentPath + type to the comma-separated list stored at listKey in the root
        /// tree, but only for records that have a descriptor and whose type is not already found in
        /// the list; the parent path defaults to "objects.". The record must have a "type" key or
        /// the lookup throws.
        /// </summary>
        private void AddToList(string listKey, Dictionary<string, object> obj, string objParentPath = "")
        {
            if (objParentPath.Length == 0)
                objParentPath = OBJECT_PREFIX;

            string type = obj[TYPE_KEY].ToString();

            string list = Context.Root[listKey] as string;

            int existingIndex = -1;

            if (null == list || list.Length == 0)
            {
                list = string.Empty;
            }
            else
            {
                existingIndex = list.IndexOf(type);
            }

            if (existingIndex < 0)
            {
                if (obj.ContainsKey(DESCRIPTOR_KEY))
                {
                    if (list.Length > 0)
                        list += ",";

                    list = list + objParentPath + type;
                    Context.Root[listKey] = list;
                }
            }
        }

        /// <summary>
        /// Converts one property value by key and stores it on the context. A few keys become
        /// references or derived paths, listed keys are parsed into numbers, and the rest are
        /// stored as text; a value that fails to parse is logged and not written, leaving any
        /// previous value.
        /// </summary>
        private void ParseProperty(Context context, string key, string prop, string propValue, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            if (null != modifiers && modifiers.ContainsKey(propValue))
            {
                // A value that names a modifier is replaced by the modifier applied to the
                // property's current value on the context, or to the name itself when the property
                // is unset; the result goes through the switch below like normal text.
                propValue = modifiers[propValue](context.GetOrElse(prop, propValue)).ToString();
            }

            switch (prop)
            {
                case UPGRADES_TO_KEY:
                    {
                        string link = OBJECT_REFERENCE + "." + propValue;
                        context[prop] = link;
                        break;
                    }
                case UPGRADE_STATS:
                    {
                        string link = UPGRADE_STATS_REFERENCE + "." + propValue;
                        context[prop] = link;
                        break;
                    }
                case GENERIC_STATS:
                    {
                        context[prop] = propValue;
                        break;
                    }
                case DESCRIPTOR_KEY:
                    {
                        // The descriptor value is not stored under its own key;
                        // GenerateExtraFields stores it as rootPath and derives file paths and
                        // icon names from it.
                        GenerateExtraFields(context, key, propValue, data, modifiers);
                        break;
                    }
                case ROTATED_DESCRIPTOR_KEY:
                    {
                        // Points to the descriptor file in the given folder, e.g. "ships/hull01r"
                        // becomes "ships/hull01r/descriptor.txt".
                        context[ROTATED_DESCRIPTOR_KEY] = propValue + "/" + DESCRIPTOR_NAME;
                        break;
                    }
                case WEAPON_BOOST_DAMAGE_MATRIX:
                    {
                        context[prop] = ">/damage.matrix." + propValue;
                        break;
                    }
                default:
                    // Keys listed in ObjectContext.ignoreKeys are dropped before any type check.
                    if (Array.IndexOf(ObjectContext.ignoreKeys, prop) >= 0)
                    {
                        // skip these...
                    }
                    else if (Array.IndexOf(mYNKeysDictionary, prop) >= 0)
                    {
                        // The index in this array is the stored value, so "no" is 0 and "yes" is
                        // 1.
                        string[] noyes = new string[]{ "no", "yes" };
                        int index = Array.IndexOf(noyes, propValue);
                        if (index == -1)
                        {
                            log.Error("Failed to parse Y/N key value. Key=\"", key, "\", Property=\"", prop, "\", Property Value=", propValue);
                        }
                        else
                        {
                            context[prop] = index;
                        }
                    }
                    else if (Array.IndexOf(mBoolKeysDictionary, prop) >= 0)
                    {
                        bool value = false;
                        if (!bool.TryParse(propValue, out value))
                        {
                            global::Game.GameState.log.Error("Failed to parse bool key value. Key=\"", key, "\", Property=\"", prop, "\", Property Value=", propValue);
                        }
                        else
                        {
                            // Booleans are stored as 1 or 0, matching how yes/no keys are stored.
                            context[prop] = value ? 1 : 0;
                        }
                    }
                    else if (Array.IndexOf(mFloatKeysDictionary, prop) >= 0)
                    {
                        float value = 0.0f;
                        if (!float.TryParse(propValue, out value))
                        {
                            global::Game.GameState.log.Error("Failed to parse float key value. Key=\"", key, "\", Property=\"", prop, "\", Property Value=", propValue);
                        }
                        else
                        {
                            context[prop] = value;
                        }
                    }
                    else if (Array.IndexOf(mIntKeysDictionary, prop) >= 0)
                    {
                        int value = 0;
                        if (!int.TryParse(propValue, out value))
                        {
                            global::Game.GameState.log.Error("Failed to parse int key value. Key=\"", key, "\", Property=\"", prop, "\", Property Value=", propValue);
                        }
                        else
                        {
                            context[prop] = value;
                        }
                    }
                    else
                    {
                        // Keys in no list are stored as trimmed strings.
                        context[prop] = propValue;
                    }
                    break;
            }
        }
        /// <summary>
        /// Stores propValue + "/" + file name under each field key, so every listed file is looked
        /// for in the descriptor's folder.
        /// </summary>
        private void LoadAdditonalFieldsToContext(Context context, string rootKey, string propValue, KeyValuePair<string, string>[] fields)
        {
            string basePath = propValue + "/";
            foreach (var field in fields)
            {
                context[field.Key] = basePath + field.Value;
            }
        }

        /// <summary>
        /// Expands a descriptor folder into the object's derived paths. Every object gets rootPath,
        /// the descriptor file and cur = 0; Hull, Weapon, Component, Tech and module-like tags add
        /// their own file paths, level icon and icon sprite names, and other tags get nothing more.
        /// </summary>
        private void GenerateExtraFields(Context context, string rootKey, string propValue, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            context[ROOT_PATH_KEY] = propValue;

            LoadAdditonalFieldsToContext(context, rootKey, propValue, EXTRA_FIELDS);
            // set up state
            context["cur"] = 0;
            // The tag is read from the raw record, so this branch works regardless of whether
            // "tag" was parsed before or after "descriptor".
            if (data.ContainsKey("tag"))
            {
                string tag = data["tag"].ToString();
                switch (tag)
                {
                    case "Hull":
                        {
                            GenerateTypePropertyData(context, rootKey, propValue, data, HULL_DATA_PROPERTIES, modifiers);
                            AddNGUIAtlasData(context, "uigame", propValue, true);
                            break;
                        }
                    case "Weapon":
                        {
                            GenerateTypePropertyData(context, rootKey, propValue, data, WEAPON_DATA_PROPERTIES, modifiers);
                            AddNGUIAtlasData(context, "uiequip", propValue, false);
                            break;
                        }
                    case "Component":
                        {
                            GenerateTypePropertyData(context, rootKey, propValue, data, COMPONENT_DATA_PROPERTIES, modifiers);
                            AddNGUIAtlasData(context, "uiequip", propValue, false);
                            break;
                        }
                    case "Tech":
                        {
                            GenerateTechData(context, rootKey, data, modifiers);
                            break;
                        }
                    case "Module":
                    case "Minefield":
                    case "ShipFactory":
                    case "RepairYard":
                    case "Production":
                    case "Outpost":
                    case "Research":
                        {
                            GenerateModuleData(context, rootKey, propValue, data, modifiers);
                            AddNGUIAtlasData(context, "uigame", propValue, false);
                            AddLargeNGUIAtlasData(context, tag, propValue);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Derives the icon atlas and sprite names from the descriptor path with slashes turned
        /// into underscores: descriptor "ships/hull01" gives iconSprite "ships_hull01_icon",
        /// blueprint sprite "ships_hull01_iconbp" and, when hasMiniIcon is true, mini sprite
        /// "ships_hull01_miniicon"; otherwise the mini sprite reuses the normal icon.
        /// </summary>
        void AddNGUIAtlasData(Context context, string atlasName, string descriptorValue, bool hasMiniIcon)
        {
            context[ICON_ATLAS] = "data/ngui/GameAtlas_" + atlasName + ".prefab";

            StringBuilder filename = new StringBuilder(descriptorValue).Replace('/', '_');
            var miniIconURL = filename.ToString() + "_miniicon";
            filename.Append("_icon");
            var iconURL = filename.ToString();
            context[ICON_SPRITE] = iconURL;
            filename.Append("bp");
            context[BLUEPRINT_ICON_SPRITE] = filename.ToString();

            if (hasMiniIcon)
            {
                context[ICON_MINI_SPRITE] = miniIconURL;
            }
            else
            {
                context[ICON_MINI_SPRITE] = iconURL;
            }

        }
        /// <summary>
        /// Sets the large icon atlas by tag and the sprite from the descriptor with every "module/"
        /// removed and slashes replaced: tag "Research" with "module/research/lab1" gives atlas
        /// "UIAssets/Atlas/modules/Research.prefab" and sprite "research_lab1_largeicon". Each call
        /// also writes a Unity debug log line.
        /// </summary>
        void AddLargeNGUIAtlasData(Context context, string tag, string descriptorValue)
        {
            UnityEngine.Debug.Log("adding " + tag + " " + descriptorValue);

            context[LARGE_ICON_ATLAS] = "UIAssets/Atlas/modules/" + tag + ".prefab";

            StringBuilder filename = new StringBuilder(descriptorValue).Replace("module/", string.Empty).Replace('/', '_');
            string fileBase = filename.ToString();
            context[LARGE_ICON_SPRITE] = filename.Empty().Append(fileBase).Append("_largeicon").ToString();

        }

        /// <summary>
        /// Adds the per-type file paths and, when the record has a level, a level icon path such as
        /// "ui/common/levelnums/level3.txt" for level 3.
        /// </summary>
        private void GenerateTypePropertyData(Context context, string rootKey, string propValue, Dictionary<string, object> data, KeyValuePair<string, string>[] fields, Dictionary<string, Func<object, object>> modifiers)
        {
            LoadAdditonalFieldsToContext(context, rootKey, propValue, fields);

            if (data.ContainsKey("level"))
                context[LEVELICON_KEY] = "ui/common/levelnums/level" + data["level"].ToString() + ".txt";

            GenerateDependencyList(context, rootKey, data, modifiers);
        }

        /// <summary>
        /// Techs get no file paths, only the level icon when a level is present.
        /// </summary>
        private void GenerateTechData(Context context, string rootKey, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            GenerateDependencyList(context, rootKey, data, modifiers);

            if (data.ContainsKey("level"))
                context[LEVELICON_KEY] = "ui/common/levelnums/level" + data["level"].ToString() + ".txt";
        }

        /// <summary>
        /// Registers the module under an edit-dialog entry named by the last segment of its path,
        /// so rootKey "objects.Lab" sets objects.dialog.edit.modules.Lab.type to
        /// "&gt;/objects.Lab", then adds the module file paths.
        /// </summary>
        private void GenerateModuleData(Context context, string rootKey, string propValue, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            string sharedName = rootKey.Substring(rootKey.LastIndexOf('.') + 1);
            Context.Root[string.Format("objects.dialog.edit.modules.{0}.type", sharedName)] = ">/" + rootKey;
            GenerateTypePropertyData(context, rootKey, propValue, data, MODULE_DATA_PROPERTIES, modifiers); // base
        }

        private void GenerateDependencyList(Context context, string rootKey, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
        }

        /// <summary>
        /// Stores each damage category under damage.matrix.&lt;category&gt;. A category containing
        /// "_" after its first character, such as "laser_boost", is also compared with its base
        /// category "laser": for every value of the modified category, "&lt;key&gt;_diffBase"
        /// stores the absolute difference from the base value, rounded to two decimals.
        /// </summary>
        private void ParseDamageMatrix(string rootKey, List<object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            foreach (var damageData in data)
            {
                var value = damageData as Dictionary<string, object>;
                string cat = value["category"] as string;
                string key = rootKey + "." + cat;

                ParseObject(Context.Root.Get(key), key, value, modifiers);

                // An underscore at position 0 or no underscore means the category has no base and
                // gets no difference values.
                int index = cat.IndexOf('_');
                if(index > 0)
                {
                    var multMatrix = Context.Root.Get("damage.matrix");
                    var baseCat = cat.Substring(0, index);

                    bool hasBase = false;
                    bool hasMult = false;

                    foreach (string key2 in multMatrix.Keys)
                    {
                        if(key2 == baseCat)
                            hasBase = true;
                        else if(key2 == cat)
                            hasMult = true;
                    }

                    if (hasBase && hasMult)
                    {
                        var matrix = multMatrix.Get(baseCat);
                        var mod    = multMatrix.Get(cat);

                        // The keys are copied first because the loop adds "_diffBase" keys to the
                        // same context it would otherwise be enumerating.
                        List<String> list = new List<string>();
                        list.AddRange(mod.Keys);

                        foreach (var key2 in list)
                        {
                            if(key2 == "category")
                                continue;

                            var modItem  = mod[key2];
                            var matItem  = matrix[key2];
                            float modVal = modItem == null ? 0.0f : float.Parse(modItem.ToString());
                            float matVal = matItem == null ? 0.0f : float.Parse(matItem.ToString());
                            // Missing values count as 0; the difference is formatted with two
                            // decimals and parsed back, so 1.25 against a base of 1.0 stores 0.25.
                            string diff  = (modVal - matVal).ToString("0.00");
                            mod[key2 + "_diffBase"] = Mathf.Abs(float.Parse(diff));
                        }
                    }
                    else
                    {
                        global::Game.GameState.log.Error("Error: Attempted override of damage matrix data failed with category: " + cat);
                    }
                }
            }
        }
        
        /// <summary>
        /// Stores each record's "value" under global.vars.&lt;key&gt; as a float; records need both
        /// "key" and "value" or the lookups throw.
        /// </summary>
        private void ParseGlobalVars(string rootKey, List<object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            Context globalVarsContext = Context.Root.Get(rootKey);
            foreach (var item in data)
            {
                var value = item as Dictionary<string, object>;
                string key = value["key"] as string;

                string val = value["value"].ToString();

                if (modifiers != null && modifiers.ContainsKey(val))
                {
                    // As with costs, a value naming a modifier is computed from the variable's
                    // current value, or 0 when it is unset.
                    val = modifiers[val](globalVarsContext.GetOrElse(key, (object)0)).ToString();
                }

                float v;
                if (float.TryParse(val, out v))
                {
                    globalVarsContext[key] = v;
                }
                else
                {
                    globalVarsContext[key] = v;
                }
            }
        }

        /// <summary>
        /// Call this when a call to load has come back complete. This method takes all downloaded data and
        /// scrubs through for some post-import changes to allow for certain hebavour to take place.
        /// </summary>
        public void SetupPostABStaticData()
        {
            // Coins are computed first; LoadCostData reads the Time parameters on the first cost,
            // and if they fail to load every later cost calculation tries again.
            SetupAllStaticCosts();
            GenerateHullSlotCounts();    
            GenerateModuleSlotCounts();
        }

        /// <summary>
        /// For every Hull object with a non-empty "slots" list, counts its slots by the first two
        /// characters of each comma-separated entry: shield, armour, special and hangar codes are
        /// counted separately and every other code is a turret slot. "HI1,AM2,TU3,TU2" gives 1
        /// shield, 1 armour and 2 turret slots.
        /// </summary>
        void GenerateHullSlotCounts()
        {
            var objects = Context.Root.Get("objects");
            foreach (var objKey in objects.Keys)
            {
                var obj = objects.Get(objKey);

                // Only certain objects need slots count
                string tag;
                string slots;

                if (obj.TryGetValue("tag", out tag) && tag == "Hull" &&
                   obj.TryGetValue("slots", out slots) &&
                   !string.IsNullOrEmpty(slots))
                {
                    // Each entry must be at least two characters long, since Substring(0, 2)
                    // throws otherwise; an empty entry from a trailing comma also throws.
                    var slotsArr = slots.Split(new [] { ',' });

                    int slotCount = 0;
                    int armorCount = 0;
                    int shieldCount = 0;
                    int specialCount = 0;
                    int hangerCount = 0;

                    string largestTurret = String.Empty;

                    foreach (var slot in slotsArr)
                    {
                        string type = slot.Substring(0, 2);
                        switch (type)
                        {
                            case "HI": shieldCount++; break;
                            case "AM": armorCount++; break;
                            case "SP": specialCount++; break;
                            case "HA": hangerCount++; break;
                            default:
                                {
                                    // The first turret code in the list is kept as the turret
                                    // whose data gives the hull's range modifier and arc.
                                    if(largestTurret.Length == 0)
                                    {
                                        largestTurret = type;
                                    }
                                    ++slotCount;
                                    break;
                                }
                        }
                    }

                    // Determine bonus range from slotted turret
                    if (!string.IsNullOrEmpty(largestTurret))
                    {
                        // The two-character turret code is used directly as an object key, so "TU"
                        // reads /objects.TU. Values it lacks keep TryGetValue's defaults, such as
                        // 0 for the range modifier.
                        var towerData = Context.Root.Get("/objects." + largestTurret);
                        float rangeMod;
                        towerData.TryGetValue("rangeModifier", out rangeMod);
                        string arc;
                        towerData.TryGetValue("arc", out arc);
                        int direction;
                        towerData.TryGetValue("direction", out direction);

                        obj["turretRangeModifier"] = rangeMod;
                        var sb = StringUtil.SharedStringBuilder;
                        sb.Length = 0;
                        // Forward-facing turrets keep their arc as is; any other direction doubles
                        // it as text, so arc "90" becomes "90+90".
                        if (direction == (int)global::Game.Data.ShipDirection.Forward)
                        {
                            obj["turretArc"] = arc;
                        }
                        else
                        {
                            obj["turretArc"] = sb.Append(arc).Append("+").Append(arc).ToString();
                        }
                    }

                    // Setup object count values
                    obj["turretslots"] = slotCount;
                    obj["armorslots"] = armorCount;
                    obj["shieldslots"] = shieldCount;
                    obj["specialslots"] = specialCount;
                    obj["hangarslots"] = hangerCount;
                }
            }
        }

        /// <summary>
        /// Like GenerateHullSlotCounts, but for objects with one of the six base module tags,
        /// counting turret slots only for "DC" entries and ignoring codes it does not know; there
        /// is no hangar count or turret range lookup.
        /// </summary>
        void GenerateModuleSlotCounts()
        {
            var objects = Context.Root.Get("objects");
            foreach (var objKey in objects.Keys)
            {
                var obj = objects.Get(objKey);

                // Only certain objects need slots count
                var SharedBaseTags = new List<string> { 
                    GameState.TAG_OUTPOST, GameState.TAG_PRODUCTION, GameState.TAG_MODULE, 
                    GameState.TAG_SHIP_FACTORY, GameState.TAG_RESEARCH, GameState.TAG_REPAIR_YARD 
                };
                string tag;
                string slots;

                if (obj.TryGetValue("tag", out tag) && SharedBaseTags.Contains(tag) &&
                   obj.TryGetValue("slots", out slots) &&
                   !string.IsNullOrEmpty(slots))
                {
                    var slotsArr = slots.Split(new[] { ',' });

                    int turretCount = 0;
                    int armorCount = 0;
                    int shieldCount = 0;
                    int specialCount = 0;

                    foreach (var slot in slotsArr)
                    {
                        // The same two-character rule applies: every comma-separated entry needs
                        // at least two characters.
                        string type = slot.Substring(0, 2);
                        switch (type)
                        {
                            case "HI": shieldCount++; break;
                            case "AM": armorCount++; break;
                            case "SP": specialCount++; break;
                            case "DC": turretCount++; break;
                        }
                    }
                    obj["turretslots"] = turretCount;
                    obj["armorslots"] = armorCount;
                    obj["shieldslots"] = shieldCount;
                    obj["specialslots"] = specialCount;
                }
            }
        }

        /// <summary>
        /// Wraps each object's name in its rarity colour from rarities.&lt;rarity&gt;.color, so
        /// rarity 2 reads rarities.2.color; objects missing a rarity, a name or that colour keep
        /// their plain name.
        /// </summary>
        void SetupRarities()
        {
            var objects = Context.Root.Get("objects");
            foreach(var objKey in objects.Keys)
            {
                var obj     = objects.Get(objKey);
                int rarity;
                string name;
                string color;

                if( obj.TryGetValue("rarity", out rarity) &&
                        obj.TryGetValue("name", out name) &&
                        Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append("rarities.").Append(rarity).Append(".color").ToString(), out color) )
                {
                    obj["name"] = StringUtil.AddFontColour(name, color);
                }
            }
        }

        /// <summary>
        /// Reads the coin scalar, then rewrites the "Coins" entry of every object's cost from that
        /// cost's "Time" entry. Calling it again recomputes every Coins value from scratch, which
        /// SetCostDiscountEnabled relies on.
        /// </summary>
        void SetupAllStaticCosts()
        {
            var objects = Context.Root.Get("objects");
            if (false == objects.TryGetValue("Store.coinScalar", out mCoinScalar) )
            {
                log.Error("Coin scalar not specified");
                mCoinScalar = 1.0f;
            }

            foreach (var objKey in objects.Keys)
            {
                var obj = objects.Get(objKey);
                // Exists returns null for objects without a cost, so those are skipped rather than
                // given an empty cost.
                var cost = obj.Exists(COST_KEY) as Context;
                if (null != cost)
                {
                    cost["Coins"] = CalculateInstantCost(cost);
                }
            }
        }

        /// <summary>
        /// Costs without a Time entry are worth 0 coins.
        /// </summary>
        public int CalculateInstantCost(Context resources)
        {
            float time;
            if (resources.TryGetValue("Time", out time))
            {
                return CalculateInstantCost(time);
            }
            return 0;
        }

        /// <summary>
        /// Converts seconds into a coin price: time ≤ 300 costs nothing; otherwise the optional
        /// discount is subtracted and the result is ceil((time / initialDivisor)^powerTerm /
        /// finalDivisor) × coin scalar, rounded. With time 3600, divisors 60 and 2, powerTerm 1 and
        /// scalar 1.5: 3600/60 = 60, 60/2 = 30, 30 × 1.5 = 45.
        /// </summary>
        public int CalculateInstantCost(float time)
        {
            LoadCostData();

            // The free threshold is tested on the undiscounted time, so a discount never makes a
            // 300-second cost free, but it can bring a longer one down to 0 seconds, which then
            // costs 0 coins.
            if (time <= 300)
            {
                return 0;
            }

            if (mCostDiscountEnabled)
            {
                time = Mathf.Max(time - (float)mCostDiscountAmount, 0.0f);
            }

            // The ceiling is taken before the scalar, so fractional scalars can still produce
            // fractions that the final rounding removes.
            float value = Mathf.Ceil(Mathf.Pow(time / mCostInitialDivisor, mCostPowerTerm) / (mCostFinalDivisor));

            value *= mCoinScalar;

            return Mathf.RoundToInt(value);
        }

        /// <summary>
        /// Toggles the discount and, only when the state changes, recomputes every static coin cost
        /// so the stored Coins values match.
        /// </summary>
        public void SetCostDiscountEnabled(bool enabled)
        {
            if (mCostDiscountEnabled == enabled)
            {
                return;
            }

            log.Info("Setting cost discount enabled: ", enabled);
            mCostDiscountEnabled = enabled;

            // force cost update
            SetupAllStaticCosts();
        }

        /// <summary>
        /// Reads the four formula parameters from objects.Time once. Success is cached only when
        /// all four load; otherwise an error is logged and the next call tries again.
        /// </summary>
        void LoadCostData()
        {
            if (mCostCalcLoaded)
            {
                return;
            }

            var context = Context.Root.Get("objects.Time");

            bool worked = context.TryGetValue("initialDivisor", out mCostInitialDivisor);
            // TryGetValue is evaluated before "&& worked", so each parameter is still read even
            // after an earlier one failed.
            worked = context.TryGetValue("powerTerm", out mCostPowerTerm) && worked;
            worked = context.TryGetValue("finalDivisor", out mCostFinalDivisor) && worked;
            worked = context.TryGetValue("discountAmount", out mCostDiscountAmount) && worked;
            if (!worked)
            {
                global::Game.GameState.log.Error("Failed loading cost data");
            }
            mCostCalcLoaded = worked;
        }

        /// <summary>
        /// Calls to this method are dropped from builds where UNITY_EDITOR is not defined.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void DumpDictionary(string message, Dictionary<string, object> dictionary, string tab = "\t")
        {
        }

        /// <summary>
        /// Keeps the keys whose property (named by filterName, or "filter" when that is null or
        /// empty) contains match as a substring, in input order. Objects without the property, or
        /// with an empty value, are left out.
        /// </summary>
        private List<string> FilterObjects(List<string> inList, string match, string filterName)
        {
            if (filterName == string.Empty || filterName == null)
            {
                filterName = "filter";
            }

            var objectNode = Context.Root.Get("objects");
            List<string> returnList = new List<string>();
            foreach (var key in inList)
            {
                var childObj = objectNode.Get(key);
                string childObjList;

                //Filter by mod race (does it contain "Rebel") etc..
                if (childObj.TryGetValue(filterName, out childObjList) && !string.IsNullOrEmpty(childObjList) && childObjList.Contains(match))
                {
                    returnList.Add(key);
                }
            }
            return returnList;
        }

        /// <summary>
        /// Copies the keys of the objects node into a new list, so callers can filter it without
        /// enumerating the node itself.
        /// </summary>
        private List<string> GetObjects()
        {
            List<string> returnList = new List<string>(); 
            var objectNode = Context.Root.Get("objects");
            foreach (var key in objectNode.Keys)
            {
                returnList.Add(key);
            }

            return returnList;
        }

        /// <summary>
        /// Keeps keys whose "filter" property is present, non-empty and does not contain match; an
        /// object without a filter is dropped as well, unlike a plain negation of FilterObjects.
        /// </summary>
        private List<string> ExcludeObjects(List<string> inList, string match)
        {
            var objectNode = Context.Root.Get("objects");
            List<string> returnList = new List<string>();
            foreach (var key in inList)
            {
                var childObj = objectNode.Get(key);
                string childObjList;

                if (childObj.TryGetValue("filter", out childObjList) && !string.IsNullOrEmpty(childObjList) && !childObjList.Contains(match))
                {
                    returnList.Add(key);
                }
            }
            return returnList;
        }
    }
}
