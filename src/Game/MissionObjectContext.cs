/*
 * Declares the mission game object for the ObjectContext base: a type tag with string and int key
 * lists. The float and context lists are empty. The constructors only forward to the base, and the
 * static lists are shared by all mission instances.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;
using System;

namespace Game {

  public class MissionObjectContext : ObjectContext {
    public MissionObjectContext() { }

    public MissionObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "mission-object"; } }

    private static string[] stringKeys = new string[] {
       "category", "friendlyName", "name", "description", "completedDescription",
       "shortDescription",
       "missionId", "requirements", "requirementDescriptions", "tooltip", "deprecated",
       "depends", "visualDepends", "videoTitle", "ship","missionType"
    };
    /// <summary>
    /// Rads, Ore, Zyn, Void, Amber and Coins are flat ints here. CostContext uses the same names
    /// but also has Time, and missions hold no nested cost context.
    /// </summary>
    private static string[] intKeys = new string[] {
      "hasVideo", "version", "level", "objectorder", "cb", "order",
      "Rads", "Ore", "Zyn", "Void", "Amber", "Coins",
      "showScriptButton", "characterIdx"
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
