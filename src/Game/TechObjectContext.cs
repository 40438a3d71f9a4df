/*
 * Declares the tech game object for the ObjectContext base: a type tag with string, int and nested
 * context key lists. The float list is empty. The constructors only forward to the base, and every
 * tech instance shares the static lists.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class TechObjectContext : ObjectContext {
    public TechObjectContext() { }

    public TechObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "tech-object"; } }

    private static string[] stringKeys = new string[] {
       "name", "tag", "type", "friendlyName", "race", "filter", "rootPath",
       "dependsOn", "level",
       "techType", "video", "descriptor", "researchGroup", "iconAtlas", "iconSprite", "stats",
       "miniIconSprite", "platforms"
    };
    /// <summary>
    /// The five maxlevel keys and techVersion appear in no other object type shown.
    /// </summary>
    private static string[] intKeys = new string[] {
      "specmaxlevel", "metamaxlevel", "pyromaxlevel", "logimaxlevel",  "gravmaxlevel",
      "level", "objectorder", "rarity", "cb", "max", "cur", "xp", "techVersion"
    };
    private static string[] floatKeys = new string[] {
    };
    /// <summary>
    /// researchItem is a nested context here, alongside cost and refund.
    /// </summary>
    private static string[] contextKeys = new string[] {
       "refund", "cost", "researchItem"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }
    #endregion
  }
}
