/*
 * Describes the armor component game object to the ObjectContext base. It supplies a fixed type
 * tag and four static lists that sort its property names by value kind: string, int, float and
 * nested context. No state of its own is added, and both constructors only pass through to the
 * base. Because the lists are static, every armor component instance shares them.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class ArmorComponentObjectContext : ObjectContext {
    public ArmorComponentObjectContext() { }

    public ArmorComponentObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "armor-component-object"; } }

    private static string[] stringKeys = new string[] {
      "name", "tag", "type", "friendlyName", "race", "filter",
      "rootPath", "dependsOn", "descriptor",
      "techType", "category", "equipSlotRestriction", "equipCategoryRestriction", "visible",
      "effects", "description", "shortDescription", "blueprintType",
      "iconAtlas", "iconSprite", "blueprinticonSprite", "miniIconSprite",
      "stats", "armor_category", "keyStats", "commonStats"
    };
    private static string[] intKeys = new string[] {
       "level", "objectorder", "mass", "minModuleLevel",
       "cb", "max", "power", "health", "rarity", "armor_health", "cargo_capacity", "cur", "xp"
    };
    private static string[] floatKeys = new string[] {
      "stealRatio"
    };
    /// <summary>
    /// cost and refund are declared as nested contexts rather than scalar values, as in the other
    /// component types.
    /// </summary>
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
