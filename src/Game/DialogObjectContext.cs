/*
 * Declares the dialog game object for the ObjectContext base: a type tag, four string keys and a
 * set of int keys. The float and context lists are left empty, and the constructors only forward
 * to the base.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class DialogObjectContext : ObjectContext {
    public DialogObjectContext() { }

    public DialogObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "dialog-object"; } }

    private static string[] stringKeys = new string[] {
       "id", "title", "message", "image"
    };
    /// <summary>
    /// ok, cancel, speedUp, yes and no are declared as ints, not strings.
    /// </summary>
    private static string[] intKeys = new string[] {
      "objectorder", "cb", "ok", "cancel", "speedUp", "yes", "no"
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
