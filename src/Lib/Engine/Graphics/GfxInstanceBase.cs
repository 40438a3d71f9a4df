/*
 * Keeps a mesh's vertex data in CPU-side arrays, grows them on demand and pushes them into the
 * Unity Mesh owned by a GfxPrimitive. Callers set the Use* flags, call ReallocateData with
 * quad-based counts, fill the public arrays, then call UpdateMeshData with the number of indices
 * and vertices they wrote. The Use* flags decide which channels are allocated and uploaded, so
 * they must be set before ReallocateData. Active is mirrored onto the primitive's GameObject and
 * follows whether an atlas texture is cached and whether anything was generated.
 */
using Lib.Core.Math;
using Lib.Core.Profile;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Graphics
{
    /// <summary>
    /// base class for all graphics
    /// </summary>
    public class GfxInstanceBase : Disposable
    {
        /// <summary>
        /// Upper limit for numBones, checked by an assert in ReallocateData.
        /// </summary>
        public const int MaxNumBones = 30;
        private bool mActive = true;              
        public GfxPrimitive Primitive;  
        public bool UseVerticies = true;
        public bool UseTris = true;
        public bool UseUvs = true;
        /// <summary>
        /// Allocated vertex capacity, which can be larger than the number of vertices actually
        /// written.
        /// </summary>
        protected int mNumVerticies;
        public Vector3[] mVertices;
        public Vector3[] mNormals;
        public Vector2[] mUvs;
        public Vector2[] mUvs1;
        public Vector4[] mTangents;
        public Color32[] mColors;
        public BoneWeight[] mBoneWeights;
        public int[] mIndicies;
        
        protected int mNumTriangles;
        /// <summary>
        /// UpdateMeshData resets this to zero when it clears the mesh, so the next non-empty update
        /// uploads the triangles again.
        /// </summary>
        private int mMaxTriIndex = 0; // tricky, we need to keep track of the max genarated triangle index, in order to trigger full SetTriangles
        protected UnityEngine.Transform[] mBones;
        protected Matrix4x4[] mBindPoses;
        public bool UseTangents;        
        public bool UseNormals;
        public bool UseColors;
        public bool UseUVs1;
        public bool UseBoneWeights;
        private Bounds mBounds;
        private Bounds mZeroBounds;
        /// <summary>
        /// If the capacity exceeds a request by more than this, the arrays are rebuilt at the
        /// requested size with no alignment. For example, with this set to 1000, a capacity of 4096
        /// and a request for 2000, 4096 &gt; 3000, so the arrays shrink to 2000. Because capacity
        /// is capped at 65535, the default value never triggers a shrink.
        /// </summary>
        public int MaxVertexMemoryCountOverallocation = 65535; // 65535 is the maximum that allows us to still use 16 bit indices in unity (Graphics/MeshData.h)        
        public UnityEngine.Texture mAtlasTextureCache;
        /// <summary>
        /// When greater than zero, the requested count is passed to MathUtils.AlignTo whenever the
        /// arrays grow; it is not applied when they shrink.
        /// </summary>
        public int VertexMemoryCountAlignment;               
		
        
        /// <summary>
        /// Can currently we used or not.
        /// </summary>
        public bool Active
        {
            get { return mActive; }
            // The GameObject is only touched when the value actually changes; with no Primitive,
            // only the flag is stored.
            set 
            {
                if (value != mActive)
                {
                    mActive = value;
                    if (Primitive != null)
                    {
                        Primitive.GetGameObject.SetActive(mActive);
                    }
                }
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        public GfxInstanceBase()
        {
            // Fixed, very large bounds (extents of 50000 on each axis) are assigned on every
            // upload, so Unity does not recompute bounds from the vertices.
            mBounds = new Bounds(Vector3.zero, new Vector3(100000, 100000, 100000));
            // Empty bounds used after the mesh has been cleared.
            mZeroBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Reallocates the data for the given number of triangles and vertices.
        /// </summary>
        /// <param name="numTris"></param>
        /// <param name="numVerts"></param>
        public void ReallocateData(int numTris, int numVerts, int numBones = 0, bool exactAllocate = false)
        {
            // Without exactAllocate, counts must follow the quad layout of 4 vertices per 2
            // triangles; for example, 400 vertices and 200 triangles pass. Integer division is
            // used.
            DebugUtils.Assert(exactAllocate || numVerts / 4 == numTris / 2);

            // do we need to reallocate or can we use the existing allocations
            bool overAllocated = mNumVerticies > numVerts + MaxVertexMemoryCountOverallocation;

            // When no reallocation is needed, the existing arrays, their old contents and
            // mNumTriangles are all kept.
            if (mNumVerticies < numVerts || overAllocated)
            {   // allocate in steps of 'step sized' chunks, e.g. step == 64 (so we avoid reallocating all the time
                if (VertexMemoryCountAlignment > 0 && !overAllocated)
                {
                    numVerts = MathUtils.AlignTo(numVerts, VertexMemoryCountAlignment);
                }

                // The cap is applied after alignment, so capacity never goes past 65535 and the
                // index count below is derived from the capped value.
                if (numVerts > 65535)
                {
                    numVerts = 65535;    // limit reached
                }

                // A channel whose flag is off keeps its previous array, which may be null.
                if (UseVerticies)
                {
                    mVertices = new Vector3[numVerts];
                }
                if (UseUvs)
                {
                    mUvs = new Vector2[numVerts];
                }
                if (UseTangents)
                {
                    mTangents = new Vector4[numVerts];
                }
                if (UseNormals)
                {
                    mNormals = new Vector3[numVerts];
                }
                if (UseColors)
                {
                    mColors = new Color32[numVerts];
                }
                if (UseUVs1)
                {
                    mUvs1 = new Vector2[numVerts];
                }
                if (UseBoneWeights)
                {
                    mBoneWeights = new BoneWeight[numVerts];
                }
                mNumVerticies = numVerts;

                // Outside exact mode, the triangle count is recomputed from the capacity: 256
                // vertices give numTris 384 and an index array of 1152 entries. In exact mode the
                // caller's count is kept. GenerateMeshData passes 2 per element, which gives the 6
                // index slots each quad needs.
                if (!exactAllocate)
                {
                    numTris = numVerts / 4 * 6;
                }                
                mNumTriangles = numTris;
                mIndicies = new int[numTris * 3];
            }

            // Bone arrays are handled even when the vertex arrays are reused; they only grow, once
            // they are shorter than numBones.
            if(UseBoneWeights)            
            {
                if (mBones == null || mBones.Length < numBones)
                {
                    DebugUtils.Assert(numBones <= MaxNumBones);
                    mBones = new Transform[numBones];
                    mBindPoses = new Matrix4x4[numBones];
                }
            }
        }

        /// <summary>
        /// Pushes bind poses and bones into a skinned renderer and makes the instance visible. This
        /// needs a Primitive created with the SkinnedMesh renderer type. With zero bones, only
        /// visibility is set, to keepActive.
        /// </summary>
        protected void UpdateBoneData(int numBones, bool keepActive = false)
        {
            if (UseBoneWeights)
            {
                if (numBones > 0)
                {
                    Primitive.Mesh.bindposes = mBindPoses;
                    Primitive.SkinnedRenderer.bones = mBones;
                    Primitive.SkinnedRenderer.sharedMesh = Primitive.Mesh;
                    Active = true;                     
                }
                else
                {
                    Active = keepActive;
                }
            }
        }

        public void OnTextureUpdate()
        {
            // The instance stays hidden until an atlas texture has been cached.
            Active = mAtlasTextureCache != null;
        }

        /// <summary>
        /// A single sample is shared by all instances and is created through the PerformanceManager
        /// singleton when the class is first used.
        /// </summary>
        private static PerformanceSample mPerformanceSample = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("UpdateMeshData", null);
        /// <summary>
        /// Updates the mesh data.
        /// </summary>
        /// <param name="triIndex"></param>
        /// <param name="vertIndex"></param>
        public void UpdateMeshData(int triIndex, int vertIndex, Mesh mesh = null)
        {
            mPerformanceSample.Start();

            if (mesh == null)
            {
                mesh = Primitive.Mesh;
            }

            if (triIndex > 0)
            {
                Active = mAtlasTextureCache != null;

                var vertices = mVertices;
                // Vertex slots past vertIndex are parked far off-screen. Indices kept from an
                // earlier, larger upload can still point at them.
                for (int t = vertIndex; t < vertices.Length; t++)
                {
                    vertices[t].Set(float.MaxValue, float.MaxValue, float.MinValue);    // move nonused parts far away (to preseve the Z buffer)
                }

                if (UseVerticies)
                {
                    mesh.vertices = mVertices;
                }
                if (UseUvs)
                {
                    mesh.uv = mUvs;
                }
                if (UseTangents)
                {
                    mesh.tangents = mTangents;
                }
                if (UseNormals)
                {
                    mesh.normals = mNormals;
                }
                if (UseColors)
                {
                    mesh.colors32 = mColors;
                }
                if (UseUVs1)
                {
                    mesh.uv1 = mUvs1;
                }
                if (UseBoneWeights)
                {
                    mesh.boneWeights = mBoneWeights;
                }
                // Triangles are uploaded only when more indices are written than at any earlier
                // upload since the last clear. Smaller updates reuse the uploaded index buffer,
                // and the parked vertices keep the stale quads out of view.
                if (triIndex > mMaxTriIndex)
                {                  
                    mMaxTriIndex = triIndex;
                    mesh.triangles = mIndicies; // calls the most heavy triangle method
                }

                mesh.bounds = mBounds;
            }
            else
            {
                // The mesh is cleared, so the next non-empty update has to set the triangles
                // again.
                mMaxTriIndex = 0;
                mesh.Clear();
                mesh.bounds = mZeroBounds;
                Active = false;
            }

            mPerformanceSample.Stop();
        }
        
        public override void Dispose()
        {
            // The texture reference is dropped and the primitive is disposed through SafeDispose
            // before base disposal.
            mAtlasTextureCache = null;
            SafeDispose(ref Primitive);
            base.Dispose();
        }

        /// <summary>
        /// renderer layer for culling
        /// </summary>
        /// <param name="layer"></param>
        public void SetCullingLayer(int layer)
        {
            Primitive.CullingLayer = layer;
        }        

        /// <summary>
        /// update instance (render queue of the material)
        /// </summary>
        public void Update(int renderOrderId, int count)
        {
            // Only the material's render queue is changed; count is not used. With no material,
            // nothing happens.
            if (Primitive.Material != null)
            {
                Primitive.Material.renderQueue = renderOrderId;
            }
        }

    }
}
