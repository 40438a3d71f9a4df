/*
 * Holds slot layout data as a set of global entries plus a sequence of numbered frames. Each frame
 * lists named slots, and each slot has a position and a visibility. Every nested struct implements
 * ISerializable. Serialize writes the base descriptor, then GlobalData, then Frames.
 */
using Lib.Core.Data;
using Lib.Engine.Descriptor;


namespace Game.Descriptor.Combat
{
    public class SlotDescr : Descr
    {
        /// <summary>
        /// One named point in a frame; Position is serialised through its Val member and the result
        /// is written back there.
        /// </summary>
        public struct Slot : ISerializable
        {
            public string Name;
            public Vector2 Position;
            public float Visibility;
            
            public void Serialize(ISerializer serializer)
            {
                Name       = serializer.SerializeString(Name);
                Position.Val     = serializer.SerializeVec2(Position.Val);
                Visibility = serializer.SerializeFloat(Visibility);
            }
        }
        
        /// <summary>
        /// A frame's Number is an unsigned value serialised before its slots array.
        /// </summary>
        public struct Frame : ISerializable
        {
            public uint Number;
            public Slot[] Slots;
            
            public void Serialize(ISerializer serializer)
            {
                Number = serializer.SerializeUInt(Number);
                Slots  = serializer.SerializeArrayOfStructs(Slots);
            }
        }
        
        /// <summary>
        /// A global entry with an fx name, a rotation offset and a threshold, serialised in
        /// declaration order.
        /// </summary>
        public struct Global : ISerializable
        {
            public string Name;
            public string Fx;
            public float  RotOffset;
            public float  Threshold;
            
            public void Serialize(ISerializer serializer)
            {
                Name      = serializer.SerializeString(Name);
                Fx        = serializer.SerializeString(Fx);
                RotOffset = serializer.SerializeFloat(RotOffset);
                Threshold = serializer.SerializeFloat(Threshold);
            }
        }
        
        public Global[] GlobalData;
        public Frame[]  Frames;
        
        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            // GlobalData comes before Frames in the serialised sequence, and swapping them would
            // misalign existing data.
            this.GlobalData = serializer.SerializeArrayOfStructs(this.GlobalData);
            this.Frames     = serializer.SerializeArrayOfStructs(this.Frames);
        }
    }
}
