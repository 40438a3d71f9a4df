/*
 * Drives the isometric base and combat scene. Init builds the coordinate transform, graphics
 * viewports, scroll camera, entity layers and power grid, then asks the entity manager to load a
 * visual entity for every object the controller holds. Load callbacks attach the resulting
 * modules, bonus nodes and ships to two entity layers and to the mModules, mBonusNodes and
 * mAllShips lists. The power grid, the loading-screen check and the scroll helpers read those
 * lists each frame. OnUpdate advances the sun flare, lighting, home planet spin, debug grid,
 * shield render textures and power grid. DoneGfx and Dispose release these resources and null the
 * lists, which the disposal callbacks check before touching them.
 */
using System;
using System.IO;
using System.Collections.Generic;

using UnityEngine;
using Vector2 = UnityEngine.Vector2;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics.Display;

using Game.Descriptor;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Combat;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Visual;

using Game.Controllers.Combat;


namespace Game {
    // Code responsible for the "game view"
    public class GameView : CommonView {
        /// <summary>
        /// Weight given to module loading on the loading bar: each check reports the newly loaded
        /// fraction of modules times this value, so 4 of 10 modules finishing reports 0.4.
        /// </summary>
        private const float MODULE_IMPACT_ON_LOADING_BAR = 1.0f;

        /// <summary>
        /// Tunable view settings loaded from a prefab in Init. They supply camera, light,
        /// background and foreground parameters, and DoneGfx disposes them.
        /// </summary>
        private RealtimeParameters<GameViewParams> mGameViewParams = null;

        /// <summary>
        /// The descriptor passed to Init, cast to GameViewDescr. Its tile size, view angle and cell
        /// counts drive the iso transform, the world corners and the debug grid.
        /// </summary>
        private GameViewDescr mGameViewDescr = null;

        // stuff for drawing the bounds
        private bool mGridBoundsVisible = false;

        // planet initialization
        private bool mLoadingPlanetMesh = false;
        /// <summary>
        /// Set to true in InitGfx, just before the home planet load is requested.
        /// </summary>
        protected bool mReadyForPlanetMesh = false;
        /// <summary>
        /// Home planet shown in the backgroundPlanet viewport. The low-detail mesh callback sets it
        /// first, the full mesh callback replaces it, and DoneGfx disposes it.
        /// </summary>
        private PlanetMesh mMainPlanet = null;
        /// <summary>
        /// Directional light limited to the background planet culling layer; InitLights creates it
        /// once.
        /// </summary>
        private GameObject mMainDirectionalLight = null;
        /// <summary>
        /// Directional light limited to the building culling layer; InitLights creates it once.
        /// </summary>
        private GameObject mGameLight = null;

        // sun
        protected PlanetMesh mSunMesh = null;

        // shield
        protected GfxRenderAction mShieldBuildingRenderAction = null;
        /// <summary>
        /// Render action and camera pairs for ship and building shields. UpdateShieldRendering aims
        /// the cameras during combat updates, and DoneGfx disables them and deregisters the
        /// actions.
        /// </summary>
        protected GfxRenderAction mShieldShipRenderAction = null;
        protected Camera mShieldBuildingCamera = null;
        protected Camera mShieldShipCamera = null;
        protected GfxViewport mViewportShieldBuilding = null;
        protected GfxViewport mViewportShieldShip = null;
        /// <summary>
        /// Temporary quarter-resolution render textures. UpdateShieldRendering takes them again on
        /// every call and ReleaseShieldRTs returns them; they are null when none is held.
        /// </summary>
        protected RenderTexture mRTShieldBuilding = null;
        protected RenderTexture mRTShieldShip = null;
        protected Material mShapeLineVertColor = null;
        public ShieldMesh mShieldMesh = null; // used for rendering the city shield

        // allow module dragging and module movement?
        private bool mAllowModuleDragMoveCamera = true;
        public bool AllowModuleDragMoveCamera {
            get {
                return mAllowModuleDragMoveCamera;
            }
            set {
                mAllowModuleDragMoveCamera = value;
            }
        }

        private bool mAllowModuleSelect = true;
        public bool AllowModuleSelect {
            get {
                return mAllowModuleSelect;

            }
            set {
                mAllowModuleSelect = value;
            }
        }

        private bool mAllowModuleMove = true;
        public bool AllowModuleMove {
            get {
                return mAllowModuleMove;
            }
            set {
                mAllowModuleMove = value;
            }
        }
       
        /// <summary>
        /// Tinted sprite material created in InitGfx and given to the buildings, buildingstop and
        /// buildingstopd1 to d5 viewports.
        /// </summary>
        public Material mModuleMaterial = null;

        /// <summary>
        /// Entity layers for grid objects (modules and bonus nodes) and for ships. Both are
        /// children of the root entity and draw through the base view's game render action.
        /// </summary>
        private Layer mModuleEntityLayer = null;
        private Layer mShipEntityLayer = null;

        // viewports
        protected GfxViewport mViewportBackgroundTop = null;
        protected GfxViewport mViewportBuildingsBotMinus1 = null;
        protected GfxViewport mViewportBuildingsBot = null;
        protected GfxViewport mViewportBuildingsMinus1 = null;
        protected GfxViewport mViewportBuildings = null;
        protected GfxViewport mViewportBuildingsTop = null;
        protected GfxViewport mViewportBuildingsTopD1 = null;
        protected GfxViewport mViewportBuildingsTopD2 = null;
        protected GfxViewport mViewportBuildingsTopD3 = null;
        protected GfxViewport mViewportBuildingsTopD4 = null;
        protected GfxViewport mViewportBuildingsTopD5 = null;
        protected GfxViewport mViewportBuildingsTop1 = null;
        protected GfxViewport mViewportBuildingsTop2 = null;
        protected GfxViewport mViewportBuildingsTop3 = null;
        protected GfxViewport mViewportBuildingsTop4 = null;
        protected GfxViewport mViewportBuildingsTop0 = null;
        protected GfxViewport mViewportShipsBot = null;
        protected GfxViewport mViewportShips = null;
        protected GfxViewport mViewportShipsTop = null;

        protected GfxViewport mViewportShipsHealthBarBox = null;
        protected GfxViewport mViewportShipsHealthBarBg = null;
        protected GfxViewport mViewportShipsHealthBar = null;

        protected GfxViewport mViewportFXBB5lerp = null;
        protected GfxViewport mViewportFXBT5lerp = null;
        protected GfxViewport mViewportFXSB5lerp = null;
        protected GfxViewport mViewportFXST5lerp = null;
        protected GfxViewport mViewportFXBB5add = null;
        protected GfxViewport mViewportFXSB5add = null;
        protected GfxViewport mViewportFXBT5add = null;
        protected GfxViewport mViewportFXST5add = null;
        protected GfxViewport mViewportFXFlareAdd = null;
        protected GfxViewport mViewportFXShipsAdd = null;
        protected GfxViewport mViewportFX0 = null;
        protected GfxViewport mViewportUI = null;
        protected GfxViewport mViewportUI1 = null;

        /// <summary>
        /// Cartesian-to-isometric transform built in Init from tile size and view angle. It is also
        /// handed to the FX manager and used for every grid-to-screen conversion in this class.
        /// </summary>
        private IsoCartXForms mIso = null;
        /// <summary>
        /// The four world edge lines, built in OnGridBoundsLoaded from the corner coordinates.
        /// </summary>
        protected GfxShape[] mGridBounds = null;
        /// <summary>
        /// Eight mining arm shapes indexed by GetMiningArmIndex. Each slot stays null until its
        /// shape load callback runs.
        /// </summary>
        protected GfxShape[] mMiningArms = null;

        /// <summary>
        /// Power line display. Init creates it before any controller object is loaded, because the
        /// grid object load callback refreshes it.
        /// </summary>
        protected PowerGrid mPowerGrid;

        // card loading stuff
        protected int mNumShipsLoadedIn = 0;

