/*
 * Declares the weapon game object for the ObjectContext base: a type tag and static lists that
 * sort its property names by value kind. Numeric weapon fields are split between the int and float
 * lists. The constructors only forward to the base, and every weapon instance shares the static
 * lists.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class WeaponObjectContext : ObjectContext {
    public WeaponObjectContext() { }

    public WeaponObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "weapon-object"; } }

    /// <summary>
    /// upgradesTo is a string here, whereas the module types hold it as a nested context.
    /// </summary>
    private static string[] stringKeys = new string[] {
       "name", "tag", "type", "race", "filter", "category", "soundLookup",
       "targetted", "hitTargetOnly", "boostCategory",
       "visual", "visualFriendly", "equipSlotRestriction", "equipCategoryRestriction", "aoeType",
       "techType",  "rootPath", "friendlyName", "dependsOn", "charging", 
       "upgradesTo",
       "weaponType", "description", "shortDescription", "descriptor", "blueprintType", "rotateddescriptor",
       "iconAtlas", "iconSprite", "blueprinticonSprite", "miniIconSprite", "stats", "keyStats", "commonStats"
    };
    /// <summary>
    /// aoeSize, rangeProj, deviation and speed are ints.
    /// </summary>
    private static string[] intKeys = new string[] {
      "cb", "max", "cur",
      "mass", "level", "objectorder",
      "health",  "maxFleetMass", "power", "rarity",
      "aoeSize", "rangeProj", "deviation",
      "fireAtWill", "dps", "expProximity", "expTargetRange",
      "minModuleLevel", "stasisAmount", "speed", "maxMass", "xp"
    };
    /// <summary>
    /// damagePerShot, shotsPerBurst, the delay fields and rangeMin and rangeMax are floats.
    /// </summary>
    private static string[] floatKeys = new string[] {
      "dpsRatio", "burstDuration", "damagePerShot",
      "shotsPerBurst", "delayBeforeFire", "delayAfterFire", "expRadiusModifier",
      "rangeMin", "rangeMax"
    };
    /// <summary>
    /// repair is a nested context beside cost and refund, as in the module types.
    /// </summary>
    private static string[] contextKeys = new string[] {
      "cost", "repair", "refund"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }
    #endregion
  }
}
