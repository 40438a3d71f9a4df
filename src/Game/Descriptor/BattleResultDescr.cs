/*
 * Carries the result of a battle as deserialised from JSON and copies it into a Context tree.
 * LoadFromJSON or LoadFromBytes build the object and stamp it with the caller's battle id.
 * WriteToContext then walks the players array once. It sends the local user's PlayerResult to the
 * player node and every other result to the enemy node, and any attacker is also written to the
 * attacker node. PlayerResult's helpers turn raw resources, ships and modules into cargo fractions
 * and a percentage health, and the summary flags and the replay id are written on the root.
 */
using Lib.Core;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using Game.Controllers.Base;
using Lib.Core.Data;
using Lib.Core.Converter;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Utils;

namespace Game.Descriptor
{
    public class BattleResultDescr : TaldevexObject
    {
		private static Logger log = Log.GetLoggerForClass(typeof(BattleResultDescr));
		
        /// <summary>
        /// Keys written on the root context by WriteToContext; the player, enemy and attacker keys
        /// name child contexts fetched with root.Get.
        /// </summary>
        public const string CONTEXT_VERSION = "version";
        public const string CONTEXT_REPLAY_ID = "replay";
        public const string CONTEXT_IS_FVF = "isFvF";
        public const string CONTEXT_PLAYER_IS_ATTACKER = "playerIsAtt";
        public const string CONTEXT_HAS_AI = "hasAI";
        public const string CONTEXT_PLAYER = "player";
        public const string CONTEXT_ENEMY = "enemy";
        public const string CONTEXT_ATTACKER = "attacker";
        
        /// <summary>
        /// Outcome codes; WriteToContext copies each player's raw outcome integer and does not
        /// compare it with these.
        /// </summary>
        public const int OUTCOME_LOSS = 0;
        public const int OUTCOME_WIN = 1;
        public const int OUTCOME_DRAW = 2;

        /// <summary>
        /// Both loaders set this from their battle id argument after deserialising, overriding any
        /// value the payload held.
        /// </summary>
        public string BattleID = string.Empty;
        /// <summary>
        /// Short JSON keys: "v" maps to version and "r" to replayId.
        /// </summary>
        [JsonProperty("v")]
        public int version;
        [JsonProperty("r")]
        public string replayId;
        public PlayerResult[] players;
        
        /// <summary>
        /// True when any player id is below 1000, the same test WriteToContext uses for hasAI;
        /// players must be non-null because its Length is read directly.
        /// </summary>
        public bool HasAI
        {
            get
            {
                int playerCount = this.players.Length;
                for (int i = 0; i < playerCount; ++i)
                {
                    if (players[i].id < 1000)
                    {
                        return true;
                    }
                }
                
                return false;
            }
        }
        
