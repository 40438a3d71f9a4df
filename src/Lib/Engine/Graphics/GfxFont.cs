/*
 * Fonts are described by a name, size and shared GfxFontParams, and GfxFontInstance batches every
 * text using one font in one viewport into a single mesh. Its Render makes two passes: the first
 * counts letters of visible texts inside the view frustum and refreshes them, the second writes
 * one quad per glyph. It then rebinds the font texture if it changed and pushes the counts
 * actually written to the mesh. Texts added to an instance are disposed with it.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;

namespace Lib.Engine.Graphics
{

// font object only shared only between texts
public class GfxFont : TaldevexObject
{
	public string Name { get { return mName; } }
	public float Size { get { return mSize; } }
	public string Url { get { return mUrl; } }
	public GfxFontParams Descr { get { return mDescriptor; } }
	
	/// <summary>
	/// The name is stored as given; Gfx.RegisterFont lowercases it before constructing.
	/// </summary>
	public GfxFont(string fontName, string url, float fontSize)
	{
		mName = fontName;
		mSize = fontSize;
		mUrl = url;
		mDescriptor = null;
		mDescriptor = new GfxFontParams();
	}

    protected string mName;
	protected float mSize;
	protected string mUrl;
	protected GfxFontParams mDescriptor;
}

public class GfxFontInstance : GfxInstanceBase
{
	public GfxFont Font { get { return mFont; } }
	
	public GfxFontInstance(GfxFont font, GfxViewport vp, Gfx.AlphaBlend alphaBlendMode, GameObject gaRoot)
	{
		mFont = font;
		mTexts = new List<GfxText>();
		Primitive = new GfxPrimitive(vp.Name + " # " + font.Descr.Url, true, gaRoot, GfxPrimitive.RendererType.Mesh);
		// The bounds are huge so bounds-based culling never hides the mesh; visibility is decided
		// per text against the view frustum instead.
		Primitive.Mesh.bounds = new Bounds(new Vector3(0,0,0), new Vector3(100000, 100000, 100000));
		Material material = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/Font"));
		mAtlasTextureCache = mFont.Descr.Texture;
		material.mainTexture = mAtlasTextureCache;
		// Offsets are a quarter texel in UV units: for a 512-wide texture, 0.25 / 512 =
		// 0.00048828125.
		material.SetVector("_UVOffsets", new Vector4(0.25f / mFont.Descr.Texture.width, 0.25f / mFont.Descr.Texture.height));
		Gfx.SetMaterialAlphaBlendMode(material, alphaBlendMode);
		Primitive.Material = material;
		UseColors = true;
	}

	/// <summary>
	/// Disposes every text the instance holds before clearing the list.
	/// </summary>
	public override void Dispose ()
	{
		for (int i = 0; i < mTexts.Count; i++)
		{
			mTexts[i].Dispose();
		}
		mTexts.Clear();
		base.Dispose ();
	}

	protected GfxFont mFont = null;
	protected List<GfxText> mTexts;
	
	/// <summary>
	/// Linear search by reference; returns -1 when the text is absent or the list is null.
	/// </summary>
	protected int GetTextIndex(GfxText text)
	{
		if (mTexts != null)
		{
			for (int i = 0; i < mTexts.Count; ++i)
			{
				if (mTexts[i] == text)
					return i;
			}
		}
		return -1;	
	}

	public void AddText(GfxText text)
	{
		DebugUtils.Assert((GetTextIndex(text) < 0));
		mTexts.Add(text);
	}

	public void RemoveText(GfxText text)
	{
		int index = GetTextIndex(text);
		if (index >= 0)
		{
			mTexts.RemoveAt(index);
		}
	}

	/// <summary>
	/// The texture read from the font params can change between frames, so the material and offsets
	/// are refreshed only when the reference differs.
	/// </summary>
	public void UpdateTexture()
	{
		Texture tex = mFont.Descr.Texture;
		if (mAtlasTextureCache != tex)
		{
			Primitive.Material.mainTexture = tex;
			mAtlasTextureCache = tex;
			OnTextureUpdate();
			Primitive.Material.SetVector("_UVOffsets", new Vector4(0.25f / tex.width, 0.25f / tex.height));
		}
	}

	public void Render(GfxRenderAction ra, int renderOrderId)
	{
		int textCount = mTexts.Count;
		int vertexIndex = 0;
		int triangleIndex = 0;
		if (textCount > 0 && mAtlasTextureCache != null)
		{
			// pass #1, find actual # of letters that have to be displayed
			int letterCount = 0;
			for (int i = 0; i < textCount; ++i)
			{
				GfxText text = mTexts[i];
				if (text.Visible)
				{
					text.InViewFrustum = ra.ViewFrustum.IsAreaVisible(text.Area);
					if (text.InViewFrustum)
					{
						text.Refresh(mFont.Descr);
						// Counts every character, including those without a glyph, so the buffers
						// can be larger than what is filled.
						letterCount += text.Text.Length;
					}
				}
			}

			if (letterCount > 0)
			{
				Gfx.RenderCallCount += 1;
				Gfx.FontsRenderedCount += letterCount;

				// Each letter reserves a quad: "Hi!" reserves 12 vertices and 6 triangles.
				int triangleCount = letterCount * 2;
				int vertexCount = letterCount * 4;
				ReallocateData(triangleCount, vertexCount, 0, false /* textures already exist */);
				float spaceWidth = mFont.Descr.SpaceWidth;

				for (int i = 0; i < textCount; ++i)
				{
					GfxText text = mTexts[i];
					if (text.Visible && text.InViewFrustum)
					{
						Rect area = text.Area;
						Color32 c32 = text.Color;
						float curY = area.y;
						char[] charArr = text.Text.ToCharArray();
						float curX = area.x;
						float z = 0;
						// Alignment shifts the pen start: an area 200 wide with text 120 wide
						// moves right by 80 or centers by 40.
						if ((text.Alignment & GfxText.TextOptions.AlignRight) != 0)
						{
							curX += (area.width - text.Width);
						}
						else if ((text.Alignment & GfxText.TextOptions.AlignCenter) != 0)
						{
							curX += ((area.width - text.Width) / 2);
						}
						// Glyphs are requested and looked up at three below the font size, so a 16
						// font uses size 13; requesting first puts the characters into the dynamic
						// texture before GetCharacterInfo reads them.
						int size = (int)(mFont.Size - 3);
						Font font = mFont.Descr.Font;
						font.RequestCharactersInTexture(text.Text, size);

						float textScale = text.Scale;
						float scaledSpaceWidth = textScale * spaceWidth;
						for (int letterChecker = 0, charArrLen = charArr.Length; letterChecker < charArrLen; letterChecker++)
						{
							CharacterInfo charInfo;
							if (font.GetCharacterInfo(charArr[letterChecker], out charInfo, size))
							{
								// Extract the information I want from that structure
								float vl = curX + charInfo.vert.xMin * textScale;
								float vr = curX + charInfo.vert.xMax * textScale;
								float vu = curY - charInfo.vert.yMax * textScale;
								float vd = curY - charInfo.vert.yMin * textScale;

								float tu = charInfo.uv.xMin;
								float tr = charInfo.uv.xMax;
								float tt = charInfo.uv.yMin;
								float tb = charInfo.uv.yMax;

								curX += (charInfo.width * textScale);

								// Setting the vertices
								mVertices[vertexIndex].Set(vl, vu, z);
								mVertices[vertexIndex+1].Set(vr, vu, z);
								mVertices[vertexIndex+2].Set(vl, vd, z);
								mVertices[vertexIndex+3].Set(vr, vd, z);

								// Setting the uvs
								if (charInfo.flipped)
								{
									// A flipped glyph swaps the UVs of the top-right and
									// bottom-left corners, sampling its atlas rectangle
									// transposed.
									mUvs[vertexIndex+1].Set(tu, tb);
									mUvs[vertexIndex+3].Set(tr, tb);
									mUvs[vertexIndex].Set(tu, tt);
									mUvs[vertexIndex+2].Set(tr, tt);
								}
								else
								{
									mUvs[vertexIndex].Set(tu, tt);
									mUvs[vertexIndex+1].Set(tr, tt);
									mUvs[vertexIndex+2].Set(tu, tb);
									mUvs[vertexIndex+3].Set(tr, tb);
								}

								// Setting vertex colors
								mColors[vertexIndex] = c32;
								mColors[vertexIndex+1] = c32;
								mColors[vertexIndex+2] = c32;
								mColors[vertexIndex+3] = c32;

								// Setting the indicies
								mIndicies[triangleIndex] = vertexIndex+2;
								// Each quad becomes triangles (v+2, v+1, v) and (v+2, v+3, v+1);
								// the quad at vertex 4 gives 6, 5, 4, 6, 7, 5.
								mIndicies[triangleIndex+1] = vertexIndex+1;
								mIndicies[triangleIndex+2] = vertexIndex;
								mIndicies[triangleIndex+3] = vertexIndex+2;
								mIndicies[triangleIndex+4] = vertexIndex+3;
								mIndicies[triangleIndex+5] = vertexIndex+1;

								// Increment step sizes
								vertexIndex += 4;
								triangleIndex += 6;
							}
							else
							{
								// A character with no glyph only advances the pen by a space and
								// writes no quad, leaving its reserved slots unused.
								curX += scaledSpaceWidth;
							}
						}
					}
				}

				if ((Singleton<Gfx>.Inst.DebugRendering & Gfx.DebugRender.BoundingBoxText) != 0)
				{
					for (int i = 0; i < mTexts.Count; ++i)
					{
						// Green marks visible texts in the frustum, orange visible texts outside
						// it, grey hidden texts.
						ra.Debug.AddBox2DArea(mTexts[i].Area, mTexts[i].Visible ? (mTexts[i].InViewFrustum ? Color32Utils.Green : Color32Utils.Orange) : Color32Utils.Grey);
					}
				}
			}
		}

		UpdateTexture();		
		// Uses the counts actually written, which are 0 when nothing was drawn, so the mesh is
		// emptied.
		UpdateMeshData(triangleIndex, vertexIndex, null);
		// triangleIndex / 6 is the number of glyph quads written.
		Update(renderOrderId, triangleIndex / 6);
	}
}

}
