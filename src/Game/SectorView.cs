/*
 * Drives a scrolling sector map on top of MetaView. Init loads realtime parameters and sets up the
 * scroll camera, InitGfx moves one viewport onto the background-planet render action, and
 * InitPostGfx builds the HUDs, the background and a directional light. Each OnUpdate refreshes the
 * star meshes and sets orbit ring alphas from the zoom. UpdateCameraBackground tilts the
 * background cameras around the point under the game camera by angles that depend on the zoom.
 * ToDisplayPos and FromDisplayPos map positions through those tilted cameras, and bookmarks are
 * built according to the kind of entity targeted.
 */
using UnityEngine;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;
using System.Collections.Generic;

using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Data;

using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Descriptor;

using Game.Controllers.Meta.Sector;
using Game.Controllers;
using Game.Controllers.Meta;

using Game.Visual;
using Game.Entity.Meta;
using Game.Utils;
using Game.Entity;

namespace Game
{
	public class SectorView : MetaView
	{
		private static Logger log = Log.GetLoggerForClass(typeof(PlanetView));

		// destination ids with a meaning of their own: JoinError, a warp gate leads nowhere (-1, as SectorWarpGateController sets it)
		public enum SpecialPlanet { JoinError = -1 }

		/// <summary>
		/// Created in Init and disposed in DoneGfx; CommonViewParams and OrbitParams read its Data,
		/// so both need Init to have run first.
		/// </summary>
		private RealtimeParameters<SectorViewParams> mSectorViewParams = null;
				
		private GameObject mMainDirectionalLight = null;
				
		/// <summary>
		/// Static, so every instance shares it: one colour per fade curve, white, with the alpha
		/// set each update from the zoom; the array is rebuilt only when the number of curves
		/// changes.
		/// </summary>
		public static Color[] RingFades = null;
		
		/// <summary>
		/// Negative cache for GetHomePlanet: after a failed search, later calls return null without
		/// searching again until ScrollToHomePlanet clears the flag.
		/// </summary>
		private bool mHomePlanetNotFound = false;
		private MetaObject mHomePlanet = null;

		/// <summary>
		/// The z = 0 plane that game positions lie on; FromDisplayPos raycasts onto it.
		/// </summary>
		private Plane mGamePlane = new Plane (new Vector3 (0, 0, 1), 0);

		public override CommonViewParams CommonViewParams ()
		{
			return mSectorViewParams.Data;
		}
		
		public SectorViewParams.OrbitsParams OrbitParams ()
		{
			return mSectorViewParams.Data.Orbits;
		}
		
		/// <summary>
		/// Stays -1 until LoadBackground sets it from GetSectorIndex.
		/// </summary>
		protected int mSectorIndex = -1;
		public int SectorIndex { get { return mSectorIndex; } }
		
		public SectorView (MetaConnectionHandle handle, MetaInitParams initParams) : base (handle, initParams)
		{		
		}
		
		/// <summary>
		/// Dispose releases the graphics through DoneGfx before the base teardown runs.
		/// </summary>
		public override void DestroySelf ()
		{
			Dispose ();
			base.DestroySelf ();
		}

        public override void Dispose()
		{
            DoneGfx();

            base.Dispose();
		}    
		
		public override void Clear ()
		{
		}
		
		/// <summary>
		/// Null when the controller is not a SectorController; only FromUserCoords tests for null,
		/// so every other caller needs a sector controller to be set.
		/// </summary>
		public SectorController GetSectorController {
			get { return mController as SectorController; }
		}
		
