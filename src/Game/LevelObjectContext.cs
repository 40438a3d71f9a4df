/*
 * Declares the level game object for the ObjectContext base: a type tag and four int keys. The
 * string, float and context lists are empty arrays, and the constructors only forward to the base.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class LevelObjectContext : ObjectContext {
    public LevelObjectContext() { }

    public LevelObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "level-object"; } }

    private static string[] stringKeys = new string[] {
    };
    private static string[] intKeys = new string[] {
      "level", "attackThreshold", "moreMedalsAttackThreshold", "xp"
    };
    private static string[] floatKeys = new string[] {
    };
    private static string[] contextKeys = new string[] {
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }
    #endregion
  }
}
