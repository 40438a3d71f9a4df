/*
 * Declares the hull game object for the ObjectContext base: a type tag and static lists that sort
 * its property names by value kind. Its int list is long and mixes speeds, ranges, slot counts and
 * size fields. The constructors only forward to the base, and every hull instance shares the
 * static lists.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game {
  public class HullObjectContext : ObjectContext {
    public HullObjectContext() { }

    public HullObjectContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "hull-object"; } }

    /// <summary>
    /// slots is a string here, while numSlots and the per-kind slot counts such as turretslots are
    /// ints.
    /// </summary>
    private static string[] stringKeys = new string[] {
      "name", "tag", "type", "friendlyName", "race", "filter",
      "rootPath", "dependsOn", "descriptor",
      "techType", "category",
      "description", "shortDescription", "slots",
      "damageThreshold",
      "metadescriptor", "aiMode", "blueprintType",
      "sizeCategory", "turretArc",
      "iconAtlas", "iconSprite", "blueprinticonSprite", "miniIconSprite", "stats", "hullCategory",
      "keyStats", "commonStats"
    };
    private static string[] intKeys = new string[] {
       "level", "objectorder",
       "mass", "cb", "max",
       "cur", "rarity",
       "health",  "speed", "turnSpeed",
       "mapSpeed", "maxMass", "cargo_capacity", "scannerBattleRange",
       "scannerMetaRange", "sectorSpeed", "numSlots", "turret", "broadside",
       "forward", "hangar", "hidden",
       "crewSize", "length", "collisionHeight", "shieldRadius", "accel", "turretslots","armorslots","shieldslots","specialslots", "xp", "hangarslots"
    };
    /// <summary>
    /// sidespeed and rearspeed are floats while speed, turnSpeed and accel are ints, so the
    /// movement values are split across two lists.
    /// </summary>
    private static string[] floatKeys = new string[] {
       "sidespeed", "rearspeed", "turretRangeModifier",
       "collisionRadius"
    };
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
