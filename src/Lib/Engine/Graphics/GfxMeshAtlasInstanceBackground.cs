/*
 * Builds a static background mesh of randomly scattered textured quads from the layers of a
 * BackgroundMeshDescr. Init calls Generate. If any layer names a distribution map, each map is
 * loaded through DataManager and LoadedDistributionMap counts the arrivals; GenerateMeshData then
 * runs once every map is in, otherwise it runs at once. GenerateMeshData sizes the buffers exactly
 * for every element. Each layer then either scatters its quads around an offset or spreads them
 * over the pixels of its distribution map in proportion to alpha, and the result is uploaded
 * through UpdateMeshData. Each frame, Update scrolls the texture for animated atlases and Render
 * rebinds the atlas texture when it changes.
 */
using System.Collections.Generic;
using System.Linq;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace Lib.Engine.Graphics
{
    /// <summary>
    /// A mesh that can use an atlas texture.
    /// Used for X1&X2...
    /// </summary>
    public class GfxMeshAtlasInstanceBackground : GfxMeshAtlasInstance
    {
        private BackgroundMeshDescr mBackgroundMeshDescr;
        private Dictionary<string, Texture2D> mDistributionTextures;
        /// <summary>
        /// The expected and received distribution map counts; LoadedDistributionMap compares them.
        /// </summary>
        private int mNumDistributionMapUrlCount;
        private int mLoadedDistributionMaps;
        /// <summary>
        /// Lowered by GenerateQuads to the smallest layer ZMin seen. It starts at 0, so only
        /// negative values change it.
        /// </summary>
        private float mZMin;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="descr"></param>
        public GfxMeshAtlasInstanceBackground(BackgroundMeshDescr descr) : base(descr)   // a own name is not necessary, the background will not be rendered instanced, because its in world projection
        {
            mBackgroundMeshDescr = descr;
            // The template is copied so that this instance's texture and blend mode do not change
            // the shared template.
            Material mat = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/Background"));
            DebugUtils.Assert(mat != null);
            // The atlas texture can still be null here; Render picks it up later.
            mAtlasTextureCache = mTextureAtlas.AtlasBase.Texture;
            if (mAtlasTextureCache != null)
            {
                mat.SetTexture("_MainTex", mAtlasTextureCache);
            }
            // Cached is set only for atlases whose URL contains one of these two names.
            mTextureAtlas.Cached = mTextureAtlas.AtlasBase.Url.Contains("backgroundatlas_stars") || mTextureAtlas.AtlasBase.Url.Contains("backgroundatlas_small_stars");

            // "add" selects additive blending; any other value selects lerp.
            Gfx.SetMaterialAlphaBlendMode(mat, mBackgroundMeshDescr.AlphaBlendMode == "add" ? Gfx.AlphaBlend.Add : Gfx.AlphaBlend.Lerp);
            Primitive.Material = mat;
            // This is set before Init, so ReallocateData allocates the colour array that
            // GenerateQuads writes into.
            UseColors = true;
        }        
        
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Init the mesh.
        /// </summary>
        /// <param name="bv"></param>
        public void Init(BackgroundSystemDescr.BackgroundViewport bv)
        {
            Generate(bv);
        }

        public BackgroundMeshDescr BackgroundMeshDescr
        {
            get { return mBackgroundMeshDescr; }
        }

        /// <summary>
        /// Update mesh
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="backgroundCamera"></param>
        /// <param name="gameCamera"></param>
        public void Update(float dt, Camera backgroundCamera, Camera gameCamera, int animatedTextureCount, float animSpeed)
        {
            dt *= TimeManager.TimeScale;

            // animate uv offset
            if (animatedTextureCount > 1)
            {
                // Example: game time 3.4 s at speed 1 gives l = 3.4 and m = 0.4. With 4 tiles,
                // (int)(1.6) = 1, so m = 0.25 and the texture shifts by one tile along V.
                float l = TimeManager.GetGameTimeSeconds() * animSpeed;
                float m = l - (int)l;   // local multiple rounds of [0,1], e.g 3.4f => 0.4f
                m = (int)(m * animatedTextureCount) / (float)animatedTextureCount;      // quantize to tile
                Primitive.Material.SetTextureOffset("_MainTex", new Vector2(0, m));  
            }
        }

        /// <summary>
        /// Render the mesh
        /// </summary>
        /// <param name="ra"></param>
        /// <param name="renderOrderId"></param>
        public override void Render(GfxRenderAction ra, int renderOrderId)
        {
            // The texture reference is compared every frame. On a change, it is rebound and
            // OnTextureUpdate shows the instance only if the new texture is not null.
            Texture t = mTextureAtlas.AtlasBase.Texture;
            if (mAtlasTextureCache != t)
            {
                mAtlasTextureCache = t;
                Primitive.Material.SetTexture("_MainTex", t);
                OnTextureUpdate();
            }
            base.Render(ra, renderOrderId);            
        }

        /// <summary>
        /// Generates all the data that is needed for the rendering.
        /// Can be called multiple times in order to recalculate the data.
        /// </summary>
        /// <param name="bv"></param>
        private void Generate(BackgroundSystemDescr.BackgroundViewport bv)
        {            
            // With no layers, or LODLevel 0, no mesh is generated.
            if (mBackgroundMeshDescr.Layers != null)  // its either distribution map or layers
            {                
                if(mBackgroundMeshDescr.LODLevel == 0)
                {
                    return;
                }
                var layers = mBackgroundMeshDescr.Layers;
                int numLayers = layers.Length;

                // count number of distribution maps
                mNumDistributionMapUrlCount = 0;
                // Both counters are reset so Generate can run again.
                mLoadedDistributionMaps = 0;
                for (int i = 0; i < numLayers; ++i)
                {
                    BackgroundMeshDescr.Layer layer = layers[i];
                    if (!string.IsNullOrEmpty(layer.DistributionMapUrl))
                    {
                        mNumDistributionMapUrlCount++;
                    }
                }

                if (mNumDistributionMapUrlCount == 0)   // if there are no distribution maps, we will start right away
                {
                    GenerateMeshData(bv);
                }
                else // for every disrtibution map defined, we are going to wait till the resource is loaded
                {                    
                    // A fresh dictionary is created on each run.
                    mDistributionTextures = new Dictionary<string, Texture2D>();

                    for (int i = 0; i < numLayers; ++i)
                    {
                        BackgroundMeshDescr.Layer layer = layers[i];
                        string url = layer.DistributionMapUrl;
                        if (string.IsNullOrEmpty(url) == false)
                        {
                            // Each callback carries its URL and viewport. Two layers with the same
                            // URL are counted twice and loaded twice, both writing the same
                            // dictionary key.
                            Singleton<DataManager>.Inst.Load(url, Call<object>.Make<string, BackgroundSystemDescr.BackgroundViewport>(LoadedDistributionMap, url, bv));
                        }
                    }                    
                }                
            }
        }

        public void LoadedDistributionMap(object distributionMap, string url, BackgroundSystemDescr.BackgroundViewport bv)
        {
            // A result that is not a Texture2D is stored as null, and that layer later emits
            // nothing.
            mDistributionTextures[url] = distributionMap as Texture2D;
            mLoadedDistributionMaps++;
            // The mesh is built only when the last expected callback arrives.
            if (mLoadedDistributionMaps == mNumDistributionMapUrlCount)
            {
                GenerateMeshData(bv);
            }
        }

        private void GenerateMeshData(BackgroundSystemDescr.BackgroundViewport bv)
        {            
            var layers = mBackgroundMeshDescr.Layers;
            int numLayers = layers.Length;

            // get max numbers of vertices and indicies
            int allElementCount = 0;
            for (int i = 0; i < numLayers; ++i)
            {
                BackgroundMeshDescr.Layer layer = layers[i];
                allElementCount += layer.Count;
            }
            // Sizing uses every layer's Count, including layers that are skipped later.
            // Distribution-map layers emit at most about Count quads, so this bound holds for them
            // too.
            int numTriangles = allElementCount * 2;
            int numVertices = allElementCount * 4;
            // Exact allocation gives 4 vertices and 6 index slots per element.
            ReallocateData(numTriangles, numVertices, 0, true);

            // do not build something, when there is nothing to build
            if(numLayers <= 0)
            {
                return;
            }

            int vertexIndex = 0;
            int triangleIndex = 0;

            // create data
            // modulo base, so way function works really good out of the box, to get the random behavior changed use absolute (and different) time values
            Random.seed = 7337;

            float backgroundSizeX = mBackgroundMeshDescr.BackgroundSize.Val.x;
            float backgroundSizeY = mBackgroundMeshDescr.BackgroundSize.Val.y;

            float layerGlobalOffX = 0;
            float layerGlobalOffY = 0;

            // Sentinel entry for elements with an empty URL. GenerateQuads skips it, so such an
            // element still takes up a random pick but emits no quad.
            var dummyData = new AtlasDescr.SpriteInfo();
            dummyData.HotspotX = -99999;

            for (int layerIndex = 0; layerIndex < numLayers; ++layerIndex)
            {
                BackgroundMeshDescr.Layer layer = layers[layerIndex];

                int numElements = layer.Elements.Length;
                int count = layer.Count;
                // count &numElements must be > 0 to allow for empty layers
                if (numElements > 0 && layer.Dynamic == false && count > 0)
                {
                    List<AtlasDescr.SpriteInfo> atlasInfos = new List<AtlasDescr.SpriteInfo>(numElements);
                    
                    for (int i = 0; i < numElements; ++i)
                    {
                        string atlasName = layer.Elements[i].Url;
                        if (string.IsNullOrEmpty(atlasName))
                        {
                            atlasInfos.Add(dummyData);
                        }
                        else
                        {
                            // For "prefix:name", only the part after the first colon is looked up;
                            // for example, "atlas:star01" becomes "star01". Only the first frame's
                            // info is used.
                            int separatorIndex = atlasName.IndexOf(":");
                            if (separatorIndex >= 0)
                            {
                                atlasName = atlasName.Substring(separatorIndex + 1);
                            }
                            atlasInfos.Add(mTextureAtlas.GetInfo(atlasName, false).GetInfo(0));
                        }
                    }

                    // -1 means no offset was given and falls back to layerGlobalOff, which stays
                    // 0. The distribution-map branch uses XOffset and YOffset directly instead.
                    float offsetX = (layer.XOffset != -1 ? layer.XOffset : layerGlobalOffX) ;
                    float offsetY = (layer.YOffset != -1 ? layer.YOffset : layerGlobalOffY);

                    // distribution map version
                    if (!string.IsNullOrEmpty(layer.DistributionMapUrl))
                    {
                        Texture2D tex = null;
                        // If the map is missing or null, the layer emits nothing.
                        if (mDistributionTextures.TryGetValue(layer.DistributionMapUrl, out tex) && tex != null)
                        {
                            var alphaTexValues = tex.GetPixels();
                            
                            // Total alpha in 0–255 units, used to share Count among the pixels.
                            int sum = 0;
                            int alphaTexValuesCount = alphaTexValues.Length;
                            for(int i = 0; i < alphaTexValuesCount; ++i)
                            {
                                sum += (int)(alphaTexValues[i].a * 255);
                            }

                            int texW = tex.width;
                            int texH = tex.height;
                            
                            // Each pixel becomes one cell of the background area, and start is the
                            // centre of the first cell. Example: size 1000 and width 10 give xStep
                            // 100 and startX = XOffset − 450. Pixels are read in GetPixels order,
                            // with each new row placed lower.
                            float xStep = backgroundSizeX / texW;
                            float yStep = backgroundSizeY / texH;
                            float startX = layer.XOffset - backgroundSizeX / 2 + xStep / 2;
                            float startY = layer.YOffset + backgroundSizeY / 2 - yStep / 2;
                            
                            float remainder = 0;
                            int alphaTexIndex = 0;
                            for (int v = 0; v < texH; ++v)
                            {
                                float ypos = startY - v * yStep;
                                for (int u = 0; u < texW; ++u)
                                {
                                    float xpos = startX + u * xStep;

                                    int alphaVal = (int)(alphaTexValues[alphaTexIndex++].a * 255);                                    

                                    // radiate the stars depending on current mapped alpha value
                                    if (alphaVal > 0 && sum > 0)
                                    {                                        
                                        // Error diffusion. With Count 100 and sum 510, a pixel of
                                        // alpha 255 gets 50 quads. A pixel of alpha 1 adds about
                                        // 0.196, which carries over in remainder until it reaches
                                        // a whole quad. Zero-alpha pixels leave remainder
                                        // unchanged.
                                        float ceilCount = (float)alphaVal / sum;
                                        float floatRad = remainder + ceilCount * count;
                                        int intRad = (int)floatRad;
                                        remainder = floatRad - intRad;

                                        if(intRad >= 1)
                                        {
                                            // Quads are scattered around the cell centre; the cell
                                            // size becomes the width, so by default the maximum
                                            // radius is half a cell.
                                            GenerateQuads(xpos, ypos, xStep, yStep, intRad, numElements, ref vertexIndex, ref triangleIndex, layer, atlasInfos, bv.AnimatedTextureCount);                                 
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else 
                    {
                        // Without a map, the whole background size is the scatter area around the
                        // offset.
                        GenerateQuads(offsetX, offsetY, backgroundSizeX, backgroundSizeY, count, numElements, ref vertexIndex, ref triangleIndex, layer, atlasInfos, bv.AnimatedTextureCount);
                    }
                }
            }   // for each layer

            // triangleIndex is the count of index entries written, as UpdateMeshData expects.
            UpdateMeshData(triangleIndex, vertexIndex, null);
        }
        
        private void GenerateQuads(float offsetX, float offsetY, float width, float height, int count, int numElements, ref int vertexIndex, ref int triangleIndex, BackgroundMeshDescr.Layer layer, List<AtlasDescr.SpriteInfo> atlasInfos, int animTexCount)
        {           
            // Each iteration picks a depth, a direction, a distance and an element, and writes one
            // quad unless the element is the sentinel, advancing the counters by 4 vertices and 6
            // indices.
            Color32 color = mBackgroundMeshDescr.Color;

            var p0 = new Vector2(0, 0);
            var p1 = new Vector2(0, 0);
            var p2 = new Vector2(0, 0);
            var p3 = new Vector2(0, 0);

            if (mZMin > layer.ZMin)
            {
                mZMin = layer.ZMin;
            }

            float totalZMin = mBackgroundMeshDescr.TotalZMin;
            float totalDist = mBackgroundMeshDescr.TotalZDistance;
            float distMult = mBackgroundMeshDescr.DistanceMultiplier;

            // A negative radius means "use the default": minimum 0 and maximum half the width.
            // Layer radii override these the same way.
            float minRadius = mBackgroundMeshDescr.MinRadius >= 0 ? mBackgroundMeshDescr.MinRadius : 0.0f;
            float maxRadius = mBackgroundMeshDescr.MaxRadius >= 0 ? mBackgroundMeshDescr.MaxRadius : width / 2;

            float zDistance = 0;
            float zNear = 60000;

            // Layer Z factors are scaled by zNear; for example, ZMax 0.2 gives layerNear 12000.
            float layerNear = zDistance + layer.ZMax * zNear;
            float layerFar = zDistance + layer.ZMin * zNear;
            float rand;
            float layerMinRadius = layer.MinRadius >= 0 ? layer.MinRadius : minRadius;
            float layerMaxRadius = layer.MaxRadius >= 0 ? layer.MaxRadius : maxRadius;
            float layerDistance = layerMaxRadius - layerMinRadius;

            Color32 fogColor = layer.FogColor;
            float fogMin = layer.FogZMin;
            float fogMax = layer.FogZMax;

            // Fog is off when FogZMin and FogZMax are almost equal, which also keeps the division
            // below from using a near-zero range.
            bool useFog = Mathf.Abs(fogMax - fogMin) > 0.0001f;

            for (int li = 0; li < count; ++li)
            {                
                rand = Random.value;
                // Depth is uniform between the layer's near and far planes; dist normalises it by
                // the total Z range.
                float z = layerNear + (layerFar - layerNear) * rand;                
                float dist = (z - totalZMin) / totalDist;

                // A random direction in the positive quadrant; the 0.01 keeps it from being a zero
                // vector before Normalize. The sign flips below spread it over all four quadrants.
                p0.Set(Random.value + 0.01f, Random.value + 0.01f);
                p0.Normalize();

                // distance spread changes the distance intensity on a linear basis (enable when multiple distribution functions are used)
                float distanceScale = 1.0f;
                if (layer.DistanceSpread)
                {
                    // Mathf.Lerp clamps dist, so the scale runs from DistanceMultiplier at dist 0
                    // to 1 at dist 1 or more.
                    distanceScale = Mathf.Lerp(distMult, 1.0f, dist);
                }

                // Each axis draws its own random fraction of the min-to-max radius band.
                float xpos = offsetX + (p0.x * layerMinRadius + p0.x * Random.value * layerDistance) * distanceScale * (Random.value >= 0.5f ? 1 : -1);
                float ypos = offsetY + (p0.y * layerMinRadius + p0.y * Random.value * layerDistance) * distanceScale * (Random.value >= 0.5f ? 1 : -1);

                // The upper bound is exclusive, so indices run from 0 to numElements − 1.
                int textureindex = Random.Range(0, numElements);

                var atlasInfo = atlasInfos[textureindex];
                var element = layer.Elements[textureindex];

                if (atlasInfo.HotspotX > -99998 && !string.IsNullOrEmpty(element.Url))    // dummy check
                {
                    // determine w h to draw at a larger area then needed to reduce clipping
                    // this is an adhoc estimation, there are values of 0.65*max possible.
                    // we could implement an better function to calculate this (antialias) based on width height and rotation.
                    // maths suggest it would be: sqrt(w*w + h*h) - but thats not 100% the same due a 2d filter is a vector field :) , we optimize the quad size on a 4 way basis                                                                
                    float w = (element.ScaleToBackgroundSize ? width : element.Width) / 2;
                    float h = (element.ScaleToBackgroundSize ? height : element.Height) / 2;
                    // Corners run top-left, bottom-left, bottom-right, top-right, matching the
                    // index pattern 0-1-2, 0-2-3.
                    p0.x = -w;
                    p0.y = h;
                    p1.x = -w;
                    p1.y = -h;
                    p2.x = w;
                    p2.y = -h;
                    p3.x = w;
                    p3.y = h;

                    if (layer.Rotate)
                    {
                        // A random full-turn rotation about the quad centre.
                        float angle = Random.value * 3.1415927f * 2;
                        p0 = MathUtils.Rotate(p0, angle);
                        p1 = MathUtils.Rotate(p1, angle);
                        p2 = MathUtils.Rotate(p2, angle);
                        p3 = MathUtils.Rotate(p3, angle);
                    }

                    mVertices[vertexIndex + 0].Set(xpos + p0.x, ypos + p0.y, z);
                    mVertices[vertexIndex + 1].Set(xpos + p1.x, ypos + p1.y, z);
                    mVertices[vertexIndex + 2].Set(xpos + p2.x, ypos + p2.y, z);
                    mVertices[vertexIndex + 3].Set(xpos + p3.x, ypos + p3.y, z);

                    // The atlas V coordinates are flipped.
                    float vmin = 1 - atlasInfo.Vmin;
                    float vmax = 1 - atlasInfo.Vmax;

                    // Only Vmin is used here. Example: Vmin 0 gives vmin 1, and with 4 tiles vmin
                    // becomes 0.25. With ta = 1, V spans 0.25 to 0.5.
                    if (animTexCount > 1)
                    {
                        vmin /= animTexCount;
                        int ta = (int)(Random.value * (animTexCount-1));
                        
                        vmax = vmin * (float)ta;
                        vmin *= ta+1;
                    }

                    mUvs[vertexIndex + 0].Set(atlasInfo.Umin, vmax);
                    mUvs[vertexIndex + 1].Set(atlasInfo.Umin, vmin);
                    mUvs[vertexIndex + 2].Set(atlasInfo.Umax, vmin);
                    mUvs[vertexIndex + 3].Set(atlasInfo.Umax, vmax);                    

                    Color32 starColor = color;
                    if (useFog)
                    {
                        // Fog depth reuses the same random value as z, but in the layer's unscaled
                        // Z units. At FogZMin the quad keeps its own colour; at FogZMax it takes
                        // the fog colour.
                        float dep = layer.ZMax + (layer.ZMin - layer.ZMax) * rand;
                        float fogdist = Mathf.Clamp01((fogMax - dep) / (fogMax - fogMin));
                        starColor = Color32.Lerp(fogColor, starColor, fogdist);
                    }
                    
                    mColors[vertexIndex + 0] = starColor;
                    mColors[vertexIndex + 1] = starColor;
                    mColors[vertexIndex + 2] = starColor;
                    mColors[vertexIndex + 3] = starColor;

                    mIndicies[triangleIndex + 0] = vertexIndex + 0;
                    mIndicies[triangleIndex + 1] = vertexIndex + 1;
                    mIndicies[triangleIndex + 2] = vertexIndex + 2;

                    mIndicies[triangleIndex + 3] = vertexIndex + 0;
                    mIndicies[triangleIndex + 4] = vertexIndex + 2;
                    mIndicies[triangleIndex + 5] = vertexIndex + 3;

                    vertexIndex += 4;
                    triangleIndex += 6;
                }   // dummy check
            }   // number of instances per layer
        }   // void function
    }
}
