using System;
using Lib.Core.Utils;
using Lib.Core.Math;
using UnityEngine;

namespace Lib.Engine.Graphics.Fx
{
  /// <summary>
  /// Fx trail atlas gfx instance
  /// </summary>
  public class FxTrailAtlasInstance : GfxInstanceBase
  {
    /// <summary>
    /// Three frozen batches, with the quad buffers growing in steps of 200 quads.
    /// </summary>
    private enum Constants
    {
      // Number of static batches
      MaxNumStaticBatches = 3,
      InternalQuadAllocationCount = 200,
    }

    // Maximum time before trail is swapped out of buffer.
    public const float MaxLifeTime = 1.5f;

    // Time at which the buffer is swapped internally.
    const float BufferSwapTime = 0.5f;

    protected GfxTextureAtlas mTextureAtlas;

    private float mTimeToSwap = BufferSwapTime;

    /// <summary>
    /// Ring of snapshots. Every 0.5 s the live quads are copied into the next batch, so each batch
    /// is overwritten after 3 × 0.5 = 1.5 s, which equals MaxLifeTime.
    /// </summary>
    GfxInstanceBase[] Batches;
    int CurrentBatchIndex;

    float mCurrentTime;

    Vector3 mViewDir = Vector3.zero;

    /// <summary>
    /// Incremented on every swap. Trails compare it to detect that their quad index is stale.
    /// </summary>
    public int BufferSwapIndex = 1;

    public Vector3[] mInternalVertices;
    public Vector2[] mInternalData0;
    public Vector4[] mInternalData1;
    public int[] mInternalIndicies;

    int NumQuadsAllocated;

    int InternalQuadCount;

    public FxTrailAtlasInstance(GfxTextureAtlas atlas, GfxViewport vp, Gfx.AlphaBlend ab, GameObject gaRoot, Camera camera)
    {
      UseTangents = true;
      mCurrentTime = TimeManager.GetGameTimeSeconds();

      mTextureAtlas = atlas;

      // Initialize the primitive
      Primitive = new GfxPrimitive(vp.Name + " # FxTrail " + atlas.Name, true, gaRoot,GfxPrimitive.RendererType.Mesh);

      // Assign a use a clone of the material template.
      Material lMaterial = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/FxTrail"));
      DebugUtils.Assert(lMaterial != null);
      Gfx.SetMaterialAlphaBlendMode(lMaterial, Gfx.AlphaBlend.Add);
      Texture atex = atlas.AtlasBase.Texture;
      lMaterial.SetTexture("_MainTex", atex);
      Primitive.Material = lMaterial;
      mAtlasTextureCache = atex;

      // Captured once from the constructor's camera. Later camera rotation does not change it.
      mViewDir = -camera.transform.forward.normalized;

      GameObject go = Primitive.GetGameObject;

      // Initialize the batch instances
      Batches = new GfxInstanceBase[(int)Constants.MaxNumStaticBatches];
      for (int lt = 0; lt < (int)Constants.MaxNumStaticBatches; lt++)
      {
        // Every batch is created with the same material object as the primitive.
        Batches[lt] = new GfxInstanceBase()
        {
          UseTangents = true,
          Primitive = new GfxPrimitive(" Batch " + lt, true, go,GfxPrimitive.RendererType.Mesh){Material = lMaterial, CullingLayer = vp.CullingLayer,},
        };
      }

      // Allocate the buffers with an initial count.
      ReallocateBuffers((int)Constants.InternalQuadAllocationCount);
    }

    public GfxTextureAtlas TextureAtlas
    {
      get
      {
        return mTextureAtlas;
      }
    }


    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    public override void Dispose()
    {
      if (mTextureAtlas != null) mTextureAtlas.Unload();
      mTextureAtlas = null;

      // Dispose of static instances
      for (int lId = 0; lId < (int)Constants.MaxNumStaticBatches; lId++)
      {
        Batches[lId].Dispose();
      }
      Batches = null;
      base.Dispose();
    }