        // temporary stuff for ships
        protected Vector2 mCoord00, mCoord0e, mCoordee, mCoorde0; 

        protected GfxShape shape0;
        protected GfxShape shape1;
        protected GfxShape shapeLine;
        protected bool shapeRequested = false;
        protected float shapeoffset = 0f;
        protected List<uint> fxobjectid = new List<uint>();
        private int effectIndex = 0;
        /// <summary>
        /// Number of modules already reported to the loading screen, so each check reports only the
        /// difference.
        /// </summary>
        private int mNumModulesLoaded = 0;
        
        /// <summary>
        /// Live loaded entities. The load callbacks add entries, the disposal callbacks remove
        /// them, and Dispose sets all three lists to null.
        /// </summary>
        protected List<Module> mModules = new List<Module>();
        protected List<Ship> mAllShips = new List<Ship>();
        protected List<BonusNode> mBonusNodes = new List<BonusNode>();

        /// <summary>
        /// Forward direction for the LookRotation that LoadBasePlanet applies to the home planet's
        /// first child.
        /// </summary>
        private Vector3 mPlanetRotationAxis = new Vector3(-0.6f, -0.6f, 1f);

        private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(GameView));

        public GameView() : base() {
        }

        /// <summary>
        /// Exposes the prefab data to the base view. It dereferences mGameViewParams, so it is only
        /// usable after Init has created that object.
        /// </summary>
        public override CommonViewParams CommonViewParams() { return mGameViewParams.Data; }

        public RenderTexture RTShieldShip { get { return mRTShieldShip; } }
        public Layer ModuleEntityLayer { get { return mModuleEntityLayer; } }
        public List<Module> Modules { get { return mModules; } }
        public List<Ship> Ships { get { return mAllShips; } }
        public List<BonusNode> BonusNodes { get { return mBonusNodes; } }
        public IsoCartXForms Iso { get { return mIso; } }
        /// <summary>
        /// When set, DisplayGrid draws the debug tile grid on every update.
        /// </summary>
        public bool DrawGrid {
            set;
            get;
        }

        /// <summary>
        /// Disposes this view's own resources before the base class destroys itself.
        /// </summary>
        public override void DestroySelf() {
            Dispose();

            base.DestroySelf();
        }
        
        /// <summary>
        /// Empties both entity layers and detaches them from the scene. The module, bonus node and
        /// ship lists are left unchanged.
        /// </summary>
        public override void Clear() {
            mModuleEntityLayer.RemoveAllChildren();
            mModuleEntityLayer.Unlink();

            mShipEntityLayer.RemoveAllChildren();
            mShipEntityLayer.Unlink();
        }

        /// <summary>
        /// Releases resources in this order: controller event hooks, every tracked ship, the entity
        /// lists, both layers, the power grid, graphics through DoneGfx, and finally the base view.
        /// </summary>
        public override void Dispose() {
            ClearControllerEvents();

            if (mAllShips != null) {
                // stop watching each ship and dispose it
                for (int i = 0; i < mAllShips.Count; ++i) {
                    // Unsubscribing first keeps OnShipDisposed, which removes entries from
                    // mAllShips, from changing the list while this loop walks it by index.
                    mAllShips[i].OnDisposing -= OnShipDisposed;
                    mAllShips[i].Dispose();
                }

                // From here on, OnShipDisposed sees a null list and returns without touching it.
                mAllShips = null;
            }

            // If Dispose, Clear, is called twice, which happens
            // when switching from planet to combat views, we set the lists to
            // null instead of clear, since Dispose removes all the modules
            mModules = null;
            mBonusNodes = null;

            Disposable.SafeDispose(ref mModuleEntityLayer);
            Disposable.SafeDispose(ref mShipEntityLayer);
            Disposable.SafeDispose(ref mPowerGrid);
            DoneGfx();

            base.Dispose();
        }

        /// <summary>
        /// Subclass hooks. Init calls RegisterForControllerEvents before it loads the existing
        /// objects, and Dispose calls ClearControllerEvents first.
        /// </summary>
        virtual protected void RegisterForControllerEvents() { }
        virtual protected void ClearControllerEvents() { }

        /// <summary>
        /// Disposes the current background set, if any, and rebuilds it for the current sector.
        /// </summary>
        public override void ReloadBackground() {
            if (mBackgrounds != null) {
                mBackgrounds.Dispose();
            }

            InitBackground();
        }

        /// <summary>
        /// True once a home planet load has been requested or a planet mesh is installed. Nothing
        /// in this class clears mLoadingPlanetMesh, so after a request this stays true.
        /// </summary>
        public bool IsPlanetMeshLoadAttempted() {
            return mLoadingPlanetMesh || mMainPlanet != null;
        }

        /// <summary>
        /// Picks the base background entry by sector index. Does nothing when the root view has no
        /// background system.
        /// </summary>
        public virtual void InitBackground() {
            // find our sector, set backgrounds
            if (Singleton<RootView>.Inst.BackgroundSystem != null) {
                int sector = GetSectorIndex();
                var element = Singleton<RootView>.Inst.BackgroundSystem.BaseBackgrounds[sector];
                InitBackground(element, false);
            }
        }

        /// <summary>
        /// Places the home planet in the backgroundPlanet viewport at a fixed large scale and a far
        /// position. If either the viewport or the planet mesh is missing it returns without
        /// change, so calling it before the mesh arrives has no effect.
        /// </summary>
        public void LoadBasePlanet() {
            GfxViewport vp = Gfx.Inst.GetViewport("backgroundPlanet");
            if (vp == null || mMainPlanet == null) return;

            vp.AddUnityMesh(mMainPlanet.Root, true);
            mMainPlanet.Viewport = vp;
            float scale = 5000.0f;
            mMainPlanet.Root.transform.localScale = new Vector3(scale, scale, scale);
            mMainPlanet.Root.transform.position = new Vector3(8000.0f, 4000.0f, 10000.0f);

            // Orients the first child, not the root, along mPlanetRotationAxis. OnUpdate later
            // spins that same child, so the root's scale and position stay fixed.
            mMainPlanet.Root.transform.GetChild(0).rotation = Quaternion.LookRotation(mPlanetRotationAxis);
        }

        /// <summary>
        /// Each directional light is created only if it does not exist yet, so repeat calls keep
        /// the existing objects and settings.
        /// </summary>
        private void InitLights() {
            if (mMainDirectionalLight == null) {
                mMainDirectionalLight = new GameObject();
                mMainDirectionalLight.name = "MainDirectionalLight";
                mMainDirectionalLight.layer = (int)CommonView.CullingLayer.GfxBackgroundPlanet;
                Light lightComp = mMainDirectionalLight.AddComponent<Light>();
                lightComp.type = LightType.Directional;
                // Shifting 1 left by the layer index gives a mask holding just that layer. For
                // layer 9 the mask is 512, so the light affects only objects on that layer.
                lightComp.cullingMask = 1 << (int)CommonView.CullingLayer.GfxBackgroundPlanet;
                CommonView.UpdateLight(mMainDirectionalLight, mGameViewParams.Data.Background.MainLight, GetSectorIndex());
            }

            if (mGameLight == null) {
                mGameLight = new GameObject();
                mGameLight.name = "GameDirectionalLight";
                mGameLight.layer = (int)CommonView.CullingLayer.GfxBuilding;
                Light lightComp = mGameLight.AddComponent<Light>();
                lightComp.type = LightType.Directional;
                lightComp.cullingMask = 1 << (int)CommonView.CullingLayer.GfxBuilding;

                // The building light takes its settings from the GameLight parameters together
                // with the sector index, while the planet light uses Background.MainLight.
                CommonView.UpdateLight(mGameLight, mGameViewParams.Data.GameLight, GetSectorIndex());
            }
        }

        public virtual void InitPlanet() {
            // put planet in viewport
            LoadBasePlanet();
        }

