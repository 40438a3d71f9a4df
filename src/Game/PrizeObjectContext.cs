/*
 * Declares the prize game object for the ObjectContext base: two string keys, four int keys and
 * one nested context key. The float list is empty.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class PrizeObjectContext : ObjectContext {
    public PrizeObjectContext() { }

    public PrizeObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "prize-object"; } }

    private static string[] stringKeys = new string[] {
     "tag", "shipTemplate"
    };
    /// <summary>
    /// cost is a plain int here, while the component, hull, module and weapon types hold cost as a
    /// nested context.
    /// </summary>
    private static string[] intKeys = new string[] {
      "index", "order", "maxClaim",
      "cost"
    };
    private static string[] floatKeys = new string[] {
    };
    private static string[] contextKeys = new string[] {
      "instanceType"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }

    #endregion
  }
}
