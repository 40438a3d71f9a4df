/*
 * Declares the blueprint game object for the ObjectContext base: a type tag plus static lists
 * sorting its property names into string, int, float and nested context kinds. The constructors
 * only forward to the base, and the static lists are shared by every blueprint instance.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class BlueprintObjectContext : ObjectContext {
    public BlueprintObjectContext() { }

    public BlueprintObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "blueprint-object"; } }

    private static string[] stringKeys = new string[] {
      "name", "tag", "type", "friendlyName", "race", "filter", "rootPath",
      "dependsOn", "descriptor",
      "techType", "researchGroup", "blueprintType", "blueprintTypeStr",
      "iconAtlas", "iconSprite", "miniIconSprite"
    };
    private static string[] intKeys = new string[] {
       "cb", "max", "level", "minModuleLevel",
       "objectorder", "mass", "rarity",
       "power", "health", "cargo_capacity", "pieces", "cur", "xp"
    };
    private static string[] floatKeys = new string[] {
      "stealRatio"
    };
    /// <summary>
    /// Unlike the component types, the nested contexts here are cost and completedItem, with no
    /// refund.
    /// </summary>
    private static string[] contextKeys = new string[] {
      "cost", "completedItem"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }
    #endregion
  }
}
