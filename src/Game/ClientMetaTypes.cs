/*
 * Plain value bundles of the settings passed to the combat and meta game modes when they start;
 * they only hold data and do no checking of their own.
 */
using Game.Controllers;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// Flags and identifiers for starting a battle; because it is a struct, each assignment copies
    /// every field.
    /// </summary>
    public struct CombatInitParams {
        public bool IsTutorial { get; set; }
        public string BattleId { get; set; }
        public string BattleUID { get; set; }
        public string BattleLocClientCoords { get; set; }
        public bool IsSpectator { get; set; }
        public bool IsBaseCombat { get; set; }
        public bool ReturnToBase { get; set; }
        public bool IsClientBase { get; set; }
    }

    public struct MetaInitParams
    {
        public int MapId { get; set; }
        public string ShowBattleLog { get; set; }

        public string BattleId { get; set; }
        public MetaConnectionHandle PrimaryConnection { get; set; }
        public MetaConnectionHandle SecondaryConnection { get; set; }
        
        public string ViewFleetId { get; set; }
        public UnityEngine.Vector2 ViewPosition { get; set; }
        public bool PosInUserCoords { get; set; }
        public int ViewPreviousDestination { get; set; }
    }
}
