/*
 * Declares the resource game object for the ObjectContext base: a type tag and lists of string,
 * int and float keys. The context list is empty. The constructors only forward to the base.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class ResourceObjectContext : ObjectContext {
    public ResourceObjectContext() { }

    public ResourceObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "resource-object"; } }

    /// <summary>
    /// upgradesTo and upgradeStats are strings here, not nested contexts as in the module types.
    /// </summary>
    private static string[] stringKeys = new string[] {
       "name", "tag", "type", "rootPath", "friendlyName", "dependsOn",
       "upgradesTo", "description", "descriptor", "rotateddescriptor",
       "stats", "upgradeStats"
    };
    private static string[] intKeys = new string[] {
      "startingAmount", "level",
      "cb", "max",
      "cur", "objectorder", "xp", "discountAmount"
    };
    /// <summary>
    /// health, maxFleetMass and maxMass are floats here but ints in the module and weapon types.
    /// </summary>
    private static string[] floatKeys = new string[] {
      "initialDivisor", "finalDivisor", "powerTerm", "health", "maxFleetMass", "maxMass"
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