        /// <summary>
        /// Looks up a fixed star entry in the planet database and loads its small mesh
        /// asynchronously. Nothing happens if the entry or its mesh name is missing.
        /// </summary>
        private void InitSun() {
            string planetType = "Star01Base";
            var planetInfo = Singleton<RootView>.Inst.GlobalParams.PlanetDatabase.FindPlanet(planetType);
            if (planetInfo != null) {
                string mesh = planetInfo.MeshSmall;
                if (!string.IsNullOrEmpty(mesh)) {
                    var pm = new PlanetMesh();
                    pm.PlanetParams = planetInfo;

                    // Added to mBackgroundPlanets before loading begins, whether or not
                    // OnLoadedSun later installs it as the sun.
                    mBackgroundPlanets.Add(pm);
                    // have the member func to update some viewports
                    pm.Load(mesh,"",OnLoadedSun,planetInfo);
                }
            }
        }

        /// <summary>
        /// Recomputes the sun's lens flare each frame from its world position and the background
        /// and game cameras. It is skipped until OnLoadedSun has set mSunMesh.
        /// </summary>
        private void UpdateSun() {
            if (mSunMesh != null) {
                float lensFlareScaleMult = 1.0f;
                PlanetMesh.UpdatePlanetLensflare(mSunMesh, mSunMesh.Root.transform.position, mBackgroundCamera, mGameCamera, lensFlareScaleMult, mBackdropSizeMultiplierInv, mRootEntity);
            }
        }

        /// <summary>
        /// Installs the sun only when the loaded mesh has a root and the bg_smallstars viewport
        /// exists. Otherwise mSunMesh stays null and UpdateSun keeps doing nothing.
        /// </summary>
        private void OnLoadedSun(PlanetMesh pm, GlobalParams.PlanetParams pp) {
            // setup locations for the sun
            GfxViewport vp = Gfx.Inst.GetViewport("bg_smallstars");
            if (pm.Root != null && vp != null) {
                mSunMesh = pm;
                pm.InitTransform(new Vector3(-4000.0f, -2500.0f, 35000.0f), 110.0f);
                vp.AddUnityMesh(pm.Root, true);
            }
        }

        /// <summary>
        /// The order of steps matters. The iso transform must exist before CalculateBaseExtents,
        /// and the corner coordinates before InitGfx requests the grid bounds shape. The scroll
        /// camera and entity layers come after the base graphics setup. The power grid must exist
        /// before controller objects are loaded, because their load callbacks refresh power lines.
        /// </summary>
        public override void Init(ViewDescr d, GameController controller) {
            // Created before base.Init so that CommonViewParams has data to return if the base
            // initialization asks for it.
            mGameViewParams = new RealtimeParameters<GameViewParams>("GameAssets/GameViewParamsPrefab");
            base.Init(d, controller);

            // The descriptor must be a GameViewDescr, because the iso setup below dereferences the
            // cast result directly.
            mGameViewDescr = d as GameViewDescr;

            // initialize the IsoCoordinateTransform
            // for now, ignore elevation and eye cart source
            mIso = new IsoCartXForms(mGameViewDescr.TileSize,
                                     mGameViewDescr.ViewAngle);
            Gfx.Inst.FxManager.SetIso(mIso);

            CalculateBaseExtents();

            // do our initialization
            InitGfx();

            // it's ok to access viewports in InitPostGfx()
            InitPostGfx();

            CalcBounds();

            // Expects a ScrollCamera component on the game camera object. Combat and non-combat
            // views get different camera parameter sets.
            mScrollCamera = mGameCamera.gameObject.GetComponent<ScrollCamera>();
            mScrollCamera.Init(1f, -1.0f, Controller, 2000.0f, mDescriptor.ZoomLevelSettingsPath);
            CommonView.UpdateCameraParameters(mScrollCamera, Singleton<RootView>.Inst.IsCombat() ? mGameViewParams.Data.CombatCamera : mGameViewParams.Data.GameCamera);

            // Routes FX camera shake events to the scroll camera.
            Gfx.Inst.FxManager.CameraShakeCallbackFunction = Call<FxObjectEventDescrCameraShake>.Make(mScrollCamera.CameraShakeCallback);

            mModuleEntityLayer = new Lib.Engine.Entity.Layer("ModuleEntityLayer", true);
            mModuleEntityLayer.Init();
            // Both layers draw through the base view's game render action. The ship layer is added
            // to the root before the module layer.
            mModuleEntityLayer.RenderAction = mGameRenderAction;

            mShipEntityLayer = new Lib.Engine.Entity.Layer("ShipEntityLayer", true);
            mShipEntityLayer.Init();
            mShipEntityLayer.RenderAction = mGameRenderAction;

            mRootEntity.AddChild(mShipEntityLayer);
            mRootEntity.AddChild(mModuleEntityLayer);

            mPowerGrid = new PowerGrid(mGameViewDescr.TileSize, mGameViewDescr.ViewAngle);

            InitBackground();
            InitSun();

            UpdateLighting(mGameViewParams.Data.Foreground);

            // Controller event hooks are registered before the existing objects are loaded below.
            RegisterForControllerEvents();

            // let's load the modules
            var ctrls = Controller.AllObjects;
            // Every object the controller already holds gets a load request now; each entity is
            // attached later in its load callback.
            int numObjects = ctrls.Count;
            for (int i = 0; i < numObjects; ++i) {
                OnCreateControllerObject(ctrls[i]);
            }

            // Sets up the shared 2x2 fire arc data from the global tile size once the iso
            // transform exists.
            ModuleFireArcMesh.InitModule2x2(mIso.mGlobalTileSize);
        }

        /// <summary>
        /// Low-detail planet callback. It installs the mesh only if no planet is present, so if the
        /// full mesh has already arrived this one is not used.
        /// </summary>
        public void OnPlanetMeshLODCreated(PlanetMesh mesh, object a) {
            if (mMainPlanet == null) {
                mMainPlanet = mesh;
                InitPlanet();
            }
        }

        /// <summary>
        /// Full-detail planet callback. It disposes whatever planet is installed, usually the
        /// low-detail one, and puts the new mesh in its place.
        /// </summary>
        public void OnPlanetMeshCreated(PlanetMesh mesh, object a) {
            Disposable.SafeDispose(ref mMainPlanet);
            mMainPlanet = mesh;
            InitPlanet();
        }

        /// <summary>
        /// Starts the home planet load at most once, and only in the base view or during a
        /// Fleet2Base battle. A null context, or one without a non-empty meshBase value, leaves
        /// everything unchanged.
        /// </summary>
        public void SetHomePlanetContext(Context context) {
            bool inBaseView = Singleton<RootView>.Inst.IsBase();
            var combatController = mController as CombatController;
            bool isDefense = combatController != null && combatController.BattleType == CombatType.Fleet2Base;

            if (mLoadingPlanetMesh || context == null || (!inBaseView && !isDefense)) return;

            string value;
            if (context.TryGetValue("meshBase", out value) && !string.IsNullOrEmpty(value)) {
                // Two loads start together: the name with _LOD appended, giving a quick low-detail
                // mesh, and the plain name for the full mesh. For example, meshBase "rock01"
                // requests "rock01_LOD" and "rock01".
                mLoadingPlanetMesh = true;

                PlanetMesh pm = new PlanetMesh();
                pm.Load<object>(value + "_LOD", "", OnPlanetMeshLODCreated, null);

                PlanetMesh pm2 = new PlanetMesh();
                pm2.Load<object>(value, "", OnPlanetMeshCreated, null);
            }
        }