		public override void Init (Descriptor.ViewDescr d, GameController controller)
		{
            // Created before base.Init and before the camera setup below reads its GameCamera
            // data.
            mSectorViewParams = new RealtimeParameters<SectorViewParams>("GameAssets/SectorViewParamsPrefab");
			
			base.Init (d, controller);
			
			mScrollCamera = mGameCamera.gameObject.GetComponent<ScrollCamera>();
            mScrollCamera.Init(1f, -1, GetMetaController, 2500f, mDescriptor.ZoomLevelSettingsPath, true);
			
			CommonView.UpdateCameraParameters(mScrollCamera, mSectorViewParams.Data.GameCamera);
            InitialiseViewStartPoint();

            log.Info("Sector view init complete. Controller data loaded: ", GetMetaController.InitialDataLoaded);
            
            // If the controller finished loading before this view was initialised, the load
            // handler is run here directly.
            if (GetMetaController.InitialDataLoaded == true)
            {
                OnControllerDataLoaded();
            }
		}
		
		public override void InitGfx ()
		{
            base.InitGfx();

            // Replaces the base viewport for this layer with one on the background-planet render
            // action, so that action draws the layer.
            mGameRenderAction.RemoveViewport(mViewportSolarSystemNeg1);
            mViewportSolarSystemNeg1 = mBackgroundPlanetRenderAction.CreateViewport("solarsystem-1", (int)CommonView.CullingLayer.GfxBackgroundPlanet);

            if (Config.Inst.USE_SERVER == false)
            {
                // Offline only: loads a star entity, and OnObjLoaded places it at (200, 0) under
                // the root entity.
                EntityManager.Inst.Load("sector/star/star01/descriptor.txt", Call<Lib.Engine.Entity.Entity>.Make<float, float>(OnObjLoaded, 200, 0));
            }
        }
		
		public override void ReloadBackground ()
		{
			// Old backgrounds are disposed before LoadBackground builds new ones for the current
			// sector index.
			if (mBackgrounds != null) {
				mBackgrounds.Dispose ();
			}
			
			LoadBackground ();
		}
		
		public void LoadBackground ()
		{
			// The index is read again on every load and selects this sector's element from the
			// root view's background system.
			mSectorIndex = GetSectorIndex ();
            BackgroundSystemDescr.Element elem = RootView.Inst.BackgroundSystem.SectorBackgrounds[mSectorIndex];

            InitBackground(elem, false);
		}
		
		public override void InitPostGfx ()
		{
            base.InitPostGfx();
						
			CreateHuds ();

	        if (RootView.Inst.BackgroundSystem != null)
	        {
	            LoadBackground();
	        }
			
			Init3DEnvironment();			
		}
		
		void Init3DEnvironment()
		{
			// Plain directional light at its default orientation; DoneGfx destroys it.
			mMainDirectionalLight = new GameObject ();
			
			mMainDirectionalLight.name = "MainDirectionalLight";			
			
			Light c = mMainDirectionalLight.AddComponent<Light>();
			c.type = LightType.Directional;
		}
						
		protected override void RegisterToController()
		{
			base.RegisterToController();

			// Removed again in ClearControllerEvents so the handler does not stay attached to the
			// controller.
			GetSectorController.OnMetaSizeChanged += OnMetaSizeChanged;
		}
		
		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();

			GetSectorController.OnMetaSizeChanged -= OnMetaSizeChanged;
		}

		public void OnMetaSizeChanged(Rect bounds)
		{
		}
		
		public override void DoneGfx()
		{
			mSectorViewParams.Dispose();

            base.DoneGfx();
            
            Disposable.SafeDisposeGameObject(ref mMainDirectionalLight);
		}
		