    /// <summary>
    /// Allocate buffers to store the data into
    /// </summary>
    /// <param name="count"></param>
    private void ReallocateBuffers(int count)
    {
      // Keep a copy
      Vector3[] tmpVertices = mInternalVertices;
      Vector2[] tmpData0 = mInternalData0;
      Vector4[] tmpData1 = mInternalData1;

      // Reallocate the buffers
      mInternalVertices = new Vector3[count * 4];
      mInternalData0 = new Vector2[count * 4];
      mInternalData1 = new Vector4[count * 4];
      mInternalIndicies = new int[count * 6];

      // Only live quads are copied. On the first call, the old arrays are null and the count is
      // zero.
      if (InternalQuadCount > 0)
      {
        int numItemsToCopy = InternalQuadCount * 4;
        Array.Copy(tmpVertices, mInternalVertices, numItemsToCopy);
        Array.Copy(tmpData0, mInternalData0, numItemsToCopy);
        Array.Copy(tmpData1, mInternalData1, numItemsToCopy);
      }

      //
      // Setup the indicies.
      //
      int posId0 = 0;
      int posId1 = 1;
      int posId2 = 2;
      int posId3 = 3;
      int indexId = 0;

      // Quad i uses vertices 4i..4i+3. For example, 200 quads need 800 vertices and 1200 indices.
      for (int i = 0; i < count; ++i)
      {
        // 0,1,2 and 1,3,2 triangles
        mInternalIndicies[indexId] = posId0;
        mInternalIndicies[indexId + 1] = posId1;
        mInternalIndicies[indexId + 2] = posId2;
        mInternalIndicies[indexId + 3] = posId1;
        mInternalIndicies[indexId + 4] = posId3;
        mInternalIndicies[indexId + 5] = posId2;
        posId0 += 4;
        posId1 += 4;
        posId2 += 4;
        posId3 += 4;
        indexId += 6;
      }

      // Assign static buffers
      for (int lId = 0; lId < (int)Constants.MaxNumStaticBatches; lId++)
      {
        // The batches are pointed at the new internal arrays.
        Batches[lId].mVertices = mInternalVertices;
        Batches[lId].mUvs = mInternalData0;
        Batches[lId].mTangents = mInternalData1;
        Batches[lId].mIndicies = mInternalIndicies;
      }

      // Keep no. allocated
      NumQuadsAllocated = count;
    }

    /// <summary>
    /// Allocates the quadruple array and returns the index to it.
    /// </summary>
    /// <param name="initPos"></param>
    /// <param name="initTangent"></param>
    /// <param name="width"></param>
    public int AllocQuad(Vector3 initPos, Vector3 initDir, float width, float intensity, Vector4 uvDataLeft, Vector4 uvDataRight)
    {
      // Ensure there is enough memory
      if (InternalQuadCount >= NumQuadsAllocated)
        ReallocateBuffers(NumQuadsAllocated + (int)Constants.InternalQuadAllocationCount);

      // The index stays valid only until the next buffer swap resets the count.
      int lQuadId = InternalQuadCount++;
      int lVertId = lQuadId * 4;

      // Offset perpendicular to both the direction and the view, with length width. Vertices 0/1
      // form the trailing edge, and SetQuad writes 2/3.
      Vector3 tan = Vector3.Cross(initDir, mViewDir).normalized * width;

      mInternalVertices[lVertId] = initPos + tan;
      mInternalVertices[lVertId + 1] = initPos - tan;

      mInternalData0[lVertId].Set(mCurrentTime, intensity);
      mInternalData0[lVertId + 1].Set(mCurrentTime, intensity);

      // UV data for all four vertices is set only here. SetQuad updates only positions and
      // time/intensity.
      mInternalData1[lVertId] = uvDataLeft;
      mInternalData1[lVertId + 1] = uvDataRight;

      mInternalData1[lVertId + 2] = uvDataLeft;
      mInternalData1[lVertId + 3] = uvDataRight;

      return lQuadId;
    }

