/*
 * Shows a planet's surface map wrapped into a ring around a large planet. Map x becomes an angle
 * around the planet, and map y becomes a distance between PlanetRadius and PlanetRadius +
 * PlanetHeight. The view listens to a planet controller for map bounds and to a sector controller
 * for the surrounding bodies. Once sector data is loaded, it picks the main planet by id and the
 * nearest star as its sun, then places background meshes in 3D from their 2D layout.
 * OnMetaSizeChanged must run before the coordinate conversions give sensible results, and
 * SetScrollPos stores the position and angle that the per-frame camera updates read.
 */
using System;

using UnityEngine;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Components;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;


using Game.Controllers;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Controllers.Meta.Sector;
using Game.Descriptor;
using Game.Entity.Meta;
using Game.Visual;
using Game.Utils;


namespace Game
{
	public class PlanetView : MetaView
	{
		#region Logging
		private static Logger log = Log.GetLoggerForClass(typeof(PlanetView));
		#endregion

        #region Variables
        /// <summary>
        /// Subtracted from the game camera's y to place the background-planet camera in
        /// UpdateCameraBackground.
        /// </summary>
        private const float MainPlanetOffsetY = 13000.0f;
        /// <summary>
        /// Uniform local scale given to both the LOD and the full main-planet mesh when either
        /// finishes loading.
        /// </summary>
        private const float MainPlanetScale = 10000.0f;

        /// <summary>
        /// Start and end angles passed unchanged to both boundary arcs in UpdateBoundsGfx.
        /// </summary>
        private const float mPolarAngleStartArc = 3.7699115f;
        private const float mPolarAngleEndArc = 1.8849558f;

        /// <summary>
        /// One full turn in radians, used to wrap angles in NormaliseAngle and to derive
        /// PlanetHeight.
        /// </summary>
        private static readonly float PI_2 = 2.0f * Mathf.PI;

        /// <summary>
        /// Last position accepted by SetScrollPos after clamping. UpdateCamera reads its y to set
        /// the camera's height above the planet.
        /// </summary>
        private Vector2 mScrollPos = new Vector2(0.0f, 0.0f);
        private Vector3 mUp = new Vector3(0.0f, 0.0f, 0.0f);
        private Vector3 mCamPos = new Vector3(0.0f, 0.0f, 0.0f);
        /// <summary>
        /// With 0.85, SetScrollPos keeps y between 15% and 85% of the map height; for a height of
        /// 1000, y stays within [150, 850].
        /// </summary>
        private float mBoundsClampMultiplier = 0.85f;

        /// <summary>
        /// Tuning data for the camera, lighting and background, created in Init and disposed in
        /// Dispose.
        /// </summary>
        private RealtimeParameters<PlanetViewParams> mPlanetViewParams;

        /// <summary>
        /// Mesh of the planet this view shows. Either load callback may fill it, and OnUpdate
        /// treats it being non-null as visuals being ready.
        /// </summary>
        private PlanetMesh mMainPlanet = null;
        private GameObject mMainDirectionalLight = null;

        /// <summary>
        /// Owned by this view and released in Dispose through SafeDispose.
        /// </summary>
        private MetaConnectionHandle mSectorConnectionHandle;

        /// <summary>
        /// Inner radius of the display ring. It is also the base radius for the bounds arcs and the
        /// camera distance.
        /// </summary>
        public float PlanetRadius = 5000.0f;
        /// <summary>
        /// mPlanetAngleComplete is the raw angle from SetScrollPos. mPlanetAngle is that value
        /// wrapped into [0, 2π].
        /// </summary>
        private float mPlanetAngle = 0.0f;
        private float mPlanetAngleComplete = 0.0f;

        /// <summary>
        /// Spin accumulated each UpdateCamera at MainPlanetRotationSpeed and added to the texture
        /// offset.
        /// </summary>
        private float mPlanetRotationVisual = 0.0f;

        private Transform mCameraTransform = null;

        /// <summary>
        /// Remembers a failed scan so GetPlayerBase does not repeat it; ScrollToBase clears it.
        /// </summary>
        private bool mPlayerBaseNotFound = false;
        private MetaObject mPlayerBase = null;

        /// <summary>
        /// A background body's 3D distance is start + range × normalised distance; see
        /// CalcPlanet3DPosition.
        /// </summary>
        private float BackgroundPlanetDistanceStart3D = 12000.0f;
        private float BackgroundPlanetDistanceRange3D = 40000.0f;

        /// <summary>
        /// Map units to radians and map units to ring height. Both are zero until OnMetaSizeChanged
        /// sets them.
        /// </summary>
        private float mPosXToAngle = 0.0f;
        private float mPosYToHeight = 0.0f;
        /// <summary>
        /// Radial depth of the ring, derived in OnMetaSizeChanged.
        /// </summary>
        public float PlanetHeight = 0.0f;

        /// <summary>
        /// mArc is drawn at PlanetRadius and mArcBottom at PlanetRadius + PlanetHeight, with the
        /// same width and angles.
        /// </summary>
        private GfxShape mArc;
        private GfxShape mArcBottom;

		/// <summary>
		/// Both are set in OnSectorDataComplete; background bodies are placed only when both were
		/// found.
		/// </summary>
		private SectorPlanetController mMainPlanetController;
		private SectorStarController mMainSun;
        #endregion
		