        /// <summary>
        /// Writes the version, the per-player data and the summary flags into root. The flags are
        /// ints, not bools: isFvF starts at 1 and drops to 0 once any player has modules, and hasAI
        /// rises to 1 for any id below 1000. Example: with two players where the enemy has id 500
        /// and a non-empty base array, isFvF becomes 0 and hasAI becomes 1.
        /// </summary>
        public void WriteToContext(Context root, BattleResultController controller)
        {
        
            root[CONTEXT_VERSION] = version;
        
            Context player = root.Get(CONTEXT_PLAYER);
            Context enemy = root.Get(CONTEXT_ENEMY);
            Context attacker = root.Get(CONTEXT_ATTACKER);
            
            int isFvF = 1;
            int hasAI = 0;
            int playerIsAttacker = 0;
            
            int playerCount = this.players.Length;
            for (int i = 0; i < playerCount; ++i)
            {
                PlayerResult result = players[i];

                Context context;
                // The local user is found by comparing the id's string form with Config.USER_ID.
                // If no player matches, playerIsAttacker stays 0 and no outcome, stars or
                // resources are written on root or on the player node.
                if (result.id.ToString() == Singleton<Config>.Inst.USER_ID)
                {
                    playerIsAttacker = result.isAtt;
                    
                    context = player;
                    // Only the local user's resources are written, keyed by resource type, onto
                    // the player node.
                    result.WriteResources(context);
                    root["outcome"] = result.outcome;
                    // Stars are stored as a count of entries, 0 when the array is missing; for
                    // example [1,1] gives 2.
                    if (result.stars == null)
                    {
                        root["stars"] = 0;
                    }
                    else
                    {
                        root["stars"] = result.stars.Length;
                    }
                }
                else
                {
                    context = enemy;
                }
                
                if (result.id < 1000)
                {
                    hasAI = 1;
                }
                
                if (result.modules != null && result.modules.Length > 0)
                {
                    isFvF = 0;
                }
                
                // Every player writes its summary to the player or enemy node, and an attacker
                // writes it again into the attacker node, so an attacking user's values appear in
                // both player and attacker.
                result.WritePlayerData(context);
                if (result.isAtt == 1)
                {
                    result.WritePlayerData(attacker);
                }
            }
            
            // When the controller has a current context, the replay id is taken from it.
            // TryGetValue writes into the replayId field itself, so afterwards the descriptor
            // holds that value or string.Empty. Without a controller, an AI battle or a null
            // replayId writes an empty string, and otherwise the deserialised id is kept.
            if (controller != null && controller.CurrentContext != null)
            {
                if (!controller.CurrentContext.TryGetValue(CONTEXT_REPLAY_ID, out replayId))
                {
                    replayId = string.Empty; // bots don't have replays...
                }
                root[CONTEXT_REPLAY_ID] = replayId;
            }
            else if (hasAI == 1 || replayId == null)
            {
                root[CONTEXT_REPLAY_ID] = string.Empty;
            }
            else
            {
                root[CONTEXT_REPLAY_ID] = replayId;
            }
            
            root[CONTEXT_IS_FVF] = isFvF;
            root[CONTEXT_HAS_AI] = hasAI;
            root[CONTEXT_PLAYER_IS_ATTACKER] = playerIsAttacker;
        }
        
        /// <summary>
        /// One side's battle result mapped from JSON; isAtt is 1 for the attacker, and a health of
        /// -1 makes WriteHealthData derive a value from ships or modules.
        /// </summary>
        public struct PlayerResult
        {
            public string playerName;
            public int id;
            public int outcome;
            public int scoreDelta;
            public int resCap;
            public int isAtt;
            public int health;
            public string allianceId;
            public string allianceTag;
            
            public ShipResult[] ships;
            [JsonProperty("base")]
            public ModuleResult[] modules;
            public ResourceResult[] res;
            public int[] stars;
            
            /// <summary>
            /// Writes each resource's amount under its resType key. res must be non-null because
            /// its Length is read directly, and a repeated resType keeps the last amount.
            /// </summary>
            public void WriteResources(Context context)
            {
                int resCount = res.Length;
                for (int i = 0; i < resCount; ++i)
                {
                    context[res[i].resType] = res[i].amount;
                }
            }
            
            public void WritePlayerData(Context context)
            {
                context["id"] = id;
                // The alliance tag goes inside HTML character references for square brackets: tag
                // ABC and name Bob give &#91;ABC&#93;Bob. A null tag leaves the bare name.
                context["name"] = allianceTag != null ? "&#91;" + allianceTag + "&#93;" + playerName : playerName;
                context["outcome"] = outcome;
                context["scoreDelta"] = scoreDelta;
                context["resCap"] = resCap;
                
                WriteCargoData(context);
                
                WriteHealthData(context);
            }
            