		/// <summary>
		/// Returns the cached planet if there is one. Otherwise, unless an earlier search failed,
		/// it scans the sector's planet controllers for the root view's home planet id and caches
		/// the entity of the first match. If nothing matches, the failure is recorded. The result
		/// is null when no planet matches or when the matching entity is not a MetaObject.
		/// </summary>
		public MetaObject GetHomePlanet()
		{         
			if (mHomePlanet != null)
			{
				return mHomePlanet;
			}
			
			if (!mHomePlanetNotFound)
			{
				int homePlanetId = RootView.Inst.HomePlanet;
				
				foreach (var planetController in GetSectorController.FindAllObjectsOf<SectorPlanetController>())
				{
					if (planetController.PlanetId == homePlanetId)
					{
						mHomePlanet = GetEntityFromController(planetController) as MetaObject;
						break;
					}
				}
				
				if (mHomePlanet == null)
				{
					mHomePlanetNotFound = true;
				}
				else
				{
					return mHomePlanet;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Converts user coordinates to sector coordinates from the width and height of the sector
		/// bounds; with no sector controller it logs an error and returns the input unchanged.
		/// </summary>
		public override Vector2 FromUserCoords(Vector2 userCoord)
		{
			if (GetSectorController == null)
			{
				log.Error("Unable to convert user coordinate as sector controller has not been initialised.");
				return userCoord;
			}

            return MetaUtils.UserToSectorCoord(userCoord, GetSectorController.Bounds.width, GetSectorController.Bounds.height);
		}
		
		protected override float GetCameraMovementForHud()
		{
			// Folds the camera position into one number; for example, a camera at (300, 200) gives
			// 500.
			return mGameCamera.transform.position.x + mGameCamera.transform.position.y;
		}
		
		/// <summary>
		/// Places the mesh at the controller's position and updates the ring for stars. It then
		/// spins the root about z, and for planets it updates the light direction once per second.
		/// </summary>
		public override void UpdatePlanetMesh(PlanetMesh mesh, MetaObjectController controller)
		{
			mesh.InitTransform(controller.Pos);

			if (controller is SectorStarController)
			{
				PlanetMesh.UpdatePlanetRing(mBackgroundPlanetCamera, mesh, 0, 1, 1, true);
			}

			if(mesh.Root != null)
			{
				// AngleAxis takes degrees: at 10 game seconds and a speed of 3, the root is turned
				// 30 degrees about z.
				mesh.Root.transform.localRotation = Quaternion.AngleAxis(TimeManager.GetGameTimeSeconds() * mesh.PlanetParams.SectorRotationSpeed, Vector3.forward);
			}
			
			if ((controller is SectorPlanetController) && TimeManager.TimeOneSecondPassed)
			{
				Vector2 orbitPoint = Vector2.zero;
				
				if (controller is SectorPlanetController)
				{
					// Vector from the planet to its orbit point; for example, an orbit point of
					// (0, 0) and a planet at (100, 50) give (-100, -50).
					orbitPoint = ((SectorPlanetController)controller).OrbitPoint - controller.Pos;
				}
				
				mesh.SetLightParameters(new Vector3(orbitPoint.x, orbitPoint.y, 0));
			}
		}
		
		private void UpdateSolarSystem()
		{
			// Every star controller refreshes its planet mesh parameters on each update.
			IEnumerable<SectorStarController> sectorStars =
				GetSectorController.FindAllObjectsOf<SectorStarController>();
			
			foreach (SectorStarController sectorStar in sectorStars)
			{
				sectorStar.UpdatePlanetMeshParameters();
			}
		}

		public override void UpdateCameraBackground(float dt)
		{
			base.UpdateCameraBackground(dt);

			// Both cameras orbit s, the point on the game plane under the game camera. The offset
			// from s to a height between -1000 and -5000, chosen by zoom, is rotated about x by an
			// eased angle, and the camera looks back at s. With zoom 0.5, t.z is -3000 and
			// SmoothStep gives 0.5, so the default angles of 55 and 0 tilt the planet camera by
			// 27.5 degrees.
			SectorViewParams.SectorCamera3DParam c3dp = mSectorViewParams.Data.Camera3D;
					
			float d = ScrollCamera.GetZoom();
			
			Vector3 s = mGameCamera.transform.position;
			s.z = 0;
			
			Vector3 t = mGameCamera.transform.position;
			t.z = Mathf.Lerp(-1000.0f, -5000.0f, d);			
			
			Vector3 dtVector = t - s;
			
			// Clamp01 and Lerp hold the zoom to the range 0..1, so values outside that range act
			// as the nearest end.
			float f = Mathf.Clamp01(d * 1);
			f = Mathf.SmoothStep(0.0f, 1.0f, f);
			
			float angle = Mathf.Lerp(c3dp.AngleZoomIn, c3dp.AngleZoomOut, f);
				
			Quaternion rot = Quaternion.AngleAxis(angle, Vector3.right);
			
			Vector3 add = rot * dtVector;
			t = s + add;
			
			mBackgroundPlanetCamera.transform.position = t;
			mBackgroundPlanetCamera.transform.LookAt(s, Vector3.up);
							
			// Same offset, but rotated by the backdrop's own angle pair for the background camera.
			angle = Mathf.Lerp(c3dp.BackgroundAngleZoomIn, c3dp.BackgroundAngleZoomOut, f);			
			
			rot = Quaternion.AngleAxis(angle, Vector3.right);		
			
			add = rot * dtVector;
			t = s + add;
			
			mBackgroundCamera.transform.position = t;
			mBackgroundCamera.transform.LookAt(s, Vector3.up);
			mBackgroundCamera.farClipPlane = 100000.0f;
		}

		/// <summary>
		/// Projects a game-plane point through the tilted background-planet camera to the screen.
		/// It divides out the backdrop size through the inverse multiplier, then reads the point
		/// back through the game camera, so display positions match the tilted view.
		/// </summary>
		public override void ToDisplayPos(float x, float y, out float displayX, out float displayY)
		{
			Vector3 pos = new Vector3(x,y,0);

			Vector3 screenPos = mBackgroundPlanetCamera.WorldToScreenPoint(pos);

			// apply backdrop scale
			screenPos *= mBackdropSizeMultiplierInv;
					
			Vector3 worldPos = mGameCamera.ScreenToWorldPoint(screenPos);

			displayX = worldPos.x;
			displayY = worldPos.y;
		}

		/// <summary>
		/// Reverse path: scales the screen point by the backdrop multiplier, casts a ray from the
		/// background-planet camera and takes the point where it meets the z = 0 plane.
		/// </summary>
		public override void FromDisplayPos(float x, float y, float screenX, float screenY, out float gameX, out float gameY)
		{
			Vector3 screenPos = new Vector3(screenX, screenY, 0);
			screenPos *= mBackdropSizeMultiplier;
				
			Ray ray = mBackgroundPlanetCamera.ScreenPointToRay(screenPos);
			float distance;
			// For a ray parallel to the plane, Plane.Raycast sets distance to 0, so the point
			// returned is the ray origin.
			mGamePlane.Raycast(ray, out distance);
			Vector3 pos = ray.GetPoint(distance);
						
			gameX = pos.x;
			gameY = pos.y;
		}
		
		/// <summary>
		/// Keeps one RingFades entry per fade curve, each with an alpha equal to its curve
		/// evaluated at the current zoom; when there are no curves the array is left as it was.
		/// </summary>
		private void UpdateOrbitsFade()
		{
			var orbitParams = mSectorViewParams.Data.Orbits;
			
			if (orbitParams.FadeCurves != null && orbitParams.FadeCurves.Count > 0)
			{
				if (RingFades == null || RingFades.Length != orbitParams.FadeCurves.Count)
				{
					RingFades = new Color[orbitParams.FadeCurves.Count];
					
					for (int i = 0; i < RingFades.Length; ++i)
					{
						RingFades[i] = Color.white;
					}
				}
				
				float zoom = mScrollCamera.GetZoom();
				
				int f = orbitParams.FadeCurves.Count;
				
				for (int i = 0; i < f; ++i)
				{
					RingFades[i].a = orbitParams.FadeCurves[i].Curve.Evaluate(zoom);
				}
			}
		}
		
		public override bool OnUpdate (float dt)
		{
			base.OnUpdate (dt);
					
			UpdateSolarSystem ();

			UpdateOrbitsFade();			
			
			return false;
		}

		/// <summary>
		/// Parents the entity under the root and initialises it; its position is assigned only
		/// after Init.
		/// </summary>
		private void OnObjLoaded(Lib.Engine.Entity.Entity e, float x, float y)
		{
			mRootEntity.AddChild(e);

			e.Init();

			e.Pos = new Vector2(x, y);
		}

		private void OnContainerLoaded(Descr d, float x, float y)
		{
			GfxDisplay c = d.CreateDisplay(null, false);
			c.InitDisplay ();
			c.SetPosition (x, y);
		}

		/// <summary>
		/// Clears the not-found flag first so the search runs again and can find a planet that
		/// appeared later.
		/// </summary>
		public void ScrollToHomePlanet(float time = 0.0f)
		{
			mHomePlanetNotFound = false;
			MetaObject homePlanet = GetHomePlanet();
			if (homePlanet != null)
			{				
				ScrollToMetaObject(homePlanet, time);
			}
		}

		/// <summary>
		/// Only a planet or warp gate found at the location can be bookmarked; if nothing is found
		/// the result is false.
		/// </summary>
		public bool IsBookmarkableAt(Vector2 location)
		{
			Lib.Engine.Entity.Entity entity = RootEntity.FindAt(location.x, location.y);

			if (entity == null)
			{
				return false;
			}

			return entity is MetaPlanet || entity is WarpGate;
		}
		
		/// <summary>
		/// Picks a description by entity kind, resolves it through the root context and replaces
		/// profane characters with spaces. The key is the map id plus user coordinates; if that key
		/// already exists, a duplicate dialog is shown instead of sending.
		/// </summary>
		public override void BookmarkObject(Lib.Engine.Entity.Entity target)
		{
			string descr = string.Empty;
			
			int posX = 0;
			int posY = 0;
			string objectId = string.Empty;
			
			// The position sent is the rounded sector position, while the key below uses user
			// coordinates.
			posX = Mathf.RoundToInt (target.Pos.x);
			posY = Mathf.RoundToInt (target.Pos.y);

			if (target is MetaPlanet)
			{
				descr = "[/s.object_empty]";
			}
			else if (target is MetaFleet)
			{
				descr = "[/s.object_empty]";
			}
			else if (target is WarpGate)
			{
				WarpGate warpgate = target as WarpGate;
				MetaObjectController controller = warpgate.GetMetaObjectController;
				string destId = (controller as SectorWarpGateController).DestId.ToString();

				// A destination of -1, the JoinError value, gets the locked text; any other id is
				// put in scratch slot s0 for the bookmark text.
				if (destId == "-1")
				{
					descr = "[/s.object_locked_wormhole]";
				}
				else
				{
					Context.Scratch ["s0"] = destId;

					descr = Context.Scratch.Process ("[/s.wormhole_bookmark]");
				}
			}
			else
			{
				descr = "Entity " + target.Id;
			}

			descr = Context.Root.Process(descr);
			descr = ProfanityFilter.Inst.ReplaceProfaneBookmarkCharacters(descr.UnsanitiseString(), " ");
			
			Vector2 displayLoc = ToUserCoords(target.Pos);
			
			// For example, map id 7 at user coordinates (12, 40) gives the key "7,12,40".
			objectId = StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append(displayLoc.x).Append(',').Append(displayLoc.y).ToString();
			
			if (BookmarkExists(objectId))
			{
				SpawnDuplicateBookmarkErrorDialog(objectId);
			}
			else
			{
				RootView.Inst.BaseComms.Bookmark (descr, MapId, posX, posY, objectId);
			}
		}
		
		public override Vector2 ToChatClientCoords(float x, float y)
		{
			Rect bounds = GetSectorController.Bounds;
			
			// Clamps into the sector bounds before converting; for example, x = -5 in a 1000-wide
			// sector becomes 0.
			return MetaUtils.SectorToUserCoord(new Vector2(Mathf.Clamp(x, 0, bounds.width), Mathf.Clamp(y, 0, bounds.height)), bounds.width, bounds.height);			
		}
		
		public override Vector2 ToUserCoords(Vector2 userCoord)
		{
			Rect bounds = GetSectorController.Bounds;
			
			// Converts to user coordinates from the sector bounds' width and height.
			return MetaUtils.SectorToUserCoord(userCoord, bounds.width, bounds.height);
		}
	}
}
