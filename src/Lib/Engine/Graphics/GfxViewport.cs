/*
 * Owns the render batches of one viewport (sprite, shape, effect, trail, font and mesh atlas
 * instances plus plain Unity meshes) and draws them in a fixed order each frame. The Get*Instance
 * methods find a batch by a string key or create it, set it to the viewport's culling layer and
 * keep it for reuse. Render walks every list and gives each item the next value of a render-order
 * counter shared with the caller, so later groups queue after earlier ones. Dispose releases all
 * batches and destroys both materials.
 */
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Fx;
using UnityEngine;

namespace Lib.Engine.Graphics
{
    public class GfxViewport : Disposable
    {
        public string Name;
        public bool Visible;

        /// <summary>
        /// Keyed lists are searched linearly; list order is also the order batches are drawn in.
        /// </summary>
        protected List<KeyValuePair<string, FxSpriteAtlasInstance>> mFxSpriteAtlasInstances =
            new List<KeyValuePair<string, FxSpriteAtlasInstance>>();
        protected List<KeyValuePair<string, FxTrailAtlasInstance>> mFxTrailAtlasInstances =
            new List<KeyValuePair<string, FxTrailAtlasInstance>>();

        protected List<KeyValuePair<string, GfxSpriteAtlasInstance>> mSpriteAtlasInstances =
            new List<KeyValuePair<string, GfxSpriteAtlasInstance>>();

        protected List<KeyValuePair<string, GfxShapeAtlasInstance>> mShapeAtlasInstances =
            new List<KeyValuePair<string, GfxShapeAtlasInstance>>();

        protected List<KeyValuePair<string, GfxFontInstance>> mFontInstances =
            new List<KeyValuePair<string, GfxFontInstance>>();

        /// <summary>
        /// Supplies the debugging parent object and the camera handed to newly created batches.
        /// </summary>
        public GfxRenderAction RenderAction;
        public bool AutoSort;

        /// <summary>
        /// Given to every batch, Unity mesh and mesh atlas instance added to this viewport.
        /// </summary>
        protected int mCullingLayer;
        /// <summary>
        /// Depth range passed only to new sprite atlas instances; both default to 0.
        /// </summary>
        private float mDepthNear;
        private float mDepthFar;

        public Material ViewportMat;
        public Material ShapeLineMat;

        protected List<GfxMeshAtlasInstance> mMeshAtlasInstances = new List<GfxMeshAtlasInstance>();
        protected List<GfxUnityMesh> mUnityMeshes = new List<GfxUnityMesh>();

        public RenderPropertiesData RenderProperties = new RenderPropertiesData();

        /// <summary>
        /// Render compares this bucket's Sequence with mBucketSequenceNumber to decide whether
        /// sprite batches get their update flag this frame.
        /// </summary>
        private Gfx.FrequencyUpdateBucket mFrequencyUpdateBucket;
        private int mBucketSequenceNumber;

        public GfxViewport(GfxRenderAction ra, string name, int cullingLayer,
            float depthNear = 0, float depthFar = 0, Material viewportMaterial = null,
            int refreshFrequency = 1)
        {
            RenderAction = ra;
            Name = name;
            mCullingLayer = cullingLayer;
            Visible = true;
            mDepthNear = depthNear;
            mDepthFar = depthFar;
            ViewportMat = viewportMaterial;
            // refreshFrequency (default 1) selects the bucket; the number written out is the
            // sequence value that marks this viewport's update frames.
            mFrequencyUpdateBucket = Gfx.Inst.GetFrequencyUpdateBucket(refreshFrequency, out mBucketSequenceNumber);
        }

        public int CullingLayer
        {
            get { return mCullingLayer; }
        }

        public float DepthNear
        {
            get { return mDepthNear; }
        }

        /// <summary>
        /// Each keyed batch is disposed before its list is cleared. Both materials are destroyed
        /// here, including one passed to the constructor, so a caller must not use that material
        /// after disposing the viewport.
        /// </summary>
        public override void Dispose()
        {
            int n = mFxSpriteAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mFxSpriteAtlasInstances[i].Value.Dispose();
            }

