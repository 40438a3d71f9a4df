/*
 * Registers a fixed table of condition strings, each paired with a hand-written predicate, with
 * the shared ExpressionManager singleton, so that text in that bracketed form maps to a compiled
 * check over an IContext. Every registration goes through the private Register helper, and
 * RegisterExpressions is the only entry point that runs the table. Most predicates are inline
 * lambdas that read keys from the context, cast them and compare; the rest are named helpers
 * below, used where a check is shared, tolerates missing data or goes through Context.TryGetValue
 * or Exists. The casts fix the type each key is read as: playerId is a string parsed to int, flags
 * and counters are int, health and timers are float.
 */
using System;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game
{
    public static class ExpressionRegistration
    {
        /// <summary>
        /// Each call adds one string-to-predicate entry; the string is the lookup text and the
        /// delegate is what runs for it.
        /// </summary>
        public static void RegisterExpressions()
        {
            // The empty expression maps to a predicate that ignores the context and is always
            // true.
            Register(string.Empty, c => true);
            Register("[escort.state]==['3']&[escort.isTarget]==['0']&[battle.state]==['none']", IsEscortFleet);
            // The delegate also rejects escort.state -1, a value the text does not name.
            Register("[escort.state]!=['0']&[escort.state]!=['3']&[escort.isTarget]==['0']&[battle.state]==['none']", IsEscortFleetPending);
            // playerId is read as a string and parsed with int.Parse, so a non-numeric id throws
            // FormatException rather than returning false.
            Register("[playerId]<['1000']&[battle.state]==['none']&[health.cur]>[0]", IsVegaFleet);
            Register("[playerId]<['1000']&[battle.state]!=['none']", IsVegaFleetBattle);
            // The local player is identified by Config's USER_ID rather than by the context path
            // named in the text, and the alliance id is read from Context.Root, not from c.
            Register("[playerId]!=[instances.base.PlayerInfo.playerId]&[allianceId]!=['0']&[allianceId]==[/instances.base.BaseAlliance.allianceId]", c => (string)c["playerId"] != Singleton<Config>.Inst.USER_ID && (string)c["allianceId"] != "0" && (string)c["allianceId"] == (string)Context.Root["instances.base.BaseAlliance.allianceId"]);
            Register("[playerId]!=[instances.base.PlayerInfo.playerId]&[allianceId]!=['0']&[allianceId]==[/instances.base.BaseAlliance.allianceId]&[battle.state]!=['none']", c => (string)c["playerId"] != Singleton<Config>.Inst.USER_ID && (string)c["allianceId"] != "0" && (string)c["allianceId"] == (string)Context.Root["instances.base.BaseAlliance.allianceId"] && (string)c["battle.state"] != "none");
            // Same int.Parse rule on playerId; health.cur must be strictly positive, so 0 fails.
            Register("[playerId]<['1000']&[health.cur]>[0]", c => int.Parse((string)c["playerId"]) < 1000 && (float)c["health.cur"] > 0);
            Register("[playerId]<['1000']", c => int.Parse((string)c["playerId"]) < 1000);
            Register("[visstate]==['moving']", c => (string)c["visstate"] == "moving");
            // Both parts must hold: "repairing" with health 0.4 passes, "repairing" with health
            // 0.6 fails.
            Register("[visstate]==['repairing']&[health]<=['0.5']", c => (string)c["visstate"] == "repairing" && (float)c["health"] <= 0.5f);
            Register("[visstate]==['repairing']", c => (string)c["visstate"] == "repairing");
            Register("[visstate]==['repairing']&[powered]==['0']&[health]<=['0.5']", c => (string)c["visstate"] == "repairing" && (int)c["powered"] == 0 && (float)c["health"] <= 0.5f);
            Register("[visstate]==['repairing']&[powered]==['0']", c => (string)c["visstate"] == "repairing" && (int)c["powered"] == 0);
            Register("[visstate]==['building']", c => (string)c["visstate"] == "building");
            Register("[visstate]==['active']", c => (string)c["visstate"] == "active");
            Register("[visstate]==['repairing']&[hasBonusNode]==['0']&[health]<=['0.5']", c => (string)c["visstate"] == "repairing" && (int)c["hasBonusNode"] == 0 && (float)c["health"] <= 0.5);
            Register("[visstate]==['repairing']&[hasBonusNode]==['0']", c => (string)c["visstate"] == "repairing" && (int)c["hasBonusNode"] == 0);
            Register("[visstate]==['prodfull']", c => (string)c["visstate"] == "prodfull");
            Register("[hasBonusNode]==['0']", c => (int)c["hasBonusNode"] == 0);
            // Goes through a helper so that a context without a module entry yields false instead
            // of reading a missing key.
            Register("[module.health]<=['0']", c => IsModuleHealthLessThanOrEqual(c, 0));
            // The three spellings "'0'", "0" and "'0.0'" are separate keys that share one
            // predicate.
            Register("[health]<=['0']", IsHealthZero);
            Register("[health]<=[0]", IsHealthZero);
            Register("[health]<=['0.0']", IsHealthZero);
            // The thresholds are independent, not exclusive bands: health 0.3 satisfies 0.33, 0.5,
            // 0.65 and every higher entry at once.
            Register("[health]<=['0.1']", c => (float)c["health"] <= 0.1f);
            Register("[health]<=['0.15']", c => (float)c["health"] <= 0.15f);
            Register("[health]<=['0.25']", c => (float)c["health"] <= 0.25f);
            Register("[health]<=['0.33']", c => (float)c["health"] <= 0.33f);
            Register("[health]<=['0.5']", c => (float)c["health"] <= 0.5f);
            Register("[health]<=['0.65']", c => (float)c["health"] <= 0.65f);
            Register("[health]<=['0.75']", c => (float)c["health"] <= 0.75f);
            Register("[health]<=['0.95']", c => (float)c["health"] <= 0.95f);
            Register("[health]<=['0.99']", c => (float)c["health"] <= 0.99f);
            // Exact float equality, so a health of 0.9999 does not match.
            Register("[health]==['1']", c => (float)c["health"] == 1);
            Register("[health.cur]<=['0.0']", c => (float)c["health.cur"] <= 0f);
            Register("[health.cur]<=['0.5']", c => (float)c["health.cur"] <= 0.5f);
            Register("[powered]==['0']", c => (int)c["powered"] == 0);
            Register("[powered]==['0']&[health]<=['0.5']", c => (int)c["powered"] == 0 && (float)c["health"] <= 0.5f);
            Register("[charging]==['2']&[health]<=['0.5']", c => (int)c["charging"] == 2 && (float)c["health"] <= 0.5f);
            Register("[charging]==['2']", c => (int)c["charging"] == 2);
            Register("[charging]==['3']&[health]<=['0.5']", c => (int)c["charging"] == 3 && (float)c["health"] <= 0.5f);
            Register("[charging]==['3']", c => (int)c["charging"] == 3);
            Register("[charging]==['4']&[health]<=['0.5']", c => (int)c["charging"] == 4 && (float)c["health"] <= 0.5f);
            Register("[charging]==['4']", c => (int)c["charging"] == 4);
            Register("[charging]==['5']&[health]<=['0.5']", c => (int)c["charging"] == 5 && (float)c["health"] <= 0.5f);
            Register("[charging]==['5']", c => (int)c["charging"] == 5);
            // Note the direction is >= here, unlike the <= health thresholds.
            Register("[cur]>=['0.75']", c => (float)c["cur"] >= 0.75f);
            Register("[cur]>=['0.5']", c => (float)c["cur"] >= 0.5f);
            Register("[depleted]==['1']", c => (int)c["depleted"] == 1);
            // Strictly below zero; a timer at exactly 0 fails.
            Register("[timer.rem]<['0']", c => (float)c["timer.rem"] < 0);
            Register("[timer.rem]<=['30']", c => (float)c["timer.rem"] <= 30);
            // Uses InRange, which excludes the lower bound: 30 fails, 45 and 60 pass.
            Register("[timer.rem]<=['60']&[timer.rem]>['30']", c => InRange((float)c["timer.rem"], 30f, 60f));
            Register("[timer.rem]<=['60']", c => (float)c["timer.rem"] <= 60);
            // Same half-open band one step up: 60 fails, 90 passes.
            Register("[timer.rem]<=['90']&[timer.rem]>['60']", c => InRange((float)c["timer.rem"], 60f, 90f));
            Register("[timer.rem]<=['90']", c => (float)c["timer.rem"] <= 90);
            Register("[activity.type]==['battle']", c => (string)c["activity.type"] == "battle");
            Register("[health.cur]<=['0.0']&[activity.type]==['battle']", c => (float)c["health.cur"] <= 0f && (string)c["activity.type"] == "battle");
            Register("[health.cur]<=['0.0']&[hasfocus]==['1']", c => (float)c["health.cur"] <= 0f && (int)c["hasfocus"] == 1);
            Register("[health.cur]<=['0.5']&[activity.type]==['battle']", c => (float)c["health.cur"] <= 0.5f && (string)c["activity.type"] == "battle");
            Register("[health.cur]<=['0.5']&[hasfocus]==['1']", c => (float)c["health.cur"] <= 0.5f && (int)c["hasfocus"] == 1);
            Register("[hasfocus]==['1']", c => (int)c["hasfocus"] == 1);
            // One entry per sector index 0 to 5; any other index matches none of them.
            Register("[sectorindex]==['0']", c => (int)c["sectorindex"] == 0);
            Register("[sectorindex]==['1']", c => (int)c["sectorindex"] == 1);
            Register("[sectorindex]==['2']", c => (int)c["sectorindex"] == 2);
            Register("[sectorindex]==['3']", c => (int)c["sectorindex"] == 3);
            Register("[sectorindex]==['4']", c => (int)c["sectorindex"] == 4);
            Register("[sectorindex]==['5']", c => (int)c["sectorindex"] == 5);
            // flag -1 and 2 to 5 are registered; 0 and 1 have no entry here.
            Register("[flag]==['-1']", c => (int)c["flag"] == -1);
            Register("[flag]==['2']", c => (int)c["flag"] == 2);
            Register("[flag]==['3']", c => (int)c["flag"] == 3);
            Register("[flag]==['4']", c => (int)c["flag"] == 4);
            Register("[flag]==['5']", c => (int)c["flag"] == 5);
            Register("[protection]==['1']", c => (int)c["protection"] == 1);
            Register("[playerBase]==['1']", c => (int)c["playerBase"] == 1);
            Register("[playerBase]==['1']&[hasfocus]==['1']", c => (int)c["playerBase"] == 1 && (int)c["hasfocus"] == 1);
            Register("[minestate]==['1']", c => (int)c["minestate"] == 1);
            Register("[minestate]==['2']", c => (int)c["minestate"] == 2);
            Register("[minestate]==['3']", c => (int)c["minestate"] == 3);
            // Delegates to IsEmptyMapId, which treats a missing key and an empty or null string
            // alike.
            Register("[mapId]==['']", IsEmptyMapId);
            Register("[isLocalPlayer]==['1']&[health.cur]>[0]", c => (int)c["isLocalPlayer"] == 1 && (float)c["health.cur"] > 0);
            Register("[isLocalPlayer]==['1']", c => (int)c["isLocalPlayer"] == 1);
            Register("[isInHomeSector]==['1']", c => (int)c["isInHomeSector"] == 1);
            // Passes only when all four slot counts are zero or negative; one positive count makes
            // it false.
            Register("[type.turretslots]<=[0]&[type.armorslots]<=[0]&[type.shieldslots]<=[0]&[type.specialslots]<=[0]", HasSlots);
            Register("[escort.state]==['3']&[escort.isTarget]==['1']&[escort.fleet.activity.type]==['battle']", IsFleetEscortInBattle);
            Register("[warpcooldown.rem]>[0]", c => (float)c["warpcooldown.rem"] > 0);
            Register("[activity.type]==['warp']", c => (string)c["activity.type"] == "warp");
            // Keys beginning with "/" are passed to the indexer unchanged, slash included.
            Register("[/meta.contextMenu.levelDiffState]==['toohigh']", c => (string)c["/meta.contextMenu.levelDiffState"] == "toohigh");
            Register("[/meta.contextMenu.levelDiffState]==['toolow']", c => (string)c["/meta.contextMenu.levelDiffState"] == "toolow");
            Register("[meta]<=[0]", c => (int)c["meta"] <= 0);
            Register("[state]==['empty']", c => (string)c["state"] == "empty");
            Register("[launch]==['0']", c => (int)c["launch"] == 0);
            Register("[state]==['repairing']", c => (string)c["state"] == "repairing");
            // The RepairYard entries read absolute paths through c itself, not through
            // Context.Root.
            Register("[/instances.base.RepairYard.powered]==[0]", c => (int)c["/instances.base.RepairYard.powered"] == 0);
            Register("[/instances.base.RepairYard.health]<[1]", c => (float)c["/instances.base.RepairYard.health"] < 1);
            // IsRepairYardBusy is true for any repairs value other than the empty string.
            Register("[/instances.base.RepairYard.repairs]!=['']", IsRepairYardBusy);
            Register("[launch]==['-3']", c => (int)c["launch"] == -3);
            Register("[launch]==['-4']", c => (int)c["launch"] == -4);
            // These four compare the repair cost against the resource maximum; the next four
            // compare against the current amount.
            Register("[repair.cost.Rads.cost]>[/instances.base.Rads.max]", c => (int)c["repair.cost.Rads.cost"] > (int)c["/instances.base.Rads.max"]);
            Register("[repair.cost.Ore.cost]>[/instances.base.Ore.max]", c => (int)c["repair.cost.Ore.cost"] > (int)c["/instances.base.Ore.max"]);
            Register("[repair.cost.Zyn.cost]>[/instances.base.Zyn.max]", c => (int)c["repair.cost.Zyn.cost"] > (int)c["/instances.base.Zyn.max"]);
            Register("[repair.cost.Void.cost]>[/instances.base.Void.max]", c => (int)c["repair.cost.Void.cost"] > (int)c["/instances.base.Void.max"]);
            Register("[repair.cost.Rads.cost]>[/instances.base.Rads.cur]", c => (int)c["repair.cost.Rads.cost"] > (int)c["/instances.base.Rads.cur"]);
            Register("[repair.cost.Ore.cost]>[/instances.base.Ore.cur]", c => (int)c["repair.cost.Ore.cost"] > (int)c["/instances.base.Ore.cur"]);
            Register("[repair.cost.Zyn.cost]>[/instances.base.Zyn.cur]", c => (int)c["repair.cost.Zyn.cost"] > (int)c["/instances.base.Zyn.cur"]);
            Register("[repair.cost.Void.cost]>[/instances.base.Void.cur]", c => (int)c["repair.cost.Void.cost"] > (int)c["/instances.base.Void.cur"]);
            // FleetHasLoot is true only when fleetTemplate exists and has no loot entry.
            Register("[fleetTemplate.loot]==['']", FleetHasLoot);
            // True for every battle.state except "started" and "starting", including "none".
            Register("[battle.state]!=['started']&&[battle.state]!=['starting']", c => (string)c["battle.state"] != "started" && (string)c["battle.state"] != "starting");
            Register("[/meta.contextMenu.mapType]!=['planet']", c => (string)c["/meta.contextMenu.mapType"] != "planet");
            // Any value other than 1 passes, including 0.
            Register("[/meta.contextMenu.selectedFleetOnMap]!=[1]", c => (int)c["/meta.contextMenu.selectedFleetOnMap"] != 1);
        }

        /// <summary>
        /// Needs the concrete Context type for TryGetValue, so another IContext implementation
        /// makes it return false.
        /// </summary>
        private static bool IsEmptyMapId(IContext context)
        {
            var ctx = context as Context;

            if (ctx == null)
            {
                return false;
            }

            string mapId;

            // A missing mapId and an empty one both count as empty; only a non-empty string gives
            // false.
            if (!ctx.TryGetValue("mapId", out mapId) || string.IsNullOrEmpty(mapId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Half-open interval (min, max]: with min 30 and max 60, 30 gives false and 60 gives true.
        /// </summary>
        private static bool InRange(float val, float min, float max)
        {
            return val <= max && val > min;
        }

        /// <summary>
        /// Compares with float.Epsilon, the smallest positive float, so 0 and negatives give true
        /// while 0.001 gives false.
        /// </summary>
        private static bool IsHealthZero(IContext context)
        {
            return (float)context["health"] <= float.Epsilon;
        }

        /// <summary>
        /// Escort state 3 with isTarget 0 and no battle; the int casts mean these keys must hold
        /// ints.
        /// </summary>
        private static bool IsEscortFleet(IContext context)
        {
            return (int)context["escort.state"] == 3 && (int)context["escort.isTarget"] == 0 && (string)context["battle.state"] == "none";
        }

        /// <summary>
        /// True for any escort state other than -1, 0 and 3, with the same isTarget and battle
        /// conditions as IsEscortFleet.
        /// </summary>
        private static bool IsEscortFleetPending(IContext context)
        {
            return (int)context["escort.state"] != -1 && (int)context["escort.state"] != 0 && (int)context["escort.state"] != 3 && (int)context["escort.isTarget"] == 0 && (string)context["battle.state"] == "none";
        }

        /// <summary>
        /// True only when every slot count is at most zero, so it backs the all-slots-empty
        /// expression.
        /// </summary>
        private static bool HasSlots(IContext context)
        {
            return (int)context["type.turretslots"] <= 0 && (int)context["type.armorslots"] <= 0 && (int)context["type.shieldslots"] <= 0 && (int)context["type.specialslots"] <= 0;
        }

        /// <summary>
        /// Unlike IsEscortFleet, this one requires isTarget 1 and reads the escorted fleet's
        /// activity type.
        /// </summary>
        private static bool IsFleetEscortInBattle(IContext context)
        {
            return (int)context["escort.state"] == 3 && (int)context["escort.isTarget"] == 1 && (string)context["escort.fleet.activity.type"] == "battle";
        }

        /// <summary>
        /// Parses playerId with int.Parse, so a non-numeric id throws; also needs no battle and
        /// health.cur above 0.
        /// </summary>
        private static bool IsVegaFleet(IContext context)
        {
            return int.Parse((string)context["playerId"]) < 1000 && (string)context["battle.state"] == "none" && (float)context["health.cur"] > 0;
        }

        /// <summary>
        /// Matches while any battle state other than "none" is set; health is not checked.
        /// </summary>
        private static bool IsVegaFleetBattle(IContext context)
        {
            return int.Parse((string)context["playerId"]) < 1000 && (string)context["battle.state"] != "none";
        }

        /// <summary>
        /// Looks up the nested module context first; if Exists gives null the result is false,
        /// otherwise module health is compared with value, e.g. health 0 against value 0 gives
        /// true.
        /// </summary>
        private static bool IsModuleHealthLessThanOrEqual(IContext context, float value)
        {
            IContext module = context.Exists("module");

            if (module == null)
            {
                return false;
            }

            return (float)module["health"] <= value;
        }

        /// <summary>
        /// Reads the absolute repairs path and compares it with the empty string.
        /// </summary>
        private static bool IsRepairYardBusy(IContext context)
        {
            return (string)context["/instances.base.RepairYard.repairs"] != string.Empty;
        }

        /// <summary>
        /// Needs fleetTemplate to be a Context; a null or other result from Exists gives false.
        /// </summary>
        private static bool FleetHasLoot(IContext context)
        {
            Context ctx = context.Exists("fleetTemplate") as Context;

            if (ctx == null)
            {
                return false;
            }

            string loot;

            // The negation makes the result true when loot is absent, matching the text's
            // comparison with an empty value.
            return !ctx.TryGetValue("loot", out loot);
        }

        /// <summary>
        /// Single funnel to the ExpressionManager singleton, so every entry above lands in the same
        /// registry.
        /// </summary>
        private static void Register(string expr, Func<IContext, bool> func)
        {
            Singleton<ExpressionManager>.Inst.Register(expr, func);
        }
    }
}
