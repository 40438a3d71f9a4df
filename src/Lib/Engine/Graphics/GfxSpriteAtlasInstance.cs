using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Lib.Engine.Graphics
{
	/// <summary>
	/// Draws all the sprites of one atlas in one viewport as one mesh: a quad per visible sprite, at the sprite's
	/// position less its hot spot, with the frame's texture coordinates, the sprite's colour, and a z between the
	/// viewport's near and far depth after the sprite's depth. Sprites are drawn in depth order.
	/// </summary>
	public class GfxSpriteAtlasInstance : GfxInstanceBase
	{
		private GfxTextureAtlas mTextureAtlas;
		private List<GfxSprite> mSprites = new List<GfxSprite>();
		private float mDepthNear;
		private float mDepthFar;
		private bool mSorted = true;
		private bool mForceRefresh = true;

		public GfxSpriteAtlasInstance(string name, BitmapDescr descr, GfxViewport vp, GameObject root, float depthNear, float depthFar, Material viewportMaterial)
		{
			mDepthNear = depthNear;
			mDepthFar = depthFar;
			mTextureAtlas = Singleton<Gfx>.Inst.GetTextureAtlas(name, null);

			Primitive = new GfxPrimitive(vp.Name + " # " + name, true, root, GfxPrimitive.RendererType.Mesh);
			Material material = viewportMaterial != null ? new Material(viewportMaterial) : new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/TexturedColorSpriteTint"));
			Primitive.Material = material;
			UseColors = true;
			VertexMemoryCountAlignment = 16 * 4;
			UpdateTexture();
		}

		public GfxTextureAtlas TextureAtlas
		{
			get { return mTextureAtlas; }
		}

		/// <summary>
		/// Cleared when a sprite's depth changes; the sprites are sorted again before the next draw.
		/// </summary>
		public bool Sorted
		{
			get { return mSorted; }
			set { mSorted = value; }
		}

		/// <summary>
		/// Set when the sprites must be drawn again although the frame is not an update frame of the viewport.
		/// </summary>
		public bool ForceRefresh
		{
			get { return mForceRefresh; }
			set { mForceRefresh = value; }
		}

		public void AddSprite(GfxSprite sprite)
		{
			if (!mSprites.Contains(sprite))
			{
				mSprites.Add(sprite);
				mSorted = false;
				mForceRefresh = true;
			}
		}

		public void RemoveSprite(GfxSprite sprite)
		{
			if (mSprites.Remove(sprite))
			{
				mForceRefresh = true;
			}
		}

		private void UpdateTexture()
		{
			Texture texture = mTextureAtlas != null && mTextureAtlas.AtlasBase != null ? mTextureAtlas.AtlasBase.Texture : null;
			if (mAtlasTextureCache != texture)
			{
				mAtlasTextureCache = texture;
				Primitive.Material.mainTexture = texture;
				OnTextureUpdate();
				mForceRefresh = true;
			}
		}

		/// <summary>
		/// Steps the sprites' animations and rebuilds the mesh (on the viewport's update frames, or when something changed).
		/// </summary>
		public void Render(GfxRenderAction ra, GfxViewport vp, int renderOrderId, float dt, bool updateSet)
		{
			for (int i = 0; i < mSprites.Count; i++)
			{
				mSprites[i].Update(dt);
			}
			UpdateTexture();

			if (!updateSet && !mForceRefresh)
			{
				Update(renderOrderId, mSprites.Count);
				return;
			}
			mForceRefresh = false;

			if (!mSorted)
			{
				mSprites.Sort();
				mSorted = true;
			}

			int visibleCount = 0;
			for (int i = 0; i < mSprites.Count; i++)
			{
				GfxSprite sprite = mSprites[i];
				sprite.InViewFrustum = sprite.Visible && ra.ViewFrustum.IsAreaVisible(SpriteArea(sprite));
				if (sprite.InViewFrustum)
				{
					visibleCount++;
				}
			}

			int vertexIndex = 0;
			int triangleIndex = 0;
			if (visibleCount > 0)
			{
				ReallocateData(visibleCount * 2, visibleCount * 4, 0, false);
				for (int i = 0; i < mSprites.Count; i++)
				{
					GfxSprite sprite = mSprites[i];
					if (!sprite.InViewFrustum)
					{
						continue;
					}
					Rect area = SpriteArea(sprite);
					AtlasDescr.SpriteInfo info = sprite.AtlasInfo != null ? sprite.AtlasInfo.GetInfo(sprite.GetFrameIndex()) : new AtlasDescr.SpriteInfo();
					float z = mDepthNear + (mDepthFar - mDepthNear) * Mathf.Clamp01(sprite.Depth);
					Color32 color = sprite.Color;

					float left = area.x;
					float right = area.x + area.width;
					float top = area.y;
					float bottom = area.y + area.height;

					mVertices[vertexIndex].Set(left, top, z);
					mVertices[vertexIndex + 1].Set(right, top, z);
					mVertices[vertexIndex + 2].Set(left, bottom, z);
					mVertices[vertexIndex + 3].Set(right, bottom, z);

					// atlas V runs top to bottom, Unity's bottom to top
					mUvs[vertexIndex].Set(info.Umin, 1f - info.Vmin);
					mUvs[vertexIndex + 1].Set(info.Umax, 1f - info.Vmin);
					mUvs[vertexIndex + 2].Set(info.Umin, 1f - info.Vmax);
					mUvs[vertexIndex + 3].Set(info.Umax, 1f - info.Vmax);

					mColors[vertexIndex] = color;
					mColors[vertexIndex + 1] = color;
					mColors[vertexIndex + 2] = color;
					mColors[vertexIndex + 3] = color;

					mIndicies[triangleIndex] = vertexIndex + 2;
					mIndicies[triangleIndex + 1] = vertexIndex + 1;
					mIndicies[triangleIndex + 2] = vertexIndex;
					mIndicies[triangleIndex + 3] = vertexIndex + 2;
					mIndicies[triangleIndex + 4] = vertexIndex + 3;
					mIndicies[triangleIndex + 5] = vertexIndex + 1;

					vertexIndex += 4;
					triangleIndex += 6;
				}
				Gfx.RenderCallCount += 1;
				Gfx.SpritesRenderedCount += visibleCount;
			}

			UpdateMeshData(triangleIndex, vertexIndex, null);
			Update(renderOrderId, triangleIndex / 6);
		}

		/// <summary>
		/// Where the sprite is drawn: its own area when it has a size, else the frame's size placed by the frame's hot spot
		/// from where the sprite's position, hot spot and indent in its container put it.
		/// </summary>
		private static Rect SpriteArea(GfxSprite sprite)
		{
			Rect area = sprite.Area;
			if (area.width > 0f && area.height > 0f)
			{
				return area;
			}
			float hotX = 0f;
			float hotY = 0f;
			float width = 0f;
			float height = 0f;
			if (sprite.AtlasInfo != null)
			{
				sprite.AtlasInfo.GetArea(sprite.GetFrameIndex(), out hotX, out hotY, out width, out height);
			}
			return new Rect(area.x - hotX, area.y - hotY, width, height);
		}

		public override void Dispose()
		{
			if (mTextureAtlas != null)
			{
				mTextureAtlas.Unload();
				mTextureAtlas = null;
			}
			mSprites.Clear();
			base.Dispose();
		}
	}
}