            mFxSpriteAtlasInstances.Clear();

            n = mFxTrailAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mFxTrailAtlasInstances[i].Value.Dispose();
            }

            mFxTrailAtlasInstances.Clear();

            n = mSpriteAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mSpriteAtlasInstances[i].Value.Dispose();
            }

            mSpriteAtlasInstances.Clear();

            n = mShapeAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mShapeAtlasInstances[i].Value.Dispose();
            }

            mShapeAtlasInstances.Clear();

            n = mFontInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mFontInstances[i].Value.Dispose();
            }

            mFontInstances.Clear();

            SafeDispose(ref mMeshAtlasInstances);
            SafeDispose(ref mUnityMeshes);

            if (ViewportMat != null)
            {
                // Object.Destroy takes effect at the end of the current frame, not immediately.
                UnityEngine.Object.Destroy(ViewportMat);
                ViewportMat = null;
            }

            if (ShapeLineMat != null)
            {
                UnityEngine.Object.Destroy(ShapeLineMat);
                ShapeLineMat = null;
            }

            mFrequencyUpdateBucket = null;
            base.Dispose();
        }

        /// <summary>
        /// Keyed by name alone: an existing entry is returned even if atlas or ab differ from the
        /// ones it was created with.
        /// </summary>
        public FxSpriteAtlasInstance GetFxSpriteAtlasInstance(string name, GfxTextureAtlas atlas, Gfx.AlphaBlend ab)
        {
            FxSpriteAtlasInstance inst = null;
            int n = mFxSpriteAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                if (mFxSpriteAtlasInstances[i].Key == name)
                {
                    inst = mFxSpriteAtlasInstances[i].Value;
                    break;
                }
            }

            if (inst == null)
            {
                inst = new FxSpriteAtlasInstance(atlas, this, ab, RenderAction.DebuggingGameObject);
                inst.SetCullingLayer(mCullingLayer);
                mFxSpriteAtlasInstances.Add(
                    new KeyValuePair<string, FxSpriteAtlasInstance>(name, inst));
            }

            return inst;
        }

        public FxTrailAtlasInstance GetFxTrailAtlasInstance(string name, GfxTextureAtlas atlas, Gfx.AlphaBlend ab)
        {
            FxTrailAtlasInstance inst = null;
            int n = mFxTrailAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                if (mFxTrailAtlasInstances[i].Key == name)
                {
                    inst = mFxTrailAtlasInstances[i].Value;
                    break;
                }
            }

            if (inst == null)
            {
                // Trail batches also receive the render action's camera, unlike sprite effect
                // batches.
                inst = new FxTrailAtlasInstance(atlas, this, ab, RenderAction.DebuggingGameObject,RenderAction.Camera);
                inst.SetCullingLayer(mCullingLayer);
                mFxTrailAtlasInstances.Add(
                    new KeyValuePair<string, FxTrailAtlasInstance>(name, inst));
            }

            return inst;
        }

        public GfxSpriteAtlasInstance GetSpriteAtlasInstance(string name, Descriptor.BitmapDescr bitmapDescr)
        {
            // Text after the first colon is dropped, so 'hud:icon' and 'hud:arrow' share the 'hud'
            // batch, and bitmapDescr only matters when that batch is first created.
            int subNameIndex = name.IndexOf(":");
            var baseName = subNameIndex > -1 ? name.Substring(0, subNameIndex) : name;

            GfxSpriteAtlasInstance inst = null;
            int n = mSpriteAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                if (mSpriteAtlasInstances[i].Key == baseName)
                {
                    inst = mSpriteAtlasInstances[i].Value;
                    break;
                }
            }

            if (inst == null)
            {
                inst = new GfxSpriteAtlasInstance(baseName, bitmapDescr, this, RenderAction.DebuggingGameObject,
                    mDepthNear,
                    mDepthFar, ViewportMat);
                inst.SetCullingLayer(mCullingLayer);
                mSpriteAtlasInstances.Add(
                    new KeyValuePair<string, GfxSpriteAtlasInstance>(baseName, inst));
            }

            return inst;
        }

        public GfxShapeAtlasInstance GetShapeAtlasInstance(string name, Descriptor.ShapeDescr shapeDescr, int shapeShareId)
        {
            int subNameIndex = name.IndexOf(":");
            var baseName = subNameIndex > -1 ? name.Substring(0, subNameIndex) : name;
            // The key gains shape type, blend mode and share id: 'ui:bar' with type X, mode Y and
            // id 3 becomes 'ui_XY_3'.
            baseName += "_" + shapeDescr.Type.ToString() + shapeDescr.AlphaBlendMode.ToString() + "_" + shapeShareId;

            GfxShapeAtlasInstance inst = null;
            int n = mShapeAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                if (mShapeAtlasInstances[i].Key == baseName)
                {
                    // Several batches may share a key; the first that is not full is reused, and
                    // when all are full a new one is appended under the same key.
                    if (!mShapeAtlasInstances[i].Value.IsFull())
                    {
                        inst = mShapeAtlasInstances[i].Value;
                        break;
                    }
                }
            }

            if (inst == null)
            {
                inst = new GfxShapeAtlasInstance(baseName, shapeDescr, this, RenderAction.DebuggingGameObject,
                    ShapeLineMat);
                inst.SetCullingLayer(mCullingLayer);
                mShapeAtlasInstances.Add(
                    new KeyValuePair<string, GfxShapeAtlasInstance>(baseName, inst));
            }

            return inst;
        }

        public GfxFontInstance GetFontInstance(GfxFont font, Gfx.AlphaBlend alphaBlendMode)
        {
            DebugUtils.Assert(font != null, "font is null");
            DebugUtils.Assert(font.Descr != null, "font ", font.Name, " has null descriptor");

            // One font used with two blend modes gets two batches; two fonts with the same
            // descriptor URL and mode share one.
            var instanceId = string.Concat(font.Descr.Url, "_alpha:", alphaBlendMode);

            GfxFontInstance inst = null;
            int n = mFontInstances.Count;

            for (int i = 0; i < n; i++)
            {
                if (mFontInstances[i].Key == instanceId)
                {
                    inst = mFontInstances[i].Value;
                    break;
                }
            }

            if (inst == null)
            {
                inst = new GfxFontInstance(font, this, alphaBlendMode, RenderAction.DebuggingGameObject);
                inst.SetCullingLayer(mCullingLayer);
                mFontInstances.Add(new KeyValuePair<string, GfxFontInstance>(instanceId, inst));
            }

            return inst;
        }

        /// <summary>
        /// Removes only the first entry for meshGO and then its children; if meshGO was never
        /// registered its children are not visited.
        /// </summary>
        public void RemoveUnityMesh(GameObject meshGO, bool recursive = true)
        {
            for (int i = 0; i < mUnityMeshes.Count; i++)
            {
                if (mUnityMeshes[i].GameObject == meshGO)
                {
                    mUnityMeshes.RemoveAt(i);
                    Transform tr = meshGO.transform;

                    if (recursive)
                    {
                        for (int n = 0; n < tr.childCount; n++)
                        {
                            RemoveUnityMesh(tr.GetChild(n).gameObject, recursive);
                        }
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Sets the object's layer, parents it under the debugging object only when it has no
        /// parent, and with recursive adds every child too. No existing entry is checked, so adding
        /// an object twice registers it twice.
        /// </summary>
        public void AddUnityMesh(GameObject go, bool recursive = true)
        {
            GfxUnityMesh inst = new GfxUnityMesh(go, mCullingLayer);
            inst.Name = go.name;

            if (RenderAction.DebuggingGameObject != null && go.transform.parent == null)
            {
                go.transform.parent = RenderAction.DebuggingGameObject.transform;
            }

            mUnityMeshes.Add(inst);

            if (recursive)
            {
                for (int n = 0; n < go.transform.childCount; n++)
                {
                    AddUnityMesh(go.transform.GetChild(n).gameObject, recursive);
                }
            }
        }

        public void AddMeshAtlasInstance(GfxMeshAtlasInstance mai)
        {
            mai.SetCullingLayer(mCullingLayer);
            mMeshAtlasInstances.Add(mai);
        }

        public void RemoveMeshAtlasInstance(GfxMeshAtlasInstance mai)
        {
            mMeshAtlasInstances.Remove(mai);
        }

        /// <summary>
        /// Draw order is Unity meshes, sprites, mesh atlases, shapes, effect sprites, trails,
        /// fonts. Each item takes renderOrder and increments it, so the caller's counter ends past
        /// this viewport and the next viewport queues after it. Each group except Unity meshes is
        /// timed with the render action's counters.
        /// </summary>
        public void Render(GfxRenderAction ra, ref int renderOrder, float dt)
        {
            int n;

            // True only on frames when the shared bucket has reached this viewport's sequence
            // number; passed only to sprite batches.
            var updateSet = mFrequencyUpdateBucket.Sequence == mBucketSequenceNumber;

            // update unity meshes

            for (int i = 0; i < mUnityMeshes.Count; i++)
            {
                GfxUnityMesh um = mUnityMeshes[i];
                um.Update(renderOrder++, this);
            }

            // Only sprites get scaled time: dt 0.016 at time scale 0.5 gives 0.008, and a scale of
            // 0 passes 0.
            float rdt = dt*TimeManager.TimeScale;

            ra.mPerformanceSprite.Start();

            n = mSpriteAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mSpriteAtlasInstances[i].Value.Render(ra, this, renderOrder++, rdt, updateSet);
            }

            ra.mPerformanceSprite.Stop();

            ra.mPerformanceMesh.Start();

            n = mMeshAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mMeshAtlasInstances[i].Render(ra, renderOrder++);
            }

            ra.mPerformanceMesh.Stop();

            ra.mPerformanceShape.Start();

            n = mShapeAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mShapeAtlasInstances[i].Value.Render(ra, renderOrder++);
            }

            ra.mPerformanceShape.Stop();

            ra.mPerformanceFx.Start();

            n = mFxSpriteAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mFxSpriteAtlasInstances[i].Value.Render(ra, renderOrder++);
            }

            n = mFxTrailAtlasInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mFxTrailAtlasInstances[i].Value.Render(ra, renderOrder++);
            }
            ra.mPerformanceFx.Stop();

            ra.mPerformanceFont.Start();

            n = mFontInstances.Count;

            for (int i = 0; i < n; i++)
            {
                mFontInstances[i].Value.Render(ra, renderOrder++);
            }

            ra.mPerformanceFont.Stop();
        }

        /// <summary>
        /// Ties a GameObject's material render queue to the viewport's order. Prefers a
        /// MeshRenderer, falls back to a SkinnedMeshRenderer, and with neither Update does nothing.
        /// </summary>
        public class GfxUnityMesh : Disposable
        {
            private GameObject mGameObject;
            public Renderer MeshRender;
            public int RenderOrderId;
            public string Name;

            public GfxUnityMesh(GameObject go, int cullingLayer)
            {
                mGameObject = go;
                MeshRender = go.GetComponent<MeshRenderer>();

                if (MeshRender == null)
                {
                    MeshRender = go.GetComponent<SkinnedMeshRenderer>();
                }

                RenderOrderId = -1;
                Name = go.name;
                // Moves the object to the viewport's culling layer so that layer's camera setup
                // decides whether it is drawn.
                go.layer = cullingLayer;
            }

            public GameObject GameObject
            {
                get { return mGameObject; }
            }

            public override void Dispose()
            {
                MeshRender = null;
                base.Dispose();
            }

            public void Update(int renderOrder, GfxViewport viewport)
            {
                if (MeshRender != null)
                {
                    // Renderer.material returns this renderer's own material instance, so the
                    // queue change does not reach materials shared with other renderers.
                    MeshRender.material.renderQueue = renderOrder;
                }
            }
        }

        /// <summary>
        /// Default Always makes the effect depth test pass for every pixel.
        /// </summary>
        public class RenderPropertiesData
        {
            public UnityEngine.Rendering.CompareFunction FxDepthCompare =
                UnityEngine.Rendering.CompareFunction.Always;
        }
    }
}
