/*
 * Describes a scrolling mesh by UV scale, UV offset and scroll speed. These are passed through the
 * serializer after the base descriptor fields, each value passed in and the result assigned back.
 */
using Lib.Core.Data;

namespace Lib.Engine.Descriptor
{
	// Dynamic mesh descriptors
	public class DynamicMeshDescr : Descr
	{
        public Vector2  UVScale;
        public Vector2  UVOffset;
        private float   ScrollSpeed;

        public DynamicMeshDescr() { }

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);

            UVScale.Val = serializer.SerializeVec2(UVScale.Val);
            UVOffset.Val = serializer.SerializeVec2(UVOffset.Val);
            ScrollSpeed = serializer.SerializeFloat(ScrollSpeed);
        }
	}
}
