/*
 * Builds and renders a ring-shaped indicator for a module's fire arc as one textured mesh. Init
 * stores the inner and outer ranges and calls Generate, which allocates the mesh and fills two or
 * three ring sections through GenerateSection. Each section is a strip of quads around a full
 * circle, converted to iso coordinates. The outer edges follow the static per-angle offsets from
 * InitModule2x2, which must run first or every offset is zero. Render re-binds the atlas texture
 * whenever the atlas hands out a different texture object.
 */
using Lib.Engine.Descriptor;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Core.Logging;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Graphics;
using Game.Descriptor.Combat;

namespace Game.Visual
{
    class ModuleFireArcMesh : GfxMeshAtlasInstance
    {
        static private Logger log = Log.GetLoggerForClass(typeof(ModuleFireArcMesh));
        /// <summary>
        /// Segments per full circle, so each section uses 402 vertices and 400 triangles.
        /// </summary>
        static private uint sNumSegments = 200;

        private ModuleFireArcDescr mModuleFireArcDescr;
        float mMinRange;
        float mMaxRange;

        public ModuleFireArcMesh(ModuleFireArcDescr descr) : base(descr, null, string.Empty)
        {
            mModuleFireArcDescr = descr;

            Material mat = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/ModuleFireArc"));
            DebugUtils.Assert(mat != null);
            // The atlas texture is cached so that Render can tell when it has been replaced.
            mAtlasTextureCache = mTextureAtlas.AtlasBase.Texture;
            mat.SetTexture("_MainTex", mAtlasTextureCache);
            // Only the exact string "add" selects additive blending; any other value falls back to
            // lerp blending.
            Gfx.SetMaterialAlphaBlendMode(mat, mModuleFireArcDescr.AlphaBlendMode == "add" ? Gfx.AlphaBlend.Add : Gfx.AlphaBlend.Lerp);
            Primitive.Material = mat;
            UseColors = true;
        }

        public override void Render(GfxRenderAction ra, int renderOrderId)
        {
            Texture currentTexture = mTextureAtlas.AtlasBase.Texture;
            if (mAtlasTextureCache != currentTexture)
            {
                mAtlasTextureCache = currentTexture;
                OnTextureUpdate();
                Primitive.Material.SetTexture("_MainTex", currentTexture);
            }

            base.Render(ra, renderOrderId);
        }

        public void Init(float minRange, float maxRange)
        {
            mMinRange = minRange;
            mMaxRange = maxRange;
            
            Generate();
        }

        public bool Visible
        {
            set
            {
                Primitive.GetGameObject.SetActive(value);
            }
        }

        public float Alpha
        {
            set
            {
                // Alpha is clamped to the range 0 to 1 and applied as a white tint, so only the
                // opacity changes.
                Primitive.Material.SetColor("_Color", new Color(1f, 1f, 1f, MathUtils.Clamp(value, 0.0f, 1.0f)));
            }
        }

        AtlasDescr.SpriteInfo GetTextureInfo(ModuleFireArcDescr.Item section) 
        {
            string url = section.Url;
            // An empty url returns a blank sprite info with HotspotX set to -99999 and skips the
            // atlas lookup.
            if (string.IsNullOrEmpty(url))
            {
                AtlasDescr.SpriteInfo info = new AtlasDescr.SpriteInfo();
                info.HotspotX = -99999;
                return info;
            }

            // Everything up to the first colon is dropped before the atlas lookup, so "a:b" looks
            // up "b".
            int uidx = url.IndexOf(":");
            if(uidx >= 0)
                url = url.Substring(uidx + 1);

            return mTextureAtlas.GetInfo(url).GetInfo(0);            
        }

        void AddVertex(int vertexIndex, float x, float y, float u, float v, Color color)
        {
            mVertices[vertexIndex].Set(x, y, 0.0f);
            mUvs[vertexIndex].Set(u, v);
            mColors[vertexIndex] = color;
        }