        /// <summary>
        /// Sets up the shield render actions, materials, every game viewport, the grid bounds and
        /// mining arm shape loads, the shield mesh and the lights. It also starts the home planet
        /// load now that graphics exist.
        /// </summary>
        public override void InitGfx() {
            base.InitGfx();

            mReadyForPlanetMesh = true;

            SetHomePlanetContext(Singleton<RootView>.Inst.HomePlanetTypeContext);

            // setup game GUI here
            GfxQualitySettings s = Gfx.Inst.QualitySettings;

            // Each shield camera renders its own culling layer into a viewport with medium
            // refresh.
            CommonView.SetupRenderAction("_ShieldBuildingCamera", out mShieldBuildingCamera, out mShieldBuildingRenderAction);
            CommonView.SetupRenderAction("_ShieldShipCamera", out mShieldShipCamera, out mShieldShipRenderAction);
            mViewportShieldBuilding = mShieldBuildingRenderAction.CreateViewport("shieldadd", (int)CommonView.CullingLayer.GfxShieldBuilding, 0.0f, 0.0f, null, false, s.ViewportRefreshMedium);
            mViewportShieldShip = mShieldShipRenderAction.CreateViewport("shieldshipadd", (int)CommonView.CullingLayer.GfxShieldShip, 0.0f, 0.0f, null, false, s.ViewportRefreshMedium);
            
            mModuleMaterial = new Material(Gfx.Inst.GetMaterialTemplate("MaterialTemplates/TexturedColorSpriteTint"));
            DebugUtils.Assert(mModuleMaterial != null);

            mShapeLineVertColor = new Material(Gfx.Inst.GetMaterialTemplate("MaterialTemplates/ShapeLineVertColor"));
            DebugUtils.Assert(mShapeLineVertColor != null);

            // Creation order sets how these viewports are ordered against each other, so a new
            // layer must be created at its intended place in this sequence.
            mViewportBackgroundTop = CreateGameViewport(true, "bgtop", CommonView.CullingLayer.GfxFx, s.ViewportRefreshLow, 0f, 0f);
            mViewportFXBB5lerp = CreateGameViewport(true, "fxbb5lerp", CommonView.CullingLayer.GfxFx, 1, 0, 0, null);
            mViewportFXBB5add = CreateGameViewport(true, "fxbb5add", CommonView.CullingLayer.GfxFx, 1, 0, 0, null);
            mViewportBuildingsBotMinus1 = CreateGameViewport(true, "buildingsbot-1", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsBot = CreateGameViewport(true, "buildingsbot", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsMinus1 = CreateGameViewport(true, "buildings-1", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0f);
            mViewportBuildings = CreateGameViewport(true, "buildings", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTop = CreateGameViewport(true, "buildingstop", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD1 = CreateGameViewport(true, "buildingstopd1", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD2 = CreateGameViewport(true, "buildingstopd2", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD3 = CreateGameViewport(true, "buildingstopd3", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD4 = CreateGameViewport(true, "buildingstopd4", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTopD5 = CreateGameViewport(true, "buildingstopd5", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0.3f, 100.0f, mModuleMaterial);
            mViewportBuildingsTop0 = CreateGameViewport(true, "buildingstop0", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0f);
            mViewportBuildingsTop1 = CreateGameViewport(true, "buildingstop1", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0);
            mViewportBuildingsTop2 = CreateGameViewport(true, "buildingstop2", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0);
            mViewportBuildingsTop3 = CreateGameViewport(true, "buildingstop3", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0);
            mViewportBuildingsTop4 = CreateGameViewport(true, "buildingstop4", CommonView.CullingLayer.GfxBuilding, s.ViewportRefreshLow, 0f, 0);
            mViewportFXBT5lerp = CreateGameViewport(false, "fxbt5lerp", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportFXBT5add = CreateGameViewport(false, "fxbt5add", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportFXSB5lerp = CreateGameViewport(false, "fxsb5lerp", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportFXSB5add = CreateGameViewport(false, "fxsb5add", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportShipsBot = CreateGameViewport(false, "shipsbot", CommonView.CullingLayer.GfxShip, s.ViewportRefreshHigh, -500.0f, -400.0f);
            mViewportShips = CreateGameViewport(false, "ships", CommonView.CullingLayer.GfxShip, s.ViewportRefreshHigh, -500.0f, -400.0f);
            mViewportShipsTop = CreateGameViewport(false, "shipstop", CommonView.CullingLayer.GfxShip, s.ViewportRefreshHigh, -500.0f, -400.0f);
            mViewportFXShipsAdd = CreateGameViewport(false, "fxshipsadd", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            // Lets ship FX pass the depth test at equal depth as well as nearer depth.
            mViewportFXShipsAdd.RenderProperties.FxDepthCompare = UnityEngine.Rendering.CompareFunction.LessEqual;
            mViewportFXST5lerp = CreateGameViewport(false, "fxst5lerp", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportFXST5add = CreateGameViewport(false, "fxst5add", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportFXFlareAdd = CreateGameViewport(false, "fxflareadd", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportFX0 = CreateGameViewport(false, "fx0", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportUI = CreateGameViewport(false, "ui", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);
            mViewportUI1 = CreateGameViewport(false, "ui1", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);

            // create these so they can be properly ordered in respect to other module z-layers,
            // otherwise their draws may be mangled (that is, ui1 should not be drawn before ui2)
            CreateGameViewport(false, "ui2", CommonView.CullingLayer.GfxFx, 1, 0f, 0f);

            mViewportUI.ShapeLineMat = mShapeLineVertColor;
            mViewportUI1.ShapeLineMat = mShapeLineVertColor;

            // Loads the bounds shape into buildingsbot-1; OnGridBoundsLoaded then clones it into
            // the four edges.
            Gfx.Inst.CreateShape("ui/shapes/basegridbounds/descriptor.txt", "buildingsbot-1", Call<GfxShape>.Make(OnGridBoundsLoaded));

            // create mining arms, there are 8 mining arms total
            mMiningArms = new GfxShape[8];
            // Each call stores its result in the slot given by GetMiningArmIndex. The left-top and
            // right-top arms use the same shape file for both active and inactive slots, while the
            // bottom arms have separate green and red files.
            Gfx.Inst.CreateShape("ui/shapes/miningarms/lb_green.txt", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftBottom, true)));
            Gfx.Inst.CreateShape("ui/shapes/miningarms/lb_red.txt", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftBottom, false)));
            Gfx.Inst.CreateShape("ui/shapes/miningarms/lt.txt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftTop, true)));
            Gfx.Inst.CreateShape("ui/shapes/miningarms/lt.txt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.LeftTop, false)));
            Gfx.Inst.CreateShape("ui/shapes/miningarms/rb_green.txt", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightBottom, true)));
            Gfx.Inst.CreateShape("ui/shapes/miningarms/rb_red.txt", "buildingstop1", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightBottom, false)));
            Gfx.Inst.CreateShape("ui/shapes/miningarms/rt.txt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightTop, true)));
            Gfx.Inst.CreateShape("ui/shapes/miningarms/rt.txt", "buildings", Call<GfxShape>.Make<int>(OnMiningArmShapeLoaded, GetMiningArmIndex(MiningArmDirection.RightTop, false)));

            // Needs mViewportBuildingsTop4, so it must follow the viewport creation above.
            mShieldMesh = ShieldMesh.Create(Singleton<RootView>.Inst.GlobalParams.Shields, mViewportBuildingsTop4);

            // The lights read mGameViewParams, which Init created before calling the base Init.
            InitLights();
        }

        /// <summary>
        /// HUDs are created after InitGfx has run, when the viewports exist.
        /// </summary>
        public override void InitPostGfx() {
            base.InitPostGfx();
            CreateHuds();
        }

        /// <summary>
        /// Releases this class's graphics first, then the base graphics. It then shuts down the
        /// shield cameras, viewports and render actions and returns any shield render textures
        /// still held.
        /// </summary>
        public override void DoneGfx() {
            mGameViewParams.Dispose();
            Disposable.SafeDispose(ref mGridBounds);
            Disposable.SafeDispose(ref mMiningArms);
            Disposable.SafeDispose(ref mShieldMesh);
            Disposable.SafeDispose(ref mMainPlanet);

            Disposable.SafeDisposeGameObject(ref mMainDirectionalLight);
            Disposable.SafeDisposeGameObject(ref mGameLight);
            base.DoneGfx();

            // unlink the custom render actions
            mShieldShipCamera.enabled = false;
            mShieldBuildingCamera.enabled = false;
            // Viewports are removed before their render actions are reset and deregistered.
            RemoveViewport(ref mViewportShieldBuilding);
            RemoveViewport(ref mViewportShieldShip);
            mShieldBuildingRenderAction.Reset();
            Gfx.Inst.DeRegisterRenderAction(mShieldBuildingRenderAction);
            mShieldShipRenderAction.Reset();
            Gfx.Inst.DeRegisterRenderAction(mShieldShipRenderAction);
            ReleaseShieldRTs();
        }
        
        /// <summary>
        /// Computes the iso position of the four world corners, using the x cell count times the
        /// tile size for both axes; the y cell count is not used here. Example: 40 cells of size 64
        /// give an extent of 2560, so the corners are the iso images of (0,0), (0,2560),
        /// (2560,2560) and (2560,0).
        /// </summary>
        protected void CalculateBaseExtents() {
            // for each corner of the world, determine the iso-coordinates
            float extsize = mGameViewDescr.Cells.Val.x * mGameViewDescr.TileSize;  

            // we know everything is square, so...
            mCoord00 = mIso.cartToIsoCoords(0, 0);
            mCoord0e = mIso.cartToIsoCoords(0, extsize);
            mCoordee = mIso.cartToIsoCoords(extsize, extsize);
            mCoorde0 = mIso.cartToIsoCoords(extsize, 0);
        }

        /// <summary>
        /// Subclass hook called from Init after InitPostGfx; empty here.
        /// </summary>
        virtual protected void CalcBounds() {}

        public override void DispatchBase(string[] tokens) {
            // we have a command aimed at us, so let's see what it is
            base.DispatchBase(tokens);
        }

        public override void DispatchEvent(string[] tokens) {
            base.DispatchEvent(tokens);
        }
        
        /// <summary>
        /// Any earlier set is disposed first, so a repeated callback replaces the edges rather than
        /// adding more. The loaded shape becomes edge 0 and its clones become edges 1 to 3, tracing
        /// the corners 00, 0e, ee, e0 and back to 00. Each edge takes the current visibility flag,
        /// so an earlier SetGridBoundsVisible call still applies.
        /// </summary>
        private void OnGridBoundsLoaded(GfxShape shape) {
            Disposable.SafeDispose(ref mGridBounds);

            mGridBounds = new GfxShape[4];

            shape.SetLine(mCoord00.x, mCoord00.y, mCoord0e.x, mCoord0e.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[0] = shape;
            
            shape = shape.Clone();
            shape.SetLine(mCoord0e.x, mCoord0e.y, mCoordee.x, mCoordee.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[1] = shape;
            
            shape = shape.Clone();
            shape.SetLine(mCoordee.x, mCoordee.y, mCoorde0.x, mCoorde0.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[2] = shape;
            
            shape = shape.Clone();
            shape.SetLine(mCoorde0.x, mCoorde0.y, mCoord00.x, mCoord00.y);
            shape.Visible = mGridBoundsVisible;
            mGridBounds[3] = shape;
        }

        /// <summary>
        /// Returns early when the value is unchanged. Before the shapes have loaded, only the flag
        /// is stored.
        /// </summary>
        public void SetGridBoundsVisible(bool visible) {
            if (mGridBoundsVisible == visible) return;

            mGridBoundsVisible = visible;

            if (mGridBounds != null) {
                int c = mGridBounds.Length;
                for (int i = 0; i < c; ++i) {
                    mGridBounds[i].Visible = visible;
                }
            }
        }

        /// <summary>
        /// Applies the visibility to every tracked module. It requires mModules, which is null
        /// after Dispose.
        /// </summary>
        public void SetModuleCombatUIVisible(bool visible) {
            foreach (var module in mModules) {
                module.SetCombatUIVisibility(visible);
            }
        }

        /// <summary>
        /// Two slots per direction, with the active variant in the odd slot. If a direction casts
        /// to 2, inactive maps to 4 and active to 5. Indices must stay below 8 to fit mMiningArms,
        /// so the directions used must cast to 0 through 3.
        /// </summary>
        public int GetMiningArmIndex(MiningArmDirection type, bool active) {
            DebugUtils.Assert(type != MiningArmDirection.None);
            return ((int)type * 2) + (active ? 1 : 0);
        }

        /// <summary>
        /// Returns a clone, so each caller gets its own shape. Returns null for None, or while the
        /// requested shape has not loaded yet.
        /// </summary>
        public GfxShape CloneMiningArmShape(MiningArmDirection type, bool active) {
            if (type == MiningArmDirection.None) return null;

            int index = GetMiningArmIndex(type, active);
            if (mMiningArms[index] != null) return mMiningArms[index].Clone();
            return null;
        }

        /// <summary>
        /// Stores the shape in the slot chosen when the load was requested.
        /// </summary>
        private void OnMiningArmShapeLoaded(GfxShape shape, int index) {
            mMiningArms[index] = shape;
        }

        /// <summary>
        /// Returns positive when first should sort after second, and a greater iso y sorts later.
        /// On equal y, the object with the greater x sorts later, unless the object with the
        /// smaller x has a grid height above one, which then sorts later instead. The same position
        /// gives 0. Example: first at (30,20) and second at (10,20) with GridSize.y 2 returns -1,
        /// so second sorts after first.
        /// </summary>
        private int CompareBuildingDrawOrderInternal(BaseObject first, BaseObject second, Vector2 firstPos, Vector2 secondPos) {            
            if (secondPos.y < firstPos.y) {
                return 1;
            }
            else if (secondPos.y == firstPos.y) {
                if (secondPos.x < firstPos.x) {
                    // 2x2 below has priority
                    if (second.GridSize.y > 1) {
                        return -1;
                    }
                    else {
                        return 1;
                    }
                }
                else if (secondPos.x == firstPos.x) {
                    // same position, don't care
                    return 0;
                }                
                else {
                    // 2x2 below has priority
                    if (first.GridSize.y > 1) {
                        return 1;
                    }
                    else {
                        return -1;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Only Module pairs are compared; any other pair returns 0. Both positions use a 1x1 cell
        /// centre at the grid position, so footprint size affects the order only through the tie
        /// rules.
        /// </summary>
        public int CompareBuildingDrawOrder(Lib.Engine.Entity.Entity a, Lib.Engine.Entity.Entity b) {            
            if (!(a is Module) || !(b is Module)) {
                return 0;
            }

            var moduleA = a as BaseObject;
            var moduleB = b as BaseObject;

            var firstPos = mIso.cartGridToIsoCellCenter(moduleA.GridPos, 1.0f, 1.0f);
            var secondPos = mIso.cartGridToIsoCellCenter(moduleB.GridPos, 1.0f, 1.0f);
            int returnValue = CompareBuildingDrawOrderInternal(moduleA, moduleB, firstPos, secondPos);



            return returnValue;
        }

        /// <summary>
        /// A GridRot of 1 selects the rotated descriptor key, and any other rotation uses the
        /// normal one. Returns null when the context value is missing or is not a string.
        /// </summary>
        protected string GetDescriptorUrl(IGridPositionableController obj) {
            // check if we re-orient the module (this makes city detector look different than barracks, for example)
            string key = "type.descriptor";
            if (obj.GridRot == 1) {
                key = "type.rotateddescriptor";
            }

            string url = obj.CurrentContext[key] as string;
            return url;            
        }

        /// <summary>
        /// Turns a descriptor path into the params prefab next to it. For example,
        /// "ships/fighter/descriptor.txt" finds the marker at index 14, keeps "ships/fighter/" and
        /// returns "GameAssets/ships/fighter/params.prefab". If the marker is missing or sits at
        /// index 0, the path comes back unchanged; a null or empty value is returned as it is.
        /// </summary>
        protected string GetParamsUrl(IWorldPositionableController obj) {
            var desc = (obj.CurrentContext["type.descriptor"] as string);
            if (!string.IsNullOrEmpty(desc) ) {
                var descrIndex = desc.IndexOf("descriptor.txt");
                if (descrIndex > 0) {
                    desc = desc.Substring(0, descrIndex);
                    desc = "GameAssets/"+ desc + "params.prefab";
                }
            }

            return desc;
        }

        protected void LogUrl(ObjectController obj, string url) {          
        }

        /// <summary>
        /// Grid positioned objects are checked first, so a controller implementing both interfaces
        /// takes the grid path. Each load gets a child stage created from mViewDataLoaded, when
        /// that exists, and the callback disposes it. Combat ships load their params prefab through
        /// LoadParams instead of a descriptor.
        /// </summary>
        protected void OnCreateControllerObject(ObjectController obj) {
            // ignore it if it's the edit module
            if (obj is EditModuleController) return;

            string url = string.Empty;

            // place it at the proper location in the world
            if (obj is IGridPositionableController) {
                var ctrl = obj as IGridPositionableController;
                url = GetDescriptorUrl(ctrl);
                
                // Objects with no descriptor URL get no entity.
                if (!string.IsNullOrEmpty(url)) {
                    // do this last so it overwrites the templates with specific controller info
                    Singleton<EntityManager>.Inst.Load(url, Call<Lib.Engine.Entity.Entity>.Make<string, IGridPositionableController, MultiStageCallback>(OnGridObjectLoaded,
                                                                                                                              url,
                                                                                                                              ctrl, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(url)));
                }

                LogUrl(obj, url);
            }
            else if (obj is IWorldPositionableController) {
                var ctrl = obj as IWorldPositionableController;
                if (obj is CombatShipController) {
                    url = this.GetParamsUrl(ctrl);
                    if(!string.IsNullOrEmpty(url))
                        Singleton<EntityManager>.Inst.LoadParams(url, Call<Lib.Engine.Entity.Entity>.Make<string, IWorldPositionableController, MultiStageCallback>(OnWorldPositionableObjectLoaded, url, ctrl, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(url)));
                }
                else {
                    url = obj.CurrentContext["type.descriptor"] as string;
                    if (url != null) {
                        // do this last so it overwrites the templates with specific controller info
                        Singleton<EntityManager>.Inst.Load(url, Call<Lib.Engine.Entity.Entity>.Make<string, IWorldPositionableController, MultiStageCallback>(OnWorldPositionableObjectLoaded, url, ctrl, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(url)));
                    }
                }
                LogUrl(obj, url);
            }
        }

        /// <summary>
        /// The callback stage is disposed before any check, so it is disposed on every path,
        /// including the early returns. Loads that finish after the controller or this view has
        /// been disposed are dropped.
        /// </summary>
        private void OnWorldPositionableObjectLoaded(Lib.Engine.Entity.Entity entity, string url, IWorldPositionableController controller, MultiStageCallback callback) {
            Disposable.SafeDispose(ref callback);

            if (controller == null || controller.IsDisposed || IsDisposed) return;

            // Counted even when the ship turns out to be dead below, or when the entity is not a
            // ship.
            mNumShipsLoadedIn++;

            // don't initialize it if the ship is already dead, this might happen because
            // of network latency when initializing a view while a battle is occuring
            if (controller is CombatShipController && (controller as CombatShipController).IsDead) {
                return;
            }

            if (controller is ITutorialTag) {
                // Using tutorialTags
                entity.Id = ((ITutorialTag)controller).TutorialTag;
            }
            else {
                // Using entityIds
                entity.Id = controller.Id;
            }

            // Any BattleObject gets its controller and context, but only Ship entities are added
            // to the ship layer, tracked and initialised.
            if (entity is BattleObject) {
                BattleObject baseObj = entity as BattleObject;
                baseObj.InitController(controller);
                baseObj.ContextStr = controller.FullContextStr;

                if(entity is Ship) {
                    var shipObj = entity as Ship;

                    mShipEntityLayer.AddChild(baseObj);

                    mAllShips.Add(shipObj);
                    // Watch for when the ships get disposed
                    shipObj.OnDisposing += OnShipDisposed;

                    // Init runs only after the ship is in the layer and the list and is watched
                    // for disposal.
                    baseObj.Init();
                }
            }
        }

        /// <summary>
        /// Unsubscribes first, then removes the ship from mAllShips unless the view is already
        /// disposed or the list is gone. Entities that are not ships are ignored.
        /// </summary>
        protected void OnShipDisposed(ControlledEntity entity) {
            Ship shipEntity = entity as Ship;

            if (shipEntity == null) {
                return;
            }

            // Stop watching the ship
            shipEntity.OnDisposing -= OnShipDisposed;

            if (IsDisposed || mAllShips == null) {
                // The game is exiting and everything is being destroyed
                return;
            }

            mAllShips.Remove(shipEntity);
        }

        /// <summary>
        /// Checks that the loaded descriptor still matches the controller's current rotation. If
        /// GridRot changed while loading, GetDescriptorUrl now gives the other key, so this entity
        /// is disposed and the corrected URL is loaded again with this same callback and no loading
        /// stage. Otherwise the entity gets its id, view, controller and context and is
        /// initialised. It is then tracked as a module or bonus node and reinserted in draw order,
        /// and the power lines are refreshed.
        /// </summary>
        protected void OnGridObjectLoaded(Lib.Engine.Entity.Entity entity, string url, IGridPositionableController controller, MultiStageCallback callback) {
            Disposable.SafeDispose(ref callback);

            if (controller == null || controller.IsDisposed || IsDisposed) return;

            if(controller is ITutorialTag) {
                // Using tutorialTags
                entity.Id = ((ITutorialTag)controller).TutorialTag;
            }

            string correctedUrl = GetDescriptorUrl(controller);
            if (url != correctedUrl) {
                //newly generated parameters were required, data information is null at this time, so reload the url with correct data.
                entity.Dispose();
                Singleton<EntityManager>.Inst.Load(correctedUrl, Call<Lib.Engine.Entity.Entity>.Make<string, IGridPositionableController, MultiStageCallback>(OnGridObjectLoaded,
                                                                                                                              correctedUrl,
                                                                                                                              controller, null));
                return;
            }
            else {
                if (controller is ITutorialTag) {
                    // Using tutorialTags
                    entity.Id = ((ITutorialTag)controller).TutorialTag;
                }
                else {
                    // Using entityIds
                    entity.Id = controller.Id;
                }
            }

            var baseObj = entity as BaseObject;
            if (baseObj != null) {
                baseObj.SetGameView(this);
                baseObj.InitController((ObjectController)controller);
                baseObj.ContextStr = controller.FullContextStr;

                baseObj.Init();

                // A module tagged Outpost moves the camera to itself through LookAtModule, and a
                // placement module goes to its subclass hook. Both happen before the module is
                // added to mModules and OnModuleLoaded runs.
                if (baseObj is Module) {
                    DebugUtils.Assert(controller is IModuleController);
                    var moduleCtrl = controller as IModuleController;
                    var module = baseObj as Module;
                    var tag = module.CurrentContext["type.tag"] as string;
                    if (tag == "Outpost") {
                        LookAtModule(module, moduleCtrl);
                    }
                    if (moduleCtrl.IsPlacement) {
                        OnPlacementModuleLoaded(module);
                    }

                    mModules.Add(module);
                    OnModuleLoaded(module);
                }
                else if (baseObj is BonusNode) {
                    mBonusNodes.Add(baseObj as BonusNode);
                }

                // Reinserted with CompareBuildingDrawOrder so the layer's child order follows the
                // iso position rules.
                mModuleEntityLayer.ReInsertChild(baseObj, CompareBuildingDrawOrder);

                RefreshPowerLines();
            }
        }

        /// <summary>
        /// Hook called after a module is added to mModules; empty here.
        /// </summary>
        virtual protected void OnModuleLoaded(Module module) {}

        /// <summary>
        /// The default outpost handling moves the scroll camera with JumpTo to the module position,
        /// unlike the LerpTo used by the scroll helpers; subclasses can override it.
        /// </summary>
        virtual protected void LookAtModule(Module module, IModuleController controller) {
            mScrollCamera.JumpTo(module.Pos);
        }

        /// <summary>
        /// Hook for modules whose controller reports IsPlacement; empty here.
        /// </summary>
        virtual protected void OnPlacementModuleLoaded(Module module) {}

        /// <summary>
        /// Removes the disposing module or bonus node from its list and refreshes the power lines.
        /// After Dispose has nulled the lists it does nothing.
        /// </summary>
        public void OnBaseObjectDisposing(BaseObject baseObj) {
            if (mModules == null || mBonusNodes == null) {
                return;
            }

            if (baseObj is Module) {
                mModules.Remove(baseObj as Module);
            }
            else if (baseObj is BonusNode) {
                mBonusNodes.Remove(baseObj as BonusNode);
            }

            RefreshPowerLines();
        }

        private void OnModuleLoaded(Descr d, string url, float x, float y) {
            var descr = d as EntityDescr;
            var entity = descr.CreateEntity();
            var module = entity as Module;
            if (module != null) {
                module.Init();
                module.Pos = new Vector2(x, y);
                mModuleEntityLayer.ReInsertChild(module, CompareBuildingDrawOrder);
            }
        }

        private void DisplayGrid() {
            if (mGameRenderAction != null && DrawGrid) {
                float sz = mGameViewDescr.TileSize;
                int nx = (int)mGameViewDescr.Cells.Val.x;
                int ny = (int)mGameViewDescr.Cells.Val.y;

                Vector2 v = new Vector2();
                Vector2 v2 = new Vector2();
                // vertical lines
                for (int i = 0; i < nx + 1; i++) {
                    v.Set(i * sz, 0);
                    v2.Set(i * sz, ny * sz);
                    var v3 = mIso.cartToIso(v);
                    var v4 = mIso.cartToIso(v2);
                    if (i % 5 != 0)
                        mGameRenderAction.Debug.AddLine2D(v3.x, v3.y, v4.x, v4.y, Color32Utils.SpringGreen);
                    else if (i % 10 != 0)
                        mGameRenderAction.Debug.AddLine2D(v3.x, v3.y, v4.x, v4.y, Color32Utils.Pink);
                    else
                        mGameRenderAction.Debug.AddLine2D(v3.x, v3.y, v4.x, v4.y, Color32Utils.Magenta);
                }

                // Horizontal lines across the full width, with the same colour rule.
                for (int i = 0; i < ny + 1; i++) {
                    v.Set(0, i * sz);
                    v2.Set(nx * sz, i * sz);
                    var v3 = mIso.cartToIso(v);
                    var v4 = mIso.cartToIso(v2);
                    if (i % 5 != 0)
                        mGameRenderAction.Debug.AddLine2D(v3.x, v3.y, v4.x, v4.y, Color32Utils.SpringGreen);
                    else if (i % 10 != 0)
                        mGameRenderAction.Debug.AddLine2D(v3.x, v3.y, v4.x, v4.y, Color32Utils.Pink);
                    else
                        mGameRenderAction.Debug.AddLine2D(v3.x, v3.y, v4.x, v4.y, Color32Utils.Magenta);
                }
            }
        }

        /// <summary>
        /// Recalculate the power lines that are to be displayed.
        /// </summary>
        protected void SetPoweredDistance(int distance) {
            mPowerGrid.SetPoweredDistance (distance);
        }

        /// <summary>
        /// Refreshes the power lines based upon Modules present.
        /// </summary>
        public void RefreshPowerLines() {
            // Only flags a refresh. The power grid receives the current module and bonus node
            // lists in its Update, which OnUpdate calls each frame.
            mPowerGrid.RequestRefresh();
        }

        public void OnShapeLoaded(GfxShape sh) {
            if (sh.Descr.Type == ShapeDescr.ShapeType.Line) {
            }
            else {
                if (shape0 == null) {
                    shape0 = sh;
                    shape0.SetArcRadiuses(100, 140, 130, 170);
                    shape0.Color = Color32Utils.White;
                }
                else {
                    shape1 = sh;
                    shape1.SetArcRadiuses(50, 50, 150, 100);
                    shape1.Color = Color32Utils.Blue;
                }
            }
        }

        private void TestFx() {

            if (Gfx.Inst.FxManager.HackIsLoaded()) {
                List<String> shootFx = new List<String>();
                shootFx.Add("fxsystem/projectile/proj_plasmablaster_01");


                int maxEffects = 1;

                int numEffects = 0;

                for (int i = 0; i < 5; i++) {
                    if (fxobjectid.Count - 1 < i) {
                        fxobjectid.Add(0);
                    }

                    if ((fxobjectid[i] == 0) && (numEffects < maxEffects)) {
                        numEffects += 1;
                        string effectToUse = shootFx[effectIndex];
                        effectIndex += 1;
                        if (effectIndex >= shootFx.Count)
                            effectIndex = 0;

                        fxobjectid[i] = Gfx.Inst.FxManager.CreateFxObjectInternal(effectToUse, 0f, 0f);
                        var o = Gfx.Inst.FxManager.GetFxObjectInternalId(fxobjectid[i]);
                        if (o != null) {
                            o.TimeToLive = UnityEngine.Random.value * 5.0f + 5.0f;
                            o.TotalLiveTime = o.TimeToLive;

                            Vector2 target = UnityEngine.Random.insideUnitCircle.normalized;
                            float dist = 1000.0f + (UnityEngine.Random.value * 500.0f);
                            o.SetTarget(dist * target.x, dist * target.y);
                        }
                    }
                    else {
                        var o = Gfx.Inst.FxManager.GetFxObjectInternalId(fxobjectid[i]);
                        if (o == null) {
                            fxobjectid[i] = 0;
                            continue;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Moves the background camera with the game camera position scaled by a scroll speed, plus
        /// a fixed (-1000, 1000) offset; Fleet2Fleet combat uses its own speed. The planet camera
        /// gets the same scaled position without the offset.
        /// </summary>
        public override void UpdateCameraBackground(float dt) {
            if (mBackgroundCamera != null) {

                base.UpdateCameraBackground(dt);

                GameViewParams.BackgroundParams backgroundParams = mGameViewParams.Data.Background;

                CombatController controller = Controller as CombatController;
                
                float cameraSpeed = (controller != null && controller.BattleType == CombatType.Fleet2Fleet) ? backgroundParams.ScrollSpeedCombat : backgroundParams.ScrollSpeed;

                // move the camera up and to the left so we don't see the edges of the background
                mBackgroundCamera.transform.position = (mGameCamera.transform.position * cameraSpeed) + new Vector3(-1000.0f, 1000.0f, 0f);
                
                mBackgroundPlanetCamera.transform.position = (mGameCamera.transform.position * cameraSpeed);

                // RotationSpeed times game time in seconds gives an angle in radians, converted to
                // degrees for Euler. A speed of 0.01 after 100 seconds gives 1 radian, about 57.3
                // degrees. Entry 0 is skipped, and only planet-space backgrounds with an instance
                // are rotated.
                float rotationAmount = backgroundParams.RotationSpeed * TimeManager.GetGameTimeSeconds();
                if (mBackgrounds != null) {
                    for (int i = 1; i < mBackgrounds.Backgrounds.Count; i++) {
                        BackgroundList.BackgroundInfo background = mBackgrounds.Backgrounds[i];
                        if (background.mBackgroundViewport.PlanetSpace && background.backgroundInstance != null) {
                            background.backgroundInstance.Primitive.GetGameObject.transform.localRotation = Quaternion.Euler(0, 0f, rotationAmount * Mathf.Rad2Deg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A module counts as loaded once it has a display or has been disposed. Progress is
        /// reported only for the change since the last call: with 10 modules, 3 reported before and
        /// 7 now, 4 / 10 * 1.0 = 0.4 is reported. With no modules both counts stay 0, so no
        /// division happens. Once nothing is waiting and any requested planet mesh has arrived,
        /// quality settings are applied, the loading screen closes and mWaitForVisualsToLoaded is
        /// cleared, which ends these checks.
        /// </summary>
        private void ClearLoadingScreenWhenModulesLoaded() {
            bool modulesWaitingToLoad = false;

            int numModulesLoaded = 0;
            for (int i = 0; i < mModules.Count; i++) {
                if (!mModules[i].HasDisplay && !mModules[i].IsDisposed) {
                    modulesWaitingToLoad = true;
                }
                else {
                    numModulesLoaded++;
                }
            }

            if (numModulesLoaded != mNumModulesLoaded) {
                int numLoaded = numModulesLoaded - mNumModulesLoaded;
                float dt = (float)numLoaded / mModules.Count * MODULE_IMPACT_ON_LOADING_BAR;
                Singleton<RootView>.Inst.LoadingScreen.ItemFinishedLoading(dt);
                mNumModulesLoaded = numModulesLoaded;
            }

            if (!modulesWaitingToLoad) {
                // If the planet mesh is waiting to load, then do not disable the loading screen yet.
                if (!mLoadingPlanetMesh || mMainPlanet != null) {
                    Gfx.Inst.QualitySettings.ApplySettings();

                    Singleton<RootView>.Inst.DisableLoadingScreen();
                    mWaitForVisualsToLoaded = false;
                }

            }
        }

        /// <summary>
        /// Always returns false. Shield rendering runs only in combat when dynamic shield quality
        /// is not Low, and the power grid update is skipped if the grid has not been created.
        /// </summary>
        public override bool OnUpdate(float dt) {
            base.OnUpdate(dt);

            if (mWaitForVisualsToLoaded) {
                ClearLoadingScreenWhenModulesLoaded();
            }

            UpdateSun();
            UpdateLighting(mGameViewParams.Data.Foreground);

            PlanetMesh.UpdatePlanetRing(mBackgroundPlanetCamera, mMainPlanet, 0f, mGameViewParams.Data.Background.RingScaleMultiplier);

            // Spins the planet's first child around the root's forward axis by the rotation speed
            // times the scaled frame time. This is skipped until a mesh with children is
            // installed.
            if (mMainPlanet != null && mMainPlanet.Root.transform.childCount > 0) {
                mMainPlanet.Root.transform.GetChild(0).Rotate(mMainPlanet.Root.transform.forward, mGameViewParams.Data.Background.PlanetRotationSpeed * TimeManager.GetDtScaled());
            }

            DisplayGrid();

            if (Gfx.Inst.QualitySettings.DynamicShield != GfxQualitySettings.Level.Low && Singleton<RootView>.Inst.IsCombat()) {
                UpdateShieldRendering();
            }

            if (mPowerGrid != null) {
                mPowerGrid.Update(mModules, mBonusNodes, dt);
            }
            return false;
        }

        /// <summary>
        /// Returns last frame's temporary textures, then takes new ones at a quarter of the render
        /// size on each axis, so 1920x1080 gives 480x270. The shield cameras copy the game camera's
        /// position, rotation, orthographic size and clip planes, so their output lines up with the
        /// main view. The building texture is taken only when a shield mesh exists, and that mesh
        /// is given it.
        /// </summary>
        private void UpdateShieldRendering() {
            ReleaseShieldRTs();

            int width = Gfx.Inst.RenderWidth / 4;
            int height = Gfx.Inst.RenderHeight / 4;

            mRTShieldShip = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            mShieldShipCamera.targetTexture = mRTShieldShip;
            mShieldShipCamera.transform.position = mGameCamera.transform.position;
            mShieldShipCamera.transform.rotation = mGameCamera.transform.rotation;
            mShieldShipCamera.orthographicSize = mGameCamera.orthographicSize;
            mShieldShipCamera.farClipPlane = mGameCamera.farClipPlane;
            mShieldShipCamera.nearClipPlane = mGameCamera.nearClipPlane;
            mShieldShipCamera.enabled = true;

            if (mShieldMesh != null) {
                mRTShieldBuilding = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                mShieldBuildingCamera.targetTexture = mRTShieldBuilding;
                mShieldBuildingCamera.transform.position = mGameCamera.transform.position;
                mShieldBuildingCamera.transform.rotation = mGameCamera.transform.rotation;
                mShieldBuildingCamera.orthographicSize = mGameCamera.orthographicSize;
                mShieldBuildingCamera.farClipPlane = mGameCamera.farClipPlane;
                mShieldBuildingCamera.nearClipPlane = mGameCamera.nearClipPlane;
                mShieldBuildingCamera.enabled = true;

                mShieldMesh.SetDynamicTexture(mRTShieldBuilding);
            }
        }

        /// <summary>
        /// The UnityEngine.Object boolean test is false for null or destroyed textures. Each field
        /// is nulled after release, so a second call does nothing.
        /// </summary>
        private void ReleaseShieldRTs() {
            if (mRTShieldBuilding) {
                RenderTexture.ReleaseTemporary(mRTShieldBuilding);
                mRTShieldBuilding = null;
            }
            if (mRTShieldShip) {
                RenderTexture.ReleaseTemporary(mRTShieldShip);
                mRTShieldShip = null;
            }
        }

        public override void OnGUI() {
            base.OnGUI();

            DisplayShieldTextures();
        }

        private void DisplayShieldTextures() {
        }       
        
        private void ScrollCamToCoords(Vector2 destination, float t) {

        }

        /// <summary>
        /// Scrolls to the first module tagged Outpost, with no transition time by default. Does
        /// nothing when no such module exists.
        /// </summary>
        public void ScrollToOutpost(float time = 0f) {

            foreach (var module in mModules){
                string tag = module.CurrentContext["type.tag"] as string;
                if (tag == "Outpost") {
                    ScrollToBaseObject(module, time);
                    return;
                }
            }
        }

        /// <summary>
        /// Centres on the object's footprint, so a 2x2 object at grid (4,6) targets (4.5,6.5). The
        /// x target is then shifted left by the root view's centre offset scaled by zoom and screen
        /// width, and the camera interpolates there over the given time.
        /// </summary>
        public void ScrollToBaseObject(BaseObject target, float time = 0.25f) {
            var gridPos = target.GridPos;
            // Adjust the target by the size of the target object
            gridPos.x += (target.GridSize.x - 1) * 0.5f;
            gridPos.y += (target.GridSize.y - 1) * 0.5f;

            var targetPos = this.mIso.cartGridToIsoCellCenter(gridPos, 1.0f, 1.0f);
            // offset the target position by the height of the right menu bar.
            targetPos.x -= Singleton<RootView>.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * Screen.width;
            mScrollCamera.LerpTo(targetPos, time);
        }

        /// <summary>
        /// Works like ScrollToBaseObject, but takes the grid size directly and passes it to the
        /// cell centre conversion instead of shifting the grid position.
        /// </summary>
        public void ScrollToGridCoordinates(Vector2 gridPos, Vector2 gridSize, float time = 0.25f) {
            var targetPos = this.mIso.cartGridToIsoCellCenter(gridPos, gridSize.x, gridSize.y);
            // offset the target position by the height of the right menu bar.
            targetPos.x -= Singleton<RootView>.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * Screen.width;
            mScrollCamera.LerpTo(targetPos, time);
        }

        /// <summary>
        /// Hook for extra placement rules in subclasses; the base view allows every position.
        /// </summary>
        public virtual bool CheckPlacementLegalityAdditionalRules(Vector2 pos, Vector2 size) {
            return true;
        }

        /// <summary>
        /// Hook for subclasses when a module has been positioned; empty here.
        /// </summary>
        public virtual void OnModulePositioned(Module mod) { }
    }       
} // namespace Game
