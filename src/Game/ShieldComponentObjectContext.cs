/*
 * Declares the shield component game object for the ObjectContext base: a type tag and static
 * lists that sort its property names by value kind. Alongside the usual component fields it adds
 * shield_ fields spread over the string, int and float lists. The constructors only forward to the
 * base.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class ShieldComponentObjectContext : ObjectContext {
    public ShieldComponentObjectContext() { }

    public ShieldComponentObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "shield-component-object"; } }

    private static string[] stringKeys = new string[] {
      "name", "tag", "type", "friendlyName", "race", "filter", "rootPath",
      "dependsOn", "descriptor",
      "techType", "category", "equipSlotRestriction", "equipCategoryRestriction", "visible",
      "effects", "description", "shortDescription", "blueprintType",
      "iconAtlas", "iconSprite", "blueprinticonSprite", "miniIconSprite", "stats",
      "shield_massType", "shield_category", "specialCategory", "specialCategorySubType",
      "blueprintType", "keyStats", "commonStats"
    };
    /// <summary>
    /// The recharge, overload and health fields with the shield_ prefix are ints.
    /// </summary>
    private static string[] intKeys = new string[] {
       "canStackSpecial", "shield_health",  "shield_rechargeRate",
       "shield_rechargeDelay", "shield_overloadHits", "shield_overloadTime",
       "shield_overloadedDuration", "level", "objectorder", "minModuleLevel", "rarity", "mass", "cb", "max",
       "power", "health", "cur", "xp"
    };
    /// <summary>
    /// shield_armorVsSpec, shield_armorVsGrav and shield_armorVsPyro are floats, while the other
    /// numeric shield_ fields are ints.
    /// </summary>
    private static string[] floatKeys = new string[] {
      "shield_armorVsSpec",
      "shield_armorVsGrav", "shield_armorVsPyro",
       "stealRatio"
    };
    private static string[] contextKeys = new string[] {
      "cost", "refund"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }
    #endregion
  }
}