		#region Constructor
		/// <summary>
		/// The base class is bound to the planet connection, while the sector connection is kept
		/// here for GetSectorController.
		/// </summary>
		public PlanetView(MetaConnectionHandle planetConnection, MetaConnectionHandle sectorConnection, MetaInitParams initParams) :
			base(planetConnection, initParams)
		{
			this.mSectorConnectionHandle = sectorConnection;
		}
		#endregion

        #region Properties
      	public override CommonViewParams CommonViewParams() { return mPlanetViewParams.Data; }

		public PlanetController GetPlanetController { get { return mController as PlanetController; } }
		/// <summary>
		/// Null when there is no sector handle or its controller is not a SectorController;
		/// FromUserCoords and ToUserCoords check for this.
		/// </summary>
		public SectorController GetSectorController
        {
            get
            {
                if (mSectorConnectionHandle == null) return null;
                return mSectorConnectionHandle.Controller as SectorController;
            }
        }
        #endregion

        #region Initialisation
        /// <summary>
        /// Creates the tuning parameters before base.Init, then takes the ScrollCamera from the
        /// game camera and applies the camera settings. If the controller already has its data,
        /// OnControllerDataLoaded runs immediately.
        /// </summary>
        public override void Init(ViewDescr d, GameController controller)
		{
            mPlanetViewParams = new RealtimeParameters<PlanetViewParams>("GameAssets/PlanetViewParamsPrefab");

			base.Init(d, controller);

            this.mScrollCamera = this.mGameCamera.gameObject.GetComponent<ScrollCamera>();
            this.mScrollCamera.Init(-1.0f, 1.0f, this.GetMetaController, 1600, mDescriptor.ZoomLevelSettingsPath, true);
            CommonView.UpdateCameraParameters(this.mScrollCamera, this.mPlanetViewParams.Data.GameCamera);
            
            this.InitialiseViewStartPoint();

			log.Info("Planet view init complete. Controller data loaded: ", this.GetMetaController.InitialDataLoaded);
			if (this.GetMetaController.InitialDataLoaded) this.OnControllerDataLoaded();
		}
		#endregion

		#region Registration
		/// <summary>
		/// Replays what the events would have delivered, so a sector or planet controller that is
		/// already connected or loaded brings the view up to date at once.
		/// </summary>
		protected override void UpdateController()
		{
			base.UpdateController();

			if (GetSectorController.IsConnected) OnSectorDataReady(GetSectorController.Bounds);
			if (GetSectorController.InitialDataLoaded) OnSectorDataComplete();
			if (this.GetPlanetController.IsConnected) OnMetaSizeChanged(GetPlanetController.Bounds);

		}
				
		#region Registration

		/// <summary>
		/// Each subscription here has a matching removal in ClearControllerEvents; keep the two
		/// lists in step.
		/// </summary>
		protected override void RegisterToController()
		{
			base.RegisterToController();
			this.GetPlanetController.OnMetaSizeChanged += OnMetaSizeChanged;
			
			GetSectorController.OnMetaViewReady += OnSectorDataReady;
			GetSectorController.OnInitialDataLoaded += OnSectorDataComplete;
			// New sector objects get back the background mesh already loaded for their id.
			GetSectorController.OnNewObject += OnNewSectorObject;
		}

		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			this.GetPlanetController.OnMetaSizeChanged -= OnMetaSizeChanged;
			
			GetSectorController.OnMetaViewReady -= OnSectorDataReady;
			GetSectorController.OnInitialDataLoaded -= OnSectorDataComplete;
			GetSectorController.OnNewObject -= OnNewSectorObject;
		}

		/// <summary>
		/// Dispose runs before the base teardown, so graphics and handles are released while the
		/// base view still exists.
		/// </summary>
		public override void DestroySelf()
		{
			this.Dispose();
			base.DestroySelf();
		}
		
		/// <summary>
		/// DoneGfx releases the main planet and light first. The tuning parameters and the sector
		/// handle go last, and SafeDispose also clears the handle field.
		/// </summary>
		public override void Dispose()
		{
			this.DoneGfx();
			base.Dispose();
			mPlanetViewParams.Dispose();
			Disposable.SafeDispose(ref this.mSectorConnectionHandle);
		}

		public override void Clear()
		{
		}

		#endregion
		#endregion

        #region Utility
        /// <summary>
        /// Returns the cached base if there is one. Otherwise it scans PlanetBaseController objects
        /// for the first owned by the local player. A miss is recorded, so later calls return null
        /// without scanning until ScrollToBase resets the flag.
        /// </summary>
        public MetaObject GetPlayerBase()
        {
            if (mPlayerBase != null) return mPlayerBase;

            // slow, so only do it when we think we're going to find something
            if(!(mPlayerBaseNotFound))
            {
                foreach (PlanetBaseController b in this.mController.FindAllObjectsOf<PlanetBaseController>())
                {
                    if (b.IsOwnedByLocalPlayer)
                    {
                        // If the entity is not a MetaObject, the cast gives null and the miss flag
                        // is set below.
                        mPlayerBase = GetEntityFromController(b) as MetaObject;
                        break;
                    }
                }
                if (mPlayerBase == null) mPlayerBaseNotFound = true;
                else return mPlayerBase;
            }

            return null;
        }

		/// <summary>
		/// Starts the asynchronous load of the bounds arc shape, which arrives in
		/// OnGridBoundsLoaded.
		/// </summary>
		public override void InitGfx()
		{
			base.InitGfx();

            this.InitGridBounds();
            
            Resources.UnloadUnusedAssets();
        }