        void GenerateSection(int sectionIndex, float minRange, float maxRange, bool updateMinRange, bool updateMaxRange, ModuleFireArcDescr.Item section)
        {
            AtlasDescr.SpriteInfo info = GetTextureInfo(section);
            // V is flipped, so vMin comes from 1 - Vmin and vMax from 1 - Vmax.
            float vMin = 1.0f - info.Vmin;
            float vMax = 1.0f - info.Vmax;

            // indices per section
            int numVertices = ((int)sNumSegments + 1) * 2; // add a vertex for the last iteration
            int numIndices = (int)sNumSegments * 2;
            // Each section owns a fixed block, so section 1 starts at vertex 402 and index 1200.
            int currentIndex = numIndices * sectionIndex * 3;
            int currentVertex = numVertices * sectionIndex;

            IsoCartXForms isoXform = FxManager.mIso;
            float angleStep = MathUtils.TWO_PI / (float)sNumSegments;
            float angle = 0.0f;
            float uStep = (info.Umax - info.Umin) / sNumSegments;
            float u = info.Umin;

            Vector2 dir = new Vector2(1.0f, 0.0f);
            Vector2 pos;
            // Either edge can follow the module outline by adding the per-angle offset; an edge
            // without the offset stays a true circle.
            float transformedMinRange = minRange + (updateMinRange ? sModule2x2[0] : 0.0f);
            float transformedMaxRange = maxRange + (updateMaxRange ? sModule2x2[0] : 0.0f);
            isoXform.serverToIsoCoords(dir.x * transformedMinRange, dir.y * transformedMinRange, out pos);
            AddVertex(currentVertex, pos.x, pos.y, u, vMin, section.Color);
            isoXform.serverToIsoCoords(dir.x * transformedMaxRange, dir.y * transformedMaxRange, out pos);
            AddVertex(currentVertex + 1, pos.x, pos.y, u, vMax, section.Color);
            // Each pass adds the pair of vertices for angle i and two triangles joining that pair
            // to the previous one, inner edge to outer edge.
            for (uint i = 1; i < sNumSegments; ++i)
            {
                u += uStep;
                angle += angleStep;
                dir = MathUtils.Vec2FromAngle(angle);

                transformedMinRange = minRange + (updateMinRange ? sModule2x2[i] : 0.0f);
                transformedMaxRange = maxRange + (updateMaxRange ? sModule2x2[i] : 0.0f);
                isoXform.serverToIsoCoords(dir.x * transformedMinRange, dir.y * transformedMinRange, out pos);
                AddVertex(currentVertex + 2, pos.x, pos.y, u, vMin, section.Color);
                isoXform.serverToIsoCoords(dir.x * transformedMaxRange, dir.y * transformedMaxRange, out pos);
                AddVertex(currentVertex + 3, pos.x, pos.y, u, vMax, section.Color);
                
                mIndicies[currentIndex] = currentVertex;    mIndicies[currentIndex+1] = currentVertex + 3;   mIndicies[currentIndex+2] = currentVertex + 2;
                mIndicies[currentIndex+3] = currentVertex;  mIndicies[currentIndex+4] = currentVertex + 1;   mIndicies[currentIndex+5] = currentVertex + 3;
                
                currentIndex += 6;
                currentVertex += 2;
            }


            // do the last one with a modified u (to map properly) and minRange with offset.
            dir.x = 1.0f;
            dir.y = 0.0f;
            u = info.Umax;
            transformedMinRange = minRange + (updateMinRange ? sModule2x2[0] : 0.0f);
            transformedMaxRange = maxRange + (updateMaxRange ? sModule2x2[0] : 0.0f);
            // The closing pair lands at vertices 400 and 401 of the section, which makes 402
            // vertices and 200 quads around the ring.
            isoXform.serverToIsoCoords(dir.x * transformedMinRange, dir.y * transformedMinRange, out pos);
            AddVertex(currentVertex + 2, pos.x, pos.y, u, vMin, section.Color);
            isoXform.serverToIsoCoords(dir.x * transformedMaxRange, dir.y * transformedMaxRange, out pos);
            AddVertex(currentVertex + 3, pos.x, pos.y, u, vMax, section.Color);
            
            mIndicies[currentIndex] = currentVertex;    mIndicies[currentIndex+1] = currentVertex + 3;   mIndicies[currentIndex+2] = currentVertex + 2;
            mIndicies[currentIndex+3] = currentVertex;  mIndicies[currentIndex+4] = currentVertex + 1;   mIndicies[currentIndex+5] = currentVertex + 3; 
            currentIndex += 6;
        }


        void Generate()
        {
            int numSections = 2; // Cap and fill
            // A positive inner range leaves a hole, so a third section draws an inner cap; with
            // mMinRange 0, only the cap and fill are built.
            if (mMinRange > 0) // Vector, we need to generate the otherside cap.
                numSections = 3;

            int vertexCount = ((int)sNumSegments + 1) * 2 * numSections;
            int indexCount = (int)sNumSegments * 2 * numSections;

            ReallocateData(indexCount, vertexCount, 0);


            // Generate cap
            float minRange = mMaxRange - mModuleFireArcDescr.Cap.Width * 1.0f;
            float maxRange = mMaxRange;
            GenerateSection(0, minRange, maxRange, true, true, mModuleFireArcDescr.Cap);

            // Generate fill
            minRange = mMinRange;
            maxRange = mMaxRange;
            // The fill's inner edge stays circular at mMinRange, while its outer edge follows the
            // outline.
            GenerateSection(1, minRange, maxRange, false, true, mModuleFireArcDescr.Fill);

            if(numSections > 2)
            {
                minRange = mMinRange;
                maxRange = mMinRange + (mMinRange > 0 ? mModuleFireArcDescr.Cap.Width * 1.0f : 0.0f);
                // The inner cap spans Cap.Width outward from mMinRange and uses no outline
                // offsets.
                GenerateSection(2, minRange, maxRange, false, false, mModuleFireArcDescr.Cap);
            }
            
            UpdateMeshData(indexCount, vertexCount, null);
        }

        /// <summary>
        /// Holds one offset per segment angle plus a copy of the first, read by GenerateSection;
        /// every entry stays zero until InitModule2x2 runs.
        /// </summary>
        static float[] sModule2x2 = new float[sNumSegments + 1];
        public static void InitModule2x2(float tileSize)
        {
            float angle = 0.0f;
            float angleStep = MathUtils.TWO_PI / (float)sNumSegments;
            bool done = false;
            for (uint i = 0; i < sNumSegments; ++i)
            {
                Vector2 intersection;
                Vector2 dir = MathUtils.Vec2FromAngle(angle) * tileSize * 2.0f;
                // A ray twice tileSize long is tested against a rounded square of size tileSize
                // with a corner radius of half a tile; the done flag means only the first failure
                // is logged and has its offset set to zero.
                if (!IntersectUtils.LineRoudedAABBIntersect(0, 0, dir.x, dir.y, 0, 0, tileSize, tileSize, tileSize * 0.5f, out intersection) && !done)
                {
                    log.Error("InitModule2x2 failed");
                    done = true;
                    intersection.y = 0;
                }

                sModule2x2[i] = (tileSize * 2.0f * intersection.y);
                angle += angleStep;
            }

            // The extra entry copies entry 0, so the closing vertex at angle 0 gets the same
            // offset as the first vertex.
            sModule2x2[sNumSegments] = sModule2x2[0];
        }
    }
}
