/*
 * Declares the module game object for the ObjectContext base: a type tag and static lists that
 * sort its property names by value kind. Compared with the production module type it adds
 * bonusNodes, maxModules, globalStorage, fleets and ProtectionDamageLevels. The constructors only
 * forward to the base.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class ModuleObjectContext : ObjectContext {
    public ModuleObjectContext() { }

    public ModuleObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "module-object"; } }

    /// <summary>
    /// globalStorageType is a string, while globalStorage is an int.
    /// </summary>
    private static string[] stringKeys = new string[] {
      "name", "tag", "type", "dependsOn",
      "description", "shortDescription", "rootPath", "filter",
      "friendlyName", "descriptor", "rotateddescriptor",
      "techType", "category", "equipCategory", "globalStorageType",
      "slots","gridSize", "slotTypes",
      "iconAtlas", "iconSprite", "largeIconAtlas", "largeIconSprite",  "miniIconSprite", "stats","upgradeNewSlots",
      "ProtectionDamageLevels", "keyStats", "commonStats"
    };
    /// <summary>
    /// max1 to max5 are separate int keys kept alongside max.
    /// </summary>
    private static string[] intKeys = new string[] {
       "bonusNodes", "maxModules", "health", "maxFleetMass", "maxMass", "level",
       "ignoreGlobalMax", "objectorder", "globalStorage",
       "numSlots","nodeAmount", "fleets",
       "mass", "max1","max2","max3", "max4", "max5",
       "cb", "max", "cur",
       "aoeDamage", "xp",
       "turretslots","armorslots","shieldslots","specialslots"
    };
    private static string[] floatKeys = new string[] {
       "stealRatio"
    };
    /// <summary>
    /// upgradeStats and upgradesTo are nested contexts here, while ResourceObjectContext lists both
    /// as strings.
    /// </summary>
    private static string[] contextKeys = new string[] {
      "cost", "repair", "refund", "upgradeStats", "upgradesTo"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }
    #endregion
  }
}