            /// <summary>
            /// Sums start and amount over all resources and writes the start and end cargo as
            /// fractions of resCap. Example: starts 300 and 100, amounts 200 and -50, resCap 1000
            /// give cargoStart 0.4 and cargoEnd 0.55. A negative end is raised to 0.
            /// </summary>
            private void WriteCargoData(Context context)
            {
                float cargoStart = 0;
                float cargoAmount = 0;
                int resCount = res.Length;
                
                for (int i = 0; i < resCount; ++i)
                {
                    ResourceResult resource = this.res[i];
                    cargoStart += resource.start;
                    cargoAmount += resource.amount;
                }
                
                float cargoEnd = cargoStart + cargoAmount;
                cargoStart /= resCap;
                cargoEnd /= resCap;
                if (cargoEnd < 0)
                {
                    cargoEnd = 0;
                }
                
                context["cargoStart"] = cargoStart;
                context["cargoEnd"] = cargoEnd;
                
                // If either fraction is above 1, the scale widens to 5 with a 500 marker,
                // otherwise it is 1 with a 100 marker; cargoStart 0.8 and cargoEnd 1.3 select 5
                // and 500.
                if (cargoEnd > 1 || cargoStart > 1)
                {
                    if (cargoEnd > 5)
                    {
                        cargoEnd = 5;
                    }
                    
                    context["cargo.max"] = 5;
                    context["maxpercentmarker"] = 500;
                }
                else
                {
                    context["cargo.max"] = 1;
                    context["maxpercentmarker"] = 100;
                }
            }

            /// <summary>
            /// Picks health in priority order: an explicit value other than -1, then the ship
            /// average, then the module average, then 0.
            /// </summary>
            private void WriteHealthData(Context context)
            {
                if (health != -1) // -1 for pvp
                {
                    context["health"] = health;
                }
                else if (ships != null && ships.Length > 0)
                {
                    context["health"] = CalculateShipTotalHealth();
                }
                else if (modules != null && modules.Length > 0)
                {
                    context["health"] = CalculateModuleTotalHealth();
                }
                else
                {
                    context["health"] = 0;
                }
            }

            /// <summary>
            /// Averages ship health, scales it by 100 and truncates toward zero, so 0.5 and 1.0
            /// give 75. It is reached only with a non-empty ships array, so the count is never
            /// zero.
            /// </summary>
            private int CalculateShipTotalHealth()
            {
                int shipCount = ships.Length;
                float totalHealth = 0.0f;
                for (int i = 0; i < shipCount; i++)
                {
                    totalHealth += ships[i].health;
                }
                return (int)(totalHealth * 100f / shipCount);
            }
            
            /// <summary>
            /// Does the same averaging over modules, and is likewise reached only with a non-empty
            /// array.
            /// </summary>
            private int CalculateModuleTotalHealth()
            {
                int moduleCount = modules.Length;
                float totalHealth = 0.0f;
                for (int i = 0; i < moduleCount; i++)
                {
                    totalHealth += modules[i].health;
                }
                return (int)(totalHealth * 100f / moduleCount);
            }
        }
        
        /// <summary>
        /// In these compact entries "i" holds the type and "h" the health that the averages above
        /// multiply by 100.
        /// </summary>
        public struct ModuleResult
        {
            [JsonProperty("i")]
            public string moduleType;
            [JsonProperty("h")]
            public float health;
        }
        
        public struct ShipResult
        {
            [JsonProperty("i")]
            public string shipType;
            [JsonProperty("h")]
            public float health;
        }
        
        /// <summary>
        /// Here "h" maps to amount, which WriteCargoData adds to start to get the end cargo, and
        /// "s" maps to start.
        /// </summary>
        public struct ResourceResult
        {
            [JsonProperty("i")]
            public string resType;
            [JsonProperty("h")]
            public int amount;
            [JsonProperty("s")]
            public int start;
        }
        
        /// <summary>
        /// Both loaders deserialise through JSONUtils and then stamp the given battle id; they
        /// differ only in taking a string or bytes.
        /// </summary>
        public static BattleResultDescr LoadFromJSON(string json, string battleID)
        {
            BattleResultDescr result = JSONUtils.DeserialiseStr<BattleResultDescr>(json);
            result.BattleID = battleID;
            return result;
        }
		
		public static BattleResultDescr LoadFromBytes(byte[] json, string battleId)
		{
            BattleResultDescr result = JSONUtils.Deserialise<BattleResultDescr>(json);
            result.BattleID = battleId;
            return result;
		}
    }
}
