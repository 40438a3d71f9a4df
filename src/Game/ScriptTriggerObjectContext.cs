/*
 * Declares the script trigger game object for the ObjectContext base: seven string keys, two int
 * keys and one nested context key. The float list is empty, and the constructors only forward to
 * the base.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class ScriptTriggerObjectContext : ObjectContext {
    public ScriptTriggerObjectContext() { }

    public ScriptTriggerObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "scriptTrigger-object"; } }

    private static string[] stringKeys = new string[] {
     "breadcrumbContextMenuButton",
     "visualDepends",
     "triggerOnContextMenuClick",
     "contextMenuControllerTypes",
     "triggerOnUIManagerLoad",
     "contextMenuControllerTag",
     "breadcrumbModuleCategory"
    };
    /// <summary>
    /// Both flags are declared as ints, because the four key lists offer no boolean kind.
    /// </summary>
    private static string[] intKeys = new string[] {
     "showBreadcrumbOnModule", "contextMenuIconIgnoresModuleRestriction"
    };
    private static string[] floatKeys = new string[] {
    };
    /// <summary>
    /// type is a nested context, as in LootObjectContext.
    /// </summary>
    private static string[] contextKeys = new string[] {
      "type"
    };
    public override string[] StringKeys { get { return stringKeys; } }
    public override string[] IntKeys { get { return intKeys; } }
    public override string[] FloatKeys { get { return floatKeys; } }
    public override string[] ContextKeys { get { return contextKeys; } }

    #endregion
  }
}
