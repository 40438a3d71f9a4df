/*
 * Supplies IntContext with seven int keys, so each named instance reserves seven slots in the
 * shared int pool.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game {
  public class CostContext : IntContext {
    public CostContext() { }

    public CostContext(string n)
      : base(n) {
    }

    #region Functions

    public override string ObjectType { get { return "cost-context"; } }

    /// <summary>
    /// Each name's position is its offset into the instance's reserved slots, so the order of this
    /// list matters.
    /// </summary>
    private static string[] intKeys = new string[] {
       "Rads", "Ore", "Zyn", "Void", "Amber", "Time", "Coins"
    };
    public override string[] IntKeys { get { return intKeys; } }
    #endregion
  }
}