		/// <summary>
		/// Stars are ignored. A new SectorPlanetController is matched to a loaded background mesh
		/// by id, so the mesh follows a controller that is recreated.
		/// </summary>
		private void OnNewSectorObject(MetaObjectController obj)
		{
			if (obj is SectorPlanetController)
			{
				for (int j = 0; j < mBackgroundPlanets.Count; ++j)
				{
					if (mBackgroundPlanets[j].ControllerId == obj.Id)
					{
						(obj as SectorPlanetController).Mesh = mBackgroundPlanets[j];
						break;
					}
				}
			}
		}

		/// <summary>
		/// Takes the angle between the sun direction and the body direction, both seen from the
		/// main planet, and turns it into a rotation about the y axis (AngleAxis reads it as
		/// degrees). The 2D distance is divided by 1500: a distance of 750 gives 0.5 and a 3D
		/// distance of 12000 + 40000 × 0.5 = 32000. The returned normalised distance is not clamped
		/// and can exceed 1.
		/// </summary>
		private Vector3 CalcPlanet3DPosition(MetaObjectController controller, out float normalizedDistance)
		{
			Vector2 sunDir = (mMainSun.Pos - mMainPlanetController.Pos).normalized;
			Vector2 planetDir = controller.Pos - mMainPlanetController.Pos;
			float dist = planetDir.magnitude;
			planetDir.Normalize();
			float ang = MathUtils.VectorAngle(sunDir, planetDir);

			float MaxPlanetDist = 1500.0f;

			normalizedDistance = dist / MaxPlanetDist;
			float dist3D = BackgroundPlanetDistanceStart3D + BackgroundPlanetDistanceRange3D * normalizedDistance;

			ang += 5.0f;
			
			Quaternion rot = Quaternion.AngleAxis(-ang, new Vector3(0.0f, 1.0f, 0.0f));
			
			// apply to normalised vector in positive z
			Vector3 baseDir = rot * new Vector3(0.0f, 0.0f, 1.0f);
			Vector3 pos = baseDir * dist3D;
			
			return pos;
		}

		/// <summary>
		/// Places and scales a background body from CalcPlanet3DPosition, then sizes its lens flare
		/// and lights it from the sun's 3D position.
		/// </summary>
		public override void UpdatePlanetMesh(PlanetMesh mesh, MetaObjectController controller)
		{
			//////////////////////////
			// location on the map

			float normalizedDistance;
			Vector3 pos = CalcPlanet3DPosition(controller, out normalizedDistance);
			if (controller is SectorPlanetController)
			{
				// Sector planets are lowered to y = -400; stars keep the y of 0 produced by the
				// rotation.
				pos.y = -400.0f;
			}
			
			bool isSun = (controller is SectorStarController);
			
			// lerp scales for sun somewhat inverted
			float normScaleFar = 8.0f;
			// Planets shrink from 8× to 0.4× SizeSmallPlanetView as distance grows, while the sun
			// only goes from 2.5× to 1.5×.
			float normScaleNear = 0.40f;
			if (isSun)
			{
				normScaleFar = 2.5f;
				normScaleNear = 1.50f;
			}
			
			// Clamped only for scaling; the position above used the raw value. A distance of 3000
			// gives 2, which clamps to 1 and the smallest scale.
			normalizedDistance = Mathf.Clamp01(normalizedDistance);
			float normPlanetScale = Mathf.Lerp(normScaleFar, normScaleNear, normalizedDistance);
			
			mesh.InitTransform(pos, normPlanetScale * mesh.PlanetParams.SizeSmallPlanetView);

            //////////////////////////
            // light flare
            normScaleFar = 1.0f;
			normScaleNear = 0.1f;
			// Flare scale falls from 1 to 0.1 over the same clamped distance.
			float normLensflareScale = Mathf.Lerp(normScaleFar, normScaleNear, normalizedDistance);
			PlanetMesh.UpdatePlanetLensflare(mesh, pos, mBackgroundCamera, mGameCamera, normLensflareScale,
                mBackdropSizeMultiplierInv, null);			
			
			// Reuses normalizedDistance as a discard; only the sun's position is needed for the
			// light direction.
			Vector3 sunPos = CalcPlanet3DPosition(mMainSun, out normalizedDistance);
			Vector3 sunDir = sunPos - pos;
			
			sunDir.Normalize();
			mesh.SetLightParameters(sunDir);
		}

	/// <summary>
	/// Load callback. If the mesh has no root or the viewport is missing, the mesh stays in
	/// mBackgroundPlanets but is never added to the viewport.
	/// </summary>
	private void OnLoadedBackgroundPlanets(PlanetMesh pm, MetaObjectController controller)
	{
		GfxViewport viewport = Gfx.Inst.GetViewport("bg_stars1");
		if (pm.Root != null && viewport != null)
		{
			this.UpdatePlanetMesh(pm, controller);
			viewport.AddUnityMesh(pm.Root);
		}
	}
	
