using Lib.Core;
using Lib.Core.Data;
using Lib.Engine.Descriptor;

namespace Game.Descriptor.Combat
{
    public class BeamWeaponDesc : Descr
    {
        public string Viewport;
        public string TargetFx;
        public string TargetMissFx;
        public string TriggerFx;
        public float  SpeedStart   = 1000.0f;
        public float  SpeedEnd     = 1000.0f;
        public float  CutSpeed     = 1.0f;    // % of the distance where the beam extent has been reached.
        public float  Smooth       = 0.7f;    // 1.0 = instant beam cut off. 0.0 = disolve instantly. Inbetween provides a less harsh fade.
        public string ChargeFx;
        public int    ChargeUpDuration;
        public float  TargetLinePos = 0.5f;    // 0.5 target will be drawn in middle of segment, 1.0 at end.
        public float  TargetLineLen = 50f;     // The length of the targets segment in y units. If its lower the beam will appear to "accelerate" on fire
        public float  SourceOffset  = 0.0f;    // bias the beams launch position forwards/backwards
        public float  SourceOffsetY = 0.0f;    // bias the beams launch position forwards/backwards

        public ShapeDescr[] Shapes;

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            this.Viewport        = serializer.SerializeString(this.Viewport);
            this.TargetFx        = serializer.SerializeString(this.TargetFx);
            this.TargetMissFx    = serializer.SerializeString(this.TargetMissFx);
            this.TriggerFx       = serializer.SerializeString(this.TriggerFx);
            this.SourceOffset    = serializer.SerializeFloat(this.SourceOffset);
            this.SourceOffsetY    = serializer.SerializeFloat(this.SourceOffsetY);
            this.SpeedStart      = serializer.SerializeFloat(this.SpeedStart);
            this.SpeedEnd        = serializer.SerializeFloat(this.SpeedEnd);
            this.CutSpeed        = serializer.SerializeFloat(this.CutSpeed);
            this.Smooth          = serializer.SerializeFloat(this.Smooth);
            this.ChargeFx        = serializer.SerializeString(this.ChargeFx);
            this.ChargeUpDuration = serializer.SerializeInt(this.ChargeUpDuration);
            this.TargetLinePos   = serializer.SerializeFloat(this.TargetLinePos);
            this.TargetLineLen   = serializer.SerializeFloat(this.TargetLineLen);
            this.Shapes          = serializer.SerializeArrayOfClasses(this.Shapes);
        }

        public override void AfterLoad(string parentUrl)
        {
            base.AfterLoad(parentUrl);
            if (Shapes != null)
            {
                int count = Shapes.Length;
                for (int i = 0; i < count; ++i)
                {
                    Shapes[i].AfterLoad(parentUrl);
                }
            }
        }
    }
}
