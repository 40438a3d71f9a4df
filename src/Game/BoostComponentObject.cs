/*
 * Declares the boost component game object for the ObjectContext base: a type tag and static lists
 * that sort its property names by value kind. Most entries are speed boost and weapon boost
 * fields. Many of these come in pairs: an absolute value listed as an int, such as
 * speedBoost_speed, and a percentage listed as a float, such as speedBoost_speedPercent. The
 * constructors only forward to the base, and the static lists are shared by every instance.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class BoostComponentObjectContext : ObjectContext {
    public BoostComponentObjectContext() { }

    public BoostComponentObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "boost-component-object"; } }

    /// <summary>
    /// speedBoost_massType and weaponBoost_massType are strings, so the boost fields are spread
    /// over all four lists, not just the numeric ones.
    /// </summary>
    private static string[] stringKeys = new string[] {
      "name", "tag", "type", "friendlyName", "race", "filter", "rootPath",
      "dependsOn", "descriptor",
      "techType", "category", "equipSlotRestriction", "equipCategoryRestriction", "visible",
      "effects", "description", "shortDescription",
      "iconAtlas", "iconSprite", "blueprinticonSprite", "miniIconSprite", "stats",
      "boostCategory",
      "speedBoost_massType", "weaponBoost_massType", "canStackSpecial", "specialCategory", "specialCategorySubType",
      "keyStats", "commonStats"
    };
    /// <summary>
    /// Each speedBoost int here has a matching Percent entry in floatKeys, and so does each
    /// weaponBoost int.
    /// </summary>
    private static string[] intKeys = new string[] {
       "speedBoost_speed", "speedBoost_sideSpeed", "speedBoost_rearSpeed", "speedBoost_accel",
       "speedBoost_rotation",
       "weaponBoost_rangeMin", "weaponBoost_rangeMax", "weaponBoost_speed",
       "weaponBoost_delayBeforeFire", "weaponBoost_delayAfterFire",
       "weaponBoost_shotsPerBurst", "weaponBoost_burstDuration", "weaponBoost_aoeSize",
       "weaponBoost_deviation",
       "canStackSpecial", "level", "objectorder", "minModuleLevel", "globalStorage", "rarity", "power", "mass",
       "health", "cb", "max", "cur", "xp", "maxFleetMass"
    };
    /// <summary>
    /// weaponBoost_damagePerShot and weaponBoost_penetrationMod are floats with no int counterpart,
    /// unlike the other weapon boost fields, which pair an int in intKeys with a float Percent
    /// entry here.
    /// </summary>
    private static string[] floatKeys = new string[] {
       "stealRatio",
       "speedBoost_speedPercent", "speedBoost_sideSpeedPercent",
       "speedBoost_rearSpeedPercent", "speedBoost_accelPercent", "speedBoost_rotationPercent",
       "weaponBoost_damagePerShot", "weaponBoost_penetrationMod",
       "weaponBoost_rangeMinPercent", "weaponBoost_rangeMaxPercent", "weaponBoost_speedPercent",
       "weaponBoost_damagePerShotPercent", "weaponBoost_delayBeforeFirePercent",
       "weaponBoost_delayAfterFirePercent", "weaponBoost_shotsPerBurstPercent",
       "weaponBoost_burstDurationPercent", "weaponBoost_aoeSizePercent",
       "weaponBoost_deviationPercent"
    };
    /// <summary>
    /// weaponBoost_damageMatrix is the only boost field declared as a nested context rather than a
    /// scalar.
    /// </summary>
    private static string[] contextKeys = new string[] {
      "cost", "refund", "weaponBoost_damageMatrix"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }
    #endregion
  }
}