	/// <summary>
	/// Skips the main planet. Looks up planet parameters from the controller's "type.type" context
	/// value and starts an asynchronous mesh load; an unknown type produces nothing.
	/// </summary>
	private void InitBackgroundPlanet(MetaObjectController controller)
	{
		if (controller == mMainPlanetController) return; //ignore if it's the one the player is at
		
		bool isVisible = true;
		if (controller is SectorPlanetController)
		{ //special case: if it's a moon, check that it orbits the planet we're at - otherwise religiously ignore it
			// A SectorPlanetController is kept only if its OrbitPoint is within 0.1 of the main
			// sun's position.
			if (!(Mathf.Abs((mMainSun.Pos - (controller as SectorPlanetController).OrbitPoint).magnitude) < 0.1f)) isVisible = false;
		}
		
		if (isVisible)
		{
			string type = controller.CurrentContext["type.type"] as string;
			GlobalParams.PlanetParams pparams = Singleton<global::Game.Entity.RootView>.Inst.GlobalParams.PlanetDatabase.FindPlanet(type);
			
			if (pparams != null)
			{
				string mesh = pparams.MeshSmall;
				// Stars load the MeshSmall name with "Base" appended.
				if (controller is SectorStarController) mesh += "Base";
				
				if (!string.IsNullOrEmpty(mesh))
				{
					PlanetMesh pm = new PlanetMesh();
					// Added to the list before loading, so OnNewSectorObject can match it by id
					// while the load is still pending.
					mBackgroundPlanets.Add(pm);
					pm.PlanetParams = pparams;
					pm.ControllerId = controller.Id;
					controller.Mesh = pm;//so the controller can do things like changing orientation based on state
					pm.Load<MetaObjectController>(mesh, string.Empty, OnLoadedBackgroundPlanets, controller);
				}
			}
		}
	}
	
	/// <summary>
	/// Does nothing when the "bg_stars1" viewport is missing; otherwise each planet goes through
	/// InitBackgroundPlanet's filters.
	/// </summary>
	private void InitBackgroundPlanets(System.Collections.Generic.IEnumerable<SectorPlanetController> planets)
	{
		GfxViewport viewport = Gfx.Inst.GetViewport("bg_stars1");
		if (viewport != null)
		{
			foreach (SectorPlanetController p in planets)
			{
				this.InitBackgroundPlanet(p);
			}
		}
	}
	
	/// <summary>
	/// Creates a directional light that affects only layer 12, sets it up for the current sector
	/// index, and applies the foreground lighting.
	/// </summary>
	private void Init3DEnvironment()
	{
		mMainDirectionalLight = new GameObject();
		mMainDirectionalLight.name = "MainDirectionalLight";
		mMainDirectionalLight.layer = 12; //FX background only
		
		Light mainDirectionalLightComp = mMainDirectionalLight.AddComponent<Light>();
		mainDirectionalLightComp.type = LightType.Directional;
		mainDirectionalLightComp.cullingMask = 1 << 12; // render only this
		
		CommonView.UpdateLight(mMainDirectionalLight, this.mPlanetViewParams.Data.Background.MainLight, this.GetSectorIndex());
	
		this.UpdateLighting(mPlanetViewParams.Data.Foreground);
	}

	/// <summary>
	/// Only the main sun receives a per-frame update here.
	/// </summary>
	private void UpdateBackgroundPlanets(float dt)
	{
		if (mMainSun != null) mMainSun.OnUpdate(dt);
	}
		
	/// <summary>
	/// Disposes the current backgrounds before loading the one for the current sector.
	/// </summary>
	public override void ReloadBackground()
	{
		if (this.mBackgrounds != null) this.mBackgrounds.Dispose();
		this.LoadBackground();
	}
	
	/// <summary>
	/// The background element is chosen by indexing PlanetBackgrounds with the sector index.
	/// </summary>
	public void LoadBackground()
	{
		int sectorIndex = this.GetSectorIndex();
		
		BackgroundSystemDescr.Element elem = Singleton<global::Game.Entity.RootView>.Inst.BackgroundSystem.PlanetBackgrounds[sectorIndex];
		this.InitBackground(elem, true);
	}

		/// <summary>
		/// HUDs and the 3D light are created first. The background loads only when the root view
		/// has a background system.
		/// </summary>
		public override void InitPostGfx()
		{
			base.InitPostGfx();

            this.CreateHuds();
			
			this.Init3DEnvironment();

			if (Singleton<global::Game.Entity.RootView>.Inst.BackgroundSystem != null)
			{
				this.LoadBackground();
			}
		}

		#region Map grid
		private void InitGridBounds()
		{
			Gfx.Inst.CreateShape("ui/shapes/planetbounds/descriptor.txt", "solarsystem", Call<GfxShape>.Make(this.OnGridBoundsLoaded));
		}
		#endregion

        #region Convert
        public override Vector2 FromUserCoords(Vector2 userCoord)
        {
            if (this.GetSectorController == null)
            {
                log.Error("Unable to convert user coordinate as sector controller has not been initialised.");
                return userCoord;
            }
            return MetaUtils.UserToPlanetCoord(userCoord, GetPlanetController.Bounds.width, GetPlanetController.Bounds.height);
        }

        public override Vector2 ToUserCoords(Vector2 userCoord)
        {
            if (this.GetSectorController == null)
            {
                log.Error("Unable to convert user coordinate as sector controller has not been initialised.");
                return userCoord;
            }
            return MetaUtils.PlanetToUserCoord(userCoord, GetPlanetController.Bounds.width, GetPlanetController.Bounds.height);
        }
        #endregion
		
		#region Events

        #region Map grid bounds
        /// <summary>
        /// The loaded shape becomes the inner arc and a clone becomes the outer arc. They are sized
        /// now only if the planet controller is connected; otherwise OnMetaSizeChanged sizes them
        /// later.
        /// </summary>
        protected void OnGridBoundsLoaded(GfxShape shape)
        {
			mArc = shape;
			mArcBottom = shape.Clone(null);
			if (GetPlanetController != null && GetPlanetController.IsConnected) UpdateBoundsGfx();
		}
		#endregion
		
