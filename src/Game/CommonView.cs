/*
 * Base class for the game's views: it sets up the shared Unity cameras, render actions, viewports,
 * HUD meshes and backgrounds, and routes back and shortcut keys. Init creates the root entity
 * under the "screen" layer and the loading callback. InitGfx binds scene cameras to render actions
 * and registers them with Gfx. InitPostGfx then adds HUD and overlay viewports to those render
 * actions and builds the backdrop texture. OnUpdate runs the per-frame camera, background,
 * lighting and HUD work, and DoneGfx takes the graphics down again and deregisters every render
 * action. Subclasses supply CommonViewParams(), which the per-frame methods read without a null
 * check, so it must return an object.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using Lib.Core.Logging;

using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Keyframer;

using Game.Controllers;
using Game.Descriptor;
using Game.Entity;
using Game.UIControllers.NUX;
using Game.Utils;
using Game.Visual;

namespace Game
{
    /// <summary>
    /// Disposable so that Dispose can release the scroll camera, and ISchedule so the scheduler can
    /// reach the OnDone hook.
    /// </summary>
    public class CommonView : Lib.Core.Process.Disposable,
                              Lib.Engine.Event.ISchedule
    {
        /// <summary>
        /// Values are Unity layer indices, not bit masks; they are cast to int and passed as the
        /// layer number when a render action creates a viewport.
        /// </summary>
        [Flags]
        public enum CullingLayer : int
        {
            GfxForeground = 9,
            GfxUiFx = 10,
            GfxRadar = 11,
            GfxBackgroundPlanet = 12,
            GfxShieldShip = 13,
            GfxShieldBuilding = 14,
            GfxBackground = 15,
            GfxBuilding = 16,
            GfxShip = 17,
            GfxFx = 18,
            GfxHud = 19,
            GfxSolarSystem = 20,
            GfxFleet = 21,
        }

        /// <summary>
        /// Fraction of the screen width cut from the left when ScreenBounds is built in Init.
        /// </summary>
        private const float boundingBoxWidthRatio = 0.15f;
        private const float boundingBoxHeightRatio = 0.15f;

        /// <summary>
        /// Shared class logger; OnControllerDataLoaded uses it to report whether the loading
        /// callback still exists.
        /// </summary>
        static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(CommonView));
        /// <summary>
        /// Meshes built by CreateHudMesh; they are updated in UpdateHudMeshes, searched by
        /// GetBoneFromHud and disposed in DisposeHud.
        /// </summary>
        protected List<HudMesh> mHudMeshes = new List<HudMesh>();
        /// <summary>
        /// One slot per GfxKeyframeData.InterpolatorType name, indexed by casting the enum value to
        /// int; UpdateHudKeyframeInterpolators refills the slots each frame.
        /// </summary>
        public float[] HudKeyframeInterpolators = new float[Enum.GetNames(typeof(GfxKeyframeData.InterpolatorType)).Length];

        public CommonView()
        {
            // Clears the FPS buckets so the performance figures for this view start fresh.
            PerformanceManager.Inst.ResetFPSBuckets();
        }

        public GfxRenderAction ForegroundRenderAction { get { return mForegroundRenderAction; } }
        public Camera ForegroundCamera { get { return mForegroundCamera; } }
        public ScrollCamera ScrollCamera { get { return mScrollCamera; } }

        public Lib.Engine.Entity.Entity SelectedEntity
        {
            get
            {
                return mCurrentSelectedEntity;
            }
            // Moves selection from the old entity to the new one. Setting the current entity again
            // does nothing, and setting null only deselects the old entity and leaves no
            // selection.
            set
            {
                if (mCurrentSelectedEntity == value)
                {
                    return;
                }
                if (mCurrentSelectedEntity != null)
                {
                    // The old entity is deselected before the new one is selected, so at most one
                    // entity is selected at any moment.
                    mCurrentSelectedEntity.Deselect();
                    mCurrentSelectedEntity = null;
                }
                if (value != null)
                {
                    mCurrentSelectedEntity = value;
                    mCurrentSelectedEntity.Select();
                }
            }
        }
        public bool DrawBounds { get; set; }

        public Lib.Engine.Entity.Entity RootEntity { get { return mRootEntity; } }
        public GameController Controller { get { return mController; } }
        public bool IgnoreEmptySpaceClick { get { return mIgnoreEmptySpaceClick; } set { mIgnoreEmptySpaceClick = value; } }

        /// <summary>
        /// Default views give no parameters for returning to them; overrides that can be restored
        /// set initParams and return true.
        /// </summary>
        public virtual bool GetReturnToViewInitParams(out object initParams)
        {
            initParams = null;
            return false;
        }

        public virtual void DestroySelf()
        {
        }

        /// <summary>
        /// Disposes the scroll camera and drops the controller reference before base disposal;
        /// graphics resources are released separately in DoneGfx.
        /// </summary>
        public override void Dispose()
        {
            if (mScrollCamera != null)
            {
                mScrollCamera.Dispose();
                mScrollCamera = null;
            }
            mController = null;
            base.Dispose();
        }
        /// <summary>
        /// Resets per-view state, creates the loading callback that fires OnViewFinishedLoading,
        /// attaches a new root entity under the "screen" entity layer, and styles the temporary HUD
        /// text.
        /// </summary>
        public virtual void Init(ViewDescr d, GameController controller)
        {
            mWaitForVisualsToLoaded = false;
            // The callback is named after the concrete view type, for example
            // "GameView.ViewLoading", which tells views apart in logs.
            mViewDataLoaded = MultiStageCallback.Create(GetType().Name + ".ViewLoading", OnViewFinishedLoading);
            mController = controller;
            mDescriptor = d;
            mRootEntity = new Lib.Engine.Entity.Entity();
            Game.Inst.LoadingScreen.ItemFinishedLoading(1f);
            // Rect takes x, y, width, height. At 1920x1080 this gives x 288, y 162, width 1632,
            // height 918.
            ScreenBounds = new Rect(Screen.width * boundingBoxWidthRatio, Screen.height * boundingBoxHeightRatio, Screen.width * (1 - boundingBoxWidthRatio), Screen.height * (1 - boundingBoxHeightRatio));
            EntityManager.Inst.EntityRoot["screen"].AddChild(mRootEntity);
            mGUIStyleTempHud.fontStyle = FontStyle.Bold;
            // The font shrinks as the zoom multiplier grows, and the result is truncated to an
            // int: a multiplier of 2 gives 22 / 2 = 11.
            mGUIStyleTempHud.fontSize = (int)(22 / Gfx.Inst.QualitySettings.ExtaMinZoomMultiplier);
            mGUIStyleTempHud.normal.textColor = Color.cyan;
        }

        public virtual CommonViewParams CommonViewParams() { return null; }
        public Rect ScreenBounds;

        /// <summary>
        /// Below a multiplier of 0.99 the background cameras draw into a smaller off-screen
        /// texture; otherwise no texture is made and the cameras keep their current target.
        /// </summary>
        private void InitBackdropRendering()
        {
            mBackdropSizeMultiplier = Gfx.Inst.QualitySettings.BackdropSizeMultiplier;
            mBackdropSizeMultiplierInv = 1.0f / mBackdropSizeMultiplier;
            if (mBackdropSizeMultiplier < 0.99f)
            {
                // A multiplier of 0.5 at 1920x1080 gives a 960x540 texture.
                int w = (int)(Gfx.Inst.RenderWidth * mBackdropSizeMultiplier);
                int h = (int)(Gfx.Inst.RenderHeight * mBackdropSizeMultiplier);

                mRTBackdrop = new RenderTexture(w, h, 0, RenderTextureFormat.Default);

                mRTBackdrop.name = "BackdropRenderTexture";
                mRTBackdrop.useMipMap = false;
                mRTBackdrop.isPowerOfTwo = false;
                mRTBackdrop.filterMode = FilterMode.Bilinear;
                mRTBackdrop.anisoLevel = 0;

                AssignBackdropTargetTexture(mRTBackdrop);
            }
        }

        // either set or null
        private void AssignBackdropTargetTexture(RenderTexture rt)
        {
            // The aspect is taken from the full render size, so the scaled texture keeps the
            // screen's proportions.
            float aspect = Gfx.Inst.RenderWidth / (float)Gfx.Inst.RenderHeight;

            if (mBackgroundPlanetCamera != null)
            {
                mBackgroundPlanetCamera.targetTexture = rt;
                mBackgroundPlanetCamera.aspect = aspect;
            }

            if (mBackgroundCamera != null)
            {
                mBackgroundCamera.targetTexture = rt;
                mBackgroundCamera.aspect = aspect;
            }

            if (mForegroundRenderAction != null)
            {
                // The foreground render action is handed the view's backdrop texture field, which
                // is null after DoneBackdropRendering.
                mForegroundRenderAction.BlitRT = mRTBackdrop;
            }
        }

        /// <summary>
        /// Releases the GPU memory of the backdrop texture, then calls AssignBackdropTargetTexture
        /// with null so the cameras stop drawing into it.
        /// </summary>
        private void DoneBackdropRendering()
        {
            if (mRTBackdrop != null)
            {
                mRTBackdrop.Release();
                mRTBackdrop = null;

                AssignBackdropTargetTexture(mRTBackdrop);
            }
        }

        private void DisplayBackgropTexture()
        {
        }

        /// <summary>
        /// Runs when every stage of the loading callback created in Init has finished. It flags the
        /// visuals as loaded and asks the fleet tabs, if present, to re-sort.
        /// </summary>
        protected virtual void OnViewFinishedLoading()
        {
            mWaitForVisualsToLoaded = true;

            if (RootView.Inst.FleetTabs != null)
                RootView.Inst.FleetTabs.ResortIfRequired(true);
        }

        /// <summary>
        /// Disposes the loading callback whether or not it has fired, so later stage completions
        /// cannot reach it, then flushes the feed calls that RootView queued.
        /// </summary>
        protected virtual void OnControllerDataLoaded()
        {
            log.Info("Controller data has loaded. Multistage callback ", (mViewDataLoaded == null ? "is null" : "exists"));

            //This callback should be de-referenced after it's meant to be called, regardless of it's result
            Disposable.SafeDispose(ref mViewDataLoaded);

            RootView.Inst.ProcessPendingFeedCalls();
        }

        /// <summary>
        /// Returns null both for a null controller and for a controller that has no registered
        /// entity.
        /// </summary>
        public Lib.Engine.Entity.Entity GetEntityFromController(ObjectController controller)
        {
            if (controller == null)
                return null;

            Lib.Engine.Entity.Entity e;
            if (mControllerToEntityMap.TryGetValue(controller, out e))
                return e;

            return null;
        }

        /// <summary>
        /// A controller maps to one entity; registering it again replaces the earlier entity rather
        /// than throwing on a duplicate key.
        /// </summary>
        public virtual void RegisterControllerToEntity(ObjectController controller, Lib.Engine.Entity.Entity entity)
        {
            if (mControllerToEntityMap.ContainsKey(controller))
                mControllerToEntityMap.Remove(controller);
            mControllerToEntityMap.Add(controller, entity);
        }

        /// <summary>
        /// Removes the mapping only when it still points at the given entity, so an old entity
        /// being torn down cannot remove a controller's newer registration.
        /// </summary>
        public virtual void RemoveControllerToEntityMapping(ObjectController controller, Lib.Engine.Entity.Entity entity)
        {
            Lib.Engine.Entity.Entity e;
            if (mControllerToEntityMap != null && mControllerToEntityMap.TryGetValue(controller, out e))
            {
                if (e == entity)
                    mControllerToEntityMap.Remove(controller);
            }
        }

        /// <summary>
        /// The sector index comes from the controller's map id; UpdateLighting and UpdateClearColor
        /// use it as an index into their colour tables.
        /// </summary>
        protected int GetSectorIndex() { return global::Game.Utils.MetaUtils.GetSectorIndex(mController.MapId); }

        public virtual void ReloadBackground() { }
        /// <summary>
        /// Creates one background slot per viewport in the element. Viewports flagged PlanetSpace
        /// go to the planet camera and render action on layer 12; all others go to the plain
        /// background ones on layer 15.
        /// </summary>
        protected void InitBackground(BackgroundSystemDescr.Element bgElement, bool isPlanet)
        {
            mBackgrounds = new BackgroundList(this, bgElement.Viewports.Length, isPlanet);

            for (int i = 0; i < bgElement.Viewports.Length; i++)
            {
                BackgroundSystemDescr.BackgroundViewport vpElement = bgElement.Viewports[i];
                CullingLayer layer = CullingLayer.GfxBackground;
                GfxRenderAction ra = mBackgroundRenderAction;
                Camera camera = mBackgroundCamera;
                if (vpElement.PlanetSpace)
                {
                    ra = mBackgroundPlanetRenderAction;
                    layer = CullingLayer.GfxBackgroundPlanet;
                    camera = mBackgroundPlanetCamera;
                }
                mBackgrounds.InitGfx(i, vpElement, ra, camera, vpElement.Viewport, vpElement.DynamicViewportName, layer);
            }
        }

        public virtual void Clear()
        {
        }
        /// <summary>
        /// Only tokens whose first entry is "v" are passed on to DispatchEvent; any other tag is
        /// ignored here. The tokens array must have at least one element.
        /// </summary>
        public virtual void DispatchBase(string[] tokens)
        {
            switch (tokens[0])
            {
                case "v":
                    DispatchEvent(tokens);
                    break;
            }
        }
        public virtual void DispatchMeta(string[] tokens, int mapId)
        {
        }
        public virtual void DispatchEvent(string[] tokens)
        {
        }

        /// <summary>
        /// Viewports made here are kept in mGameViewports. The refresh frequency and depth range
        /// are passed straight to the game render action.
        /// </summary>
        public GfxViewport CreateGameViewport(bool isScene, string name, CullingLayer cullingLayer, int viewportRefreshFrequency = 1, float depthNear = 0, float depthFar = 0, Material viewportMaterial = null)
        {
            GfxViewport viewport = mGameRenderAction.CreateViewport(name, (int)cullingLayer, depthNear, depthFar, viewportMaterial, false, viewportRefreshFrequency);
            mGameViewports.Add(viewport);
            return viewport;
        }

        protected void UpdateDebugText()
        {
        }

        /// <summary>
        /// Picks the shadow and highlight tints for the current sector; the tint arrays must have
        /// an entry for that sector index.
        /// </summary>
        protected void UpdateLighting(CommonViewParams.ForegroundParams fp)
        {
            GfxLighting l = mGameRenderAction.Lighting;
            int sectorIndex = GetSectorIndex();
            l.TintColorShadow = fp.TintShadow[sectorIndex];
            l.TintColorHighlight = fp.TintHighlight[sectorIndex];
        }

        /// <summary>
        /// Does nothing when the object, the parameters or the Light component is missing, or when
        /// colorIndex falls outside the colour table.
        /// </summary>
        protected static void UpdateLight(GameObject lightObject, CommonViewParams.LightParams lightParams, int colorIndex)
        {
            if (lightObject != null && lightParams != null && colorIndex >= 0 && colorIndex < lightParams.Colors.Length)
            {
                Light l = lightObject.GetComponent<Light>();
                if (l != null)
                {
                    l.color = lightParams.Colors[colorIndex];
                    // Intensity is driven by the colour's alpha: an alpha of 0.5 gives intensity
                    // 2.
                    l.intensity = l.color.a * 4;

                    lightObject.transform.position = new Vector3(0, 0, 0);
                    // The light is moved to the origin and aimed using only the pitch and yaw from
                    // the parameters; roll is held at 0.
                    lightObject.transform.rotation = Quaternion.Euler(lightParams.EulerAngles.x, lightParams.EulerAngles.y, 0);
                }
            }
        }

        protected static void UpdateCameraParameters(ScrollCamera camera, CommonViewParams.CameraParams cp)
        {
            if (camera != null && cp != null)
            {
                camera.SetWorldZoomSizes(cp.ZoomMax, cp.ZoomMinMultiplier);
            }
        }

        /// <summary>
        /// Forwards dt to the scroll camera when one exists; OnUpdate calls this before
        /// UpdateCameraBackground so the background follows the camera position from the same
        /// frame.
        /// </summary>
        public virtual void UpdateCamera(float dt)
        {
            if (mScrollCamera != null)
                mScrollCamera.OnUpdate(dt);
        }

        public virtual void UpdateCameraBackground(float dt)
        {
            if (Controller == null)
                return;

            // Maps the game camera's orthographic size onto 0..1 with 10000 as the top; a size of
            // 2500 gives 0.25, which places the FOV a quarter of the way from min to max.
            float scrollCamSizePortion = Mathf.Clamp01(mGameCamera.orthographicSize / 10000f);
            CommonViewParams.CameraParams cameraParams = CommonViewParams().GameCamera;
            // The background camera follows the game camera but is shifted in y by minus the
            // vertical centre of the controller's bounds.
            mBackgroundCamera.transform.position = mGameCamera.transform.position + new Vector3(0, -Controller.Bounds.center.y, 0);
            mBackgroundCamera.transform.rotation = Quaternion.Euler(0, 0, 0);
            mBackgroundCamera.fieldOfView = Mathf.Lerp(cameraParams.BackgroundFieldOfViewMin, cameraParams.BackgroundFieldOfViewMax, scrollCamSizePortion);

            // The planet camera follows the game camera with no offset and takes the foreground
            // FOV range.
            mBackgroundPlanetCamera.transform.position = mGameCamera.transform.position;
            mBackgroundPlanetCamera.transform.rotation = Quaternion.Euler(0, 0, 0);
            mBackgroundPlanetCamera.fieldOfView = Mathf.Lerp(cameraParams.ForegroundFieldOfViewMin, cameraParams.ForegroundFieldOfViewMax, scrollCamSizePortion);
        }

        public virtual void OnGUI()
        {
            // display previous ui fx textures
            DisplayUiFxTexture();

            // draw background rendertexture
            DisplayBackgropTexture();
        }

        protected virtual float GetCameraMovementForHud() { return 0.0f; }

        /// <summary>
        /// Turns camera movement into smoothed 0..1 intensities that drive the HUD keyframe
        /// animations.
        /// </summary>
        protected void UpdateHudKeyframeInterpolators()
        {
            CommonViewParams.HudBehaviourParams hudBehaviour = CommonViewParams().HUD.Behaviour;

            float cameraMovement = GetCameraMovementForHud();
            // A jump in movement larger than the threshold restarts the end-of-movement timer.
            // With a delay of 0.5 and frames of 0.1, intensity keeps rising for five frames after
            // the last jump.
            if (Mathf.Abs(cameraMovement - mLastCameraMovement) > hudBehaviour.MovementTreshhold)
                mLastCameraMovementTime = hudBehaviour.EndMovementDelay;
            mLastCameraMovement = cameraMovement;

            // The timer counts down every frame and can go below zero; a value of zero or less
            // means the camera has settled.
            mLastCameraMovementTime -= TimeManager.GetDt();

            // update movement intensity curve for HUD's
            float speed = hudBehaviour.MovementAnimSpeed * TimeManager.GetDt();
            if (mLastCameraMovementTime <= 0.0f)
            {
                mCameraMovementIntensity -= speed;

                // The hold value does not fall while the left mouse button is down, so HUD
                // elements driven by it stay visible during a drag.
                if (!Input.GetMouseButton(0))
                    mCameraMovementIntensityHold -= speed;
            }
            else
            {
                mCameraMovementIntensity += speed;
                mCameraMovementIntensityHold += speed;
            }
            mCameraMovementIntensity = Mathf.Clamp01(mCameraMovementIntensity);
            mCameraMovementIntensityHold = Mathf.Clamp01(mCameraMovementIntensityHold);

            DebugUtils.Assert(mScrollCamera != null);
            // Zoom is used as-is alongside the clamped intensities; the combined slots average
            // movement and zoom, so movement 1 with zoom 0.4 gives 0.7.
            float zoom = mScrollCamera.GetZoom();
            float moveIntensity = Mathf.Clamp01(mCameraMovementIntensity);
            float moveIntensityHold = Mathf.Clamp01(mCameraMovementIntensityHold);

            HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.Zoom] = zoom;
            HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraMovement] = moveIntensity;
            HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraMovementAndZoom] = (moveIntensity + zoom) * 0.5f;
            HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraMovementHold] = moveIntensityHold;
            HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraMovementAndZoomHold] = (moveIntensityHold + zoom) * 0.5f;
        }

        private void UpdateLensFlareScale()
        {
            CommonViewParams viewParams = CommonViewParams();
            // Lerp clamps the zoom to 0..1 before it blends the near and far lens-flare scales.
            Gfx.Inst.FxManager.LensFlareSpriteScale = Mathf.Lerp(viewParams.GameCamera.LensFlareScaleNear, viewParams.GameCamera.LensFlareScaleFar, mScrollCamera.GetZoom());
        }

        /// <summary>
        /// Per-frame driver. Camera updates come first so the background, lens flare and HUD
        /// interpolators all read this frame's camera state; it returns false in every case.
        /// </summary>
        public virtual bool OnUpdate(float dt)
        {
            PerformanceManager.Inst.Update(dt);
            // The three cameras are reset through InvertCamera at the start of every frame, before
            // anything reads them.
            InvertCamera.CameraReset(mGameCamera);
            InvertCamera.CameraReset(mBackgroundCamera);
            InvertCamera.CameraReset(mBackgroundPlanetCamera);

            // Keeps the debug game object's active state in line with RootView's ShowGameObjects,
            // and calls SetActive only when the two differ.
            if (mGameRenderAction != null && mGameRenderAction.DebuggingGameObject != null && mGameRenderAction.DebuggingGameObject.activeSelf != RootView.Inst.ShowGameObjects)
                mGameRenderAction.DebuggingGameObject.SetActive(RootView.Inst.ShowGameObjects);

            UpdateCamera(dt);
            UpdateCameraBackground(dt);
            UpdateLensFlareScale();

            UpdateHudKeyframeInterpolators();
            UpdateClearColor();
            UpdateDebugText();

            UpdateUiFxRendering();
            UpdateHudMeshes(dt);

            DisplayBounds();

            if (mBackgrounds != null)
                mBackgrounds.Update(dt, mGameCamera);

            return false;
        }

        /// <summary>
        /// Leaves the clear colour as it is when the view has no ClearColors. A sector index past
        /// the end of the table gives black.
        /// </summary>
        private void UpdateClearColor()
        {
            CommonViewParams viewParams = CommonViewParams();
            if (viewParams.ClearColors != null)
            {
                int sectorIndex = GetSectorIndex();
                if (sectorIndex < viewParams.ClearColors.Colors.Length)
                {
                    mBackgroundCamera.backgroundColor = viewParams.ClearColors.Colors[sectorIndex];
                }
                else
                {
                    mBackgroundCamera.backgroundColor = Color.black;
                }
            }
        }

        /// <summary>
        /// When DrawBounds is set, draws the controller's bounds as four green debug lines, one per
        /// edge, going round the corners in order.
        /// </summary>
        private void DisplayBounds()
        {
            if (mGameRenderAction != null && DrawBounds)
            {
                Rect r = Controller.Bounds;
                mGameRenderAction.Debug.AddLine2D(r.xMin, r.yMin, r.xMax, r.yMin, Color.green);
                mGameRenderAction.Debug.AddLine2D(r.xMax, r.yMin, r.xMax, r.yMax, Color.green);
                mGameRenderAction.Debug.AddLine2D(r.xMax, r.yMax, r.xMin, r.yMax, Color.green);
                mGameRenderAction.Debug.AddLine2D(r.xMin, r.yMax, r.xMin, r.yMin, Color.green);
            }
        }

        /// <summary>
        /// The movement value from the previous frame, compared against this frame's value in
        /// UpdateHudKeyframeInterpolators.
        /// </summary>
        protected float mLastCameraMovement;
        /// <summary>
        /// Seconds left until movement counts as finished; it is reset to EndMovementDelay whenever
        /// the movement jumps past the threshold.
        /// </summary>
        protected float mLastCameraMovementTime;
        /// <summary>
        /// Smoothed 0..1 movement intensity, which falls once the timer expires.
        /// </summary>
        private float mCameraMovementIntensity;
        /// <summary>
        /// Like the intensity above, but it does not fall while the left mouse button is held.
        /// </summary>
        private float mCameraMovementIntensityHold;

        protected GfxViewport mViewportUiFx;

        public RenderTexture RTUiFx;
        protected RenderTexture mRTBackdrop;

        private void UpdateUiFxRendering()
        {
        }

        private void ReleaseUiFxRTs()
        {
        }

        private void DisplayUiFxTexture()
        {
        }

        public void OnDone()
        {
            // ISchedule specific hook
        }

        /// <summary>
        /// Must run after InitGfx, because it creates viewports on the HUD and game render actions
        /// set up there. It finishes by preparing the backdrop texture.
        /// </summary>
        public virtual void InitPostGfx()
        {
            mViewportHudNeg1 = mHudRenderAction.CreateViewport("hud-1", (int)CullingLayer.GfxHud);
            mViewportHud = mHudRenderAction.CreateViewport("hud", (int)CullingLayer.GfxHud);
            mViewportTopOverlay = mHudRenderAction.CreateViewport("topoverlay", (int)CullingLayer.GfxHud);
            // Only the top overlay sorts its contents automatically.
            mViewportTopOverlay.AutoSort = true;
            mViewportOverlay = mGameRenderAction.CreateViewport("overlay", (int)CullingLayer.GfxFleet);
            mViewportOverlay1 = mGameRenderAction.CreateViewport("overlay1", (int)CullingLayer.GfxFleet);
            InitBackdropRendering();
        }

        /// <summary>
        /// Finds the scene object by name, takes its camera and GfxRenderAction, links the two and
        /// registers the render action with Gfx. It asserts that both the object and the render
        /// action exist.
        /// </summary>
        public static void SetupRenderAction(string name, out Camera camera, out GfxRenderAction ra)
        {
            GameObject g = GameObject.Find(name);
            DebugUtils.Assert(g != null);
            camera = g.camera;
            ra = g.GetComponent<GfxRenderAction>();
            DebugUtils.Assert(ra != null, "Null render action: " + name);
            ra.Camera = camera;
            Gfx.Inst.RegisterRenderAction(ra);
        }

        /// <summary>
        /// Asserts that the named object exists and returns its ScrollCamera component, which may
        /// be null if the object has none.
        /// </summary>
        public static ScrollCamera GetScrollCameraComponent(string name)
        {
            GameObject g = GameObject.Find(name);
            DebugUtils.Assert(g != null);
            return g.GetComponent<ScrollCamera>();
        }

        /// <summary>
        /// The scene must contain objects named BackgroundPlanetCamera, BackgroundCamera,
        /// GameCamera, _UiFxCamera, HudCamera and ForegroundCamera; each is turned into a
        /// registered camera and render action pair.
        /// </summary>
        public virtual void InitGfx()
        {
            SetupRenderAction("BackgroundPlanetCamera", out mBackgroundPlanetCamera, out mBackgroundPlanetRenderAction);
            mViewportBackgroundPlanet = mBackgroundPlanetRenderAction.CreateViewport("backgroundPlanet", (int)CullingLayer.GfxBackgroundPlanet);

            SetupRenderAction("BackgroundCamera", out mBackgroundCamera, out mBackgroundRenderAction);
            SetupRenderAction("GameCamera", out mGameCamera, out mGameRenderAction);
            SetupRenderAction("_UiFxCamera", out mUiFxCamera, out mUiFxRenderAction);
            mViewportUiFx = mUiFxRenderAction.CreateViewport("uifxadd", (int)CullingLayer.GfxUiFx);

            SetupRenderAction("HudCamera", out mHudCamera, out mHudRenderAction);

            SetupRenderAction("ForegroundCamera", out mForegroundCamera, out mForegroundRenderAction);

            mViewportForeground = mForegroundRenderAction.CreateViewport("foreground", (int)CullingLayer.GfxForeground);

            // The lens flare follows the game camera, which UpdateLensFlareScale also relies on
            // through the scroll zoom.
            Gfx.Inst.FxManager.SetLensFlareCamera(mGameCamera);

            // temp dialog layer
            Lib.Engine.Entity.Layer dialogLayer = EntityManager.Inst.EntityRoot["dialog"] as Lib.Engine.Entity.Layer;
            // The "dialog" entity layer is drawn by the HUD render action; the cast gives null if
            // that entry is not a Layer.
            dialogLayer.RenderAction = mHudRenderAction;
        }

        /// <summary>
        /// Detaches the viewport from its render action before disposing it, and nulls the caller's
        /// field, so calling it again on the same field does nothing.
        /// </summary>
        protected void RemoveViewport(ref GfxViewport vp)
        {
            if (vp != null)
            {
                vp.RenderAction.RemoveViewport(vp);
                vp.Dispose();
                vp = null;
            }
        }

        /// <summary>
        /// Teardown runs in a fixed order. Planets, effects, HUD, backgrounds and the root entity
        /// go first, then the render textures, then the viewports, and last the render actions are
        /// reset and deregistered.
        /// </summary>
        public virtual void DoneGfx()
        {
            //dispose background
            for (int i = 0; i < mBackgroundPlanets.Count; i++)
            {
                PlanetMesh planet = mBackgroundPlanets[i];
                // SafeDispose nulls only the local copy; the list entries are dropped by the Clear
                // after the loop.
                Disposable.SafeDispose(ref planet);
            }
            mBackgroundPlanets.Clear();

            Gfx.Inst.FxManager.Reset();

            DisposeHud();

            Disposable.SafeDispose(ref mBackgrounds);

            if (mRootEntity != null)
            {
                mRootEntity.Unlink();                           // important in unlinking from tree... DO NOT remove
            }
            Disposable.SafeDispose(ref mRootEntity);

            ReleaseUiFxRTs();
            DoneBackdropRendering();

            RemoveViewport(ref mViewportHudNeg1);
            RemoveViewport(ref mViewportHud);
            RemoveViewport(ref mViewportTopOverlay);
            RemoveViewport(ref mViewportOverlay);
            RemoveViewport(ref mViewportOverlay1);
            RemoveViewport(ref mViewportBackgroundPlanet);
            RemoveViewport(ref mViewportUiFx);
            RemoveViewport(ref mViewportForeground);
            // Every render action is reset after the viewports are removed, then deregistered,
            // which undoes the registration done in SetupRenderAction.
            mGameRenderAction.Reset();
            mBackgroundPlanetRenderAction.Reset();
            mBackgroundRenderAction.Reset();
            mHudRenderAction.Reset();
            mUiFxRenderAction.Reset();
            mForegroundRenderAction.Reset();

            Gfx.Inst.DeRegisterRenderAction(mGameRenderAction);
            Gfx.Inst.DeRegisterRenderAction(mBackgroundRenderAction);
            Gfx.Inst.DeRegisterRenderAction(mBackgroundPlanetRenderAction);
            Gfx.Inst.DeRegisterRenderAction(mHudRenderAction);
            Gfx.Inst.DeRegisterRenderAction(mUiFxRenderAction);
            Gfx.Inst.DeRegisterRenderAction(mForegroundRenderAction);
        }

        /// <summary>
        /// Bold cyan style prepared in Init for temporary HUD text.
        /// </summary>
        private GUIStyle mGUIStyleTempHud = new GUIStyle();
        public bool DrawDebugInfo = true;

        //HUD functions

        protected void CreateHuds()
        {
            // Combat views whose parameters are GameViewParams use the combat HUD set; all others
            // use the regular HUD parameters.
            CommonViewParams cp = this.CommonViewParams();

            CommonViewParams.HudParams param = cp.HUD;
            if (RootView.Inst.IsCombat() && (cp is GameViewParams))
                param = (cp as GameViewParams).HUDCombat;

            if (param != null)
            {
                for (int i = 0; i < param.Huds.Count; i++)
                {
                    CreateHudMesh(param.Huds[i]);
                }
            }
            // Set so that UpdateHudMeshes updates the new meshes on its next call even on desktop,
            // then RootView is told the HUD is ready.
            ForceRefreshHud = true;

            RootView.Inst.HudReady();
        }

        /// <summary>
        /// Returns the named bone from the first HUD mesh with a matching name; it gives null when
        /// no mesh matches, and the mesh's own lookup decides the result for a missing bone.
        /// </summary>
        public Transform GetBoneFromHud(string hudName, string bone)
        {
            if (this.mHudMeshes != null)
            {
                for (int i = 0; i < mHudMeshes.Count; i += 1)
                {
                    if (mHudMeshes[i].Name == hudName)
                    {
                        return mHudMeshes[i].GetBoneByName(bone);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Null parameters are skipped. A mesh with a root object is added to the viewport that Gfx
        /// finds under the name set in the parameters.
        /// </summary>
        public void CreateHudMesh(CommonViewParams.SingleHudParams hudMeshParam)
        {
            if (hudMeshParam != null)
            {
                HudMesh hudMesh = HudMesh.Create(hudMeshParam);
                mHudMeshes.Add(hudMesh);
                if (hudMesh != null && hudMesh.Root != null)
                {
                    GfxViewport vp = Gfx.Inst.GetViewport(hudMeshParam.ViewportName);
                    vp.AddUnityMesh(hudMesh.Root, true);
                }
            }
        }

        /// <summary>
        /// On desktop in a GameView the meshes are updated only on frames where ForceRefreshHud was
        /// set; on other platforms or views they are updated every frame.
        /// </summary>
        private void UpdateHudMeshes(float dt)
        {
            GfxQualitySettings.Platform platform = Gfx.Inst.QualitySettings.CurrentPlatform;
            bool isGameView = this is GameView;


            bool forceRefresh = true;
            if (isGameView && platform == GfxQualitySettings.Platform.Desktop)
                forceRefresh = ForceRefreshHud;
            // The flag is cleared on each call, so one request produces a single update.
            ForceRefreshHud = false;

            for (int i = 0; i < mHudMeshes.Count; i++)
            {
                if (forceRefresh)
                    mHudMeshes[i].Update(dt);
            }
        }

        private void DisposeHud()
        {
            for (int i = 0; i < mHudMeshes.Count; i++)
            {
                mHudMeshes[i].Dispose();
            }
            mHudMeshes.Clear();
        }

        // Culling Layer 12
        public GfxRenderAction mBackgroundPlanetRenderAction;

        // Culling Layer 15
        public GfxRenderAction mBackgroundRenderAction;
        /// <summary>
        /// Scale of the backdrop texture relative to the render size; 1 means no separate texture.
        /// </summary>
        protected float mBackdropSizeMultiplier = 1.0f;
        protected float mBackdropSizeMultiplierInv = 1.0f;

        public GfxRenderAction mGameRenderAction;

        // Culling Layer 19
        public GfxRenderAction mHudRenderAction;

        // Culling Layer 9
        protected GfxRenderAction mForegroundRenderAction;

        // Culling Layer 10
        public GfxRenderAction mUiFxRenderAction;

        // Culling Layer 12
        public Camera mBackgroundPlanetCamera;

        // Culling Layer 15
        public Camera mBackgroundCamera;
        protected Camera mForegroundCamera;

        public Camera mGameCamera;
        public Camera mHudCamera;

        // Culling Layer 10
        public Camera mUiFxCamera;

        protected GfxViewport mViewportForeground;
        protected List<PlanetMesh> mBackgroundPlanets = new List<PlanetMesh>();
        protected BackgroundList mBackgrounds;

        protected ScrollCamera mScrollCamera;

        protected GameController mController;

        protected GfxViewport mViewportHud;
        protected GfxViewport mViewportHudNeg1;
        protected GfxViewport mViewportTopOverlay;
        protected GfxViewport mViewportOverlay;
        protected GfxViewport mViewportOverlay1;
        protected GfxViewport mViewportBackgroundPlanet;

        protected Lib.Engine.Entity.Entity mRootEntity;

        protected Dictionary<ObjectController, Lib.Engine.Entity.Entity> mControllerToEntityMap = new Dictionary<ObjectController, Lib.Engine.Entity.Entity>();

        protected bool mWaitForVisualsToLoaded;

        protected bool mIgnoreEmptySpaceClick;

        protected Lib.Engine.Entity.Entity mCurrentSelectedEntity;

        protected ViewDescr mDescriptor;

        protected MultiStageCallback mViewDataLoaded;

        protected List<GfxViewport> mGameViewports = new List<GfxViewport>();
        /// <summary>
        /// Set by CreateHuds and cleared each frame by UpdateHudMeshes.
        /// </summary>
        private bool ForceRefreshHud;

        //Common view actions
        public virtual void InitCameraPosition(Transform cameraTransform)
        {
            //Default
            Vector3 pos = cameraTransform.position;
            // The default start position is the origin in x and y; z keeps its current value.
            pos.x = 0.0f;
            pos.y = 0.0f;
            cameraTransform.position = pos;
        }

        /// <summary>
        /// Clamps the requested position to the controller's bounds, writes the clamped values back
        /// through the refs and moves the camera. With bounds 0..100, x = 120 becomes 100.
        /// </summary>
        public virtual void SetScrollPos(ref float x, ref float y, Transform cameraTransform)
        {
            Vector3 pos = cameraTransform.position;
            Rect bounds = Controller.Bounds;
            x = Lib.Core.Math.MathUtils.Clamp(x, bounds.xMin, bounds.xMax);
            y = Lib.Core.Math.MathUtils.Clamp(y, bounds.yMin, bounds.yMax);
            pos.x = x;
            pos.y = y;
            cameraTransform.position = pos;
        }

        public virtual void GameToScrollPos(Vector2 pos, ref Vector2 outPos)
        {
            //Default, no conversion
            outPos.x = pos.x;
            outPos.y = pos.y;
        }

        public virtual void ToDisplayPos(float x, float y, out float displayX, out float displayY)
        {
            // Default, no conversion
            displayX = x;
            displayY = y;
        }

        public virtual void FromDisplayPos(float x, float y, float screenX, float screenY, out float gameX, out float gameY)
        {
            // Default, no conversion
            gameX = x;
            gameY = y;
        }

        /// <summary>
        /// The default returns the plain difference v1 minus v2; overrides can return a shorter
        /// path, for example on a wrapping map.
        /// </summary>
        public virtual Vector2 CalculateClosestVector(Vector2 v1, Vector2 v2)
        {
            //Default, Closest path
            return new Vector2(v1.x - v2.x, v1.y - v2.y);
        }

        /// <summary>
        /// Converts through the camera at depth 0, then passes the result and the original screen
        /// coordinates to FromDisplayPos so subclasses can apply their own mapping.
        /// </summary>
        public virtual void ScreenToGamePos(float x, float y, Camera camera, out float gameX, out float gameY)
        {
            Vector3 d = camera.ScreenToWorldPoint(new Vector3(x, y, 0));
            FromDisplayPos(d.x, d.y, x, y, out gameX, out gameY);
        }

        public virtual void OnContextMenuClick(ObjectController controller, global::Game.UIControllers.ContextMenu.ContextMenuController.ContextButton type)
        {
        }

        /// <summary>
        /// Only the back key is handled here; any other action returns false so the caller can
        /// handle it.
        /// </summary>
        public virtual bool OnSystemAction(int action)
        {
            if (IsGoBackCommand(action))
                return GoBack(action);

            return false;
        }

        /// <summary>
        /// Outside CombatView, the fleet-tab key selects the tab for the last number key pressed,
        /// and the four context-menu keys open the context menu; anything else returns false.
        /// </summary>
        public virtual bool OnEmptySpaceAction(int action)
        {
            if (!(this is CombatView))  // no tabs availalbe in CombatView mode
                if (IsSelectFleetTab(action))
                {
                    return SelectFleetTab(InputManager.Inst.LastNumKey);
                }
                else if (IsContextMenuTrigger(action))
                {
                    return ContextMenuKeyboardTrigger(action);
                }

            return false;
        }

        public virtual bool OnLockRemoved()
        {
            return true;
        }

        //Sounds
        public void PlayProcessStartSound(string name)
        {
            // Each known process name plays its sound bank entry; "upgrade" and "concomp" share
            // one sound, "repair" and "repairfleet" share another, and unknown names play nothing.
            if (name == "build")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimodulebuild"));
            }
            else if (name == "research")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uitechresearch"));
            }
            else if (name == "conship")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uishipbuild"));
            }
            else if (name == "upgrade")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimoduleupgrade"));
            }
            else if (name == "repair" || name == "repairfleet")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uirepair"));
            }
            else if (name == "concomp")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimoduleupgrade"));
            }
        }

        public void PlayProcessCompleteSound(string name)
        {
            // Only the two repair process names have a completion sound; both use the same bank
            // entry.
            if (name == "repair")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uirepaircomplete"));
            }
            else if (name == "repairfleet")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uirepaircomplete"));
            }
        }

        public virtual void BookmarkObjectAt(Vector2 location)
        {
        }

        public virtual void BookmarkObject(Lib.Engine.Entity.Entity target)
        {
        }

        public virtual void ChatObjectAt(Vector2 location)
        {
        }

        private bool IsSelectFleetTab(int action)
        {
            // Only the first fleet slot's binding is checked, and only while shortcut keys are
            // enabled; the tab index comes from the last number key instead.
            return RootView.Inst.ShortcutKeysEnabled && action == (int)MelleZa.KeyBindingConstants.SELECT_FLEET_1;
        }

        private bool SelectFleetTab(int index)
        {
            return RootView.Inst.SelectFleetTab(index);
        }

        private bool IsContextMenuTrigger(int action)
        {
            return RootView.Inst.ShortcutKeysEnabled && (action == (int)MelleZa.KeyBindingConstants.ACTION_CONTEXT_MENU_TRIGGER_1 ||
                                                        action == (int)MelleZa.KeyBindingConstants.ACTION_CONTEXT_MENU_TRIGGER_2 ||
                                                        action == (int)MelleZa.KeyBindingConstants.ACTION_CONTEXT_MENU_TRIGGER_3 ||
                                                        action == (int)MelleZa.KeyBindingConstants.ACTION_CONTEXT_MENU_TRIGGER_4);
        }

        private bool ContextMenuKeyboardTrigger(int action)
        {
            return RootView.Inst.TriggerContextMenuFromKey(action);
        }

        // go back via backspace / backbutton

        private bool IsGoBackCommand(int action)
        {
            return action == (int)MelleZa.KeyBindingConstants.BACK;
        }

        /// <summary>
        /// Checks in priority order: close the quit dialog, handle an active tutorial, handle the
        /// combat tutorial, close any fullscreen dialog, and only then navigate by view type.
        /// </summary>
        private bool GoBack(int action)
        {
            if (RootView.Inst.IsQuitGameVisible())
            {
                UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
                return true;
            }

            if (RootView.Inst.TutorialState == RootView.TutorialStateType.Active)
            {
                RootView.Inst.SpawnQuitGamePopup();
                return true;
            }

            if (this is CombatTutorialView)
            {
                // With no dialog open, or one that cannot be dismissed, back opens the quit
                // prompt; otherwise the dialog is closed.
                ScriptedPopupDialog d = UIManager.Inst.GetOpenDialogOfType<ScriptedPopupDialog>();
                if (d == null || !d.IsDismissable)
                {
                    RootView.Inst.SpawnQuitGamePopup();
                }
                else
                {
                    // popup dialog visible, simulate close action (assuming, there is only 1 close button in the dialog)
                    d.BackButtonClose();
                }
                return true;
            }

            // A fullscreen dialog that closes takes this back press; view navigation only happens
            // when nothing was closed.
            bool goBack = UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
            if (!goBack)
            {
                switch (RootView.Inst.CurrentViewType)
                {
                    case RootView.ViewType.Base:
                        {
                            RootView.Inst.SpawnQuitGamePopup();
                            return true;
                        }
                    case RootView.ViewType.BaseCombat:
                        {
                            // A base under attack cannot be left, so the quit prompt appears;
                            // otherwise the previous view is requested.
                            if (RootView.Inst.BaseInCombat)
                            {
                                RootView.Inst.SpawnQuitGamePopup();
                            }
                            else
                            {
                                RootView.Inst.RequestPreviousView(null, null, true);
                            }
                            return true;
                        }
                    case RootView.ViewType.Planet:
                    case RootView.ViewType.Sector:
                        {
                            RootView.Inst.RequestBaseView();
                            return true;
                        }
                    case RootView.ViewType.Combat:
                        {
                            if (RootView.Inst.CombatControl != null)
                            {
                                // A fleet attacking a base owned by the current user counts as a
                                // defence, so leaving it is replaced by the quit prompt.
                                bool isFleetDefenseInMyBase = RootView.Inst.CombatControl.BattleType == CombatType.Fleet2Base && RootView.Inst.CombatControl.BaseOwner == Config.Inst.USER_ID_INT;

                                if (isFleetDefenseInMyBase)
                                {
                                    RootView.Inst.SpawnQuitGamePopup();
                                    return true;
                                }
                            }

                            RootView.Inst.RequestPreviousView(null, null, true);
                            return true;
                        }
                }
            }

            // Reached only when a dialog closed, which gives true, or when the view type matched
            // no case, which gives false.
            return goBack;
        }
    }
}
