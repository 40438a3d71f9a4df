/*
 * Describes a mesh atlas with a viewport name, which Serialize writes after the base atlas fields.
 */
#region

using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Graphics;

#endregion

namespace Lib.Engine.Descriptor {
    public class MeshDescr : AtlasBaseDescr {
        public string Viewport;

        /// <summary>
        /// Calling this base version trips the debug assertion and returns null.
        /// </summary>
        public virtual GfxMeshAtlasInstance CreateMeshInstance() {
            DebugUtils.Assert(false);
            return null;
        }

        public override void Serialize(ISerializer serializer) {
            base.Serialize(serializer);
            Viewport = serializer.SerializeString(Viewport);
        }

        protected void ProcessCreatedMesh(GfxMeshAtlasInstance mesh) { }
    }
}