		#region Base

		/// <summary>
		/// When RandomViewPosition is set, jumps the camera to a random point within the given
		/// bounds.
		/// </summary>
		protected void OnSectorDataReady(Rect bounds)
		{			
			if (this.mScrollCamera != null && RandomViewPosition)
            {
                Vector2 pos = new Vector2(UnityEngine.Random.Range(0.0f, bounds.width), UnityEngine.Random.Range(0.0f, bounds.height));
                this.mScrollCamera.JumpTo(pos);
            }
		}

	/// <summary>
	/// Only the first arrival is kept: if the full mesh is already in place, this LOD mesh is not
	/// used. Only this path records the viewport on the mesh.
	/// </summary>
	private void OnLoadedMainLodPlanet(PlanetMesh pm, float scale)
	{
		if (mMainPlanet == null)
		{
			GfxViewport viewport = Gfx.Inst.GetViewport("backgroundPlanet");
			mMainPlanet = pm;
			if (viewport != null)
			{
				viewport.AddUnityMesh(mMainPlanet.Root);
				mMainPlanet.Viewport = viewport;
				mMainPlanet.Root.transform.localScale = new Vector3(scale, scale, scale);
			}
		}
	}
	
	/// <summary>
	/// Disposes whatever main mesh exists, including the LOD one, and installs the full mesh in its
	/// place.
	/// </summary>
	private void OnLoadedMainPlanet(PlanetMesh pm, float scale)
	{
		Disposable.SafeDispose(ref mMainPlanet);
		
		GfxViewport viewport = Gfx.Inst.GetViewport("backgroundPlanet");
		mMainPlanet = pm;
		if (viewport != null && mMainPlanet != null)
		{
			viewport.AddUnityMesh(mMainPlanet.Root);
			mMainPlanet.Root.transform.localScale = new Vector3(scale, scale, scale);
		}
	}
	
	/// <summary>
	/// Runs once: it unsubscribes itself and returns early if a main planet exists. The main planet
	/// is the sector planet whose PlanetId equals the planet controller's MapId and that has a
	/// "type.meshPlanet" value. Its sun is the star at the smallest 2D distance from it. Background
	/// bodies are created only if both are found.
	/// </summary>
	protected void OnSectorDataComplete()
	{
		this.GetSectorController.OnInitialDataLoaded -= OnSectorDataComplete;
	
		if (mMainPlanet != null) return;
		
		//find the main planet as the planet we're actually at
		SectorPlanetController mainPlanetController = null;
		
		System.Collections.Generic.IEnumerable<SectorPlanetController> planets = this.GetSectorController.FindAllObjectsOf<SectorPlanetController>();
		foreach (SectorPlanetController planet in planets)
		{
			string meshPath;
			if (planet.PlanetId == this.GetPlanetController.MapId && planet.CurrentContext.TryGetValue("type.meshPlanet", out meshPath))
			{
				mainPlanetController = planet;
				// With an empty mesh path, the controller is still chosen, so the sun and
				// background bodies are set up without a main planet mesh.
				if (!string.IsNullOrEmpty(meshPath))
				{
					float mainPlanetPlanetScale = MainPlanetScale;
					
                    PlanetMesh LODmesh = new PlanetMesh();
					LODmesh.Load(meshPath + "_LOD", string.Empty, OnLoadedMainLodPlanet, mainPlanetPlanetScale);
					
                    PlanetMesh mesh = new PlanetMesh();
					mesh.Load(meshPath, string.Empty, OnLoadedMainPlanet, mainPlanetPlanetScale);
				}
				break;
			}
		}
		
		//find nearest sun - to light things
		SectorStarController nearestSun = null;
		
		if (mainPlanetController != null)
		{
			float nearDist = float.MaxValue;
			
			foreach (SectorStarController star in this.GetSectorController.FindAllObjectsOf<SectorStarController>())
			{
				float dist = (mainPlanetController.Pos - star.Pos).magnitude;
				if (dist < nearDist)
				{
					nearDist = dist;
					nearestSun = star;
				}
			}
		}
		
		planets = this.GetSectorController.FindAllObjectsOf<SectorPlanetController>();
		this.mMainSun = nearestSun;
		this.mMainPlanetController = mainPlanetController;
		
		if (mMainSun != null && mMainPlanetController != null)
		{
			this.InitBackgroundPlanet(mMainSun);
			this.InitBackgroundPlanets(planets);
		}
	}
		#endregion

		#region MetaSizeChanged
		/// <summary>
		/// Derives the ring depth from the map's aspect ratio. For bounds 2000×500 and radius 5000:
		/// 0.25 × 2π × 5000 ≈ 7854 for PlanetHeight, about 15.71 height per y unit, and about
		/// 0.00314 radians per x unit. One unit in x and one in y then span the same length (about
		/// 15.71) at the inner radius.
		/// </summary>
		public void OnMetaSizeChanged(Rect bounds)
		{
			float meterPerPixel = bounds.height / bounds.width;
			PlanetHeight = PI_2 * PlanetRadius * meterPerPixel;

			mPosYToHeight = 1.0f / bounds.height * PlanetHeight;
			mPosXToAngle = 1.0f / bounds.width * Mathf.PI * 2.0f;
			
			this.UpdateBoundsGfx();

			if (this.mScrollCamera != null && RandomViewPosition)
            {
                Vector2 pos = new Vector2(UnityEngine.Random.Range(0.0f, bounds.width), UnityEngine.Random.Range(0.0f, bounds.height));
                this.mScrollCamera.JumpTo(pos);
            }
		}

