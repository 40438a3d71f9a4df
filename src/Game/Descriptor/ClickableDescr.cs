/*
 * A visual descriptor subtype that adds no fields; its Serialize only defers to the base.
 */
using Lib.Core.Data;
using Lib.Engine.Descriptor;

namespace Game.Descriptor
{
    public class ClickableDescr : VisualDescr
    {
        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
        }
    }
}
