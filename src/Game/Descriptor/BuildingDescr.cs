/*
 * Extends the base object descriptor with shield, visual and slot settings plus a list of fx
 * placements. These are serialised in a fixed sequence after the base fields, and the placements
 * can be searched by action state.
 */
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Math;

namespace Game.Descriptor
{
    public class BuildingDescr : BaseObjectDescr
    {
        public float   ShieldScale = 1.0f;
        public string  SlotDescriptor;
        public float   VisualScale;
        public float   ShieldOffsetY;
        public FxPlacementDescr[] FxPlacements;

        /// <summary>
        /// Base fields come first, then these fields in exactly this sequence. ShieldScale is
        /// serialised after the offsets even though it is declared first, and the sequence must
        /// stay aligned with existing data.
        /// </summary>
        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            this.SlotDescriptor  = serializer.SerializeString(this.SlotDescriptor);
            this.VisualScale     = serializer.SerializeFloat( this.VisualScale);
            this.ShieldOffsetY   = serializer.SerializeFloat( this.ShieldOffsetY);
            this.ShieldScale     = serializer.SerializeFloat( this.ShieldScale);
            this.FxPlacements    = serializer.SerializeArrayOfClasses(this.FxPlacements);
        }
        
        /// <summary>
        /// Matches on ActionState only and returns the first match, or null when the array is
        /// missing or nothing matches.
        /// </summary>
        public FxPlacementDescr GetFxPlacementWithName(string name)
        {
            if (FxPlacements == null)
            {
                return null;
            }
            
            int count = FxPlacements.Length;
            for (int i = 0; i < count; ++i)
            {
                if (FxPlacements[i].ActionState == name)
                {
                    return FxPlacements[i];
                }
            }
            
            return null;
        }
    }
}
