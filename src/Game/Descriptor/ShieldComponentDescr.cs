/*
 * A descriptor for a shield component with a gradient duration and a shield type, serialised after
 * the base fields with GradientDur first.
 */
using Lib.Core.Data;
using Lib.Engine.Descriptor;

namespace Game.Descriptor
{
    public class ShieldComponentDescr : Descr
    {
        public float GradientDur;
        public string ShieldType;

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            GradientDur = serializer.SerializeFloat(GradientDur);
            ShieldType = serializer.SerializeString(ShieldType);
        }
    }
}
