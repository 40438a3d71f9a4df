/*
 * Sprite drawn from a texture atlas. Init resolves the viewport and the sprite atlas instance,
 * looks up atlas info for the part of the id after its first colon, precomputes per-frame data and
 * registers the sprite with the atlas instance. Depth orders sprites through CompareTo and is
 * derived from the descriptor's depth, optionally relative to a parent depth. For frame-based
 * descriptors a FrameAnimator steps through the frames, and each frame change reloads the hot spot
 * from the atlas info. Animators can be shared through a static cache keyed by timeline key;
 * storing a sprite in a cache drops its animator, and loading it back builds or fetches one.
 */
using Lib.Engine.Graphics.Keyframer;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Graphics.Display
{
    /// <summary>
    /// The GfxSprite class is used to represent a textured quad that is used to represent
    /// a display entity.
    /// </summary>
    public class GfxSprite : GfxDisplay, IComparable<GfxSprite>
    {
        // Structures and Constants
		protected Descriptor.BitmapDescr mDescriptor;
        protected GfxSpriteAtlasInstance mSpriteAtlasInstance;
        protected GfxTextureAtlasInfo mAtlasInfo;

        /// <summary>
        /// Written directly by InitShared and ParentDepth; only the Depth setter also clears the
        /// atlas instance's Sorted flag.
        /// </summary>
        public float mDepth;
        protected FrameAnimator mAnimator;
        protected bool mIsMirrored;

        // Temporary in-flight variables
        public bool InViewFrustum;
		
		/// <summary>
		/// Initialize a new instance of GfxSprite.
		/// </summary>
		public GfxSprite()
		{
            // The setter touches the atlas instance only when the value differs. mDepth already
            // defaults to 0, so this call is safe to run before any atlas instance exists.
            this.Depth = 0f;
            mStartingFrameCache = -1;
        }

        /// <summary>
        /// Static, so every sprite shares this dictionary; an animator found under a key is reused
        /// as the same object.
        /// </summary>
        protected static Dictionary<string, FrameAnimator> mAnimTimelineCache = new Dictionary<string, FrameAnimator>();
        


        public GfxSpriteAtlasInstance SpriteAtlasInstance
        {
            get { return mSpriteAtlasInstance; }
        }

        public GfxTextureAtlasInfo AtlasInfo
        {
            get { return mAtlasInfo; }
        }

        public override FrameAnimator Animator
        {
            get { return mAnimator; }
        }

        /// <summary>
        /// -1 means no starting frame was requested. The value is kept so InitAnimator can apply it
        /// to an animator created later.
        /// </summary>
        public int mStartingFrameCache = -1;
        protected string mCacheAnimationTimelineKey;
        public string CacheAnimationTimelineKey
        {
            set
            {
                mCacheAnimationTimelineKey = value;
                // When the key already has a cached animator, the sprite adopts it at once; on
                // that path InitAnimator ignores its descriptor argument.
                if (!string.IsNullOrEmpty(mCacheAnimationTimelineKey) && mAnimTimelineCache.ContainsKey(value))
                {
                    InitAnimator(null);
                }
            }
        }

        protected UnityEngine.GameObject mDebugGameObject;

        public override void OnStoredInCache()
        {
            base.OnStoredInCache();
            // Dropped while the sprite is cached; OnLoadedFromCache builds or fetches an animator
            // again.
            mAnimator = null;
        }

        public override bool ForceRefresh
        {
            set
            {
                if (mSpriteAtlasInstance != null)
                {
                    mSpriteAtlasInstance.ForceRefresh = true;
                }
            }
        }

        public override void OnLoadedFromCache()
        {
            base.OnLoadedFromCache();
            if (mDescriptor != null && mDescriptor is Descriptor.FrameBitmapDescr)
            {
                InitAnimator(mDescriptor as Descriptor.FrameBitmapDescr);
            }
        }

		/// <summary>
		/// Dispose of the GfxSprite.
		/// </summary>
		public override void Dispose()
		{
            if (mSpriteAtlasInstance != null)
            {
                mSpriteAtlasInstance.RemoveSprite(this);
                mSpriteAtlasInstance = null;
            }
            mAtlasInfo = null;
			mDescriptor = null;
            mAnimator = null;

            // Unity's object bool check skips a debug object that was never created or has already
            // been destroyed.
            if (mDebugGameObject)
            {
                GameObject.Destroy(mDebugGameObject);
            }

			base.Dispose();
		}

        public int CompareTo(GfxSprite a)
        {
            // Sorts ascending by mDepth; equal depths compare as 0.
            float diff = this.mDepth - a.mDepth;
            if (diff < 0)
            {
                return -1;
            }
            else if (diff > 0)
            {
                return 1;
            }
            return 0;
        }


        public override void CreateKeyframerMapping(ref Dictionary<string, GfxDisplay> mapping)
        {
            CreateKeyframerMappingThis(mDescriptor.KeyframerName, ref mapping);
        }

        protected void InitShared(Descriptor.BitmapDescr bitmapDescr)
        {
            if (bitmapDescr != null)
            {
                mHotSpot = bitmapDescr.HotSpot.Val;

                if (bitmapDescr.Depth != -1f)
                {
                    // This simplifies to depth + 1.0001: a descriptor depth of 0.2 gives 1.2001.
                    // With depth -1 the value is 1.0001.
                    mDepth = 0.9f - ((0.9f - 1f) - bitmapDescr.Depth - 0.0001f);
                }
                else
                {
                    mDepth = (1f + 0.0001f);
                }

            }
        }



        public override bool IsLoaded
        {
            get { return SpriteAtlasInstance != null && SpriteAtlasInstance.TextureAtlas != null && SpriteAtlasInstance.TextureAtlas.AtlasBase != null && SpriteAtlasInstance.TextureAtlas.AtlasBase.Texture != null;}
        }
        

        public void Init(string viewportName, string atlasId, GfxSpriteAtlasInstance spriteAtlasInstance = null, Descriptor.BitmapDescr bitmapDescr = null)
        {
            // An empty viewport name falls back to the descriptor's viewport, so a descriptor is
            // needed in that case.
            viewportName = string.IsNullOrEmpty(viewportName) ? bitmapDescr.Viewport : viewportName;
            InitShared(bitmapDescr);

            mDescriptor = bitmapDescr;
            if (bitmapDescr != null)
            {
                mArea = new UnityEngine.Rect(bitmapDescr.Area.Val);
            }
            GfxViewport viewport = Core.Utils.Singleton<Gfx>.Inst.GetViewport(viewportName);
            Core.Utils.DebugUtils.Assert(viewport != null, "Unable to find viewport: ", viewportName, ", for atlasId: ", atlasId);
            mSpriteAtlasInstance = spriteAtlasInstance;
            if (mSpriteAtlasInstance == null)
            {
                // A passed-in atlas instance is used as it is; otherwise the viewport supplies one
                // for the atlas id and descriptor.
                mSpriteAtlasInstance = viewport.GetSpriteAtlasInstance(atlasId, bitmapDescr);
            }

            UnityEngine.Rect descrArea = bitmapDescr != null ? bitmapDescr.Area.Val : new UnityEngine.Rect();
            // The info is looked up by descriptor area only in the "topoverlay" viewport and only
            // when that area is positive; elsewhere it is looked up with the mirror flag.
            if (descrArea.width > 0f && descrArea.height > 0f && viewportName == "topoverlay")
            {
                // The atlas key is the part after the first ':'. For "ui:button" that is "button",
                // and an id with no ':' is used whole, since IndexOf returns -1.
                mAtlasInfo = mSpriteAtlasInstance.TextureAtlas.GetInfo(atlasId.Substring(atlasId.IndexOf(':') + 1), descrArea);
            }
            else
            {
                mAtlasInfo = mSpriteAtlasInstance.TextureAtlas.GetInfo(atlasId.Substring(atlasId.IndexOf(':') + 1), IsMirrored);
            }
            Core.Utils.DebugUtils.Assert(mAtlasInfo != null, "GfxSprite.Init failed to get atlas info for [", atlasId, "]");
            // Per-frame data is precomputed with the mirror flag as it is now, so mirroring must
            // be set before Init for it to apply here.
            PreCalcSpriteInfo(mAtlasInfo);
            mSpriteAtlasInstance.AddSprite(this);

            // A debug object named by depth and parented under the atlas primitive's GameObject;
            // Dispose destroys it.
            mDebugGameObject = new UnityEngine.GameObject(Depth.ToString());
            mDebugGameObject.transform.parent = mSpriteAtlasInstance.Primitive.GetGameObject.transform;
        }

        public void UpdateDebugName()
        {
            // Shows the depth and 250 × (1 - depth); for example, depth 0.8 shows 50.
            mDebugGameObject.name = "Depth=" + Depth + " (" + (250.0f * (1f - Depth)) + ")";
        }

        public bool IsMirrored
        {
            get { return mIsMirrored; }
            set
            { 
                mIsMirrored = value; 
            }
        }


        public override float ParentDepth
        {
            set
            {
                // Without a descriptor the parent depth is ignored.
                if (mDescriptor != null)
                {
                    float parentDepth = value;
                    if (mDescriptor.Depth != -1)
                    {
                        // This simplifies to parent + own depth + 0.0001. A parent of 0.5 with a
                        // descriptor depth of 0.2 gives 0.7001; with descriptor depth -1 the
                        // sprite sits at 0.5001.
                        mDepth = 0.9f - ((0.9f - parentDepth) - mDescriptor.Depth - 0.0001f);
                    }
                    else
                    {
                        mDepth = 0.9f - ((0.9f - parentDepth) - 0.0001f);
                    }
                    UpdateDebugName();
                }
            }
        }

        public override float Depth
        {
            get { return mDepth; }
            set 
            {
                if (mDepth != value)
                {
                    mDepth = value;
                    // Marks the atlas instance's order as stale, so an atlas instance must exist
                    // unless the value is unchanged.
                    mSpriteAtlasInstance.Sorted = false;
                }
            }
        }

        public override int StartingFrame
        {
            set
            {
                if (mAnimator != null)
                {
                    SetFrame(value);
                }
                // The value is cached even when it is applied at once, so a later InitAnimator
                // also starts there.
                mStartingFrameCache = value;
            }
        }

        public void InitAnimator(Descriptor.FrameBitmapDescr descr)
        {
            if (!string.IsNullOrEmpty(mCacheAnimationTimelineKey) && mAnimTimelineCache.ContainsKey(mCacheAnimationTimelineKey))
            {
                // A cached animator is shared, so the sprite shows whatever frame that animator is
                // on.
                mAnimator = mAnimTimelineCache[mCacheAnimationTimelineKey];
                SetFrame(mAnimator.CurrentFrame);
            }
            else
            {
                mAnimator = new FrameAnimator();
                // The frame count comes from the atlas info, so Init must already have run.
                mAnimator.Init(descr, mAtlasInfo.Count);

                if (mStartingFrameCache >= 0)
                {
                    mAnimator.CurrentFrame = mStartingFrameCache;
                }
                else if (mAnimator.Loops < 0)
                {
                    // Truncation gives frames 0 to NumFrames - 2, and NumFrames - 1 only when
                    // Random.value is exactly 1; with 10 frames that is 0 to 8, or 9.
                    mAnimator.CurrentFrame = (int)((UnityEngine.Random.value) * (mAnimator.NumFrames - 1));
                }
            }
        }

        public override void SetFrameProgress(float progress)
        {
            if (mAnimator != null)
            {
                // Example: 10 frames at progress 0.46 rounds 4.6 to frame 5. Progress 1 gives 10,
                // which SetFrame wraps by the atlas frame count.
                int destFrame = UnityEngine.Mathf.RoundToInt(mAnimator.NumFrames * progress);
                SetFrame(destFrame);
            }
        }

        private void SetFrame(int frame)
        {
            // Wraps by the atlas frame count. A negative frame stays negative after % in C#, fails
            // the range check and leaves the hot spot unchanged.
            mAnimator.CurrentFrame = frame % mAtlasInfo.Count;
            if (mAnimator.CurrentFrame < mAtlasInfo.Count && mAnimator.CurrentFrame >= 0)
            {
                float hx, hy;
                mAtlasInfo.GetHotSpot(mAnimator.CurrentFrame, out hx, out hy);
                // Each frame can carry its own hot spot, so the visual position is recomputed.
                mHotSpot.Set(hx, hy);
                UpdateVisualPos();
            }
        }

        public int GetFrameIndex()
        {
            return mAnimator != null ? mAnimator.CurrentFrame : 0;
        }

        public void PreCalcSpriteInfo(GfxTextureAtlasInfo atlasInfo)
        {
            for (int i = 0; i < atlasInfo.Count; ++i)
            {
                atlasInfo.PreCalcSpriteInfo(i, IsMirrored);
            }
        }

        public override UnityEngine.Rect Area
        {
            get
            {
                // Frame-based sprites recompute their area from the current frame on every read,
                // using the UpdateVisualPos formula with that frame's hot spot; other sprites
                // return the stored area.
                if (mAtlasInfo != null && mDescriptor is Descriptor.FrameBitmapDescr)
                {
                    float hotx, hoty, width, height;
                    mAtlasInfo.GetArea(GetFrameIndex(), out hotx, out hoty, out width, out height);

                    mArea.x = PosX - hotx + mIndent.x;
                    mArea.y = PosY - hoty + mIndent.y;
                    mArea.width = width;
                    mArea.height = height;
                }
                return mArea;
            }
        }


        public void Update(float dt)
        {
            // The hot spot is refreshed only on steps where the animator's Update returns true,
            // and a finished animator is not stepped.
            if (mAnimator != null && !mAnimator.Finished == true && mAnimator.Update(dt) == true)
            {
                SetFrame(mAnimator.CurrentFrame);
            }
        }

        /// <summary>
        /// Empty, so a sprite keeps the area from its descriptor or frame when a parent container
        /// pushes its size down.
        /// </summary>
        public override void SetSize(float width, float height)
        {
        }
    }
}
