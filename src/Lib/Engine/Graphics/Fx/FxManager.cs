/*
 * Runs a pooled effect system. Effect descriptors and texture atlases arrive through an
 * asynchronous descriptor load, and effect objects are then created from networked projectile
 * states or by descriptor name. Objects live in a double-buffered list: Update advances each one,
 * sends dead ones to disposal and survivors into the second list, then swaps the two lists. One
 * dictionary indexes objects by projectile id and another by a running internal id. Objects and
 * sprites disposed during a frame go back to the static pools only after the frame's loops finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Lib.Core;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Core.Logging;
using game.combat.comms;
using Lib.Engine.GameData;


namespace Lib.Engine.Graphics.Fx
{


    public class FxManager : TaldevexObject, IAudioPropertyProvider
    {
        /// <summary>
        /// Sentinel id: 0 marks an object not tied to a projectile state and is the failure result
        /// of CreateFxObjectInternal. Internal ids start at 1, so none equals it.
        /// </summary>
        public const uint UNUSED_FXOBJECT_ID = 0; // 0

        private static Logger log = Log.GetLoggerForClass(typeof(FxManager));

        protected Dictionary<string, GfxTextureAtlas> mTextureAtlases;

        // Dense list of all fx objects
        protected List<FxObject> mObjects;

        /// <summary>
        /// Receives the surviving objects during Update and is swapped with mObjects afterwards, so
        /// no new list is allocated per frame.
        /// </summary>
        protected List<FxObject> mObjectsNext;

        /// <summary>
        /// The two backing lists that mObjects and mObjectsNext alternate between; Reset points
        /// mObjects back at mObjects0.
        /// </summary>
        protected List<FxObject> mObjects0;
        protected List<FxObject> mObjects1;

        // This dictionary does not store ids that are returned to the caller from CreateFxObject.
        // These objects are to managed by gameplay side who is responsible for disposing them.
        protected Dictionary<UInt32, FxObject> mObjectsDictionary;   // Map projectile state id => FxObject

        // This dictionary does store ids that are returned to the caller from CreateFxObjectInternal.
        // These objects are Dispose() together with the rest of the FX 
        protected Dictionary<UInt32, FxObject> mObjectsDictionaryInternal;   // Map FX object internal id => FxObject


        /// <summary>
        /// Starts empty so that Reset, called from the constructor before any load, can iterate it;
        /// the loaded FxList later replaces it wholesale.
        /// </summary>
        protected Dictionary<string, FxObjectDescr> mObjectsDescrDictionary = new Dictionary<string, FxObjectDescr>();

        /// <summary>
        /// The next internal id to hand out. It is incremented once per allocated object and set
        /// back to 1 by Reset.
        /// </summary>
        protected UInt32 mInternalIndexFree = 1;

        public static Core.Math.IsoCartXForms mIso = null;

        protected Camera mCamera;

        public Vector2 ScreenCenterInWorld = new Vector2(0, 0);
        public Vector2 InvCameraView = new Vector2(0, 0);
		public float LensFlareSpriteScale = 1f;

		/// <summary>
		/// The middle of the viewport in normalized viewport coordinates, used to find the world
		/// point at screen center.
		/// </summary>
		private Vector3 mViewportCenter = new Vector3(0.5f, 0.5f, 0.0f);

        public static float ViewAngleSin = 0;
		/// <summary>
		/// Indexed by quality level and rebuilt every Update by EvaluateEventVisiblityTable.
		/// </summary>
		public bool[] EventLevelVisible;

		/// <summary>
		/// Counts frames in which time advanced; see Update for how it gates trail quad creation.
		/// </summary>
		private int CreateNewTrailQuadCount = 0;
		public static bool ShouldCreateNewTrailQuad = true;

        /// <summary>
        /// Accumulated time-scaled dt, shared statically and zeroed by Reset.
        /// </summary>
        public static float Time = 0;

        public Call<FxObjectEventDescrCameraShake> CameraShakeCallbackFunction;

        // Memory pools
        public static MemoryPool<FxObject> FreeObjects;
        /// <summary>
        /// The pools are static, so every manager shares them. Reset replaces them with new pools,
        /// and anything they held is dropped.
        /// </summary>
        public static MemoryPool<FxSprite> FreeSprites;
        public static MemoryPool<FxTrail> FreeTrails;
        public static MemoryPool<FxSwarm> FreeSwarms;
        public static MemoryPool<Hermite2d> FreeHermite2ds;

        // Objects released this frame, returned to the pools at the end of the update
        protected List<FxObject> mFreeObjectsThisFrame;
        /// <summary>
        /// Sprites released during a frame wait here and return to FreeSprites at the end of
        /// Update.
        /// </summary>
        protected List<FxSprite> mFreeSpritesThisFrame;

        // Audio properties of the sound being attached
        protected string mType;
        /// <summary>
        /// Set just before a sound lookup so that HasAudioProperty can answer for the projectile
        /// being attached.
        /// </summary>
        protected string mCategory;


        private bool mIsLoaded;
        /// <summary>
        /// Only one pending callback is kept, so a second OnLoaded call before loading completes
        /// replaces the first.
        /// </summary>
        private Call mOnLoaded;

        public int GetNumObjects()
        {
            return mObjects.Count;
        }

        public void OnLoaded(Call onLoaded)
        {
            if (mIsLoaded)
            {
                onLoaded.Process();
            }
            else
            {
                mOnLoaded = onLoaded;
            }
            
        }

        /// <summary>
        /// If the loaded descriptor is not an FxList, mIsLoaded stays false and Update keeps doing
        /// nothing.
        /// </summary>
        private void OnDescrLoaded(Descr d)
        {
            FxList list = d as FxList;
            if (list != null)
            {
                mObjectsDescrDictionary = list.mObjectsDescrDictionary;
                mTextureAtlases = list.mTextureAtlases;
                mIsLoaded = true;

                if (mOnLoaded != null)
                {
                    mOnLoaded.Process();
                }
            }

            // In play mode the descriptor pack is released once its dictionaries have been taken
            // over, whether or not the cast succeeded.
            if (Application.isPlaying)
            {
                Singleton<DataManager>.Inst.RemoveDescriptorPack("fxsystem");
            }
        }

        public GfxTextureAtlas GetAtlas(string name)
        {
            // Uses the dictionary indexer, so an unknown name throws a KeyNotFoundException.
            return mTextureAtlases[name];
        }

        public FxManager()
        {
            mIsLoaded = false;

            // Reset runs before Load so the lists, dictionaries and pools exist by the time
            // OnDescrLoaded fires.
            Reset();

            Singleton<DescrManager>.Inst.Load("fxsystem/list/fxsystem.txt", Call<Descr>.Make(OnDescrLoaded));
        }

        public void SetIso(IsoCartXForms iso)
        {
            mIso = iso;
            ViewAngleSin = iso.ViewAngle;
        }

        public void SetLensFlareCamera(Camera lensFlareCamera)
        {
            mCamera = lensFlareCamera;
        }


        /// Hack for loading
        public bool HackIsLoaded()
        {
            // Both the flag and the dictionary must be set, because the loaded FxList could supply
            // a null dictionary.
            return mIsLoaded && (mObjectsDescrDictionary != null);
        }

        public void Reset()
        {
            // Create new lists
            mObjects0 = new List<FxObject>();
            mObjects1 = new List<FxObject>();

            // dictionaries
            mObjectsDictionary = new Dictionary<uint, FxObject>();
            mObjectsDictionaryInternal = new Dictionary<uint, FxObject>();

            // Construct memory pools
            FreeObjects = new MemoryPool<FxObject>();
            FreeSprites = new MemoryPool<FxSprite>();
            FreeTrails = new MemoryPool<FxTrail>();
            FreeSwarms = new MemoryPool<FxSwarm>();
            FreeHermite2ds = new MemoryPool<Hermite2d>();

            mFreeObjectsThisFrame = new List<FxObject>();
            mFreeSpritesThisFrame = new List<FxSprite>();

            // Create new lists
            mObjects = mObjects0;
            mObjectsNext = mObjects1;

            mIso = null;
            ViewAngleSin = 0;

            Time = 0.0f;

            mInternalIndexFree = 1;

            mCamera = null;
            ScreenCenterInWorld.Set(0, 0);

            CameraShakeCallbackFunction = null;

            // Clear out all fx objects
            foreach (FxObjectDescr desc in mObjectsDescrDictionary.Values)
            {
                desc.Reset();
            }
        }

        public void DestroyShortLiveObjects()
        {
			foreach (var fxObject in mObjects)
			{
				// This only marks the objects; they are disposed and pooled during the next
				// Update.
				if (fxObject != null && fxObject.TotalLiveTime < 1000.0)
				{
					fxObject.Flags |= FxObject.Flag.Dead;
				}
			}
        }

        /// <summary>
        /// Actually updates an FxObject[Id].  If no FxObject[Id] exists, this creates one.
        /// Oh, and update too.
        /// </summary>
        public void processProjectileState(ProjectileState projState, PlayerState playerState, uint endStateTime, bool isVisualFriendly)
        {
            // Projectile states that arrive before the descriptors load are dropped, not queued.
            if (!HackIsLoaded()) return;
            if (projState.idSpecified)
            {
                DebugUtils.Assert(projState.id != UNUSED_FXOBJECT_ID);

                FxObject fxObj;
                // An existing object only takes the new state. The ricochet sound is created at
                // most once per descriptor.
                if (mObjectsDictionary.TryGetValue(projState.id, out fxObj))
                {
                    fxObj.ProcessState(projState, endStateTime);

                    if ((fxObj.Descr != null) && (projState.ricochetSpecified) && (projState.ricochet))
                    {
                        AttachRicochetAudioEvent(fxObj.Descr);
                    }
                }
                else if (projState.projectiletype != null)
                {
                    CreateFxObject(projState, isVisualFriendly);
                }
            }
        }

        protected void CreateFxObject(ProjectileState projState, bool isVisualFriendly)
        {
            Context classContext = Context.Root.Get("objects." + projState.projectiletype);
            string visualName = null;

            if (isVisualFriendly)
            {
                // For friendly visuals the visualFriendly entry is tried first, and an empty or
                // missing value falls back to visual.
                classContext.TryGetValue("visualFriendly", out visualName);
            }

            if (string.IsNullOrEmpty(visualName))
            {
                classContext.TryGetValue("visual", out visualName);
            }

            if (!string.IsNullOrEmpty(visualName))
            {
                if (projState.chainSpecified)
                {
                    // A chained projectile picks one comma-separated entry by chain index and
                    // clamps past the end. For example, "a,b,c" gives "b" for chain 1 and "c" for
                    // chain 5.
                    var parts = visualName.Split(',');
                    visualName = (projState.chain < parts.Length) ? parts[projState.chain] : parts.Last();
                }

                FxObjectDescr desc;
                mObjectsDescrDictionary.TryGetValue(visualName, out desc);
                if (desc != null)
                {
                    // The object is registered under its internal id here and under the projectile
                    // id once initialization is done.
                    FxObject fxobj = GetUnusedFxObject(desc, projState.id);

                    mObjectsDictionaryInternal[fxobj.InternalId] = fxobj;

                    FxObject parentProj;
                    // A parent link is made only if the parent projectile's object already exists.
                    if (projState.parentProjectileIdSpecified && mObjectsDictionary.TryGetValue(projState.parentProjectileId, out parentProj))
                    {
                        fxobj.ParentInternalId = parentProj.InternalId;
                    }

                    fxobj.InitFromProjectileState(desc, projState, this);
                    fxobj.ModAoESize = projState.modaoesize;

                    // A value that is not a string comes back as null instead of throwing.
                    var audioType = classContext["type"] as string;
                    var audioCategory = classContext["soundLookup"] as string;



                    // Each attach is skipped if the descriptor already holds that sound, so only
                    // the first projectile of a descriptor sets its audio.
                    AttachHitAudioEvent(desc, audioType, audioCategory);
                    AttachFlyingAudioEvent(desc, audioType, audioCategory);


                    mObjectsDictionary[projState.id] = fxobj;
                }
                else
                {
                    log.Info("FXSystem: missing descriptor: '", projState.projectiletype + "'");
                    UnityEngine.Debug.Log("mObjectsDescrDictionary" + mObjectsDescrDictionary.Count + " " + mTextureAtlases.Count);
                }
            }



        }

        /// <summary>
        /// Takes an object from the pool, resets it to the descriptor and id, and gives it the next
        /// internal id. It then appends the object to mObjects; during Update the loop rereads
        /// Count, so an object added there is updated in the same frame.
        /// </summary>
        public FxObject GetUnusedFxObject(FxObjectDescr desc, UInt32 id)
        {
            FxObject obj = (FxObject)FreeObjects.Alloc();
            obj.Reset(desc, id);

            obj.InternalId = mInternalIndexFree;
            mInternalIndexFree++;
            mObjects.Add(obj);

            return obj;
        }

        /// <summary>
        /// Creates an object that has no projectile id and returns its internal id, or
        /// UNUSED_FXOBJECT_ID when the descriptor name is unknown.
        /// </summary>
        public uint CreateFxObjectInternal(string descID, float posx, float posy, FxObject.Flag flags = 0)
        {
            FxObjectDescr desc;
            mObjectsDescrDictionary.TryGetValue(descID, out desc);
            if (desc != null)
            {
                FxObject fxobj = GetUnusedFxObject(desc, UNUSED_FXOBJECT_ID);

                // Unlike the projectile path, this uses Add, so a repeated internal id throws
                // instead of overwriting.
                mObjectsDictionaryInternal.Add(fxobj.InternalId, fxobj);

                fxobj.Init(desc.EventsTime, posx, posy);
                fxobj.Flags |= flags;
                return fxobj.InternalId;
            }
            else
            {
                UnityEngine.Debug.Log("FXSystem: missing descriptor: '" + descID + "'");
            }

            return UNUSED_FXOBJECT_ID;
        }


        /// Push this FxObject back into the pool for later use
        private void DisposeFxObject(FxObject fxObj)
        {
            // was object in the dictionary
            if (fxObj.Id != UNUSED_FXOBJECT_ID)
            {
                // The object is removed from both indexes, so later lookups by either id no longer
                // find it.
                mObjectsDictionary.Remove(fxObj.Id);
            }
            if (fxObj.InternalId != UNUSED_FXOBJECT_ID)
            {
                mObjectsDictionaryInternal.Remove(fxObj.InternalId);
            }
            fxObj.Dispose(this);
            // Return to the pool is deferred to the end of Update so that the object is not
            // reissued while the current frame's loops run.
            mFreeObjectsThisFrame.Add(fxObj);
        }

        public void DisposeFxSprite(FxSprite sprite)
        {
            sprite.Dispose();
            mFreeSpritesThisFrame.Add(sprite);
        }

        /// <summary>
        /// This only marks the object dead; disposal happens in the next Update. An unknown id is
        /// ignored.
        /// </summary>
        public void DisposeFxObjectInternalId(UInt32 iid)
        {  
            FxObject fxObj;
            mObjectsDictionaryInternal.TryGetValue(iid, out fxObj);
            if (fxObj != null)
            {
                fxObj.Flags |= FxObject.Flag.Dead;
            }
        }

        /// <summary>
        /// Returns null when no object has that internal id.
        /// </summary>
        public FxObject GetFxObjectInternalId(UInt32 iid)
        {
            FxObject fxObj;
            mObjectsDictionaryInternal.TryGetValue(iid, out fxObj);
            return fxObj;
        }


        // Determine what escalation values are below the current client level
        private void EvaluateEventVisiblityTable()
        {
            int count = Enum.GetNames(typeof(GfxQualitySettings.Level)).Length;
            EventLevelVisible = new bool[count];

            GfxQualitySettings.Level limit = Singleton<Gfx>.Inst.QualitySettings.FxEvents;
            for (int i = 0; i < count; ++i)
            {
                // With a limit cast to 2, entries 1 and 2 become true and every higher entry
                // false.
                EventLevelVisible[i] = (i <= (int)limit);
            }
            // Entry 0 is overridden: it is true only when the quality limit equals Low.
            EventLevelVisible[0] = (limit == GfxQualitySettings.Level.Low);
        }


        public void Update(float dt)
        {
            if (HackIsLoaded())
            {
                // Scaling happens before Time accumulates, so Time tracks scaled time.
                dt *= TimeManager.TimeScale;
                Time += dt;

				// Evaluate which events should be visible
				EvaluateEventVisiblityTable();

				// Handle trail quad reuse
				ShouldCreateNewTrailQuad = false;
				// Frames where time barely moves, such as a pause at time scale 0, do not advance
				// the counter.
				if (dt >= 0.00001f)
					CreateNewTrailQuadCount += 1;
				// For example, with NewTrailQuadRate 3 the flag is true on every third frame in
				// which time advanced and false on the frames between.
				if (CreateNewTrailQuadCount >= Singleton<Gfx>.Inst.QualitySettings.NewTrailQuadRate)
				{
					CreateNewTrailQuadCount = 0;
					ShouldCreateNewTrailQuad = true;
				}

                // Camera.main is needed as well, since the view size comes from its orthographic
                // size.
                if ((mCamera != null) && (UnityEngine.Camera.main != null))
                {
					Vector3 screenCenterInWorld = mCamera.ViewportToWorldPoint(mViewportCenter);
					ScreenCenterInWorld.Set(screenCenterInWorld.x, screenCenterInWorld.y);

                    // cache the camera view bounds
                    float screenHeight = UnityEngine.Camera.main.orthographicSize * 2.0f;
                    float screenWidth = screenHeight * UnityEngine.Screen.width / UnityEngine.Screen.height;
                    // Worked example: orthographicSize 5 on a 1920x1080 screen gives a height of
                    // 10 and a width of about 17.78, so InvCameraView becomes (0.2, 0.1125). Note
                    // that x holds the height-based value.
                    InvCameraView.Set(2 / screenHeight, 2 / screenWidth);
                }

                // handle dead sprites
                for (int i = 0; i < mObjects.Count; i++)
                {
                    FxObject obj = mObjects[i];
                    if ((obj.Flags & FxObject.Flag.HasDeadSprites) != 0)
                    {
                        // Dead sprites are cleaned before objects update, so Update never sees
                        // sprites flagged in the previous frame.
                        obj.CleanDeadSprites(this);
                    }
                }

                // First we want to update all of our objects
                for (int i = 0; i < mObjects.Count; i++)
                {
                    FxObject obj = mObjects[i];
                    obj.Update(dt, this);
                    if ((obj.Flags & FxObject.Flag.Dead) != 0)
                    {
                        // Dead objects are not copied into mObjectsNext, so they leave the live
                        // list when the lists swap.
                        DisposeFxObject(obj);
                    }
                    else
                    {
                        mObjectsNext.Add(obj);
                    }
                }

                // swap lists
                mObjects.Clear();
                List<FxObject> temp = mObjects;
                mObjects = mObjectsNext;
                mObjectsNext = temp;

                // free for later used
                int count = mFreeObjectsThisFrame.Count;
                for (int i = 0; i < count; i++)
                {
                    // Pool returns happen only after every loop over objects has finished this
                    // frame.
                    FreeObjects.Free(mFreeObjectsThisFrame[i]);
                }
                mFreeObjectsThisFrame.Clear();

                // free for later used
                count = mFreeSpritesThisFrame.Count;
                for (int i = 0; i < count; i++)
                {
                    FreeSprites.Free(mFreeSpritesThisFrame[i]);
                }
                mFreeSpritesThisFrame.Clear();
            }
        }


        public void AttachHitAudioEvent(FxObjectDescr desc, string audioType, string audioCategory)
        {

            if (desc.SoundInitParams_Hit == null)
            {

                // The type and category are stored before the lookup, which is given this manager
                // as its property provider.
                mType = audioType;
                mCategory = audioCategory;
                desc.SoundInitParams_Hit = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponhit", this);

            }
        }

        public void AttachFlyingAudioEvent(FxObjectDescr desc, string audioType, string audioCategory)
        {
            if (desc.SoundInitParams_Flying == null)
            {

                mType = audioType;
                mCategory = audioCategory;
                desc.SoundInitParams_Flying = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponflying", this);

            }
        }

        public void AttachRicochetAudioEvent(FxObjectDescr desc)
        {
            if (desc.SoundInitParams_Ricochet == null)
            {

                // The ricochet sound is looked up with no property provider, so type and category
                // play no part.
                desc.SoundInitParams_Ricochet = Singleton<AudioEngine>.Inst.GetSoundFromBankName("ricochet", null);

            }
        }

        private void LogList(string name, Dictionary<string, int> data)
        {
            List<KeyValuePair<string, int>> count = new List<KeyValuePair<string, int>>();
            foreach (var itr in data)
            {
                count.Add(itr);
            }

            // Sorted by count, highest first.
            count.Sort((a, b) => b.Value.CompareTo(a.Value));

            log.Info(name);
            foreach (var itr in count)
            {
                log.Info(itr.Value, "  ", itr.Key);
            }
            log.Info("\n");
        }

        public void LogCurrentUse()
        {
            Dictionary<string, int> spriteTotal = new Dictionary<string, int>();
            Dictionary<string, int> objectsTotal = new Dictionary<string, int>();
            int count = mObjects.Count;
            for (int i = 0; i < count; ++i)
            {
                FxObject fxObj = mObjects[i];

                // Objects without a descriptor are counted together under "<Dynamic>".
                string fxName = fxObj.Descr == null ? "<Dynamic>" : fxObj.Descr.Url;
                int usedCount;
                if(objectsTotal.TryGetValue(fxName, out usedCount))
                {
                    objectsTotal[fxName] = usedCount + 1;
                }
                else
                {
                    objectsTotal.Add(fxName, 1);
                }

                int spriteCount = fxObj.Sprites.Count;
                for (int j = 0; j < spriteCount; ++j)
                {
                    FxSprite sprite = fxObj.Sprites[j];

                    string spriteName = sprite.Descr.Url;
                    int usedSpritesCount;
                    if (spriteTotal.TryGetValue(spriteName, out usedSpritesCount))
                    {
                        spriteTotal[spriteName] = usedSpritesCount + 1;
                    }
                    else
                    {
                        spriteTotal.Add(spriteName, 1);
                    }
                }
            }

            LogList("=== FxObjects ===", objectsTotal);
            LogList("=== FxSprites ===", spriteTotal);
        }

        // Audio

        public virtual bool HasAudioProperty(string key, string value)
        {
            // Only the type and category keys can match; any other key returns false.
            switch (key)
            {
                case "type":
                    return (value == mType);
                case "category":
                    return (value == mCategory);
                default:
                    return false;
            }
        }
    }
}
