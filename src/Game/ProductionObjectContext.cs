/*
 * Declares the production module game object for the ObjectContext base. Its key lists closely
 * follow ModuleObjectContext, but it adds produces, rate and cargo_capacity and lacks the module
 * type's storage, fleet and node-count keys. The constructors only forward to the base, and the
 * static lists are shared by every instance.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class ProductionObjectContext : ObjectContext {
    public ProductionObjectContext() { }

    public ProductionObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "production-module-object"; } }

    private static string[] stringKeys = new string[] {
      "name", "tag", "type", "dependsOn",
      "description", "shortDescription", "rootPath", "filter", "friendlyName", "descriptor", "rotateddescriptor",
      "techType", "category", "equipCategory", "slots","gridSize", "slotTypes",
      "iconAtlas", "iconSprite", "largeIconAtlas", "largeIconSprite",  "miniIconSprite", "stats","upgradeNewSlots",
      "produces",
      "keyStats", "commonStats"
    };
    /// <summary>
    /// rate and cargo_capacity are ints that the plain module type does not list.
    /// </summary>
    private static string[] intKeys = new string[] {
       "health", "maxFleetMass", "maxMass",
       "ignoreGlobalMax", "objectorder",
       "numSlots","nodeAmount", "cargo_capacity",
       "rate",
       "mass", "max1","max2","max3", "max4", "max5", "level",
       "cb", "max", "cur",
       "aoeDamage", "xp",
       "turretslots","armorslots","shieldslots","specialslots"
    };
    private static string[] floatKeys = new string[] {
       "stealRatio"
    };
    /// <summary>
    /// Same nested contexts as the module type, including repair and upgradesTo.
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