    /// <summary>
    /// Sets the quad based on the intensity.
    /// </summary>
    public void SetQuad(int index, Vector3 pos, Vector3 dir, float width, float intensity)
    {
      int lVertId = index * 4;
      Vector3 tan = Vector3.Cross(dir, mViewDir).normalized * width;
      mInternalVertices[lVertId + 2] = pos + tan;
      mInternalVertices[lVertId + 3] = pos - tan;

      mInternalData0[lVertId + 2].Set(mCurrentTime, intensity);
      mInternalData0[lVertId + 3].Set(mCurrentTime, intensity);
    }

    /// <summary>
    /// Copies the internal data to the instance.
    /// </summary>
    private void CopyDataToInstance(GfxInstanceBase instance, int numQuads)
    {
      // Copy the internal data to the batch
      if (numQuads > 0)
      {
        // 2 tris make a quad
        int numTris = numQuads * 2;
        // 4 verts make a quad
        int numVerts = numTris * 2;

        // Re-allocate the data
        instance.ReallocateData(numTris, numVerts, 0, false);

        Array.Copy(mInternalVertices, instance.mVertices, numVerts);
        Array.Copy(mInternalData0, instance.mUvs, numVerts);
        Array.Copy(mInternalData1, instance.mTangents, numVerts);

        Array.Copy(mInternalIndicies, instance.mIndicies, numTris*3);
      }

      // Runs even with zero quads so the mesh is emptied.
      instance.UpdateMeshData(numQuads * 6, numQuads * 4, null);
    }

    private void AssignTexture(Texture tex)
    {
      // Assign the material properties.
      Primitive.Material.SetTexture("_MainTex", tex);
      for (int lt = 0; lt < (int)Constants.MaxNumStaticBatches; lt++)
      {
        Batches[lt].Primitive.Material.SetTexture("_MainTex", tex);
      }
    }

    private void AssignTime()
    {
      // Assign the material properties.
      Primitive.Material.SetFloat("_CurrentTime", mCurrentTime);
      for (int lt = 0; lt < (int)Constants.MaxNumStaticBatches; lt++)
      {
        Batches[lt].Primitive.Material.SetFloat("_CurrentTime", mCurrentTime);
      }
    }


    /// <summary>
    /// Renders the trail quads and rotates the static batches.
    /// </summary>
    public void Render(GfxRenderAction ra, int renderOrderId)
    {
      mCurrentTime = TimeManager.GetGameTimeSeconds();
      AssignTime();

      //
      // Handle buffer swapping
      //

      mTimeToSwap -= TimeManager.GetDtScaled();
      // Swaps every 0.5 s of scaled time.
      if (mTimeToSwap <= 0)
      {
        mTimeToSwap = BufferSwapTime;

        CurrentBatchIndex += 1;
        if (CurrentBatchIndex >= (int)Constants.MaxNumStaticBatches)
          CurrentBatchIndex = 0;

        // The live quads are snapshot into the oldest batch, then the live count restarts at zero.
        CopyDataToInstance(Batches[CurrentBatchIndex], InternalQuadCount);
        Batches[CurrentBatchIndex].Active = Active;

        BufferSwapIndex++;
        InternalQuadCount = 0;
      }

      //
      // Reload this frames texture and rebind it if neccessary
      //
      Texture lTexture = mTextureAtlas.AtlasBase.Texture;
      if (mAtlasTextureCache != lTexture)
      {
        mAtlasTextureCache = lTexture;
        AssignTexture(lTexture);
        OnTextureUpdate();
      }

      // Copy the data to a static instance for rendering.
      CopyDataToInstance(this, InternalQuadCount);
      Active = true;
      Update(renderOrderId, InternalQuadCount);
      // Counts this instance plus its three batches.
      Gfx.RenderCallCount += 4;
      for (int lt = 0; lt < (int)Constants.MaxNumStaticBatches; lt++)
      {
        // Batches draw in the same render queue as the live quads.
        Batches[lt].Primitive.Material.renderQueue = renderOrderId;
      }

    }

  } // eof class FxTrailAtlasInstance
} // eof Lib.Engine.Graphics.Fx.FxTrailAtlasInstance
