/*
 * Mesh instance tied to a texture atlas and a viewport. When a descriptor is given, the
 * constructor resolves both through the Gfx singleton, takes its name from the atlas and creates a
 * Mesh-type GfxPrimitive under the viewport's debugging GameObject. Render only sets the material
 * render queue; subclasses override it to do more.
 */
using Lib.Core.Utils;
using Lib.Engine.Descriptor;

namespace Lib.Engine.Graphics
{
    /// <summary>
    /// A mesh object that has a texture atlas attached
    /// </summary>
    public class GfxMeshAtlasInstance : GfxInstanceBase
    {        
        private string mName;
        protected GfxTextureAtlas mTextureAtlas;
        public GfxViewport mViewport;
   
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="descr"></param>
        /// <param name="vp"></param>
        public GfxMeshAtlasInstance(MeshDescr descr, GfxViewport vp = null, string name = "")
        {
            mName = name;
            mViewport = vp;
            // A descriptor overrides both vp and name. With a null descriptor, a viewport has to
            // be passed in.
            if (descr != null)
            {                
                mTextureAtlas = Singleton<Gfx>.Inst.GetTextureAtlas(descr.Url, descr);
                DebugUtils.Assert(mTextureAtlas != null);
                mViewport = Singleton<Gfx>.Inst.GetViewport(descr.Viewport);
                mName = mTextureAtlas.Name;
            }
            
            DebugUtils.Assert(mViewport != null);
           
            // The primitive is named "<viewport name> # <instance name>".
            Primitive = new GfxPrimitive(mViewport.Name + " # " + mName, false, mViewport.RenderAction.DebuggingGameObject, GfxPrimitive.RendererType.Mesh);
        }

        public GfxTextureAtlas TextureAtlas
        {
            get { return mTextureAtlas; }
        }
        
        public override void Dispose()
        {
            // References are dropped before base disposal destroys the primitive.
            mViewport = null;
            mTextureAtlas = null;
            base.Dispose();
        }
		
        /// <summary>
        /// Render the mesh
        /// </summary>
        /// <param name="ra"></param>
        /// <param name="renderOrderId"></param>
        public virtual void Render(GfxRenderAction ra, int renderOrderId)
        {
            Update(renderOrderId, 1);
        }
        
    }
}
