/*
 * Collects GfxShape objects and, when marked dirty, rebuilds one mesh of quads from the visible
 * shapes in list order. AddLine or AddArc compute each quad's corners, and AddQuad writes its
 * vertices, UVs, colours and indices. The texture comes from the shape descriptor's atlas and is
 * rechecked on every Render; frames without changes keep the last mesh.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Lib.Engine.Graphics
{
	/// <summary>
	/// Draws the shapes (lines and arcs) of one shape descriptor kind in one viewport as one mesh, rebuilt when a shape changed.
	/// A line is a quad of the shape's width from start to end; an arc is NumQuads quads between the inside and outside
	/// radii around the arc position, from StartAngle over AngleRange (radians).
	/// </summary>
	public class GfxShapeAtlasInstance : GfxInstanceBase
	{
		/// <summary>
		/// Quads one mesh can hold (4 vertices each, 16 bit indices).
		/// </summary>
		public const int MAX_QUADS = 16383;

		private GfxTextureAtlas mTextureAtlas;
		private GfxViewport mViewport;
		private List<GfxShape> mShapes = new List<GfxShape>();
		/// <summary>
		/// Starts true so the first Render builds the mesh. It is set by adding or removing a
		/// shape, by a texture change or through the Dirty setter, and cleared only when Render
		/// rebuilds.
		/// </summary>
		private bool mDirty = true;

		public GfxShapeAtlasInstance(string name, ShapeDescr descr, GfxViewport vp, GameObject root, Material shapeMaterial)
		{
			mViewport = vp;
			mTextureAtlas = Singleton<Gfx>.Inst.GetTextureAtlas(descr.Url, descr);

			Primitive = new GfxPrimitive(vp.Name + " # " + name, true, root, GfxPrimitive.RendererType.Mesh);
			// A copy of either the given material or the template, so the blend mode set next and
			// MaterialColor affect only this instance.
			Material material = shapeMaterial != null ? new Material(shapeMaterial) : new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/ShapeLineVertColor"));
			Gfx.SetMaterialAlphaBlendMode(material, descr.AlphaBlendMode);
			Primitive.Material = material;
			UseColors = true;
			VertexMemoryCountAlignment = 16 * 4;
			UpdateTexture();
		}

		public GfxTextureAtlas TextureAtlas
		{
			get { return mTextureAtlas; }
		}

		public GfxViewport Viewport
		{
			get { return mViewport; }
		}

		public bool Dirty
		{
			get { return mDirty; }
			set { mDirty = value; }
		}

		/// <summary>
		/// Tints all shapes of this instance.
		/// </summary>
		public Color MaterialColor
		{
			set { Primitive.Material.color = value; }
		}

		public void AddShape(GfxShape shape)
		{
			// Duplicates are ignored, so a shape is drawn at most once per instance.
			if (!mShapes.Contains(shape))
			{
				mShapes.Add(shape);
				mDirty = true;
			}
		}

		public void RemoveShape(GfxShape shape)
		{
			if (mShapes.Remove(shape))
			{
				mDirty = true;
			}
		}

		public bool IsFull()
		{
			return QuadCount() >= MAX_QUADS;
		}

		private static int QuadsOf(GfxShape shape)
		{
			// Arcs take NumQuads quads, at least one. Every other shape takes one.
			if (shape.Descr != null && (shape.Descr.Type == ShapeDescr.ShapeType.Arc || shape.Descr.Type == ShapeDescr.ShapeType.ArcIso))
			{
				return Mathf.Max(1, shape.NumQuads);
			}
			return 1;
		}

		private int QuadCount()
		{
			int count = 0;
			for (int i = 0; i < mShapes.Count; i++)
			{
				count += QuadsOf(mShapes[i]);
			}
			return count;
		}

		private void UpdateTexture()
		{
			Texture texture = mTextureAtlas != null && mTextureAtlas.AtlasBase != null ? mTextureAtlas.AtlasBase.Texture : null;
			// Only a changed texture reaches the material and marks the mesh dirty. Render calls
			// this every time, so a texture that was null at construction is picked up later.
			if (mAtlasTextureCache != texture)
			{
				mAtlasTextureCache = texture;
				Primitive.Material.mainTexture = texture;
				OnTextureUpdate();
				mDirty = true;
			}
		}

		public void Render(GfxRenderAction ra, int renderOrderId)
		{
			UpdateTexture();
			// Nothing changed, so the last mesh stays and only the render order is passed on.
			if (!mDirty)
			{
				Update(renderOrderId, mShapes.Count);
				return;
			}
			mDirty = false;

			int quads = 0;
			for (int i = 0; i < mShapes.Count; i++)
			{
				if (mShapes[i].Visible)
				{
					quads += QuadsOf(mShapes[i]);
				}
			}
			// The total counts only visible shapes and is capped. For example, 20000 line quads
			// are cut to 16383 and the remaining shapes are skipped.
			quads = Mathf.Min(quads, MAX_QUADS);

			int vertexIndex = 0;
			int triangleIndex = 0;
			if (quads > 0)
			{
				ReallocateData(quads * 2, quads * 4, 0, false);
				// Stops once the capped number of quads is written. AddArc checks the same limit,
				// so an arc can be cut partway.
				for (int i = 0; i < mShapes.Count && vertexIndex / 4 < quads; i++)
				{
					GfxShape shape = mShapes[i];
					if (!shape.Visible)
					{
						continue;
					}
					// A shape with more than one quad, or whose type is neither Line nor None, is
					// built as an arc.
					if (QuadsOf(shape) > 1 || (shape.Descr != null && shape.Descr.Type != ShapeDescr.ShapeType.Line && shape.Descr.Type != ShapeDescr.ShapeType.None))
					{
						AddArc(shape, quads, ref vertexIndex, ref triangleIndex);
					}
					else
					{
						AddLine(shape, ref vertexIndex, ref triangleIndex);
					}
				}
				Gfx.RenderCallCount += 1;
				Gfx.ShapesRenderedCount += triangleIndex / 6;
			}

			UpdateMeshData(triangleIndex, vertexIndex, null);
			Update(renderOrderId, triangleIndex / 6);
		}

		private void AddLine(GfxShape shape, ref int vertexIndex, ref int triangleIndex)
		{
			float dx = shape.EndX - shape.StartX;
			float dy = shape.EndY - shape.StartY;
			float length = Mathf.Sqrt(dx * dx + dy * dy);
			float half = shape.Width * 0.5f;
			// The quad is offset by half the width along the line's normal. From (0,0) to (10,0)
			// with width 4: nx = 0 and ny = 2, giving corners (0,2), (10,2), (0,-2), (10,-2), each
			// moved by YOffset. A zero-length line collapses onto a vertical segment.
			float nx = length > 0f ? -dy / length * half : 0f;
			float ny = length > 0f ? dx / length * half : half;
			float offsetY = shape.Descr != null ? shape.Descr.YOffset : 0f;

			AddQuad(shape,
				shape.StartX + nx, shape.StartY + ny + offsetY,
				shape.EndX + nx, shape.EndY + ny + offsetY,
				shape.StartX - nx, shape.StartY - ny + offsetY,
				shape.EndX - nx, shape.EndY - ny + offsetY,
				shape.MinU, shape.MaxU, ref vertexIndex, ref triangleIndex);
		}

		private void AddArc(GfxShape shape, int maxQuads, ref int vertexIndex, ref int triangleIndex)
		{
			int segments = QuadsOf(shape);
			// Each segment spans an equal share of the angle and of U. With StartAngle 0,
			// AngleRange π and 4 quads, the segments start at 0, π/4, π/2 and 3π/4, and U from 0
			// to 1 gives 0.25 per segment.
			float step = shape.AngleRange / segments;
			float uStep = (shape.MaxU - shape.MinU) / segments;
			for (int s = 0; s < segments && vertexIndex / 4 < maxQuads; s++)
			{
				float a0 = shape.StartAngle + step * s;
				float a1 = a0 + step;
				float c0 = Mathf.Cos(a0);
				float s0 = Mathf.Sin(a0);
				float c1 = Mathf.Cos(a1);
				float s1 = Mathf.Sin(a1);
				AddQuad(shape,
					shape.StartX + c0 * shape.OutsideRadiusX, shape.StartY + s0 * shape.OutsideRadiusY,
					shape.StartX + c1 * shape.OutsideRadiusX, shape.StartY + s1 * shape.OutsideRadiusY,
					shape.StartX + c0 * shape.InsideRadiusX, shape.StartY + s0 * shape.InsideRadiusY,
					shape.StartX + c1 * shape.InsideRadiusX, shape.StartY + s1 * shape.InsideRadiusY,
					shape.MinU + uStep * s, shape.MinU + uStep * (s + 1), ref vertexIndex, ref triangleIndex);
			}
		}

		/// <summary>
		/// Quad: 0 = start outer, 1 = end outer, 2 = start inner, 3 = end inner.
		/// </summary>
		private void AddQuad(GfxShape shape, float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3,
			float u0, float u1, ref int vertexIndex, ref int triangleIndex)
		{
			mVertices[vertexIndex].Set(x0, y0, 0f);
			mVertices[vertexIndex + 1].Set(x1, y1, 0f);
			mVertices[vertexIndex + 2].Set(x2, y2, 0f);
			mVertices[vertexIndex + 3].Set(x3, y3, 0f);

			// V is flipped, so the outer corners take 1 - MinV and the inner corners 1 - MaxV.
			float v0 = 1f - shape.MinV;
			float v1 = 1f - shape.MaxV;
			mUvs[vertexIndex].Set(u0, v0);
			mUvs[vertexIndex + 1].Set(u1, v0);
			mUvs[vertexIndex + 2].Set(u0, v1);
			mUvs[vertexIndex + 3].Set(u1, v1);

			Color32 color = shape.Color;
			mColors[vertexIndex] = color;
			mColors[vertexIndex + 1] = color;
			mColors[vertexIndex + 2] = color;
			mColors[vertexIndex + 3] = color;

			// The two triangles share the diagonal from corner 2 to corner 1: (2,1,0) and (2,3,1).
			mIndicies[triangleIndex] = vertexIndex + 2;
			mIndicies[triangleIndex + 1] = vertexIndex + 1;
			mIndicies[triangleIndex + 2] = vertexIndex;
			mIndicies[triangleIndex + 3] = vertexIndex + 2;
			mIndicies[triangleIndex + 4] = vertexIndex + 3;
			mIndicies[triangleIndex + 5] = vertexIndex + 1;

			vertexIndex += 4;
			triangleIndex += 6;
		}

		public override void Dispose()
		{
			// Releases the atlas fetched in the constructor and drops the shape list without
			// disposing the shapes.
			if (mTextureAtlas != null)
			{
				mTextureAtlas.Unload();
				mTextureAtlas = null;
			}
			mShapes.Clear();
			mViewport = null;
			base.Dispose();
		}
	}
}
