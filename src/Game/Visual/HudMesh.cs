/*
 * Loads a HUD prefab, caches its child transforms by name along with a single skinned mesh, and
 * animates them from a keyframer every frame. Create builds the instance. Update first recomputes
 * an aspect multiplier and resets a 32-entry color texture to white. It then hands this object to
 * the keyframer, whose results arrive through ApplyKeyframerResult, and finally uploads the
 * texture and binds it to the skin material as _ColorTex. Dispose releases the root, texture and
 * keyframer.
 */
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Keyframer;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;

namespace Game.Visual
{
    public class HudMesh : Disposable, IKeyframeTarget
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(HudMesh));

        /// <summary>
        /// Size of the color texture created as 1 by 32; each target's BoneIndex selects one entry,
        /// so valid indices are 0 to 31.
        /// </summary>
        private const int HudColorsRow = 32;
        private const int HudMaxBones = 30;

        /// <summary>
        /// Scratch vector shared by all instances, reused for scale writes to avoid building a new
        /// vector each time.
        /// </summary>
        private static Vector3 sTempVec3 = new Vector3(0.0f, 0.0f, 0.0f);
        /// <summary>
        /// A 180 degree Y turn applied after the keyframed Z rotation.
        /// </summary>
        private static Quaternion sRotFixup = Quaternion.Euler(0.0f, 180.0f, 0.0f);
        /// <summary>
        /// Ratio of the current aspect to 4:3, set in Update before keyframing; stays 1 until the
        /// first Update.
        /// </summary>
        private float mEdgeDockMultiplier = 1.0f;
        public GameObject Root;
        public string Name;
        protected GfxKeyframer mKeyframer;
        /// <summary>
        /// Stays null when Create gets null params or cannot load the asset.
        /// </summary>
        private Dictionary<string, Transform> Targets;
        private GfxDynamicTexture mColorsTexture;
        private SkinnedMeshRenderer mSkin;


        public HudMesh()
        {
        }


        //-------------------------------------------------
        // Dispose
        //-------------------------------------------------
        public override void Dispose()
        {
            // The skin is a component under Root, so the reference is just dropped before Root is
            // destroyed.
            mSkin = null;

            SafeDisposeGameObject(ref Root);
			SafeDispose(ref mColorsTexture);
            SafeDispose(ref mKeyframer);

            base.Dispose();
        }

        /// <summary>
        /// With null params or a missing asset, only the color texture is built; Root, the
        /// keyframer and Targets stay null, and Update then skips keyframing.
        /// </summary>
        public static HudMesh Create(CommonViewParams.SingleHudParams hudMeshParam)
        {
            HudMesh hud = new HudMesh();

            if (hudMeshParam != null)
            {
                // Load HUD Mesh
                UnityEngine.Object asset = Resources.Load(hudMeshParam.Mesh);
                if (asset != null)
                {
                    hud.Root = (GameObject)Object.Instantiate(asset);
                    hud.Root.name = hudMeshParam.Name;
                    hud.Name = hudMeshParam.Name; //for debugging with hud.Root.name it's not clear in the editor which hud is used.
                    hud.Root.transform.localScale = new Vector3(hudMeshParam.Scale, hudMeshParam.Scale, hudMeshParam.Scale);

                    // Hud animation data
                    hud.mKeyframer = new GfxKeyframer(hudMeshParam.AnimationActive, RootView.Inst.CurrentView.HudKeyframeInterpolators);
                    hud.Targets = new Dictionary<string, Transform>();

                    // Only direct children are scanned; a child with a skin becomes mSkin, and any
                    // other is a target keyed by name, so duplicate names make Dictionary.Add
                    // throw.
                    for (int n = 0; n < hud.Root.transform.childCount; ++n)
                    {
                        Transform child = hud.Root.transform.GetChild(n);

                        // Cache mesh skin
                        SkinnedMeshRenderer skin = (SkinnedMeshRenderer)child.GetComponent(typeof(SkinnedMeshRenderer));
                        if (skin != null)
                        {
                            DebugUtils.Assert(hud.mSkin == null, "HudMesh ", hudMeshParam.Name, " contains more than one skin");
                            hud.mSkin = skin;
                            hud.mSkin.quality = SkinQuality.Bone1;

                        }
                        // Cache hud all meshes
                        else
                        {
                            hud.Targets.Add(child.name, child);
                        }
                    }

                    // Counts the cached targets, not the skin's bones.
                    DebugUtils.Assert(hud.Targets.Values.Count <= HudMaxBones, "HudMesh ", hudMeshParam.Name, " uses more than max number of bones: ", hud.Targets.Values.Count, ", max: ", HudMaxBones);
                }
            }

            // Custom textures used to maintain color and alpha
            hud.mColorsTexture = new GfxDynamicTexture(1, HudColorsRow, false);

            return hud;
        }

        public Transform GetBoneByName(string name)
        {
            // Unknown names give null rather than throwing.
            return Targets.ContainsKey(name) ? Targets[name] : null;
        }

        //-------------------------------------------------
        // ScriptMono
        //-------------------------------------------------
        public void Update(float dt)
        {
            // Going wide, gets elements moved on edges out. Cartesian transform on X coords soley.
            float aspect = (float)Singleton<Gfx>.Inst.RenderWidth / (float)Singleton<Gfx>.Inst.RenderHeight;
            // Example: at 1920x1080 the aspect is 1.7778, giving 1.3333, so an edge-docked X of
            // 0.5 becomes about 0.667.
            mEdgeDockMultiplier = aspect / (1.333333f);    // 1.33... is the origianl 4/3 aspect ratios we created the hud for

            // Resetting every entry to white each frame means only colors written during this
            // frame's keyframing persist.
            for (int i = 0; i < HudColorsRow; ++i)
            {
                mColorsTexture.Data[i] = Color.white;
            }

            // Update
            if (mKeyframer != null && Root != null)
                mKeyframer.Update(this);

            // Upload follows keyframing so colors written in ApplyKeyframerResult reach the
            // texture this frame.
            mColorsTexture.UploadData();
            mColorsTexture.CurrentTexture.filterMode = FilterMode.Point;

            if (mSkin != null && mSkin.sharedMaterial != null)
                mSkin.sharedMaterial.SetTexture("_ColorTex", mColorsTexture.CurrentTexture);
        }

        // Update GameObject transforms
        public void ApplyKeyframerResult(GfxKeyframeTarget target, GfxKeyframer.Result result)
        {
            Transform item;

            // Find target by its name
            if (Targets.TryGetValue(target.TargetName, out item))
            {
                // Update transforms
                if (result.PosDirty)
                {
                    // Only X is scaled, so edge-docked elements spread horizontally on wider
                    // screens while Y is unchanged.
                    if (target.EdgeDock)
                        result.Pos.x *= mEdgeDockMultiplier;

                    item.localPosition = result.Pos;
                }

                if (result.ScaleDirty)
                {
                    sTempVec3.Set(result.Scale, result.Scale, result.Scale);
                    item.localScale = sTempVec3;
                }

                if (result.RotDirty)
                {
                    // AngleAxis takes degrees, so result.Rot is a Z angle in degrees, followed by
                    // the fixed Y turn.
                    item.localRotation = Quaternion.AngleAxis(result.Rot, Vector3.forward) * sRotFixup;
                }

                // Set color
                if (result.ColorDirty)
                {
                    DebugUtils.Assert(target.BoneIndex >= 0 && target.BoneIndex < HudColorsRow);
                    mColorsTexture.Data[target.BoneIndex] = result.Color;
                }
            }
            else
            {
                log.Warn("Hud animation: unknown target: " + target.TargetName);
            }
        }
    }
}
