/*
 * Presents one map of the game (a sector or a planet) as a view that builds its layers, viewports
 * and entities and turns player input into fleet commands and dialogs. Init builds layers and
 * graphics, attaches to a MetaController, subscribes to its events and creates entities for
 * objects and bookmarks that already exist. Entity creation is asynchronous: descriptors load
 * through EntityManager, and OnMetaInstanceLoaded sorts the results into containers. After that,
 * OnUpdate positions the camera once the controller data has arrived, pools depth lines, fades
 * fleet text and disposes finished effects. Context menu clicks, empty-space clicks and
 * action-node events all act on FleetManager's selected fleet, either through SectorComms when it
 * is deployed or through FleetManager's launch calls when it is not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Vector2 = UnityEngine.Vector2;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.GameData;

using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Controllers.Meta.Sector;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;

using Game.Descriptor;
using Game.Entity;
using Game.Entity.Meta;
using Game.Entity.Meta.MetaUI;
using Game.UIControllers.ContextMenu;
using Game.UIControllers;
using Game.Utils;
using Game.Visual;

namespace Game
{
	/// <summary>
	/// Shared base for the sector and planet map views; subclasses such as PlanetView override the
	/// coordinate conversions and some callbacks, and a few branches here test `this is
	/// PlanetView`.
	/// </summary>
	public class MetaView : CommonView
	{
		#region Concrete Fields

        static private Logger log = Log.GetLoggerForClass(typeof(MetaView));

		#region Game Viewports

		/// <summary>
		/// Viewports are created by name and culling layer in InitGfx and are not used again in
		/// this class; other code finds them by name (the depth line shape is placed in
		/// "fleetfx+1add" that way).
		/// </summary>
		protected GfxViewport mViewportSolarSystemNeg1;
		protected GfxViewport mViewportSolarSystem;
		protected GfxViewport mViewportSolarSystemPlus1;
		protected GfxViewport mViewportSolarSystemAdd;

		protected GfxViewport mViewportFleet;

		protected GfxViewport mViewportFleetFxNeg1;
		protected GfxViewport mViewportFleetFx;
		protected GfxViewport mViewportFleetFxPos1;
		protected GfxViewport mViewportFleetFxPos1Add;

		protected GfxViewport mViewportFX0;

		protected GfxViewport mViewportBackgroundTop;
		protected GfxViewport mViewportBackground3d;
		protected GfxViewport mViewportBase;

        protected GfxViewport mGlowMeshViewport;

        protected GfxViewport mPlanetViewport;

		protected GfxViewport mViewportFXFlareAdd;

		protected GfxViewport mViewportFXSB5lerp;
		protected GfxViewport mViewportFXSB5add;
		protected GfxViewport mViewportFXST5lerp;
		protected GfxViewport mViewportFXST5add;

		#endregion

		#region Entity containers
		
		/// <summary>
		/// Owned by this view: created in Init, emptied and unlinked in Clear, and disposed in
		/// Dispose.
		/// </summary>
		protected Layer mBaseEntityLayer = null;

		/// <summary>
		/// Child containers of mBaseEntityLayer; OnMetaInstanceLoaded sends fleets, bookmarks and
		/// every other object to one container each.
		/// </summary>
		protected Lib.Engine.Entity.Entity mBookmarkEntityContainer = null;
		protected Lib.Engine.Entity.Entity mFleetEntityContainer = null;
		protected Lib.Engine.Entity.Entity mMetaObjectEntityContainer = null;

		protected Layer mResourceEntityLayer = null;

		protected Layer mBookmarkEntityLayer = null;

		#endregion

		#region Rendering References

		/// <summary>
		/// Depth line pool. The template comes from an asynchronous load, so it stays null until
		/// OnDepthLineShapeLoaded runs, and RenderDepthLine does nothing until then. A shape sits
		/// in one list at a time: Used while drawn this update, Free while hidden and waiting for
		/// reuse.
		/// </summary>
		protected GfxShape mDepthLineShapeTemplate = null;
		protected List<GfxShape> mDepthLineShapesUsed = new List<GfxShape>();
		protected List<GfxShape> mDepthLineShapesFree = new List<GfxShape>();

		#endregion

		#region View Params
		/// <summary>
		/// Set to true once the camera start point has been resolved. While it is false and the
		/// controller data has loaded, OnUpdate calls InitialiseViewStartPoint again on every
		/// update.
		/// </summary>
		public Boolean MetaInitParamsProcessed = false;

		protected MetaInitParams		mInitParams;
		/// <summary>
		/// Set by UpdateController when a planet that is not the home planet has no fleet on it;
		/// the start point then counts as handled and no camera target is chosen here.
		/// </summary>
		public Boolean					RandomViewPosition = false;

		/// <summary>
		/// When set, InitialiseViewStartPoint scrolls straight to this object, unless a followed
		/// fleet takes priority.
		/// </summary>
		public MetaObject				SelectedViewTarget = null;

		#endregion
		
		#region Controller References

		protected BaseController mBaseController = null;

        private MetaConnectionHandle mConnectionHandle = null;

		#endregion
		
		#region Map Data
		
		#endregion

		#region Game Effects
		
		private List<MetaEffect>		mEffects = new List<MetaEffect>();
		private List<MetaEffect> 		mEffectsToBeRemoved = new List<MetaEffect>();
		
		#endregion
		
		#region Other
		
		/// <summary>
		/// Loaded asynchronously in Init and null until OnShipActionNodeLoaded runs, which is why
		/// every action-node method checks for null first.
		/// </summary>
		private MetaActionNode			mShipActionNode = null;

		/// <summary>
		/// Also filled asynchronously, by OnMultiSelectMenuLoaded after the dialog queued in Init
		/// loads.
		/// </summary>
		private MultiObjectSelectController mMultiObjectSelectMenu = null;
		
		#endregion

		#region UI Params

		/// <summary>
		/// Zoom thresholds for UpdateFleetFade: below the start, fleet text is fully opaque;
		/// between start and end it fades; at or above the end it is hidden.
		/// </summary>
		protected float mFleetFadeStart = 0.5f;
		protected float mFleetFadeEnd = 0.8f;

		/// <summary>
		/// UpdateFleetFade rewrites the alpha of the fleet and asteroid text colors on every
		/// update, so alpha values set in these initialisers do not last; the base text colors are
		/// left as they are.
		/// </summary>
		public UnityEngine.Color32 FleetTextColor = Lib.Core.Math.Color32Utils.White;
		public UnityEngine.Color32 FleetTextColorAllied = new Color32(100, 191, 255, 255);
		public UnityEngine.Color32 FleetTextColorPlayer = new Color32(255, 230, 119, 255);
        public UnityEngine.Color32 BaseTextColor = Lib.Core.Math.Color32Utils.White;
		public UnityEngine.Color32 BaseTextColorAllied = new Color32(100, 191, 255, 255);
		public UnityEngine.Color32 BaseTextColorPlayer = new Color32(255, 230, 119, 255);
		public UnityEngine.Color32 AsteroidLevelTextColor = Lib.Core.Math.Color32Utils.White;

		public Boolean FleetTextVisible = true;

		public UnityEngine.Color DepthLineColor = UnityEngine.Color.red;

		/// <summary>
		/// World-space distances worked out by UpdateDepthLines from HUD fractions and the current
		/// camera size.
		/// </summary>
		public float DepthLineFadeStartDistance;
		public float DepthLineFadeEndDistance;

		#endregion
		#endregion // Concrete Fields

		#region Constructor(s)

		/// <summary>
		/// Only stores its arguments; layers, graphics and controller hookup all happen in Init.
		/// </summary>
		public MetaView(MetaConnectionHandle connectionHandle, MetaInitParams initParams)
		{
			mInitParams = initParams;
			mConnectionHandle = connectionHandle;
		}

		#endregion // Constructor(s)

		#region Abstract Methods

        /// <summary>
        /// Returns the stored parameters, which UpdateController and InitialiseViewStartPoint
        /// change in place while the view starts up.
        /// </summary>
        public MetaInitParams InitParams
        {
            get { return mInitParams; }
        }

        /// <summary>
        /// Both casts give null if the stored controller is of another type, and
        /// RegisterToController and ClearControllerEvents check for that null.
        /// </summary>
        public MetaController GetMetaController
        {
            get { return (mController as MetaController); }
        }

        public BaseController GetBaseController
        {
            get { return (mBaseController as BaseController); }
        }

		/// <summary>
		/// Reads through the meta controller, so it works only after Init has attached one.
		/// </summary>
		public int MapId
		{
			get { return GetMetaController.MapId; }
		}

        /// <summary>
        /// The check is inclusive at both ends and measured from the origin: with a bounds width of
        /// 1000, x = 0 and x = 1000 are inside, while x = -0.1 and x = 1000.5 are outside. The same
        /// applies to y and height.
        /// </summary>
        public Boolean IsInBounds(Vector2 pos)
        {
            if (pos.x < 0 || pos.x > GetMetaController.Bounds.width)
            {
                return false;
            }
            if (pos.y < 0 || pos.y > GetMetaController.Bounds.height)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Records this map and the current camera game position so that coming back to this view
        /// opens the same map at the same spot; it always reports success.
        /// </summary>
        public override bool GetReturnToViewInitParams(out object initParams)
        {
            initParams = new MetaInitParams
            {
                MapId = MapId,
                ViewPosition = ScrollCamera.CurrentGamePos,
            };
            return true;
        }

		public override void DestroySelf()
		{
			base.DestroySelf();
		}

		/// <summary>
		/// Teardown runs in this order: the action node's event handlers are removed before its
		/// GameObject is disposed, and the camera stops following anything, so no callback reaches
		/// this view after it is gone. Effect lists are disposed item by item and then set to null;
		/// base.Dispose runs last.
		/// </summary>
		public override void Dispose()
		{
			mLoadingVisuals.Clear();

            Disposable.SafeDispose(ref mConnectionHandle);

			Disposable.SafeDispose(ref mBaseEntityLayer);
			Disposable.SafeDispose(ref mResourceEntityLayer);
			Disposable.SafeDispose(ref mBookmarkEntityLayer);

            if (mMultiObjectSelectMenu != null)
            {
                Disposable.SafeDisposeGameObject(ref mMultiObjectSelectMenu);
            }
			
			// Clears the follow target so the camera keeps no reference to an entity owned by this
			// view.
			if (mScrollCamera != null)
				mScrollCamera.FollowTarget = null;

			if (mShipActionNode != null)
			{
				mShipActionNode.OnMove -= OnActionNodeMove;
    			mShipActionNode.OnTarget -= OnActionNodeTarget;
    			
				Disposable.SafeDisposeGameObject(ref mShipActionNode);
    		}

			ClearControllerEvents();

			if (mEffects != null)
			{
				// Walks the list by index up to the count taken at the start, disposing each
				// effect, including any still playing.
				for (int i = mEffects.Count, n = 0; n < i; n++)
				{
					mEffects[n].Dispose();
				}
				mEffects = null;
			}

			if (mEffectsToBeRemoved != null)
			{
				for (int i = mEffectsToBeRemoved.Count, n = 0; n < i; n++)
				{
					mEffectsToBeRemoved[n].Dispose();
				}
				mEffectsToBeRemoved = null;
			}

			base.Dispose();
		}

		/// <summary>
		/// Order matters here. The layers must exist before InitGfx, because InitGfx gives them
		/// render actions. Controller events are registered before the scan of existing objects, so
		/// objects created after registration arrive as events and objects created before are
		/// picked up by the scan.
		/// </summary>
		public override void Init(ViewDescr d, GameController controller)
		{
			DebugUtils.Assert(controller is MetaController);

			// Read before base.Init, so that GetBaseController already works when
			// RegisterToController runs further down.
			mBaseController = Singleton<RootView>.Inst.BaseControl as BaseController;


			base.Init(d, controller);

			#region Layers

			mBaseEntityLayer = new Layer("BaseEntityLayer");
			mBaseEntityLayer.Init();

			mResourceEntityLayer = new Layer("ResourceEntityLayer");
			mResourceEntityLayer.Init();

			mBookmarkEntityLayer = new Layer("BookmarkEntityLayer");
			mBookmarkEntityLayer.Init();

			// All three layers hang off the root entity; the three containers below are children
			// of the base layer only.
			mRootEntity.AddChild(mBaseEntityLayer);
			mRootEntity.AddChild(mResourceEntityLayer);
			mRootEntity.AddChild(mBookmarkEntityLayer);

			mBookmarkEntityContainer = new Lib.Engine.Entity.Entity();
			mBaseEntityLayer.AddChild(mBookmarkEntityContainer);

			mFleetEntityContainer = new Lib.Engine.Entity.Entity();
			mBaseEntityLayer.AddChild(mFleetEntityContainer);

			mMetaObjectEntityContainer = new Lib.Engine.Entity.Entity();
			mBaseEntityLayer.AddChild(mMetaObjectEntityContainer);

			#endregion


            InitGfx();

            InitPostGfx();


			// If we already had a controller attached to this view clear out references to its events
			if (mController != null)
			{
				Clear();
				ClearControllerEvents();

				mController = null;
			}

			mController = controller;
			RegisterToController();
			
			// Check if any objects already exist, since
			// we will not be getting any events for them
			UpdateController();
            List<ObjectController> allObjects = GetMetaController.AllObjects;
			for (int i = allObjects.Count, n = 0; n < i; n++)
			{
                ObjectController obj = allObjects[n];
				// Only MetaObjectController instances get entities; other controller types in
				// AllObjects are skipped.
				if (obj is MetaObjectController)
				{
					OnNewControllerObject(obj as MetaObjectController);
				}
			}
			
			// Check if any bookmarks already exist.
			// We should only send the bookmarks associated with
			// the current map. Any others should be ignored.
			int mapId = GetMetaController.MapId;
			// Passes every bookmark the base controller holds; OnNewBookmarkController drops those
			// whose MapId is not this map.
			foreach (BookmarkController bookmark in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BookmarkController>())
			{
				OnNewBookmarkController(bookmark);
			}

			// The battle log is shown once and then the field is set to null, so running Init
			// again with the same parameters does not show it a second time.
			if (mInitParams.ShowBattleLog != null)
            {
				Singleton<RootView>.Inst.LoadBattleLog(mInitParams.ShowBattleLog, mInitParams.BattleId);
                mInitParams.ShowBattleLog = null;
			}

			// Publishes the map type and id into the root context, for the meta context menu to
			// read.
			if (MetaUtils.IsSectorMap(mapId))
			{
				Context.Root[MetaController.CONTEXT_META_CONTEXT_MENU_MAPTYPE] = "sector";
			}
			else
			{
				Context.Root[MetaController.CONTEXT_META_CONTEXT_MENU_MAPTYPE] = "planet";
			}
			Context.Root[MetaController.CONTEXT_META_CONTEXT_MENU_MAPID] = mapId;

            Singleton<FleetManager>.Inst.UpdateFleetLocationContext();

            // Both UI pieces load asynchronously; the fields they fill stay null until the
            // matching callbacks below run.
            Singleton<DataManager>.Inst.Load("UIAssets/Prefabs/UI/MetaHUD/MetaActionNode.prefab", OnShipActionNodeLoaded);

            Singleton<UIManager>.Inst.QueueDialog("MultiObjectSelect", "UIAssets/Prefabs/UI/MultiObjectSelectMenu/MultiSelectMenu.prefab", Call<GameObject>.Make(OnMultiSelectMenuLoaded), RootView.LAYER_SCENE, 10);
        }

        /// <summary>
        /// Creates the action node dialog, hides it and subscribes to its move and target events,
        /// which Dispose removes again. If a deployed fleet is already selected and its entity
        /// exists, the node and that fleet are linked in both directions straight away.
        /// </summary>
        private void OnShipActionNodeLoaded(object obj)
        {
            mShipActionNode = NGUIHelper.AddDialog(obj).GetComponent<MetaActionNode>();
            mShipActionNode.Visible = false;
            mShipActionNode.OnMove += OnActionNodeMove;
            mShipActionNode.OnTarget += OnActionNodeTarget;

            if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null && Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
            {
                MetaFleet newOwner = GetEntityFromController(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet) as MetaFleet;
                if (newOwner != null)
                {
                    mShipActionNode.OwnerEntity = newOwner;
                    newOwner.ActionNode = mShipActionNode;
                }
            }
        }

        /// <summary>
        /// Looks the dialog up again by the "MultiObjectSelect" tag given when it was queued in
        /// Init, then initialises and hides it.
        /// </summary>
        private void OnMultiSelectMenuLoaded(object obj)
        {
            DebugUtils.Assert(obj != null);

            DialogPackage dialogPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag("MultiObjectSelect");
            mMultiObjectSelectMenu = dialogPackage.Dialog as MultiObjectSelectController;
            mMultiObjectSelectMenu.Init();
            mMultiObjectSelectMenu.HideMenu();
        }

        /// <summary>
        /// Called from OnUpdate while MetaInitParamsProcessed is false; the branches are tried in
        /// order of priority. A followed fleet counts as done without moving the camera. An
        /// explicit view target is scrolled to with time 0. A fleet id or previous destination
        /// leaves the flag false, so this runs again next update. A non-zero position is only used
        /// once the controller has its data and bounds. If no branch matches, the flag also stays
        /// false and the checks repeat.
        /// </summary>
        protected void InitialiseViewStartPoint()
        {
            log.Info("Init Meta View: ", String.Concat(new object[] { mInitParams.MapId, ",", mInitParams.ViewPreviousDestination, ",", mInitParams.ViewPosition, ",", mInitParams.ViewFleetId }));

            ProxyFleet currentFollowFleet = Singleton<FleetManager>.Inst.HasFollowFleet();

            if (currentFollowFleet != null)
            {
                MetaInitParamsProcessed = true;
            }
            else if (SelectedViewTarget != null && ScrollCamera != null)
            {
                MetaInitParamsProcessed = true;
                ScrollToMetaObject(SelectedViewTarget, 0);
            }
            else if (mInitParams.ViewFleetId != null || mInitParams.ViewPreviousDestination != -1)
            {
                MetaInitParamsProcessed = false;
            }
            else if (mInitParams.ViewPosition != Vector2.zero && mScrollCamera != null && GetMetaController != null && GetMetaController.InitialDataLoaded && GetMetaController.BoundsSet)
            {
                Vector2 position = mInitParams.ViewPosition;
                // Positions given in user coordinates go through the overridable FromUserCoords
                // first; in this class that is the identity.
                if (mInitParams.PosInUserCoords)
                {
                    position = FromUserCoords(mInitParams.ViewPosition);
                }
                mScrollCamera.JumpTo(position);
                MetaInitParamsProcessed = true;
            }
        }

        /// <summary>
        /// Each call makes a new material from the tint template, so each caller owns its own copy;
        /// _Cutoff is set to 0.
        /// </summary>
        private Material CreateSolarSystemMaterialTint()
        {
            Material mat = new Material(Singleton<Gfx>.Inst.GetMaterialTemplate("MaterialTemplates/TexturedColorSpriteTint"));
            DebugUtils.Assert(mat != null);

            mat.SetFloat("_Cutoff", 0);
            return mat;
        }


		/// <summary>
		/// Must run after the layers exist, because the three layers get their render action here.
		/// Viewports are made in the order listed, and only the main solar system viewport uses the
		/// quality setting's high refresh rate and the tinted material. The depth line template is
		/// requested last and arrives asynchronously.
		/// </summary>
		public override void InitGfx()
		{
			base.InitGfx();

			#region Rendering Actions

			mBaseEntityLayer.RenderAction = mGameRenderAction;
			mResourceEntityLayer.RenderAction = mGameRenderAction;
			mBookmarkEntityLayer.RenderAction = mGameRenderAction;

			#endregion


            GfxQualitySettings qualitySettings = Singleton<Gfx>.Inst.QualitySettings;
            #region Game Viewports

			mViewportBackgroundTop = CreateGameViewport(false, "bgtop",  CullingLayer.GfxFx, 1);
			mViewportBackground3d = CreateGameViewport(false, "bg3d", CullingLayer.GfxSolarSystem, 1);
			mViewportBase = CreateGameViewport(false, "base", CullingLayer.GfxBuilding, 1);
			mViewportFXSB5lerp = CreateGameViewport(false, "fxsb5lerp", CullingLayer.GfxFx, 1);
			mViewportFXSB5add = CreateGameViewport(false, "fxsb5add", CullingLayer.GfxFx, 1);
			mViewportSolarSystemNeg1 = CreateGameViewport(false, "solarsystem-1", CullingLayer.GfxSolarSystem, 1);
			mViewportSolarSystem = CreateGameViewport(false, "solarsystem", CullingLayer.GfxSolarSystem, qualitySettings.ViewportRefreshHigh, 0, 0,
                CreateSolarSystemMaterialTint());
			mViewportSolarSystemAdd = CreateGameViewport(false, "solarsystemadd", CullingLayer.GfxSolarSystem, 1);
			mViewportSolarSystemPlus1 = CreateGameViewport(false, "solarsystem+1", CullingLayer.GfxSolarSystem, 1);
			mViewportFXST5lerp = CreateGameViewport(false, "fxst5lerp", CullingLayer.GfxFx, 1);
			mViewportFXST5add = CreateGameViewport(false, "fxst5add", CullingLayer.GfxFx, 1);
			mViewportFleet = CreateGameViewport(false, "fleet", CullingLayer.GfxFleet, 1);
			mViewportFleetFxNeg1 = CreateGameViewport(false, "fleetfx-1", CullingLayer.GfxFx, 1);
			mViewportFleetFx = CreateGameViewport(false, "fleetfx", CullingLayer.GfxFx, 1);
			mViewportFleetFxPos1 = CreateGameViewport(false, "fleetfx+1", CullingLayer.GfxFx, 1);
			mViewportFleetFxPos1Add = CreateGameViewport(false, "fleetfx+1add", CullingLayer.GfxFx, 1);
			mViewportFX0 = CreateGameViewport(false, "fx0", CullingLayer.GfxFx, 1);

			mViewportFXFlareAdd = CreateGameViewport(false, "fxflareadd", CullingLayer.GfxFx, 1);

            #endregion

            Singleton<Gfx>.Inst.CreateShape("ui/shapes/depthline/descriptor.txt", "fleetfx+1add", Call<GfxShape>.Make(OnDepthLineShapeLoaded), 0);
		}

		/// <summary>
		/// Disposes the template and the pooled shapes in both lists before the base releases its
		/// own graphics.
		/// </summary>
		public override void DoneGfx()
		{
            Disposable.SafeDispose(ref mDepthLineShapeTemplate);

            Disposable.SafeDisposeAndClear(mDepthLineShapesFree);
            Disposable.SafeDisposeAndClear(mDepthLineShapesUsed);

			base.DoneGfx();
		}
		/// <summary>
		/// Also registered as the handler for the meta controller's OnClear and OnDisposed events.
		/// Each layer is emptied and unlinked from the root entity, and the subscriptions to both
		/// controllers are removed.
		/// </summary>
		public override void Clear()
		{
			mBaseEntityLayer.RemoveAllChildren();
            mBaseEntityLayer.Unlink();
			mResourceEntityLayer.RemoveAllChildren();
            mResourceEntityLayer.Unlink();
			mBookmarkEntityLayer.RemoveAllChildren();
            mBookmarkEntityLayer.Unlink();

			ClearControllerEvents();
		}

		/// <summary>
		/// The template is hidden; only its clones, made in RenderDepthLine, are ever shown.
		/// </summary>
		private void OnDepthLineShapeLoaded(GfxShape shape)
		{
			mDepthLineShapeTemplate = shape;
			mDepthLineShapeTemplate.Visible = false;
		}

		/// <summary>
		/// Turns the HUD's fade fractions into world distances using the visible width. For
		/// example, an orthographic size of 5 on a 1920x1080 render gives a ratio of 5 × 1920 /
		/// 1080 ≈ 8.89, so a FadeStart of 0.5 becomes about 4.44 units. If the HUD has no depth
		/// line settings, the previous values stay.
		/// </summary>
		protected void UpdateDepthLines()
		{
			CommonViewParams viewParams = CommonViewParams();
			if (viewParams.HUD != null && viewParams.HUD.DepthLines != null)
			{
				DepthLineColor = viewParams.HUD.DepthLines.LineColor;

				float renderWidthRatio = mGameCamera.orthographicSize * Singleton<Gfx>.Inst.RenderWidth / Singleton<Gfx>.Inst.RenderHeight;

				DepthLineFadeStartDistance = viewParams.HUD.DepthLines.FadeStart * renderWidthRatio;
				DepthLineFadeEndDistance = viewParams.HUD.DepthLines.FadeEnd * renderWidthRatio;
			}
		}

		/// <summary>
		/// Takes a shape from the end of the free list, or clones the template when that list is
		/// empty, and records it as used for this update. Because OnUpdate calls ReuseDepthLines
		/// every update, callers must request each line again every frame for it to stay visible.
		/// </summary>
		public void RenderDepthLine(float sx, float sy, float ex, float ey, UnityEngine.Color32 col)
		{
			if (mDepthLineShapeTemplate != null)
			{
				GfxShape shape = null;
				if (mDepthLineShapesFree.Count > 0)
				{
					shape = mDepthLineShapesFree[mDepthLineShapesFree.Count - 1];
					mDepthLineShapesFree.RemoveAt(mDepthLineShapesFree.Count - 1);
				}
				else
				{
					shape = mDepthLineShapeTemplate.Clone(null) as GfxShape;
				}

				mDepthLineShapesUsed.Add(shape);
				shape.SetLine(sx, sy, ex, ey);
				shape.Color = col;
				shape.Visible = true;
			}
		}

		/// <summary>
		/// Hides every shape drawn last time and moves all of them to the free list, so the number
		/// of clones only grows to the largest number of lines drawn in a single update.
		/// </summary>
		private void ReuseDepthLines()
		{
			for (int n = 0; n < mDepthLineShapesUsed.Count; n++)
			{
				GfxShape line = mDepthLineShapesUsed[n];
				line.Visible = false;
				mDepthLineShapesFree.Add(line);
			}
			mDepthLineShapesUsed.Clear();
		}

        /// <summary>
        /// Only acts when the init parameters name no fleet, no previous destination and a zero
        /// position. On the home planet the previous destination becomes 0. On another planet the
        /// fleet found on this map becomes the target; if the lookup returns an empty string, the
        /// start point is marked handled with RandomViewPosition set. On a view that is not a
        /// PlanetView, the home planet's id becomes the previous destination.
        /// </summary>
        protected virtual void UpdateController()
        {
            if (mInitParams.ViewFleetId == null && mInitParams.ViewPreviousDestination == -1 && mInitParams.ViewPosition == Vector2.zero)
            {
                if (this is PlanetView)
                {
                    if (MapId == Singleton<RootView>.Inst.HomePlanet)
                    {
                        mInitParams.ViewPreviousDestination = 0;
                    }
                    else
                    {
                        String fleetId = Singleton<FleetManager>.Inst.GetFleetOnMap(MapId);
                        if (fleetId != String.Empty)
                            mInitParams.ViewFleetId = fleetId;
                        else
                        {
                            MetaInitParamsProcessed = true;
                            RandomViewPosition = true;
                        }
                    }
                }
                else
                {
                    mInitParams.ViewPreviousDestination = Singleton<RootView>.Inst.HomePlanet;
                }
            }
        }

        // Event Registration

        protected virtual void RegisterToController()
		{
            BaseController baseController = GetBaseController as BaseController;
            if (baseController != null)
            {
                baseController.OnNewBookmark += OnNewBookmarkController;
            }
            MetaController metaController = GetMetaController;
			if (metaController == null)
            {
                return;
            }
            metaController.OnClear += Clear;
            metaController.OnDisposed += Clear;

            metaController.OnMetaViewReady += OnMetaConnectionReady;
			metaController.OnNewObject += OnNewControllerObject;
            metaController.OnWarpIn += CreateWarpInEffect;
            
            metaController.OnInitialDataLoaded += OnControllerDataLoaded;
		}

		/// <summary>
		/// Runs from Dispose, Clear and Init. Removing a handler that was never added has no effect
		/// on a C# event, so calling this more than once is harmless.
		/// </summary>
		protected virtual void ClearControllerEvents()
		{
            BaseController baseController = GetBaseController as BaseController;
            if (baseController != null)
            {
                baseController.OnNewBookmark -= OnNewBookmarkController;
            }
			MetaController metaController = GetMetaController;
			if (metaController == null)
            {
                return;
            }
			metaController.OnClear -= Clear;
			metaController.OnDisposed -= Clear;
            
            metaController.OnMetaViewReady -= OnMetaConnectionReady;
			metaController.OnNewObject -= OnNewControllerObject;
			metaController.OnWarpIn -= CreateWarpInEffect;
            
            metaController.OnInitialDataLoaded -= OnControllerDataLoaded;
		}

        // Controller Event Callbacks

		protected virtual void OnNewControllerObject(MetaObjectController obj)
		{
			DebugUtils.Assert(obj != null, "Attempt to create a null meta object");
			DebugUtils.Assert(!obj.IsDisposed, "Meta object has already been disposed");
			DebugUtils.Assert(obj.CurrentContext != null, "Meta object context is null: ", obj.FullContextStr);

            String descriptorPath = null;
            if (obj.Kind != "Hull")
            {
                descriptorPath = obj.CurrentContext["type.descriptor"] as String;
            }
            else
            {
                // If "type.metadescriptor" is missing, the concatenation gives "/descriptor.txt"
                // rather than null, so the null check below only catches the non-hull case.
                descriptorPath = (obj.CurrentContext["type.metadescriptor"] as String) + "/descriptor.txt";
            }
			
			if (descriptorPath == null)
			{
                log.Warn("Cannot find descriptor for: ", obj.Id, "(", obj.Kind, ")(", obj.ControllerTypeName, ")");
				return;
			}

			Boolean isStar = false;
			if (obj is SectorStarController)
			{
				isStar = true;
			}
            Boolean isPlanet = false;
			if (obj is SectorPlanetController)
			{
				isPlanet = true;
            }

			GlobalParams.PlanetParams planetParams = null;

			if (isPlanet || isStar)
			{
				String planetType = obj.CurrentContext["type.type"] as String;
				planetParams = Singleton<RootView>.Inst.GlobalParams.PlanetDatabase.FindPlanet(planetType);

				if (planetParams != null)
                {
                    String meshType = planetParams.MeshSmall;
                    if (!String.IsNullOrEmpty(meshType))
					{
						PlanetMesh planetMesh = new PlanetMesh();
						planetMesh.PlanetParams = planetParams;

						// The mesh is attached to the controller and added to mBackgroundPlanets
						// before loading starts; OnPlanetMeshCreated receives the controller back
						// as its extra argument.
						obj.Mesh = planetMesh;
						mBackgroundPlanets.Add(planetMesh);

						planetMesh.Load(meshType, String.Empty, OnPlanetMeshCreated, obj);
					}
				}
			}

			// Sector planets always use the unified planet descriptor, whatever their context
			// says; stars keep their own descriptor.
			if (isPlanet)
			{
				descriptorPath = "sector/planet/unified/descriptor.txt";
			}

            // The load carries the controller, the planet parameters (null for anything that is
            // not a star or planet) and, when there is a view data tracker, a child callback named
            // after the descriptor path, all handed to OnMetaInstanceLoaded.
            Singleton<EntityManager>.Inst.Load(descriptorPath, Call<Lib.Engine.Entity.Entity>.Make(OnMetaInstanceLoaded, obj, planetParams, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(descriptorPath)));
		}

		/// <summary>
		/// The mesh may arrive after the view or its controller has been disposed; in that case the
		/// mesh is disposed here and is not added to any viewport.
		/// </summary>
		void OnPlanetMeshCreated(PlanetMesh pm, MetaObjectController obj)
		{
			if (IsDisposed || obj.IsDisposed)
			{
				pm.Dispose();
				return;
			}

            if (pm.Root != null)
            {
                GfxViewport viewport = Singleton<Gfx>.Inst.GetViewport("backgroundPlanet");
                viewport.AddUnityMesh(pm.Root, true);

                // The planet's small size is passed as the z argument of InitTransform, while x
                // and y come from the controller's map position.
                float zPos = pm.PlanetParams.SizeSmall;
                pm.InitTransform(new Vector3(obj.Pos.x, obj.Pos.y, 0), zPos);
            }
		}

		public virtual void UpdatePlanetMesh(PlanetMesh mesh, MetaObjectController controller)
		{
		}

        /// <summary>
        /// Bookmarks for other maps are ignored. The rest load through the same
        /// OnMetaInstanceLoaded path as map objects, with null planet parameters.
        /// </summary>
        protected virtual void OnNewBookmarkController(BookmarkController controller)
        {
            if (controller.MapId != MapId) return;

            string descPath = (string)controller.CurrentContext["type.descriptor"];
            GlobalParams.PlanetParams planetParams = null;
            Singleton<EntityManager>.Inst.Load(descPath, Call<Lib.Engine.Entity.Entity>.Make(OnMetaInstanceLoaded, controller, planetParams, mViewDataLoaded == null ? null : mViewDataLoaded.CreateChildCall(descPath)));
        }

		/// <summary>
		/// The child callback is disposed first, before the disposed checks, so it is released on
		/// every path. The entity takes the controller's id and context string, and meta objects
		/// are bound to this view before their controller is set. It is sorted into a container by
		/// type and then initialised. Visual entities are also recorded so the loading screen can
		/// wait for them.
		/// </summary>
		protected virtual void OnMetaInstanceLoaded(Lib.Engine.Entity.Entity entity, ObjectController controller, GlobalParams.PlanetParams pp, MultiStageCallback callback)
		{
            Disposable.SafeDispose(ref callback);
			if (IsDisposed || controller.IsDisposed)
				return;
			
			entity.Id = controller.Id;

            if (entity is MetaCelestial)
            {
                (entity as MetaCelestial).PlanetParams = pp;
            }

			if (entity is MetaObject)
			{
                MetaObject target = entity as MetaObject;
                target.SetView(this);
				target.InitController(controller);
            }
			entity.ContextStr = controller.FullContextStr;
			
			// The fleet test looks at the controller and the bookmark test at the entity; anything
			// that matches neither goes to the general object container.
			if (controller is MetaFleetController)
			{
				mFleetEntityContainer.AddChild(entity);
			}
			else if (entity is MetaBookmark)
			{
				mBookmarkEntityContainer.AddChild(entity);
			}
			else
			{
				mMetaObjectEntityContainer.AddChild(entity);
			}

			entity.Init();

            // Visuals added here are checked by ClearLoadingScreenWhenVisualsLoaded until each has
            // a display or has been disposed.
            if (entity is Lib.Engine.Entity.Visual)
            {
                mLoadingVisuals.Add(entity as Lib.Engine.Entity.Visual);
            }
		}
        
        protected virtual void OnMetaConnectionReady(UnityEngine.Rect rect)
        {
        }


		/// <summary>
		/// If the followed fleet is on this map and its entity exists, the camera starts following
		/// it. The start point counts as handled whenever the followed fleet is on this map, even
		/// if no entity is found yet. The HUD location is always set to this map id.
		/// </summary>
		protected override void OnControllerDataLoaded()
		{
			base.OnControllerDataLoaded();

			ProxyFleet proxy = Singleton<FleetManager>.Inst.HasFollowFleet();

			if (proxy != null && proxy.MetaFleet != null && proxy.MetaFleet.MapId == MapId)
			{
				MetaFleet metaFleet = GetEntityFromController(proxy.MetaFleet) as MetaFleet;
				if (metaFleet != null)
				{
					metaFleet.FollowObject();
				}

				MetaInitParamsProcessed = true;
			}
			Singleton<RootView>.Inst.HudController.SetLocation(MapId.ToString());
		}
		
		/// <summary>
		/// The identity in this class; views whose user-facing coordinates differ from game
		/// coordinates override both conversions.
		/// </summary>
		public virtual Vector2 FromUserCoords(Vector2 userCoord)
		{
			return userCoord;
		}

		public virtual Vector2 ToUserCoords(Vector2 userCoord)
		{
            return userCoord;
		}

		#endregion

		#region Other Methods

        /// <summary>
        /// Loads a fixed asteroid descriptor and adds it to the base layer through
        /// OnInterfaceLoaded.
        /// </summary>
        public void LoadDialog()
        {
            Singleton<EntityManager>.Inst.Load("sector/asteroid/asteroid03/descriptor.txt", Call<Lib.Engine.Entity.Entity>.Make(OnInterfaceLoaded));
        }

		public void OnBackgroundRelease()
		{
		}
        
		/// <summary>
		/// A deployed selected fleet gets a MoveMeta request for its own map. Coordinates are
		/// truncated by the int cast (12.7 becomes 12 and -0.5 becomes 0). A selected fleet that is
		/// not deployed is launched and moved. Nothing happens when no fleet is selected.
		/// </summary>
		private void OnActionNodeMove(Vector2 targetPosition)
		{
			if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
			{
				if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
				{
                    Singleton<RootView>.Inst.SectorComms.MoveMeta(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, (int)targetPosition.x, (int)targetPosition.y, MapId.ToString());
				}
				else
				{
					Singleton<FleetManager>.Inst.LaunchAndMoveFleet(targetPosition);
				}
			}
		}
		
		/// <summary>
		/// Only controlled entities are handled. Bases refresh their leaderboard context first. The
		/// context menu is pointed at the target only if it is not already the target, and then its
		/// primary interaction runs. If that returns false, the node stops tracking and a Move to
		/// the target is issued instead.
		/// </summary>
		public void OnActionNodeTarget(Lib.Engine.Entity.Entity targetEntity)
		{
			if (targetEntity != null && targetEntity is ControlledEntity)
			{
				if (targetEntity is MetaBase)
                {
					(targetEntity as MetaBase).UpdateLeaderboardScoreContext();
				}
				if (!Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget((targetEntity as ControlledEntity).Controller))
				{
					Singleton<RootView>.Inst.SetContextMenuController((targetEntity as ControlledEntity).Controller);
				}
				if (!Singleton<RootView>.Inst.ContextMenu.PerformPrimaryInteraction())
                {
					mShipActionNode.TrackingEntity = null;
					if (targetEntity is MetaObject)
                    {
                        OnContextMenuClick((targetEntity as MetaObject).GetMetaObjectController, ContextMenuController.ContextButton.Move);
					}
					else
                    {
						log.Remote("ERROR.MetaView.OnActionNodeTarget", "targetEntity is invalid type: ", targetEntity.GetType().FullName);
					}
				}
			}
		}
		
		/// <summary>
		/// Removes the link from the owning fleet and hides the node. The node's OwnerEntity field
		/// is left as it is; callers that change owner set it themselves.
		/// </summary>
		public void ClearActionNode()
		{
			if (mShipActionNode == null) return;
			
			if (mShipActionNode.OwnerEntity != null)
			{
				((MetaFleet)mShipActionNode.OwnerEntity).ActionNode = null;
			}
			mShipActionNode.Visible = false;
        }
        
        /// <summary>
        /// Hides the node only when it belongs to this fleet and the player is neither dragging nor
        /// actively using it.
        /// </summary>
        public void HideFleetActionNode(MetaFleet fleet)
        {
            if (mShipActionNode == null) return;
            
            if (mShipActionNode.OwnerEntity == fleet && mShipActionNode.InputState != MetaActionNode.INPUT_STATE.Dragging && mShipActionNode.InputState != MetaActionNode.INPUT_STATE.Active)
            {
                mShipActionNode.Visible = false;
            }
        }

        /// <summary>
        /// When the owner changes, the old owner's link is removed before the node is handed over;
        /// the node is then shown in either case.
        /// </summary>
        public void ShowFleetActionNode(MetaFleet fleet)
        {
            if (mShipActionNode == null) return;
            
            if (mShipActionNode.OwnerEntity != fleet)
            {
                ClearActionNode();
                mShipActionNode.OwnerEntity = fleet;
            }
            mShipActionNode.Visible = true;
        }
		
		/// <summary>
		/// A null fleet is allowed: the node is unlinked and left without an owner.
		/// </summary>
		public void OnFleetSelected(MetaFleet fleet)
		{
			if (mShipActionNode != null)
			{
				ClearActionNode();

				mShipActionNode.OwnerEntity = fleet;
				if (fleet != null)
				{
					fleet.ActionNode = mShipActionNode;
				}
			}
		}
    
        /// <summary>
        /// Marks the object as selected. For fleets and bases, an enemy selection plays a sound and
        /// the level-difference context is refreshed against the selected fleet. If an escort is
        /// waiting, this object becomes the escort target and the method returns false; otherwise
        /// it returns true.
        /// </summary>
        public Boolean OnNewContextMenuTarget(MetaObject obj)
        {
			SelectedEntity = obj;

			if (obj is MetaFleet || obj is MetaBase)
			{
        		if (obj.GetMetaObjectController.PlayerId != Singleton<Config>.Inst.USER_ID)
				{
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectenemy", null));
				}
				if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
				{
					GetMetaController.UpdateLevelDiffContextState(Singleton<FleetManager>.Inst.CurrentSelectedFleet, obj.GetMetaObjectController);
				}
			}

			if (Singleton<FleetManager>.Inst.HasPendingEscort)
			{
				Singleton<FleetManager>.Inst.ProcessPendingEscort(obj.GetMetaObjectController);
				return false;
			}
			return true;
        }

		/// <summary>
		/// Converts the press position to game coordinates and collects the MetaObjects in range.
		/// The picker menu is shown only when more than one is found, and NGUI input is switched to
		/// active so the menu receives the next input. It returns true only in that case, so the
		/// caller knows the input was used.
		/// </summary>
		public Boolean MultiObjectSelect()
        {
            Vector2 pos = Singleton<InputManager>.Inst.AbsoluteDownPosition;
            Vector2 gamePos = Vector2.zero;
            ScreenToGamePos(pos.x, pos.y, Singleton<RootView>.Inst.CurrentView.ScrollCamera.camera, out gamePos.x, out gamePos.y);
            List<Lib.Engine.Entity.Entity> entityList = RootEntity.FindAllInArea(gamePos, Singleton<InputManager>.Inst.MetaHitDistInches, typeof(MetaObject), 6);
			if (entityList.Count > 1)
			{
                Singleton<InputManager>.Inst.NGUIInput = InputManager.NGUI_STATE.Active;
				mMultiObjectSelectMenu.PopulateList(entityList);
				mMultiObjectSelectMenu.ShowMenu(gamePos, pos);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Any open multi-select menu is hidden first. A plain click, meaning Select with no drag,
		/// opens the empty-space menu, and the default action moves the selected fleet; any other
		/// action goes to the base class.
		/// </summary>
		public override Boolean OnEmptySpaceAction(int action)
		{
            if (mMultiObjectSelectMenu != null && mMultiObjectSelectMenu.Visible)
			{
				mMultiObjectSelectMenu.HideMenu();
			}
			
			if (IsEmptySpaceClick(action))
			{
                return EmptySpaceClick(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
			}
			
			if (IsEmptySpaceDefault(action))
			{
                return DefaultEmptySpaceClick(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
			}
			return base.OnEmptySpaceAction(action);
		}
		
		private Boolean IsEmptySpaceDefault(int action)
		{
            return (action == (int)GameInputMap.ACTION_TYPE.DefaultActionSelect);
		}
		
		/// <summary>
		/// Returns true whenever a fleet is selected, even when no order is sent. Outside the
		/// bounds of a PlanetView the order is Leave_Planet. A deployed fleet that can interact
		/// gets a move, and the action node is placed at the target only if the fleet's base record
		/// is on this map. A fleet that is not deployed is launched and moved.
		/// </summary>
		public Boolean DefaultEmptySpaceClick(Vector2 screenPosition)
		{
            Singleton<InputManager>.Inst.LastProcessedAction = "DefaultEmptySpaceClick";
			Singleton<RootView>.Inst.ContextMenu.Hide();
			if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
			{
				float gameX, gameY;
                Vector2 worldPos = (Vector2)Camera.main.ScreenToWorldPoint(screenPosition);
                FromDisplayPos(worldPos.x, worldPos.y, screenPosition.x, screenPosition.y, out gameX, out gameY);

                Vector2 metaPos = new Vector2(gameX, gameY);
				Boolean inBounds = IsInBounds(metaPos);
				if (!inBounds && this is PlanetView)
				{
					// Passes the selected proxy fleet itself as the target controller; the
					// Leave_Planet case does not use its target and acts on the selected fleet.
					OnContextMenuClick(Singleton<FleetManager>.Inst.CurrentSelectedFleet, ContextMenuController.ContextButton.Leave_Planet);
				}
				else if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
				{
					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.IsAvailableForInteraction())
					{
						Singleton<RootView>.Inst.SectorComms.MoveMeta(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, (int)metaPos.x, (int)metaPos.y, MapId.ToString());
						
						if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.BaseFleet.MetaId == MapId && mShipActionNode != null)
						{
							mShipActionNode.SetWorldPosition(metaPos, true);
							mShipActionNode.Visible = true;
						}
					}
				}
				else
				{
					Singleton<FleetManager>.Inst.LaunchAndMoveFleet(metaPos);
				}
				return true;
			}
			return false;
		}
		
		private Boolean IsEmptySpaceClick(int action)
		{
            return (action == (int)GameInputMap.ACTION_TYPE.Select && !Singleton<InputManager>.Inst.HasBeenDragged());
		}

        /// <summary>
        /// Plays the selection sound and converts the click to game coordinates. Inside the map
        /// bounds the "EmptySpace" menu opens whatever the fleet state; outside them the menu name
        /// depends on whether this is a PlanetView. Any pending escort is cancelled, and the method
        /// always returns true.
        /// </summary>
        public Boolean EmptySpaceClick(Vector2 screenPosition)
		{
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectobject", null));
            Singleton<InputManager>.Inst.LastProcessedAction = "EmptySpaceClick";

			float gameX, gameY;
            Vector2 worldPos = (Vector2)mGameCamera.ScreenToWorldPoint(screenPosition);
            FromDisplayPos(worldPos.x, worldPos.y, screenPosition.x, screenPosition.y, out gameX, out gameY);

            Vector2 metaPos = new Vector2(gameX, gameY);
            SelectedEntity = null;
			if (IsInBounds(metaPos))
			{
				if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null && Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null && Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.IsAvailableForInteraction())
				{
                    Singleton<RootView>.Inst.SpawnCustomContextMenu("EmptySpace", "normal", string.Empty, metaPos);
				}
				else if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null && Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet == null)
				{
                    Singleton<RootView>.Inst.SpawnCustomContextMenu("EmptySpace", "normal", string.Empty, metaPos);
				}
				else
				{
                    Singleton<RootView>.Inst.SpawnCustomContextMenu("EmptySpace", "normal", string.Empty, metaPos);
				}
			}
			else if (this is PlanetView)
			{
                Singleton<RootView>.Inst.SpawnCustomContextMenu("OutOfBounds_Planet", "normal", string.Empty, metaPos);
			}
			else
			{
                Singleton<RootView>.Inst.SpawnCustomContextMenu("OutOfBounds_Sector", "normal", string.Empty, metaPos);
			}
			Singleton<FleetManager>.Inst.HasPendingEscort = false;
            return true;
		}

		/// <summary>
		/// Linear search over the current controller's planet bases; returns the first one with
		/// this player id, or null if there is none.
		/// </summary>
		public PlanetBaseController FindPlanetByPlayerId(String id)
		{
			IEnumerable<PlanetBaseController> allPlanetControllers = Singleton<RootView>.Inst.CurrentController.FindAllObjectsOf<PlanetBaseController>();
			foreach(PlanetBaseController c in allPlanetControllers)
			{
				if (c.PlayerId == id)
				{
					return c;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the text that starts one character after the first match of s in msg, skipping s
		/// and the space after it.
		/// </summary>
		private String getAfter(String s, String msg)
		{
			return msg.Substring(msg.IndexOf(s) + s.Length + 1);
		}

		/// <summary>
		/// Splits on spaces into at most four parts, so the last part keeps its own spaces. For "42
		/// rsp scan {...}" the parts are "42", "rsp", "scan" and the JSON. Only "rsp" messages are
		/// handled. The first part selects the planet base by player id, and the JSON after the
		/// third token is parsed; its "data" entry is passed to that base, and the context menu is
		/// told that a scan result arrived.
		/// </summary>
		public void DispatchBProxy(String msg)
		{
			// Handle proxy rsp message. 
			String[] split = msg.Split(new char[]{' '}, 4);
			if (split.Length >= 4 && split[1] == "rsp")
			{
				PlanetBaseController c = FindPlanetByPlayerId(split[0]);
				if (c != null)
				{
					String json = getAfter(split[2], msg);
					var deserialize = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
					c.OnScanResourceResponse(deserialize["data"]);

					Singleton<RootView>.Inst.ContextMenu.OnScanResult();
				}
			}
		}
		
		/// <summary>
		/// Handles one context menu button. Most fleet orders share one shape: a deployed selected
		/// fleet gets a SectorComms request naming its map and id, and a fleet that is not deployed
		/// goes through a FleetManager launch call. Cases that read CurrentSelectedFleet without a
		/// null check expect a fleet to be selected when their button is shown.
		/// </summary>
		public override void OnContextMenuClick(ObjectController targetController, ContextMenuController.ContextButton type)
		{
			switch (type)
			{
				case ContextMenuController.ContextButton.Info:
					if (targetController is PlanetBaseController)
					{
						Singleton<RootView>.Inst.BaseComms.infoQuery((targetController as PlanetBaseController).PlayerId, "resources");
					}
					break;
				case ContextMenuController.ContextButton.Add_Bookmark:
					// With no target object, the menu's game-space point is converted to display
					// and then to screen coordinates, because BookmarkObjectAt takes a screen
					// position and converts it back itself.
					if (targetController == null)
					{
						float gameX, gameY;
						Vector2 targetPoint = Singleton<RootView>.Inst.GetContextMenuTargetPoint();
						ToDisplayPos(targetPoint.x, targetPoint.y, out gameX, out gameY);
						targetPoint = (Vector2)Camera.main.WorldToScreenPoint(new Vector2(gameX, gameY));
						BookmarkObjectAt(targetPoint);
					}
					else
					{
						BookmarkObject(GetEntityFromController(targetController));
					}
					break;
				case ContextMenuController.ContextButton.Leave_Planet:
					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
					{
						if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
						{
                            Singleton<RootView>.Inst.SectorComms.WarpOut(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id);
							Singleton<VoiceActor>.Inst.Play(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor, "vofleetplanetleave", Singleton<FleetManager>.Inst.CurrentSelectedFleet);
						}
						else
						{
							Singleton<FleetManager>.Inst.LaunchAndWarpOut();
							Singleton<VoiceActor>.Inst.Play(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor, "vofleetplanetleave", Singleton<FleetManager>.Inst.CurrentSelectedFleet);
						}
					}
					break;
				case ContextMenuController.ContextButton.View_Planet:
					if (targetController is SectorPlanetController)
					{
						int targetMap = -1;
						// If the planet's context has no "mapId", nothing happens.
						if (targetController.CurrentContext.TryGetValue("mapId", out targetMap))
						{
							Singleton<RootView>.Inst.RequestMetaView(targetMap);
						}
					}
					break;
				case ContextMenuController.ContextButton.View_Sector:
					if (targetController is SectorWarpGateController)
					{
						int destMap = -1;
						if (targetController.CurrentContext.TryGetValue("mapId", out destMap))
						{
							// The current map id is passed last, as the previous destination;
							// UpdateController and InitialiseViewStartPoint use that field on the
							// new view.
							Singleton<RootView>.Inst.RequestMetaView(destMap, null, null, Vector2.zero, MapId);
						}
					}
					else if (targetController == null)
					{
						Singleton<RootView>.Inst.RequestMetaView(MetaUtils.GetSectorMap(MapId), null, null, Vector2.zero, MapId);
					}
					break;
				case ContextMenuController.ContextButton.View:
				case ContextMenuController.ContextButton.Join:
					if (targetController is MetaFleetController || targetController is PlanetBaseController)
					{
                        MetaObjectController target = (targetController as MetaObjectController);
                        // The local player's own base opens the base view, unless it is in a
                        // battle for which GetFirstBaseBattle returns false. Every other case
                        // tries to join a battle.
                        if (target.IsOwnedByLocalPlayer && target is PlanetBaseController && (target.GetCurrentContextMenuState() != "battle" || (target as PlanetBaseController).GetFirstBaseBattle()))
                        {
                            Singleton<RootView>.Inst.RequestBaseView();
                        }
                        else
                        {
                            String serverId = target.BattleServerID;
                            Boolean isInPlanet = false;
                            Boolean isAttacking = true;
                            MetaObjectController battleController = GetMetaController.GetFirstPlayerBattleObject(target);

                            // If the player already has a battle object tied to the target, that
                            // battle's server id is used, the player joins as defender rather than
                            // attacker, and a fleet's existing battle is ended first.
                            if (battleController != null)
                            {
                                serverId = battleController.BattleServerID;
                                isInPlanet = (battleController is PlanetBaseController);

                                isAttacking = false;
                                if (!isInPlanet)
                                {
                                    MetaFleetController fleetController = (battleController as MetaFleetController);
                                    Singleton<RootView>.Inst.BattleEnd(fleetController.FleetId.ToString());
                                }
                            }

                            // Stores where to come back to on this map before switching to combat.
                            Singleton<RootView>.Inst.MetaInitParams =
                                new MetaInitParams
                                {
                                    MapId = MapId,
                                    ViewPosition = ScrollCamera.CurrentGamePos,
                                    ViewFleetId = String.Empty
                                };
                            // With no server id, no combat view is requested; the return
                            // parameters above are still stored.
                            if (!String.IsNullOrEmpty(serverId))
                            {
                                if (target.IsBaseBattle == 1)
                                {
                                    Singleton<RootView>.Inst.RequestCombatView(serverId, target.ChatCoordinateString, isAttacking, true, false, isInPlanet, false);
                                }
                                else
                                {
                                    Singleton<RootView>.Inst.RequestCombatView(serverId, target.ChatCoordinateString, isAttacking, false, false, false, false);
                                }
                            }
                        }
					}
					break;
				case ContextMenuController.ContextButton.Move:
					// The destination is the target object's or bookmark's position, or the menu's
					// target point when there is no target or the target is some other controller
					// type.
					Vector2 destinationPosition = Vector2.zero;
					if (targetController != null)
					{
						if (targetController is MetaObjectController)
						{
							destinationPosition = (targetController as MetaObjectController).Pos;
						}
						else if (targetController is BookmarkController)
						{
							destinationPosition = (targetController as BookmarkController).Pos;
						}
						else
						{
							destinationPosition = Singleton<RootView>.Inst.GetContextMenuTargetPoint();
						}
					}
					else
					{
						destinationPosition = Singleton<RootView>.Inst.GetContextMenuTargetPoint();
					}

					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
					{
						if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
						{
                            Singleton<RootView>.Inst.SectorComms.MoveMeta(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, (int)destinationPosition.x, (int)destinationPosition.y, MapId.ToString());
						}
						else
						{
							Singleton<FleetManager>.Inst.LaunchAndMoveFleet(destinationPosition);
						}
					}
					break;
				case ContextMenuController.ContextButton.Warp:
					Vector2 destPoint = Singleton<RootView>.Inst.GetContextMenuTargetPoint();
					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
					{
						if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
						{
                            Singleton<RootView>.Inst.SectorComms.Warp(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, (int)destPoint.x, (int)destPoint.y);
						}
						else if (Singleton<RootView>.Inst.HomePlanet == Controller.MapId)
						{
							Singleton<FleetManager>.Inst.LaunchAndWarpFleet(destPoint);
						}
					}
					break;
				// Extra checks apply only to fleet targets. Below player level 15, attacking a
				// higher-level fleet for which IsSafeFleetTarget returns false shows a plain popup
				// and sends no attack. At level 15 and above, a fleet whose PlayerId is "1" and
				// whose level is more than 5 above the selected fleet's asks for confirmation:
				// with the selected fleet at level 10, a level-16 target asks and a level-15
				// target is attacked at once.
				case ContextMenuController.ContextButton.Attack:
					if (targetController is MetaFleetController)
					{
						MetaFleetController targetFleet = targetController as MetaFleetController;
						int level = Singleton<FleetManager>.Inst.SelectedFleetLevel();
						int playerLevel = Singleton<RootView>.Inst.PlayerLevel;

						if (playerLevel < 15)
						{

							if (level < targetFleet.Level && (!MetaController.IsSafeFleetTarget(level , targetFleet.Level)))
							{
								Singleton<RootView>.Inst.AddPopupDialog("atkvf", "/dialog.messagebox.atkvf", null, String.Empty, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
							}
							else
							{
								AcceptAttack(targetController);
							}
						}
						else if (targetFleet.PlayerId == "1" && targetFleet.Level > level + 5)
						{
							Singleton<RootView>.Inst.AddPopupDialog("atkv", "/dialog.messagebox.atkv", Call<GameObject>.Make(OnAttackPopupResponse, targetFleet), String.Empty, String.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
						}
						else
						{
							AcceptAttack(targetController);
						}
					}
					else
					{
						AcceptAttack(targetController);
					}
					break;
				// When the selected fleet is deployed and not in battle, a full cargo only plays a
				// voice line (fill 100 against capacity 100 counts as full); otherwise a fleet
				// target is attacked. A fleet that is not deployed is launched to attack, and the
				// voice line plays only if the launch call returns true.
				case ContextMenuController.ContextButton.Collect:
					 if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null && Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet is MetaFleetController && Singleton<FleetManager>.Inst.CurrentSelectedFleet.GetSimpleState() != "battle")
					 {
						 int cargoFill = Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Cargo;
						 int cargoCapacity = Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Capacity;

						 if (cargoFill >= cargoCapacity)
						 {
							 Singleton<VoiceActor>.Inst.Play(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor, "vofleetcargofull", Singleton<FleetManager>.Inst.CurrentSelectedFleet);
							 Singleton<VoiceActor>.Inst.LockVO(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor);
						 }
						 else if (targetController is MetaFleetController)
						 {
							 AcceptAttack(targetController);
							 Singleton<VoiceActor>.Inst.Play(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor, "vofleetcargocollect", Singleton<FleetManager>.Inst.CurrentSelectedFleet);
							 Singleton<VoiceActor>.Inst.LockVO(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor);
						 }
					 }
					 else if (targetController is MetaFleetController)
					 {
						 if (Singleton<FleetManager>.Inst.LaunchAndAttack(targetController.Id, "f"))
						 {
							Singleton<VoiceActor>.Inst.Play(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor, "vofleetcargocollect", Singleton<FleetManager>.Inst.CurrentSelectedFleet);
						 }
					 }
					break;
				case ContextMenuController.ContextButton.Enter:
					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
					{
						if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
						{
                            Singleton<RootView>.Inst.SectorComms.Attack(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, targetController.Id, "p");
						}
						else
						{
							Singleton<FleetManager>.Inst.LaunchAndAttack(targetController.Id, "p");
						}
					}
					break;
				// The server is asked to recycle the bookmark, and the local controller is
				// disposed straight away.
				case ContextMenuController.ContextButton.Dispose:
					if (targetController is BookmarkController)
					{
						GetBaseController.BaseComms.Recycle(targetController.Id);
						targetController.Dispose();
					}
					break;
				case ContextMenuController.ContextButton.Recall:
					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null && Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
					{
                        Singleton<RootView>.Inst.SectorComms.Recall(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id);
					}
					break;
				case ContextMenuController.ContextButton.Guard:
					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
					{
						if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
						{
							Singleton<RootView>.Inst.SectorComms.Guard(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, targetController.Id);
						}
						else
						{
							Singleton<FleetManager>.Inst.LaunchAndGuard(targetController.Id);
						}

						Singleton<VoiceActor>.Inst.Play(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor, "vofleetguardbase", Singleton<FleetManager>.Inst.CurrentSelectedFleet);
						Singleton<VoiceActor>.Inst.LockVO(Singleton<FleetManager>.Inst.CurrentSelectedFleet.VoiceActor);
					}
					break;
				// Choosing Escort on the selected fleet itself arms a pending escort, which
				// OnNewContextMenuTarget completes when the next object is picked. Choosing it on
				// any other object escorts that object at once.
				case ContextMenuController.ContextButton.Escort:
					if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
					{
						if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.Id == targetController.Id)
						{
							Singleton<FleetManager>.Inst.HasPendingEscort = true;
						}
						else
						{
							Singleton<FleetManager>.Inst.ProcessPendingEscort(targetController);
						}
					}
					break;
				case ContextMenuController.ContextButton.Dispose_Bookmark:
					Singleton<RootView>.Inst.DeleteBookmark(targetController as BookmarkController);
					break;
				case ContextMenuController.ContextButton.View_Blueprints:
                    MetaFleetController targetFleetController = targetController as MetaFleetController;
                    string lootId;
                    // Opens the blueprint store only when the target is a fleet whose context
                    // holds "fleetTemplate.loot".
                    if(targetFleetController != null
                    && targetFleetController.CurrentContext.TryGetValue("fleetTemplate.loot", out lootId))
                    {
                        Singleton<RootView>.Inst.SpawnStoreDialog("blueprints", lootId);
                    }
					break;
				case ContextMenuController.ContextButton.Alliance:
                    if (targetController is MetaObjectController)
                    {
                        MetaObjectController target = targetController as MetaObjectController;
                        String allianceId = target.AllianceId;
                        // A target with no alliance is invited only when the local player is in an
                        // alliance. A target that has one gets the alliance info popup, whose
                        // callback can remove an invite.
                        if (allianceId == BaseAllianceController.INVALID_ALLIANCE_ID)
						{
							if (Singleton<RootView>.Inst.AllianceControl.IsInAlliance)
                            {
                                Singleton<RootView>.Inst.AllianceControl.OnPlayerInvited(target.PlayerId);
                                Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2BaseInvite(target.PlayerId, target.PlayerName));
                            }
                        }
                        else
                        {
                            Singleton<RootView>.Inst.AddAllianceInfoPopup(allianceId, Call<String>.Make(RemoveInvite));
                        }
                    }
                    break;
			}
		}
        /// <summary>
        /// Looks the invite up by id in the base controller and disposes it if it exists.
        /// </summary>
        private void RemoveInvite(String inviteId)
        {
            BaseAllianceInviteController invite = Singleton<RootView>.Inst.BaseControl.FindObj<BaseAllianceInviteController>(inviteId);
            if (invite != null)
            {
				invite.Dispose();
            }
        }

        /// <summary>
        /// The popup callback receives the pressed button's GameObject; only the button named "yes"
        /// sends the attack.
        /// </summary>
        private void OnAttackPopupResponse(GameObject obj, MetaFleetController targetController)
		{
			if (obj.name == "yes")
			{
				AcceptAttack(targetController);
			}
		}

		/// <summary>
		/// Plays the attack sound even when no fleet is selected; otherwise it sends a fleet-target
		/// attack directly or through a launch.
		/// </summary>
		private void AcceptAttack(ObjectController targetController)
		{
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselectattack", null));
			if (Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
			{
				if (Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet != null)
				{
                    Singleton<RootView>.Inst.SectorComms.Attack(Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Controller.MapId, Singleton<FleetManager>.Inst.CurrentSelectedFleet.MetaFleet.Id, targetController.Id, "f");
				}
				else
				{
					Singleton<FleetManager>.Inst.LaunchAndAttack(targetController.Id, "f");
				}
			}
		}
		
		private void OnInterfaceLoaded(Lib.Engine.Entity.Entity e)
		{
            mBaseEntityLayer.AddChild(e);
            e.Init();
		}

		/// <summary>
		/// Does nothing when the camera is already following the target. Otherwise it moves the x
		/// coordinate by the screen-centre offset scaled by zoom and screen width: an offset of 0.1
		/// at multiplier 1 on a 1000-pixel screen shifts x left by 100. The camera then moves there
		/// over the given time.
		/// </summary>
		public virtual void ScrollToMetaObject(MetaObject target, float time = 0.25f)
		{
			if (mScrollCamera != null)
			{
				if (mScrollCamera.FollowTarget == target)
					return;

				Vector2 p = target.Pos;
				p.x -= Singleton<RootView>.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * UnityEngine.Screen.width;

				mScrollCamera.LerpTo(p, time);
			}
        }

        /// <summary>
        /// The plain difference in this class; overriding views can give their own distance rule.
        /// </summary>
        protected virtual float CalculateClosestVectorX(float x1, float x2)
        {
            return x1 - x2;
        }
		
		public virtual void ScrollToCoordinates(Vector2 pos, float time = 0.25f)
		{
			if (mScrollCamera != null)
			{
				mScrollCamera.LerpTo(pos, time);
			}
		}
		/// <summary>
		/// Applies the same centre-offset shift as ScrollToMetaObject to a raw position.
		/// </summary>
		public virtual void ScrollToCentredCoordinates(Vector2 pos, float time = 0.25f)
		{
			if (mScrollCamera != null)
			{
				pos.x -= Singleton<RootView>.Inst.CenterOffset() * mScrollCamera.CurrentZoomSizeMultiplier * UnityEngine.Screen.width;

				mScrollCamera.LerpTo(pos, time);
			}
		}

		/// <summary>
		/// Filled by OnMetaInstanceLoaded, and emptied on success here or in Dispose.
		/// </summary>
		List<Lib.Engine.Entity.Visual> mLoadingVisuals = new List<Lib.Engine.Entity.Visual>();
		
		/// <summary>
		/// A visual counts as loaded once it has a display or has been disposed; the first one
		/// still waiting stops the check. When none are waiting, including when the list is empty,
		/// the loading screen is told one item finished, the wait flag and list are cleared,
		/// quality settings are applied and the loading screen is turned off.
		/// </summary>
		public void ClearLoadingScreenWhenVisualsLoaded()
		{
			Boolean allVisualsLoaded = true;
			for (int n = 0; n < mLoadingVisuals.Count; ++n)
			{
				if (!mLoadingVisuals[n].HasDisplay && !mLoadingVisuals[n].IsDisposed)
				{
					allVisualsLoaded = false;
					break;
				}
			}

			if (allVisualsLoaded)
			{
				Game.Inst.LoadingScreen.ItemFinishedLoading(1);
				mWaitForVisualsToLoaded = false;
				mLoadingVisuals.Clear();
				Singleton<Gfx>.Inst.QualitySettings.ApplySettings();
				Singleton<RootView>.Inst.DisableLoadingScreen();
			}
		}
        public void OnMove()
        {
            UpdatePosText();
        }

        /// <summary>
        /// Converts the current pointer position from screen to game coordinates and shows it on
        /// the HUD in user coordinates.
        /// </summary>
        public virtual void UpdatePosText()
        {
            float gameX, gameY;
            Vector2 screenPos = Singleton<InputManager>.Inst.AbsoluteCurrentPosition;
            Vector2 worldPos = (Vector2)Camera.main.ScreenToWorldPoint(screenPos);
            FromDisplayPos(worldPos.x, worldPos.y, screenPos.x, screenPos.y, out gameX, out gameY);

            String clientCoordsString = GetClientCoordsString(new Vector2(gameX, gameY));
			Singleton<RootView>.Inst.HudController.SetCoordinates(clientCoordsString);
        }

        /// <summary>
        /// Formats as "x , y"; with identity user coordinates, (120, 33) shows as "120 , 33".
        /// </summary>
        protected virtual String GetClientCoordsString(Vector2 pos)
        {
            Vector2 userCoords = ToUserCoords(pos);
            return Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(userCoords.x).Append(" , ").Append(userCoords.y).ToString();
        }

		/// <summary>
		/// Each update resolves the start point until it is handled, runs the base update, returns
		/// every depth line to the pool, updates the fleet text fade, disposes finished effects and
		/// checks the loading screen. It always returns false.
		/// </summary>
		public override Boolean OnUpdate(float dt)
		{
			if (GetMetaController != null && GetMetaController.InitialDataLoaded && !MetaInitParamsProcessed)
			{
				InitialiseViewStartPoint();
			}
			base.OnUpdate(dt);

			ReuseDepthLines();

			UpdateFleetFade();

            #region Remove old effects
			
			if (mEffectsToBeRemoved != null)
			{
				// Iterates backwards so that RemoveAt does not shift entries that have not been
				// visited yet.
				for (int i = mEffectsToBeRemoved.Count - 1; i >= 0; i--)
				{
					mEffectsToBeRemoved[i].Dispose();
					mEffectsToBeRemoved.RemoveAt(i);
				}
			}

			#endregion

			if (mWaitForVisualsToLoaded)
			{
				ClearLoadingScreenWhenVisualsLoaded();
			}
			return false;
		}
		/// <summary>
		/// Linear fade from opaque at mFleetFadeStart to transparent at mFleetFadeEnd. With the
		/// defaults of 0.5 and 0.8, the multiplier is 255 / (0.5 - 0.8) = -850 and the offset is
		/// 680; at zoom 0.65 the alpha is -552.5 + 680 = 127.5, stored as 127. Zoom 0.5 gives 255,
		/// and anything at or above 0.8 hides the text.
		/// </summary>
		private void UpdateFleetFade()
		{
			float zoom = mScrollCamera.GetZoom();
			
			if (zoom < mFleetFadeEnd)
			{
				FleetTextVisible = true;

				if (zoom > mFleetFadeStart)
				{
					float multiplier = 255 / (mFleetFadeStart - mFleetFadeEnd);
					float o = -mFleetFadeEnd * multiplier;
					float calculatedAlpha = (multiplier * zoom) + o;

					FleetTextColor.a = (byte)calculatedAlpha;
					FleetTextColorAllied.a = FleetTextColor.a;
					FleetTextColorPlayer.a = FleetTextColor.a;
					AsteroidLevelTextColor.a = FleetTextColor.a;
				}
				else
				{
					FleetTextColor.a = 255;
					FleetTextColorAllied.a = 255;
					FleetTextColorPlayer.a = 255;
					AsteroidLevelTextColor.a = 255;
				}
			}
			else
			{
				FleetTextVisible = false;
			}
		}

        /// <summary>
        /// Durations up to 5000 inclusive use "warpin" and longer ones "warp_10": 3000 gives warpin
        /// and 8000 gives warp_10. The effect is placed at the game position, and the position is
        /// converted to display coordinates only for the sound.
        /// </summary>
        protected void CreateWarpInEffect(Vector2 pos, float position, int duration)
        {
            log.Info("Creating warp in effect: ", pos);
            
            if (duration <= 5000)
            {
                AddEffect("warpin", pos);
            }
            else 
            {
                AddEffect("warp_10", pos);
            }

            ToDisplayPos(pos.x, pos.y, out pos.x, out pos.y);
            PlayWarpInSound(pos);
        }

        /// <summary>
        /// Static, so every view shares one set of sound parameters; they are fetched the first
        /// time they are needed and fetched again while the lookup keeps returning null.
        /// </summary>
        static private SoundInitParams mSoundInitParams_WarpIn = null;
        private void PlayWarpInSound(Vector2 pos)
        {
            if (mSoundInitParams_WarpIn == null)
            {
                mSoundInitParams_WarpIn = Singleton<AudioEngine>.Inst.GetSoundFromEventName("ship_warp_in");
            }
            if (mSoundInitParams_WarpIn != null)
            {
                mSoundInitParams_WarpIn.SetPos(MathUtils.ToVector3(pos));
                Singleton<AudioEngine>.Inst.Play(mSoundInitParams_WarpIn);
            }
        }

		/// <summary>
		/// Every effect loads the same descriptor; its state name picks the animation once it is
		/// loaded.
		/// </summary>
		public void AddEffect(String type, Vector2 pos)
		{
            Singleton<EntityManager>.Inst.Load("sector/meta/descriptor.txt", Call<Lib.Engine.Entity.Entity>.Make(OnEffectLoaded, type, pos));
		}
		/// <summary>
		/// The entity is bound to this view and added to the base layer and the effect list. It is
		/// initialised before its position and state are set, since Init comes first.
		/// </summary>
		private void OnEffectLoaded(Lib.Engine.Entity.Entity entity, String type, Vector2 pos)
		{
			MetaEffect me = entity as MetaEffect;
            me.SetView(this);
            mBaseEntityLayer.AddChild(me);
            mEffects.Add(me);

            me.Init();
            
            me.Pos = pos;
            me.SetState(type);
		}
        /// <summary>
        /// Disposal is put off until the next OnUpdate, so the effect that calls this is not
        /// disposed inside its own call. The Contains check stops an effect that reports twice from
        /// being queued, and so disposed, twice.
        /// </summary>
        public void OnMetaEffectDone(MetaEffect effect)
        {
            mEffects.Remove(effect);
			if (mEffectsToBeRemoved.Contains(effect) == false)
				mEffectsToBeRemoved.Add(effect);
        }

        /// <summary>
        /// Takes a screen position. An entity under it is bookmarked as an object. Empty space gets
        /// a localised name, server coordinates rounded from game space, and a client position
        /// string "map,x,y" in user coordinates; for example map 7 at (120, 33) gives "7,120,33".
        /// If that string already exists, an error dialog opens and no request is sent.
        /// </summary>
        public override void BookmarkObjectAt(Vector2 location)
        {
			String displayName = String.Empty;
			int posx = 0;
			int posy = 0;
			String clientPos = String.Empty;

			Lib.Engine.Entity.Entity entity = RootEntity.FindAt(location.x, location.y);
			if (entity == null)
			{
				displayName = "[/s.object_empty]";
				displayName = Context.Root.Process(displayName);
			
				float gameX = 0;
				float gameY = 0;
				ScreenToGamePos(location.x, location.y, Singleton<RootView>.Inst.CurrentView.ScrollCamera.camera, out gameX, out gameY);
				posx = Mathf.RoundToInt(gameX);
				posy = Mathf.RoundToInt(gameY);
				Vector2 bmPos = new Vector2(gameX, gameY);
				bmPos = ToUserCoords(bmPos);

				clientPos = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append(bmPos.x).Append(',').Append(bmPos.y).ToString();

				if (BookmarkExists(clientPos))
				{
					SpawnDuplicateBookmarkErrorDialog(clientPos);
					return;
				}
			}
			else
			{
				BookmarkObject(entity);
				return;
			}

			Singleton<RootView>.Inst.BaseComms.Bookmark(displayName, MapId, posx, posy, clientPos);
        }

		/// <summary>
		/// The identity in this class; views can override it to change the coordinates that chat
		/// links use.
		/// </summary>
		public virtual Vector2 ToChatClientCoords(float x, float y)
        {
            return new Vector2(x, y);
        }

        /// <summary>
        /// An entity with a map object controller under the position is linked by its own chat
        /// coordinate string. Empty space is linked as "map,x,y" with the coordinates truncated to
        /// integers.
        /// </summary>
        public override void ChatObjectAt(Vector2 location)
        {
            ControlledEntity entity = RootEntity.FindAt(location.x, location.y) as ControlledEntity;
			if (entity != null && entity.Controller is MetaObjectController)
            {
                Singleton<RootView>.Inst.ChatController.SetHyperlink((entity.Controller as MetaObjectController).ChatCoordinateString, entity.Controller, true);
			}
			else
            {
				float posx = 0;
				float posy = 0;
                ScreenToGamePos(location.x, location.y, Singleton<RootView>.Inst.CurrentView.ScrollCamera.camera, out posx, out posy);
                Vector2 chatPos = ToChatClientCoords(posx, posy);
                String chatPosString = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append((int)chatPos.x).Append(',').Append((int)chatPos.y).ToString();
                Singleton<RootView>.Inst.ChatController.SetHyperlink(chatPosString, null, true);
			}
		}

        /// <summary>
        /// Compares client position strings exactly across every bookmark the base controller
        /// holds; the map id inside the string keeps different maps apart.
        /// </summary>
        protected Boolean BookmarkExists(String bmPos)
		{
			foreach (BookmarkController bm in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BookmarkController>())
			{
				if (bm.ClientPos == bmPos)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Builds a popup with a single red "ok" button and shows it as a priority error dialog
		/// tagged "duplicatebookmarkfail".
		/// </summary>
		protected void SpawnDuplicateBookmarkErrorDialog(String clientPos)
		{
			GenericPopupDialogController.ButtonSetup[] upgradeFailButtonList = new GenericPopupDialogController.ButtonSetup[1];
			upgradeFailButtonList[0] = new GenericPopupDialogController.ButtonSetup();
			upgradeFailButtonList[0].buttonType = GenericPopupDialogController.ButtonType.Red;
			upgradeFailButtonList[0].label = "[/s.ok:U]";
			upgradeFailButtonList[0].id = "ok";
			upgradeFailButtonList[0].contextpath = String.Empty;

			string title = "[/s.bookmark_fail_title]";

			string message = "[/s.bookmark_at_location]";
			Singleton<RootView>.Inst.AddPriorityErrorPopupDialog("duplicatebookmarkfail", title, message, upgradeFailButtonList, Call<GameObject>.Make(OnBookmarkFailClick), true, false);
		}

		private void OnBookmarkFailClick(GameObject obj)
		{
		}

		#endregion // Other Methods
	}
}
