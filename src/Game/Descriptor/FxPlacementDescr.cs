/*
 * Describes where and how an fx is placed for a given action state and state, with offset,
 * direction, scale and timing flags. Angle is write-only and is turned into a direction vector.
 * Serialize writes the stored fields, so only the derived direction and AngleSet persist, never
 * the angle itself.
 */
using Lib.Core;
using Lib.Core.Data;
using UnityEngine;

namespace Game.Descriptor
{
    public class FxPlacementDescr
    :   TaldevexObject
    ,   ISerializable
    {
        public string ActionState;
        public string State;
        public string Fx;
        public string Slot;
 
        public float OffsetX;
		public float OffsetY;
		
		public bool AngleSet; // Distinguishes between not set and 0. State angle will get precedence if not set, otherwise scene fx placement angle
		
		// Values used for fx placement scripts, can be used to determine placement direction
		public bool  DynamicScale;
		public float DirX;
		public float DirY;

        public float Scale      = 1.0f;
        public bool  TimeBased  = true;
        public bool  TimeZeroOnHover = false;
        public bool  UseAoESize = false;

        /// <summary>
        /// Takes degrees and keeps only the unit direction, so 90 gives DirX of about 0 and DirY of
        /// 1. Values within 0.01 of zero are ignored entirely, leaving AngleSet false unless an
        /// earlier angle set it.
        /// </summary>
        public float Angle
        {
            set
            {
                if (Mathf.Abs(value) > 0.01f)
                {
                    AngleSet = true;
                    float angleRad = value * Mathf.Deg2Rad;
                    DirX = Mathf.Cos(angleRad);
                    DirY = Mathf.Sin(angleRad);
                }
            }
        }

        /// <summary>
        /// The field sequence here is the stored layout; DynamicScale is serialised after TimeBased
        /// rather than in declaration order.
        /// </summary>
        public void Serialize(ISerializer serializer)
        {
            ActionState     = serializer.SerializeString(ActionState);
            State           = serializer.SerializeString(State);
            Fx              = serializer.SerializeString(Fx);
            Slot            = serializer.SerializeString(Slot);
            OffsetX         = serializer.SerializeFloat(OffsetX);
            OffsetY         = serializer.SerializeFloat(OffsetY);
            AngleSet        = serializer.SerializeBool(AngleSet);
            DirX            = serializer.SerializeFloat(DirX);
            DirY            = serializer.SerializeFloat(DirY);
            Scale           = serializer.SerializeFloat(Scale);
            TimeBased       = serializer.SerializeBool(TimeBased);
            DynamicScale    = serializer.SerializeBool(DynamicScale);
            TimeZeroOnHover = serializer.SerializeBool(TimeZeroOnHover);
            UseAoESize      = serializer.SerializeBool(UseAoESize);
        }
    }
}