		/// <summary>
		/// Does nothing until the arc shape has loaded. Both arcs use 128 quads and extend outward
		/// by the shape's width from their radius.
		/// </summary>
		private void UpdateBoundsGfx()
		{
			if (mArc != null)
			{
				float width = mArc.Descr.Width;
				float radius = this.PlanetRadius;
				mArc.SetWidth(width);
				mArc.NumQuads = 128;
				mArc.SetArcRadiuses(radius, radius, radius + width, radius + width);
				mArc.SetArcAngles(mPolarAngleStartArc, mPolarAngleEndArc);
				mArc.SetArcPosition(0.0f, 0.0f);
				
				radius = this.PlanetRadius + PlanetHeight;
				if (mArcBottom != null)
				{
					mArcBottom.SetWidth(width);
					mArcBottom.NumQuads = 128;
					mArcBottom.SetArcRadiuses(radius, radius, radius + width, radius + width);
					mArcBottom.SetArcAngles(mPolarAngleStartArc, mPolarAngleEndArc);
					mArcBottom.SetArcPosition(0.0f, 0.0f);
				}
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// The main planet mesh is released before the base graphics and the directional light
		/// after them.
		/// </summary>
		public override void DoneGfx()
        {
			Disposable.SafeDispose(ref this.mMainPlanet);
			
            base.DoneGfx();
            
			Disposable.SafeDisposeGameObject(ref mMainDirectionalLight);
        } 
		
		/// <summary>
		/// The entity is added to the root before Init, and its position is set after Init.
		/// </summary>
		private void OnObjLoaded(Lib.Engine.Entity.Entity e, float x, float y)
		{
			this.mRootEntity.AddChild(e);
			e.Init();
			e.Pos = new Vector2(x, y);
		}
		
		private void OnContainerLoaded(Descr d, float x, float y)
		{
			GfxDisplay disp = d.CreateDisplay();
			disp.InitDisplay();
			disp.SetPosition(x, y);
		}
		
	public float PlanetAngle { get { return mPlanetAngle; } }
	
	/// <summary>
	/// Resets the scroll position and keeps the transform that UpdateCamera moves.
	/// </summary>
	public override void InitCameraPosition(Transform cameraTransform)
	{
        this.mScrollPos.x = 0.0f;
        this.mScrollPos.y = 0.0f;
		this.mCameraTransform = cameraTransform;
	}
	
	/// <summary>
	/// Wraps into [0, 2π], with 2π itself left unchanged: -1 becomes about 5.283 and 7 becomes
	/// about 0.717. Infinite input would never leave the loops, which is what the asserts reject.
	/// </summary>
	private float NormaliseAngle(float angle)
	{
        DebugUtils.Assert(!(float.IsInfinity(angle) || float.IsNegativeInfinity(angle)));
        DebugUtils.Assert(!(float.IsNaN(angle)));

        while (angle < 0.0f) angle += PI_2;
        for (; angle > PI_2; angle -= PI_2);
		return angle;
	}

        /// <summary>
        /// Gives the shortest signed horizontal difference on a map that wraps at its width. For
        /// width 1000, 950 - 50 = 900 is above 500, so -100 is returned. A zero width skips the
        /// wrapping.
        /// </summary>
        protected override float CalculateClosestVectorX(float x1, float x2)
        {
            float x = x1 - x2;
            float halfWidth = this.GetPlanetController.Bounds.width / 2.0f;
            if (halfWidth != 0.0f)
            {
                while (x < -halfWidth)
                    x += this.GetPlanetController.Bounds.width;

                while (x > halfWidth)
                    x -= this.GetPlanetController.Bounds.width;
            }
            return x;
        }

        /// <summary>
        /// Lighting is refreshed before the base update. The first frame that has a main planet
        /// while waiting applies quality settings and hides the loading screen, once. It always
        /// returns false.
        /// </summary>
        public override bool OnUpdate(float dt)
		{
			this.UpdateLighting(mPlanetViewParams.Data.Foreground);
			
			base.OnUpdate(dt);
			
			PlanetMesh.UpdatePlanetRing(this.mBackgroundPlanetCamera, this.mMainPlanet, 0.0f,
                this.mPlanetViewParams.Data.Background.RingScaleMultiplier, 1, false);
			this.UpdateBackgroundPlanets(dt);
			
            this.UpdateDepthLines();

			if (this.mMainPlanet != null && mWaitForVisualsToLoaded)
			{
				mWaitForVisualsToLoaded = false;
				Gfx.Inst.QualitySettings.ApplySettings();
			    Singleton<global::Game.Entity.RootView>.Inst.DisableLoadingScreen();
			}

            return false;
        }

        protected override float GetCameraMovementForHud()
        {
            return this.mPlanetAngle;
        }

        /// <summary>
        /// Keeps the background-planet camera under the game camera, shifted down by
        /// MainPlanetOffsetY and up by 500. The foreground camera copies its position, rotation and
        /// field of view.
        /// </summary>
        public override void UpdateCameraBackground(float dt)
        {
            base.UpdateCameraBackground(dt);
            
			Vector3 cpos = mGameCamera.transform.position;
			cpos.y -= PlanetView.MainPlanetOffsetY;
			cpos.y += 500.0f;
			// Mathf.Lerp clamps its factor, so together with the next line z stays between -5000
			// and -6200.
			cpos.z = Mathf.Lerp(0.0f, -1200.0f, mScrollCamera.GetZoom());
			cpos.z -= 5000.0f;
			mBackgroundPlanetCamera.transform.position = cpos;
            
			// move out the planet
			mForegroundRenderAction.DebuggingGameObject.transform.position = new Vector3(0.0f, 0.0f, 5000.0f); // push it back
			
			mBackgroundCamera.transform.rotation = Quaternion.AngleAxis(-this.mPlanetAngle * Mathf.Rad2Deg, new Vector3(0.0f, 0.0f, 1.0f));
			
			//calculate background position based on zoom level
			float OuterOffset = -5392.0f;
			float range = 393.0f;
			// A game camera y of -5392 gives 0 and -4999 gives 1. The value is not clamped, so the
			// offset along the background camera's up vector can go beyond the configured range.
			float outerness = (this.mGameCamera.transform.position.y - OuterOffset) / range;
			Vector3 offset = (mPlanetViewParams.Data.Background.BackgroundMovementRange * outerness * mBackgroundCamera.transform.up);
						
			mBackgroundCamera.transform.position = offset + new Vector3(0.0f, -this.Controller.Bounds.center.y, 0.0f);
			
			// move the camera		
			mForegroundCamera.transform.position = cpos;
			mForegroundCamera.transform.rotation = mBackgroundPlanetCamera.transform.rotation;
			mForegroundCamera.fieldOfView = mBackgroundPlanetCamera.fieldOfView;
			this.mForegroundRenderAction.DebuggingGameObject.transform.rotation = Quaternion.Euler(0.0f, 0.0f, this.mPlanetAngle * Mathf.Rad2Deg);
        }

		/// <summary>
		/// Puts the camera straight below the origin at PlanetRadius plus the scrolled height,
		/// looking along +z with up toward the centre. For scroll y at half the height and a
		/// PlanetHeight of 7854, camera y = -(5000 + 3927) = -8927.
		/// </summary>
		public override void UpdateCamera(float dt)
		{
			base.UpdateCamera(dt);
		
			// Guards the division below; with no height, the camera and planet are left unchanged.
			if (Controller.Bounds.height <= 0.0f) return;

			float heightPos = mScrollPos.y / Controller.Bounds.height;
			float height = heightPos * PlanetHeight;
			
			// calculate the camera position
			Vector3 camPos = this.mCameraTransform.position;
			camPos.x = 0.0f;
			camPos.y = -(PlanetRadius + height);
			this.mCameraTransform.position = camPos;
			
			// calculate the up vector (towards planet centre)
			mUp = -camPos;
			mUp.z = 0.0f;
			mUp.Normalize();
			
			// calculte forward point
			mCamPos = camPos;
			mCamPos.z = 1000.0f;
			
            // update camera
			this.mCameraTransform.LookAt(mCamPos, mUp);
			
			// update main planet		
			if (this.mMainPlanet != null)
			{
				Transform trans = this.mMainPlanet.Root.transform;
				// Only a root with children is animated. The first child's texture scrolls
				// horizontally by the fractional part of the angle plus the accumulated spin, and
				// vertically with the scroll height.
				if (this.mMainPlanet.Root.transform.childCount > 0)
				{
					trans = this.mMainPlanet.Root.transform.GetChild(0);
					
					mPlanetRotationVisual += dt * mPlanetViewParams.Data.Background.MainPlanetRotationSpeed;
					float left = MathUtils.Frac(mPlanetAngleComplete + mPlanetRotationVisual);
					
                    trans.gameObject.renderer.material.SetTextureOffset("_MainTex", new Vector2(left,
                        heightPos * mPlanetViewParams.Data.Background.MainPlanetRollSpeed));
				}
			}
		}
		
	/// <summary>
	/// Mirrors both axes within the bounds: with a width of 2000, x = 300 maps to 1700.
	/// </summary>
	public override void GameToScrollPos(Vector2 pos, ref Vector2 outPos)
	{
		Rect bounds = this.Controller.Bounds;
		
		outPos.x = bounds.width - pos.x;
        outPos.y = bounds.height - pos.y;
    }

		/// <summary>
		/// Only y is clamped and written back. The angle subtracts a fixed offset before wrapping:
		/// with a width of 2000, x = 500 gives about 0, while x = 0 gives -1.5707964, which wraps
		/// to about 4.712.
		/// </summary>
		public override void SetScrollPos(ref float x, ref float y, Transform cameraTransform)
		{
            y = Mathf.Clamp(y, this.Controller.Bounds.height * (1.0f - this.mBoundsClampMultiplier),
                this.Controller.Bounds.height * this.mBoundsClampMultiplier);

            this.mPlanetAngleComplete = x * this.mPosXToAngle - 1.5707964f;
            this.mPlanetAngle = this.NormaliseAngle(mPlanetAngleComplete);
            this.mScrollPos.x = x;
            this.mScrollPos.y = y;
    }
		
		/// <summary>
		/// Polar mapping. y = 0 lands on the outer radius PlanetRadius + PlanetHeight and y =
		/// height on PlanetRadius, so larger y moves inward. The angle is offset by the current
		/// planet angle.
		/// </summary>
		public override void ToDisplayPos(float x, float y, out float displayX, out float displayY)
		{
			float angle = mPlanetAngle + x * mPosXToAngle;			
			float dist = PlanetRadius + (PlanetHeight - mPosYToHeight * y);

			displayX = dist * Mathf.Cos(angle);
			displayY = dist * Mathf.Sin(angle);
		}
		
		/// <summary>
		/// Inverse of ToDisplayPos: a distance of PlanetRadius gives gameY = height, and the angle
		/// minus PlanetAngle, wrapped to [0, 2π], scales to gameX.
		/// </summary>
		public override void FromDisplayPos(float x, float y, float screenX, float screenY, out float gameX, out float gameY)
		{
			float dist = Mathf.Sqrt(x * x + y * y);
			gameY = (1.0f - (dist - PlanetRadius) / PlanetHeight) * Controller.Bounds.height;

			float angle = NormaliseAngle(Mathf.Atan2(y, x) - PlanetAngle);

			gameX = angle / PI_2 * Controller.Bounds.width;
		}
		
		/// <summary>
		/// Clears the cached miss so the player base is searched for again before scrolling.
		/// </summary>
		public void ScrollToBase(float time = 0.0f)
        {
			mPlayerBaseNotFound = false;
			MetaObject found = GetPlayerBase();
			if (found != null) this.ScrollToMetaObject(found, time);
		}
		
        /// <summary>
        /// Does nothing if the camera already follows the target. The centre offset is scaled by
        /// zoom and screen width, and the wrap-aware difference picks the closest copy: current
        /// 950, target 50 and width 1000 give a lerp to 1050 rather than back across the map.
        /// </summary>
        public override void ScrollToMetaObject(MetaObject target, float time = 0.25f)
        {
            if (this.mScrollCamera != null)
            {
                if (this.mScrollCamera.FollowTarget == target)
                    return;

                Vector2 scrollPos = target.Pos;
                scrollPos.x -= Singleton<global::Game.Entity.RootView>.Inst.CenterOffset() * this.mScrollCamera.CurrentZoomSizeMultiplier * Screen.width;

                float x = this.CalculateClosestVectorX(this.mScrollCamera.CurrentGamePos.x, scrollPos.x);
                scrollPos.x = this.mScrollCamera.CurrentGamePos.x - x;

                this.mScrollCamera.LerpTo(scrollPos, time);
            }
        }

        public bool IsBookmarkableAt(Vector2 location)
        {
            Lib.Engine.Entity.Entity found = this.RootEntity.FindAt(location.x, location.y);
            // Bases, complexes, artifacts and asteroid fields can be bookmarked; any other entity
            // or an empty spot cannot.
            return found != null && (found is MetaBase || found is PlanetComplex || found is PlanetArtifact || (found is MetaObject && (found as MetaObject).Controller is PlanetAsteroidController));
        }

        /// <summary>
        /// Builds a display name by entity type, filling "s0" in a template where needed, then
        /// processes it, unsanitises it and filters profanity. The key uses user coordinates, while
        /// the stored position is the rounded game position.
        /// </summary>
        public override void BookmarkObject(Lib.Engine.Entity.Entity target)
        {
            String name = string.Empty;
            int posX = 0, posY = 0;
            string keyloc = string.Empty;
            Context objContext = target.CurrentContext;

            posX = Mathf.RoundToInt(target.Pos.x);
            posY = Mathf.RoundToInt(target.Pos.y);

            if (target is MetaBase)
            {
                MetaBase b = target as MetaBase;
                b.CurrentContext.TryGetValue("name", out name);
				Context.Scratch["s0"] = name;
                name = Context.Scratch.Process("[/s.base_bookmark]");
            }
            else if (target is MetaFleet)
                name = "[/s.object_empty]";
            else if ((target as MetaObject).Controller is PlanetAsteroidController)
            {
                object asteroidType;
                objContext.TryGetValue("type.name", out asteroidType);
                name = objContext.Process((string)asteroidType);
				Context.Scratch["s0"] = name;
                name = Context.Scratch.Process("[/s.field_bookmark]");
            }
            else if (target is PlanetComplex)
                name = "[/s.object_complex]";
            else if (target is PlanetArtifact)
                name = "[/s.object_artifact]";
            else
                name = "[/s.object_empty]";

            name = Context.Root.Process(name);
            name = StringUtil.UnsanitiseString(name);
            name = Singleton<ProfanityFilter>.Inst.ReplaceProfaneBookmarkCharacters(name, " ");

            // Bookmark key (loc) should use user coords
            Vector2 pos = ToUserCoords(target.Pos);
            keyloc = StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append(pos.x).Append(',').Append(pos.y).ToString();
            // A duplicate key only shows an error dialog, and no bookmark is sent.
            if (BookmarkExists(keyloc))
            {
                SpawnDuplicateBookmarkErrorDialog(keyloc);
                return;
            }
			Singleton<global::Game.Entity.RootView>.Inst.BaseComms.Bookmark(name, MapId, posX, posY, keyloc);
        }

        /// <summary>
        /// Same conversion as ToUserCoords but reads the planet bounds directly, without the
        /// sector-controller check.
        /// </summary>
        public override Vector2 ToChatClientCoords(float x, float y)
        {
            Rect bounds = GetPlanetController.Bounds;
            return MetaUtils.PlanetToUserCoord(new Vector2(x, y), bounds.width, bounds.height);
        }
        #endregion
	}
}
