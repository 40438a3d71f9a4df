using System;
using System.Linq;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Core.Math;
using UnityEngine;
using Lib.Engine.Descriptor;

namespace Lib.Engine.Graphics.Fx
{
  /// <summary>
  /// Fx Sprite Atlas GfxInstance.
  /// </summary>
  public class FxSpriteAtlasInstance : GfxInstanceBase 
  {
    /// <summary>
    /// Disables the rendering of these items
    /// </summary>
    public static bool Disabled = false;

    /// <summary>
    /// The atlas whose texture is bound to the material and checked each frame for a change.
    /// </summary>
    protected GfxTextureAtlas mTextureAtlas;

    /// <summary>
    /// Sprites to render on the next Render call. Always one of mSprites0 or mSprites1.
    /// </summary>
    protected List<FxSprite> mSprites;

    /// <summary>
    /// Collects the sprites that survive a Render call. Always the other list of the pair, then
    /// swapped in as mSprites.
    /// </summary>
    protected List<FxSprite> mSpritesNext;

    protected List<FxSprite> mSprites0;
    protected List<FxSprite> mSprites1;

    public static bool DisabledChanged = false;

    /// <summary>
    /// Instantiates a new instance of <see cref="FxSpriteAtlasInstance" />.
    /// </summary>
    /// <param name="gaRoot">Pass the root object that will be the primitive parent.</param>
    public FxSpriteAtlasInstance(GfxTextureAtlas atlas, GfxViewport vp, Gfx.AlphaBlend ab, GameObject gaRoot)
    {
      // 16 * 4 = 64; the 4 matches the four vertices written per sprite quad.
      VertexMemoryCountAlignment = 16 * 4;

      mTextureAtlas = atlas;

      // Initialize the primitive
      Primitive = new GfxPrimitive(vp.Name + " # FxSprite " + atlas.Name, true, gaRoot, GfxPrimitive.RendererType.Mesh);

      // Assign a use a clone of the material template.
      Material lMaterial = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/Fx"));
      DebugUtils.Assert(lMaterial != null);
      Gfx.SetMaterialAlphaBlendMode(lMaterial, ab);
      Gfx.SetMaterialZTest(lMaterial, vp.RenderProperties.FxDepthCompare);
      
      Texture atex = atlas.AtlasBase.Texture;
      lMaterial.SetTexture("_MainTex", atex);
      Primitive.Material = lMaterial;
      // Remembers the bound texture so Render only rebinds when the atlas hands back a different
      // texture object.
      mAtlasTextureCache = atex;

      // Only the generic atlas is cached
      mTextureAtlas.Cached = mTextureAtlas.AtlasBase.Url.Contains("generic");

      // Tangents carry the corner offset and size, normals carry direction x/y and position z, and
      // colors carry the keyframe color.
      UseTangents = true;
      UseNormals = true;
      UseColors = true;

      mSprites0 = new List<FxSprite>();
      mSprites1 = new List<FxSprite>();
      mSprites = mSprites0;
      mSpritesNext = mSprites1;
      
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    public override void Dispose()
    {
      if (mTextureAtlas != null) mTextureAtlas.Unload();
      mTextureAtlas = null;

      mSprites = null;
      mSpritesNext = null; 
      mSprites0 = null;
      mSprites1 = null;
      base.Dispose();
    }

    /// <summary>
    /// Adds the sprite to the sprite list
    /// </summary>
    /// <param name="sprite"></param>
    public void AddSprite(FxSprite sprite)
    {
      // Sprites added after a Render call land in that call's survivor list and are drawn on the
      // following call.
      mSprites.Add(sprite);
    }

    /// <summary>
    /// Renders the sprites into the mesh.
    /// </summary>
    public void Render(GfxRenderAction ra, int renderOrderId)
    {
      // Determine the number of sprites and ensure that there are no more than 16383.
      int tmpNumSprites = mSprites.Count(); // 16384 sprites will fit inside a mesh...but 5461 will fit inside a mesh with 65535 verts

      // Each drawn sprite moves these four ids up by 4 and indexId up by 6. After the loop, posId0
      // is the vertex count and indexId the index count.
      int posId0 = 0;
      int posId1 = 1;
      int posId2 = 2;
      int posId3 = 3;
      int indexId = 0;

      if (tmpNumSprites > 0)
      {
        // Sprites past this cap are neither drawn nor copied into mSpritesNext, so they are
        // discarded when the lists swap.
        if (tmpNumSprites > 16383)
          tmpNumSprites = 16383;

        int numSpritesInMeshBatch = 0;
        // Iterate through and determine the number of points we will render.
        for (int sn = 0; sn < tmpNumSprites; sn++)
        {
          // Dead sprites with a visible object are counted too, so the buffer size is an upper
          // bound. The counts actually written go to UpdateMeshData.
          if (mSprites[sn].FxObject.InViewFrustum)
            numSpritesInMeshBatch++;
        }


        //
        // Reload this frames texture and rebind it if neccessary
        //

        Texture lTexture =  mTextureAtlas.AtlasBase.Texture;
        // Rebinds only when the atlas returns a different texture object than the one last bound.
        if (mAtlasTextureCache != lTexture)
        {
          mAtlasTextureCache = lTexture;
          Primitive.Material.SetTexture("_MainTex", lTexture);
          OnTextureUpdate();
        }


        // Two triangles and four vertices per sprite. For example, 10 visible sprites give 20 and
        // 40.
        int numQuadVerts = numSpritesInMeshBatch * 2;

        // Read once so every sprite in this pass ages against the same time.
        float tmpTime = FxManager.Time;

        int numInits = numQuadVerts * 2;

        // Re-allocate the shared data objects if neccesary.
        ReallocateData(numQuadVerts, numInits, 0, false);

        // Performance measuring
        ra.mPerformanceFxMath.Start();
        //Update sprites

        for (int sn = 0; sn < tmpNumSprites; sn++)
        {
          FxSprite sprite = mSprites[sn];
          FxObject fxObject = sprite.FxObject;

          float angle = 0;
          float width = 0;
          float height = 0;

          float textureU0 = 0;
          float textureV0 = 0;
          float textureU1 = 0;
          float textureV1 = 0;

          float posx = 0;
          float posy = 0;

          float normalx = 0;
          float normaly = 0;
          float normalz = 0;
          Color32 color = Color32Utils.Black;

          // -1 means width, height, angle and color were interpolated below or stay zero. Any
          // other value copies that keyframe verbatim.
          int keyframeId = -1;
          float newSpritePosX = 0;
          float newSpritePosY = 0;
          float offsetY = 0;
          float offsetX = 0;

          // Render the sprite if its not dead.
          if ((sprite.Flags & FxSprite.Flag.Dead) == 0)
          {
            bool useGameTime = (fxObject.Flags & FxObject.Flag.SpriteUseObjectTime) != 0;

            // Example: born at 2.0, time 3.5, multiplier 2 gives a life time of 3.0. Sequencer
            // time is left unscaled here and scaled only for the keyframes.
            float currentLifeTime = useGameTime ? fxObject.SequencerTime : ((tmpTime - sprite.BirthTime) * sprite.LifeTimeMultiplier);

            // Set sprite dead
            if (currentLifeTime > sprite.LifeTime)
            {
              // A dead sprite is not drawn and is not carried into the next list.
              sprite.Flags |= FxSprite.Flag.Dead;
            }
            else if (fxObject.InViewFrustum)
            {
              FxObjectEventDescrSprite baseDescr = sprite.Descr;
              newSpritePosX = fxObject.PosX;
              newSpritePosY = fxObject.PosY;
              normalz = fxObject.PosZ;
              normalx = fxObject.DirX;
              normaly = fxObject.DirY;
              offsetY = baseDescr.OffsetY + sprite.OffsetY;
              offsetX = baseDescr.OffsetX + sprite.OffsetX;

              int currentFrame = 0;

              int numUvs = baseDescr.UVs.Length;
              // UVs must hold at least one entry, because index 0 is read even with a single
              // frame.
              if (numUvs > 1)
              {
                // Determine the currentframe
                float currentFrameF = currentLifeTime * baseDescr.AnimSpeed;
                // Example: life 1.25 and AnimSpeed 8 give frame 10. With 4 frames, looping gives 2
                // and non-looping holds frame 3.
                currentFrame = (int)currentFrameF;

                if ((baseDescr.Flags & FxObjectEventDescrSprite.Flag.Loop) != 0)
                  currentFrame %= numUvs;

                // Also catches negative frames, which the modulo above leaves negative.
                currentFrame = Mathf.Clamp(currentFrame, 0, numUvs - 1);
              }

              Vector4 uvs = baseDescr.UVs[currentFrame];

              textureU0 = uvs.x;
              textureV0 = uvs.y;
              textureU1 = uvs.z;
              textureV1 = uvs.w;

              // Object time is scaled by the lifetime multiplier for the keyframes
              if (useGameTime)
                currentLifeTime *= sprite.LifeTimeMultiplier;

              FxObjectDescr.FxObjectKeyframe[] keyframes = baseDescr.Keyframes;
              int numKeyframes = keyframes.Length;
              float interpolation = 0;

              // if there's more than 1 keyframe
              if (numKeyframes>1)
              {
                // Check the last keyframes time
                if (keyframes[numKeyframes - 1].Time <= currentLifeTime)
                {
                  keyframeId = numKeyframes - 1;
                }
                else
                {
                  // find the first keyframe at or after the current life time
                  for (int kk = 0; kk < numKeyframes; kk++)
                  {
                    FxObjectDescr.FxObjectKeyframe lKeyframe = keyframes[kk];

                    // The previous keyframe did not break the loop, so its time is below the life
                    // time and the divisor below is positive. Example: times 0.5 and 1.0 at life
                    // 0.75 give 0.5.
                    if (lKeyframe.Time >= currentLifeTime)
                    {
                      if (kk == 0)
                        keyframeId = kk;
                      else
                      {
                        FxObjectDescr.FxObjectKeyframe lLast = keyframes[kk - 1];
                        FxObjectDescr.FxObjectKeyframe lNext = keyframes[kk];

                        interpolation = ((currentLifeTime - lLast.Time) / (lNext.Time - lLast.Time));
                        width = (1 - interpolation) * lLast.Width + (interpolation * lNext.Width);
                        height = (1 - interpolation) * lLast.Height + (interpolation * lNext.Height);
                        angle = (1 - interpolation) * lLast.Angle + (interpolation * lNext.Angle);
                        color = Color32.Lerp(lLast.Color, lNext.Color, interpolation);
                      }
                      break;

                    }
                  }
                }
              }
              else
              {
                // A single keyframe is used as is. With zero keyframes, the read at index 0 below
                // throws.
                keyframeId = 0;
              }

            }
          }

          //
          // Rebuild the buffers for this sprite.
          //
          if ((sprite.Flags & FxSprite.Flag.Dead) != 0)
          {
            // Tells the owning object that it holds dead sprites.
            fxObject.Flags |= FxObject.Flag.HasDeadSprites;
          }
          else
          {
            // Sprites outside the frustum stay alive and are carried over, but write no vertices.
            if (fxObject.InViewFrustum)
            {
              if (keyframeId != -1)
              {
                width = sprite.Descr.Keyframes[keyframeId].Width;
                height = sprite.Descr.Keyframes[keyframeId].Height;
                angle = sprite.Descr.Keyframes[keyframeId].Angle;
                color = sprite.Descr.Keyframes[keyframeId].Color;
              }

              // Update the sprites
              float scale = sprite.Scale*  fxObject.Intensity;

              width *= scale;
              height *= scale;

              angle += sprite.Rotation; // add sprites rotation

              // Positive angles are mapped into 2π minus angle, e.g. 0.5 becomes about 5.78. Zero
              // and negative angles pass through unchanged.
              if (angle > 0) angle = (2 * Mathf.PI) - angle;

              // posx and posy start at zero, so these are the object position.
              posx += newSpritePosX;
              posy += newSpritePosY;

              // Set the vertex data
              mVertices[posId0].Set(posx, posy, angle);
              mVertices[posId1].Set(posx, posy, angle);
              mVertices[posId2].Set(posx, posy, angle);
              mVertices[posId3].Set(posx, posy, angle);

              // Set the tangents (cached data)
              mTangents[posId0].Set(offsetY, offsetX, -width, -height);
              mTangents[posId1].Set(offsetY, offsetX, width, -height);
              mTangents[posId2].Set(offsetY, offsetX, -width, height);
              mTangents[posId3].Set(offsetY, offsetX, width, height);

              // Set the texture coordinates
              mUvs[posId0].Set(textureU0, textureV0);
              mUvs[posId1].Set(textureU1, textureV0);
              mUvs[posId2].Set(textureU0, textureV1);
              mUvs[posId3].Set(textureU1, textureV1);

              // Set normals
              mNormals[posId0].Set(normalx, normaly, normalz);
              mNormals[posId1].Set(normalx, normaly, normalz);
              mNormals[posId2].Set(normalx, normaly, normalz);
              mNormals[posId3].Set(normalx, normaly, normalz);

              // Set colors
              mColors[posId0] = color;
              mColors[posId1] = color;
              mColors[posId2] = color;
              mColors[posId3] = color;

              // Indicies
              mIndicies[indexId] = posId2;
              mIndicies[indexId + 1] = posId1;
              mIndicies[indexId + 2] = posId0;
              mIndicies[indexId + 3] = posId2;
              mIndicies[indexId + 4] = posId3;
              mIndicies[indexId + 5] = posId1;

              posId0 += 4;
              posId1 += 4;
              posId2 += 4;
              posId3 += 4;
              indexId += 6;
            }
            // Every non-dead sprite survives, whether or not it was visible.
            mSpritesNext.Add(sprite);
          }

        }

        // Stop performance measure
        ra.mPerformanceFxMath.Stop();
      }

      // The current list is emptied and becomes the collector for the next call, while the
      // survivors become current.
      mSprites.Clear();
      List<FxSprite> tmpSprites = mSpritesNext;
      mSpritesNext = mSprites;
      mSprites = tmpSprites;
      // With no sprites, both counts are zero, which empties the mesh.
      UpdateMeshData(indexId, posId0, null);


      // Six indices per sprite.
      int numSpritesDrawn = indexId / 6;

      Update(renderOrderId, numSpritesDrawn);


      if (indexId > 0)
      {
        Gfx.RenderCallCount += 1;
        Gfx.FxSpritesRenderedCount += numSpritesDrawn;
      }

    }
  } // eof class FxSpriteAtlasInstance
} // eof Lib.Engine.Graphics.Fx.FxSpriteAtlasInstance
