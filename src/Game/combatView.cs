/*
 * Drives the client view of a live or replayed ship battle. It sets up combat bounds, the
 * escape-range arcs, the background, the radar and the combat HUD once the combat controller
 * reports full state. It turns input actions into selection, lasso, drag-rectangle, move, strafe,
 * rotate, attack, cancel and group commands, which it batches into Command objects sent through
 * BattleComms. Each frame OnUpdate refreshes target highlighting, module UI, timers, camera
 * snapping and music intensity, and flushes queued group changes. Spectator and star events that
 * arrive before the HUD prefab loads are buffered and replayed from OnHudLoaded.
 */
using Game.Comms.Combat;
using Game.Controllers;
using game.combat.comms.client;
using Game.Controllers.Combat;
using Game.Descriptor;
using Game.UIControllers.CombatHUD.Components;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using System.Collections.Generic;
using System.Linq;
using Game.Entity;
using Game.Entity.Combat;
using Lib.Core.Logging;
using Game.UIControllers.CombatHUD;
using System;
using Lib.Engine.GameData;
using UnityEngine;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;

namespace Game
{
    public class CombatView : GameView
    {
        /// <summary>
        /// Shared by every CombatView instance; used for bounds and ship-loading diagnostics.
        /// </summary>
        private static Logger log = Log.GetLoggerForClass(typeof(CombatView));

        public delegate void OnShipEvent(Ship ship);
        /// <summary>
        /// Static, so subscribers hear escapes from whichever combat view calls ShipEscaped; it is
        /// raised only when at least one handler is attached.
        /// </summary>
        public static event OnShipEvent OnShipEscaped;

        public delegate void OnShipSelectedInScene(Ship ship, bool selected);

        /// <summary>
        /// Raised from SelectShip with true when a ship joins the selection and false when it
        /// leaves, but not when an already-selected ship is selected again.
        /// </summary>
        public static event OnShipSelectedInScene onShipSelectedInScene;

        /// <summary>
        /// The current pointer-gesture mode. Any mode other than Normal holds an input lock
        /// (mNormalIEvent) that the matching end method releases.
        /// </summary>
        enum INPUT_STATE
        {
            Normal = 0,
            Lasso = 1,
            DragRect = 2,
            DragMoveAndSetEndRotation = 3,
        }

        /// <summary>
        /// Width of the escape arc shape converted into iso space along the two diagonal axes; set
        /// when the shape loads and added to the combat radius to get the arc's outer edge.
        /// </summary>
        Vector2 mIsoArcWidthX = Vector2.zero;
        Vector2 mIsoArcWidthY = Vector2.zero;
        GfxShape mEscapeArc;
        GfxShape mEscapeArcRadar;

        /// <summary>
        /// Set as soon as the HUD load is requested, not when it finishes, so mCombatHud may still
        /// be null while this is true.
        /// </summary>
        bool mCombatHudInitialised = false;
        /// <summary>
        /// Set only inside LoadBackground when a background system exists, so OnUpdate keeps
        /// retrying bounds and background loading until it does.
        /// </summary>
        bool mBackgroundInitialised = false;

        bool mIsReplay;

        /// <summary>
        /// Starts from the global combat radius variable and is replaced by the controller's battle
        /// radius when that is non-zero.
        /// </summary>
        float mCombatRadius;

        CombatHUDController mCombatHud;

        GameObject mRadarHUD;

        /// <summary>
        /// Star ids received before the HUD star group exists; created lazily by HandleStarState
        /// and set to null after OnHudLoaded replays them.
        /// </summary>
        List<uint> mPendingStarStates;

        /// <summary>
        /// Spectators that arrived before the HUD loaded, keyed by id so a later add overwrites the
        /// name and a remove can cancel it. Set to null once flushed.
        /// </summary>
        Dictionary<int, string> mPendingSpectatorStates = new Dictionary<int, string>();

        CombatInitParams mInitParams;

        List<Ship> mSelectedShips = new List<Ship>();
        /// <summary>
        /// At most one ship carries PrimarySelected; SetPrimarySelected keeps this field and that
        /// flag in step.
        /// </summary>
        Ship mPrimarySelectedShip;

        Lasso mLasso;

        /// <summary>
        /// While set, OnUpdate lerps the camera to this ship every frame; most selection changes
        /// and any empty-space action clear it.
        /// </summary>
        Ship mSnapCameraToShip;

        ReusableIndicator mIndicator;
        /// <summary>
        /// Handle returned by InputManager.LockCurrent when a lasso, drag-rectangle or drag-rotate
        /// gesture starts, passed back to UnlockMe when it ends.
        /// </summary>
        IEvent mNormalIEvent;

        /// <summary>
        /// The first AI toggle is the automatic sync with the saved setting, so its on/off sound is
        /// skipped.
        /// </summary>
        bool mFirstToggleAI = true;

        AdjustWidgetSize mSelectionRectangle;
        /// <summary>
        /// World-space point where the drag rectangle started, captured when the rectangle widget
        /// is created.
        /// </summary>
        Vector3 mDragRectStartWorldPoint;
        GameObject mSelectionRectPrefab;

        /// <summary>
        /// Last Time.time each voice category ("select", "move") played, used to throttle repeats
        /// to once per VO_REPEAT_TIME.
        /// </summary>
        Dictionary<string, float> mLastTimeSoundPlayed = new Dictionary<string, float>();

        global::Game.Visual.RadarDisplay mRadarDisplay;

        /// <summary>
        /// Flips once, when the loaded-ship count first matches the controller's total, so the
        /// camera jump and control setup run a single time.
        /// </summary>
        bool mAllShipsLoadedComplete;
        bool mPlayerHasControl = false;

        /// <summary>
        /// 0.1 seconds; also reused as the double-action wait time and as the camera-snap lerp
        /// duration.
        /// </summary>
        const float VO_REPEAT_TIME = 0.1f;

        /// <summary>
        /// Cleared after every music update, so it only counts for the frame in which it was set.
        /// </summary>
        bool mLowIntensiveMusicTrigger;
        /// <summary>
        /// Accumulated by AdjustBattleIntensity and reset every three-second music sample.
        /// </summary>
        int mIntensityCount;
        /// <summary>
        /// Zero means not running; a running timer is started at 0.01 so it reads as non-zero, then
        /// grows by frame time until it reaches the warm-up or cooldown limit.
        /// </summary>
        float mIntensityHighTimer;
        float mIntensityLowTimer;
        bool mMusicIntensityHigh;

        const float MUSIC_LOOP_DELAY_TIME = 5f;
        /// <summary>
        /// The music is restarted on idle only after this exceeds MUSIC_LOOP_DELAY_TIME; every
        /// music state change resets it to 0.01.
        /// </summary>
        float mMusicLoopDelayTimer = VO_REPEAT_TIME;

        INPUT_STATE mInputState = INPUT_STATE.Normal;

        DirectionalArrow mDirectionalArrow;

        /// <summary>
        /// Static, so it is shared across views; the group and card handlers use it, and only
        /// AddSelectionToGroup and OnAllShipsLoadedComplete check it for null.
        /// </summary>
        public static CombatCardManager combatCardManager;

        /// <summary>
        /// Set by SelectShip and consumed once per frame in OnUpdate to publish whether all own
        /// ships are selected.
        /// </summary>
        bool mSelectionChanged = false;

        /// <summary>
        /// The integer value is written straight to the audio mixer's secondary state, so the
        /// numeric values matter.
        /// </summary>
        public enum MUSIC_STATE : int
        {
            Tension = 0,
            Low = 1,
            High = 2,
            End = 3,
        }

        float mMusicRampDecrementTimer;
        MUSIC_STATE mMusicState;
        /// <summary>
        /// Zero means AI off, one means on; mirrored into the HUD context, each player ship and the
        /// saved client setting.
        /// </summary>
        protected uint mAIMode = 0;

        public CombatView(CombatInitParams initParams)
        {
            this.mInitParams = initParams;
        }

        public Ship PrimarySelectedShip
        {
            get
            {
                return mPrimarySelectedShip;
            }
        }

        public global::Game.Visual.RadarDisplay radarDisplay
        {
            get{ return mRadarDisplay; }
        }

        /// <summary>
        /// Null when the controller is not a CombatController; Init asserts it is, and most members
        /// below use it without a null check.
        /// </summary>
        public CombatController BattleController
        {
            get
            {
                return this.Controller as CombatController;
            }
        }

        /// <summary>
        /// Non-null only for replays; CombatReplayController passes the CombatController check in
        /// Init, so replays reach the same code paths.
        /// </summary>
        public CombatReplayController ReplayController
        {
            get
            {
                return this.Controller as CombatReplayController;
            }
        }

        /// <summary>
        /// Null when there is no combat controller; callers that send commands use it unchecked,
        /// while ToggleAIMode skips its work when it is null.
        /// </summary>
        public IBattleComms BattleComms
        {
            get
            {
                if (BattleController != null)
                {
                    return BattleController.Comms;
                }
                return null;
            }
        }

        public bool IsReplay
        {
            get
            {
                return mIsReplay;
            }
        }

        public string BattleLocClientCoordinate
        {
            get { return this.mInitParams.BattleLocClientCoords; }
        }

        /// <summary>
        /// Base behaviour: the feature is always enabled and the setter throws, so only derived
        /// views that override these properties can lock input features.
        /// </summary>
        public virtual bool MovementDisabled
        {
            get { return false; }
            set { throw new NotSupportedException("MovementDisabled Set should only be called by tutorial scripts"); }
        }

        public virtual bool RotateDisabled
        {
            get { return false; }
            set { throw new NotSupportedException("RotateDisabled Set should only be called by tutorial scripts"); }
        }

        public virtual bool GroupSelectionDisabled
        {
            get { return false; }
            set { throw new NotSupportedException("GroupSelectionDisabled Set should only be called by tutorial scripts"); }
        }

        public virtual bool DragSelectDisabled
        {
            get { return false; }
            set { throw new NotSupportedException("DragSelectDisabled Set should only be called by tutorial scripts"); }
        }

        public virtual bool HideShipSelectionUI
        {
            get { return false; }
            set { throw new NotSupportedException("HideShipSelectionUI Set should only be called by tutorial scripts"); }
        }

        public virtual bool HideShipArcs
        {
            get { return false; }
            set { throw new NotSupportedException("HideShipArcs Set should only be called by tutorial scripts"); }
        }

        public virtual bool SelectAllDisabled
        {
            get { return false; }
            set { throw new NotSupportedException("SelectAllDisabled Set should only be called by tutorial scripts"); }
        }

        public virtual bool CombatNodeDragDisabled
        {
            get { return false; }
            set { throw new NotSupportedException("CombatNodeDragDisabled Set should only be called by tutorial scripts"); }
        }

        /// <summary>
        /// The AI mode context entry is reset before base.Init so the HUD starts in the off state.
        /// If the controller already has full state the data-loaded handler runs now; otherwise it
        /// runs from the OnReceivedFullState event registered below.
        /// </summary>
        public override void Init(ViewDescr d, GameController controller)
        {
            DebugUtils.Assert(controller is CombatController);
            mIsReplay = controller is CombatReplayController;

            Context.Root["/dialog.combathud.aimode"] = 0;

            base.Init(d, controller);
            // A double action counts only within VO_REPEAT_TIME seconds; Dispose sets it back to
            // zero.
            Singleton<InputManager>.Inst.WaitTimeForDoubleAction = VO_REPEAT_TIME;

            // Tells the audio mixer the game is leaving peace state; Dispose reverses this.
            Singleton<AudioStateMixer>.Inst.OnPeaceStateChanged(false, false);

            if (BattleController.HasReceivedFullState)
                OnControllerDataLoaded();
        }

        /// <summary>
        /// Runs base disposal first, then undoes the global changes Init made: time scale, HUD
        /// context data, input lock, double-action time and peace audio state. HUD event handlers
        /// are detached before the HUD object is destroyed so no callback reaches a disposed view.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            // A paused replay sets the time scale to zero, so it is restored here.
            TimeManager.TimeScale = 1f;

            mSelectedShips = null;
            mModules = null;
            mGroupsCommand = null;

            Context.Root.ClearData("/dialog.combathud");

            Disposable.SafeDispose(ref mLasso);

            if (mCombatHud != null)
            {
                mCombatHud.OnReplayPlayPauseRepeat -= this.OnCombatHudReplayPlayPauseRepeat;
                mCombatHud.OnReplayQuit -= this.OnCombatHudReplayQuit;
                NGUITools.Destroy(mCombatHud.gameObject);
                mCombatHud = null;
            }

            if (mRadarHUD != null)
            {
                NGUITools.Destroy(mRadarHUD.gameObject);
                mRadarHUD = null;
            }

            Disposable.SafeDispose(ref mRadarDisplay);

            // Releases any lock still held by an unfinished gesture.
            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);
            Singleton<InputManager>.Inst.WaitTimeForDoubleAction = 0;
            Singleton<AudioStateMixer>.Inst.OnPeaceStateChanged(true, false);
        }

        /// <summary>
        /// Each subscription here has a matching removal in ClearControllerEvents; a replay
        /// controller gets both sets because it is also a CombatController.
        /// </summary>
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();

            CombatController controller = this.BattleController;
            if (controller != null)
            {
                controller.OnNewObject += OnNewCombatObject;
                controller.OnBattleEnded += OnBattleEnded;
                controller.OnChangeState += OnChangeState;
                controller.OnReceivedFullState += OnControllerDataLoaded;
            }

            CombatReplayController replayController = this.ReplayController;
            if (replayController != null)
            {
                replayController.OnPauseStateChanged += this.OnReplayPauseStateChanged;
                replayController.OnRestart += this.OnRestart;
            }
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();
            CombatController controller = this.BattleController;
            if (controller != null)
            {
                controller.OnNewObject -= OnNewCombatObject;
                controller.OnBattleEnded -= OnBattleEnded;
                controller.OnChangeState -= OnChangeState;
                controller.OnReceivedFullState -= OnControllerDataLoaded;
            }

            CombatReplayController replayController = this.ReplayController;
            if (replayController != null)
            {
                replayController.OnPauseStateChanged -= this.OnReplayPauseStateChanged;
                replayController.OnRestart -= this.OnRestart;
            }
        }

        /// <summary>
        /// A replay restart clears earned stars so they can be awarded again as the replay plays.
        /// </summary>
        void OnRestart()
        {
            if (mCombatHud != null && mCombatHud.mCombatStarsGroup != null)
            {
                mCombatHud.mCombatStarsGroup.Reset();
            }
        }

        void OnReplayPauseStateChanged(bool isPaused)
        {
            // Pausing a replay freezes the game clock by setting the global time scale to zero.
            TimeManager.TimeScale = isPaused ? 0f : 1f;
        }

        void OnNewCombatObject(CombatObjectController obj)
        {
            OnCreateControllerObject(obj);
        }

        /// <summary>
        /// Loads the indicator prefab as a queued dialog in the scene layer; the scene position is
        /// carried through to OnIndicatorLoaded.
        /// </summary>
        public void InitIndicator(Vector3 scenePosition)
        {
            Singleton<UIManager>.Inst.QueueDialog("ReusableIndicator", "UIAssets/Prefabs/Indicator.prefab", Call<GameObject>.Make(this.OnIndicatorLoaded, scenePosition), RootView.LAYER_SCENE, 0);
        }

        public void OnIndicatorLoaded(object obj, Vector3 scenePosition)
        {
            // If the loaded object has no ReusableIndicator, mIndicator stays null and the next
            // TriggerIndicator queues another load.
            mIndicator = (obj as GameObject).GetComponent<ReusableIndicator>();
            if (mIndicator != null)
            {
                mIndicator.Reset(scenePosition);
            }
        }

        /// <summary>
        /// The radar is created here and tied to the game camera; OnUpdate refreshes it and OnGUI
        /// draws its texture.
        /// </summary>
        public override void InitGfx()
        {
            base.InitGfx();
            mCombatRadius = (float)Context.Root["global.vars.combatRadius"];
            mRadarDisplay = new global::Game.Visual.RadarDisplay();
            mRadarDisplay.Init(mGameCamera);
        }

        /// <summary>
        /// Base battles load the escape-range art and every other battle type loads the
        /// combat-range art; both pairs share the same callbacks, so the arc logic is the same
        /// either way.
        /// </summary>
        void LoadCombatBounds()
        {
            if (BattleController.BattleType == CombatType.Fleet2Base)
            {
                Singleton<Gfx>.Inst.CreateShape("ui/shapes/shipcombatui/arccap_escaperange.txt", "shipsbot", Call<GfxShape>.Make(this.OnEscapeRangeShapeLoaded), 0);
                Singleton<Gfx>.Inst.CreateShape("ui/shapes/shipcombatui/arccap_escaperange_radar.txt", "radarships", Call<GfxShape>.Make(this.OnEscapeRangeShapeRadarLoaded), 0);
            }
            else
            {
                Singleton<Gfx>.Inst.CreateShape("ui/shapes/shipcombatui/arccap_combatrange.txt", "shipsbot", Call<GfxShape>.Make(this.OnEscapeRangeShapeLoaded), 0);
                Singleton<Gfx>.Inst.CreateShape("ui/shapes/shipcombatui/arccap_combatrange_radar.txt", "radarships", Call<GfxShape>.Make(this.OnEscapeRangeShapeRadarLoaded), 0);
            }
        }

        /// <summary>
        /// Keeps the camera inside the battle ellipse by clamping the requested position along the
        /// line from the ellipse centre, then writes the clamped values back through x and y.
        /// </summary>
        public override void SetScrollPos(ref float x, ref float y, Transform cameraTransform)
        {
            Vector3 p = cameraTransform.position;

            Vector2 v = new Vector2(x, y);
            v = ClampPosition(BattleController.BoundsEllipseCenter, v);

            p.x = x = v.x;
            p.y = y = v.y;
            cameraTransform.position = p;
        }

        /// <summary>
        /// A server-space radius along each diagonal (scaled by the square root of one half) is
        /// projected into iso space. The iso x of the first projection gives the horizontal
        /// half-width and the negated iso y of the second gives the vertical half-height. These
        /// give the rectangle bounds around the weighted-average centre, and the ellipse bounds are
        /// set from the same projections.
        /// </summary>
        protected override void CalcBounds()
        {
            Vector2 center = Iso.serverToIsoCoords(BattleController.ServerWeightedAverage.x, BattleController.ServerWeightedAverage.y);
            Vector2 radiusX = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mCombatRadius, MathUtils.SQRT1_2 * mCombatRadius);
            Vector2 radiusY = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mCombatRadius, -MathUtils.SQRT1_2 * mCombatRadius);
            float radiusCX = radiusX.x;
            float radiusCY = -radiusY.y;

            BattleController.SetBounds(new Rect(center.x - radiusCX, center.y - radiusCY, radiusCX * 2f, radiusCY * 2f));

            BattleController.SetEllipseBounds(center, radiusX.x, radiusY.y);

            log.Info("CalcBounds - ", center);
        }

        /// <summary>
        /// Shape loading is asynchronous, so the view may already be disposed; in that case the
        /// shape is released at once and not kept.
        /// </summary>
        void OnEscapeRangeShapeLoaded(GfxShape shape)
        {
            if (IsDisposed)
            {
                shape.Dispose();
                return;
            }

            this.mEscapeArc = shape;
            // A fixed quad count for drawing the arc.
            this.mEscapeArc.NumQuads = 200;

            // The arc's server-space width is projected on both diagonals the same way CalcBounds
            // projects the combat radius, so the two can be added in iso space.
            mIsoArcWidthX = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mEscapeArc.Descr.Width, MathUtils.SQRT1_2 * mEscapeArc.Descr.Width);
            mIsoArcWidthY = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mEscapeArc.Descr.Width, -MathUtils.SQRT1_2 * mEscapeArc.Descr.Width);
        }

        void OnEscapeRangeShapeRadarLoaded(GfxShape shape)
        {
            if (IsDisposed)
            {
                shape.Dispose();
                return;
            }

            this.mEscapeArcRadar = shape;
        }

        /// <summary>
        /// Runs each frame but does nothing until both arc shapes have loaded. The arcs follow the
        /// controller's weighted-average centre, so they move as the battle centre moves.
        /// </summary>
        void UpdateEscapeArcRender()
        {
            if (mEscapeArc != null && mEscapeArcRadar != null)
            {
                mEscapeArc.Visible = true;
                mEscapeArcRadar.Visible = true;

                Vector2 center = Iso.serverToIsoCoords(BattleController.ServerWeightedAverage.x, BattleController.ServerWeightedAverage.y);
                Vector2 radiusX = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mCombatRadius, MathUtils.SQRT1_2 * mCombatRadius);
                Vector2 radiusY = Iso.serverToIsoCoords(MathUtils.SQRT1_2 * mCombatRadius, -MathUtils.SQRT1_2 * mCombatRadius);

                // The inner radii match the combat ellipse; the outer radii add the arc width on
                // each axis.
                this.mEscapeArc.SetArcRadiuses(radiusX.x, -radiusY.y, radiusX.x + mIsoArcWidthX.x, -radiusY.y + -mIsoArcWidthY.y);
                // The radar arc shares the main arc's inner edge and extends its outer edge by a
                // further 150 units on both axes.
                this.mEscapeArcRadar.SetArcRadiuses(mEscapeArc.InsideRadiusX, mEscapeArc.InsideRadiusY, mEscapeArc.OutsideRadiusX + 150, mEscapeArc.OutsideRadiusY + 150);
                this.mEscapeArc.SetArcPosition(center.x, center.y);
                this.mEscapeArcRadar.SetArcPosition(center.x, center.y);
            }
        }

        /// <summary>
        /// Shows the countdown timer on entering countdown and hides it when combat begins. If the
        /// HUD is not loaded yet, OnHudLoaded sets visibility from the controller's current state.
        /// </summary>
        void OnChangeState(CombatState newState)
        {
            if (newState == CombatState.CountDown)
            {
                if (mCombatHudInitialised && mCombatHud != null)
                {
                    mCombatHud.ShowCountdownTimer(true);
                }
            }
            else if (newState == CombatState.Begun)
            {
                if (mCombatHudInitialised && mCombatHud != null)
                {
                    mCombatHud.ShowCountdownTimer(false);
                }
            }
        }

        /// <summary>
        /// Left empty on purpose so the base background start-up does not run; backgrounds load
        /// from OnUpdate through LoadBackground once full state arrives.
        /// </summary>
        public override void InitBackground()
        { }

        public override void ReloadBackground()
        {
            if (mBackgrounds != null)
                mBackgrounds.Dispose();

            LoadBackground();
        }

        /// <summary>
        /// Does nothing, and leaves mBackgroundInitialised false, until the root view has a
        /// background system. Fleet battles pick a combat background by sector index; every other
        /// type uses the home planet background and then loads the base planet.
        /// </summary>
        public void LoadBackground()
        {
            if (Singleton<RootView>.Inst.BackgroundSystem != null)
            {
                if (BattleController.BattleType == CombatType.Fleet)
                {
                    int index = GetSectorIndex();
                    BackgroundSystemDescr.Element element = Singleton<RootView>.Inst.BackgroundSystem.CombatBackgrounds[index];
                    InitBackground(element, false);
                }
                else
                {
                    // Sets the planet context only if no planet mesh load was tried yet, so a
                    // reload does not reset it.
                    if (!this.IsPlanetMeshLoadAttempted())
                    {
                        SetHomePlanetContext(Singleton<RootView>.Inst.HomePlanetTypeContext);
                    }

                    base.InitBackground();

                    LoadBasePlanet();
                }

                mBackgroundInitialised = true;
            }
        }

        /// <summary>
        /// The order matters: target highlighting and modules update before base.OnUpdate, and the
        /// escape arc follows after. Setup steps run only once full state is known. Always returns
        /// false.
        /// </summary>
        public override bool OnUpdate(float dt)
        {
            UpdateEnemyTargetUI();

            UpdateModules(dt);

            if (mRadarDisplay != null && mGameCamera != null)
            {
                mRadarDisplay.Update(mGameCamera);
            }

            base.OnUpdate(dt);

            UpdateEscapeArcRender();
            if (BattleController.HasReceivedFullState && !mBackgroundInitialised)
            {
                // BattleRadius replaces the configured radius only when it is non-zero; CalcBounds
                // then rebuilds the rectangle and ellipse bounds from it.
                LoadCombatBounds();

                LoadBackground();

                if (BattleController.BattleRadius != 0f)
                {
                    mCombatRadius = BattleController.BattleRadius;
                    CalcBounds();
                }
            }

            if (BattleController.HasReceivedFullState && !mCombatHudInitialised)
            {
                // The flag is set right after the load request so the prefab is requested only
                // once, even though OnHudLoaded runs later.
                Singleton<DataManager>.Inst.Load("UIAssets/Prefabs/CombatHUD/CombatHUD.prefab", OnHudLoaded);

                mCombatHudInitialised = true;
            }

            if (mCombatHudInitialised && mCombatHud != null && BattleController.CurrentState == CombatState.CountDown)
            {
                mCombatHud.SetCountdownTimer(BattleController.BattleStartCountdownTimer);
            }

            if (mCombatHudInitialised && mCombatHud != null && BattleController.BattleRemainingTimer >= 0f)
            {
                if (MusicState != MUSIC_STATE.End) //Only scan while not in "end combat" state.
                {
                    // The remaining timer is in milliseconds. For example 15000 gives 15 seconds,
                    // which is within the last 20, so the music moves to End and stays there; a
                    // value of exactly 0 does not trigger it.
                    float timeInSeconds = BattleController.BattleRemainingTimer / 1000f;
                    if (timeInSeconds <= 20.0f && timeInSeconds > 0f)
                    {
                        MusicState = MUSIC_STATE.End;
                    }
                }

                if (IsReplay)
                {
                    mCombatHud.SetReplayTimer(BattleController.BattleRemainingTimer);
                }
                else
                {
                    mCombatHud.SetTimer(BattleController.BattleRemainingTimer);
                }
            }

            if (mSnapCameraToShip != null)
            {
                // Re-targeted each frame, so the camera keeps following a moving snapped ship.
                mScrollCamera.LerpTo(mSnapCameraToShip.Pos, VO_REPEAT_TIME, null);
            }

            if (!mAllShipsLoadedComplete)
            {
                if (mNumShipsLoadedIn == BattleController.TotalShipsToLoad)
                {
                    OnAllShipsLoadedComplete();
                }
            }

            // Group changes from OnGroupChanged are merged into one command per frame, with one
            // unit entry per ship index; a later change for the same ship in the same frame
            // overwrites the earlier one.
            if (mGroupsCommand.Count > 0)
            {
                Command newCmd = new Command();
                foreach (KeyValuePair<int, int> group in mGroupsCommand)
                {
                    UnitCommand uc = new UnitCommand { unit = group.Key };
                    uc.groupIndex = new GroupIndex();
                    uc.groupIndex.index = (uint)group.Value;
                    newCmd.unitCommands.Add(uc);
                }
                BattleComms.SendCommand(newCmd);
                mGroupsCommand.Clear();
            }

            UpdateMusic();

            if (mSelectionChanged)
            {
                // Published to the UI context as 1 or 0, at most once per frame no matter how many
                // selection changes happened.
                Context.Root["instances.combat.allselected"] = AreAllShipsSelected() ? 1 : 0;
                mSelectionChanged = false;
            }

            return false;
        }

        public override void OnGUI()
        {
            base.OnGUI();
           
            if (mRadarDisplay != null)
            {
                mRadarDisplay.DisplayTexture();
            }
        }

        /// <summary>
        /// Walks ships in list order. A spectator jumps the camera to the first ship. Otherwise the
        /// first ship the player owns gets the camera and, outside replays, turns on player
        /// control. If the HUD is already loaded, the saved AI setting is applied there too; if
        /// not, OnHudLoaded does it.
        /// </summary>
        void OnAllShipsLoadedComplete()
        {
            mAllShipsLoadedComplete = true;
            for (int i = 0; i < mAllShips.Count; ++i)
            {
                if (Singleton<RootView>.Inst.CombatControl.IsPlayerSpectator())
                {
                    mScrollCamera.JumpTo(mAllShips[i].Pos);
                    break;
                }
                else if (mAllShips[i].ShipController.IsPlayerOwnShip)
                {
                    if (!mIsReplay)
                        mPlayerHasControl = true;

                    if (mCombatHud != null && mPlayerHasControl)
                    {
                        mCombatHud.TurnOnPlayerControlButtons();

                        if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
                        {
                            // ToggleAIMode flips the state, so it is called only when the saved
                            // setting differs from the current mode; tutorials skip this sync.
                            if (Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>("combatHud.combatAI", out bool aiMode) &&
                                Convert.ToBoolean(mAIMode) != aiMode)
                            {
                                ToggleAIMode(true);
                            }
                        }
                    }

                    mScrollCamera.JumpTo(mAllShips[i].Pos);
                    break;
                }
            }
            log.Info("OnAllShipsLoadedComplete: Player has control: ", mPlayerHasControl, " hud ", mCombatHud != null);

            if (combatCardManager != null)
            {
                combatCardManager.OnGroupChanged();
            }
        }

        /// <summary>
        /// Each module's shield-overload state and UI advance by the frame time; modules are null
        /// after Dispose.
        /// </summary>
        void UpdateModules(float dt)
        {
            if (mModules == null)
                return;

            for (int i = 0; i < mModules.Count; ++i)
            {
                global::Game.Entity.Base.Module m = mModules[i];

                m.UpdateShieldOverload(dt);
                m.UpdateModuleUI(dt);
            }
        }

        /// <summary>
        /// Marks which ships and modules are the primary target of any selected ship. Targets are
        /// de-duplicated, and each id is removed once matched, so one id highlights at most one
        /// entity. For example, selected ships targeting 5, 5 and 9 give [5, 9]; ship 5 matches and
        /// only 9 is left to search among the modules. Entities whose flag is unchanged are not
        /// written.
        /// </summary>
        void UpdateEnemyTargetUI()
        {
            if (IsDisposed)
                return;

            int i = 0;
            int j = 0;
            List<int> targetedEnemyIds = new List<int>();
            
            // Iterate over all selected ships and save primary target ids
            for (i = 0; i < mSelectedShips.Count; ++i)
            {
                targetedEnemyIds.Add(mSelectedShips[i].PrimaryTargetId);
            }

            // Create a list of distinct target ids
            List<int> notFoundTargetIds = targetedEnemyIds.Distinct().ToList();

            // Iterate over all ships and change the targeted state
            bool found = false;                
            for (i = 0; i < mAllShips.Count; i++)
            {
                found = false;

                // Scans backwards so RemoveAt(j) does not shift entries still to be checked.
                for (j = notFoundTargetIds.Count-1; j >= 0; --j)
                {
                    if (notFoundTargetIds[j] == mAllShips[i].ServerIdInt)
                    {                            
                        notFoundTargetIds.RemoveAt(j);
                        found = true;
                        break;
                    }
                }

                if (mAllShips[i].IsBeingTargeted != found)
                {
                    mAllShips[i].IsBeingTargeted = found;
                }
            }
            
            // Optimisation to stop updating modules if no unit is being targeted
            if (notFoundTargetIds.Count < 1)
            {
                return;
            }

            // Iterate over all modules and change the targeted state
            for (i = 0; i < mModules.Count; i++)
            {
                found = false;

                for (j = notFoundTargetIds.Count - 1; j >= 0; --j)
                {
                    if (notFoundTargetIds[j] == mModules[i].ServerIdInt)
                    {
                        // A dead module is not counted as a match: its id stays in the list and
                        // the module is flagged as not targeted.
                        if (mModules[i].CombatModuleControl != null && !mModules[i].CombatModuleControl.IsDead)
                        {
                            notFoundTargetIds.RemoveAt(j);
                            found = true;
                            break;
                        }
                    }
                }

                if (mModules[i].IsBeingTargeted != found)
                {
                    mModules[i].IsBeingTargeted = found;
                }
            }
        }

        /// <summary>
        /// Linear search by server id; returns null when no ship matches. GetModuleFromServerId
        /// works the same way over modules.
        /// </summary>
        public Ship GetShipFromServerId(int ServerId)
        {
            for (int i = 0; i < mAllShips.Count; ++i)
            {
                if (mAllShips[i].ServerIdInt == ServerId)
                {
                    return mAllShips[i];
                }
            }
            return null;
        }

        public global::Game.Entity.Base.Module GetModuleFromServerId(int ServerId)
        {
            for (int i = 0; i < mModules.Count; i++)
            {
                if (mModules[i].ServerIdInt == ServerId)
                {
                    return mModules[i];
                }
            }
            return null;
        }
        
        public void DetatchCameraFromShip()
        {
            mSnapCameraToShip = null;
        }

        /// <summary>
        /// The camera lerps to the ship's current position; with snap set it keeps following the
        /// ship until something clears the snap.
        /// </summary>
        public void ScrollToShip(Ship s, bool snap, float time = 0.25f)
        {
            mScrollCamera.LerpTo(s.Pos, time, null);
            if (snap)
            {
                mSnapCameraToShip = s;
            }
        }
        
        /// <summary>
        /// Returns to the previous view and passes along the battle log and battle id.
        /// </summary>
        void OnBattleEnded(string battleLog, string battleid)
        {
            Singleton<RootView>.Inst.RequestPreviousView(battleLog, battleid, false);
        }

        public void ShipEscaped(Ship ship)
        {
            if (OnShipEscaped != null)
            {
                OnShipEscaped.Invoke(ship);
            }
        }

        /// <summary>
        /// Attaches the HUD prefab under the UI root and wires its replay buttons. It then replays
        /// anything buffered before it existed: player-control buttons, the AI light, spectators
        /// and star states.
        /// </summary>
        void OnHudLoaded(object obj)
        {
            GameObject hudPrefab = obj as GameObject;
            DebugUtils.Assert(obj != null);
            GameObject hudObj = NGUITools.AddChild(Game.Inst.UIRoot, hudPrefab);

            mCombatHud = hudObj.GetComponent<CombatHUDController>();
            mCombatHud.ShowCountdownTimer(BattleController.CurrentState == CombatState.CountDown);
            mCombatHud.OnReplayPlayPauseRepeat += this.OnCombatHudReplayPlayPauseRepeat;
            mCombatHud.OnReplayQuit += this.OnCombatHudReplayQuit;

            if (mPlayerHasControl)
            {
                mCombatHud.TurnOnPlayerControlButtons();
                // always init aiMode to show proper light icon
                if (Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active && 
                    Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>("combatHud.combatAI", out bool aiMode) &&
                    Convert.ToBoolean(mAIMode) != aiMode)
                {
                    ToggleAIMode(true);
                }
            }

            log.Info("OnHudLoaded: Player has control: ", mPlayerHasControl);

            foreach (KeyValuePair<int, string> kvp in mPendingSpectatorStates)
            {
                mCombatHud.AddSpectator(kvp.Key, kvp.Value);
            }
            // Nulled so AddSpectator and RemoveSpectator no longer buffer; from now on they go
            // straight to the HUD.
            mPendingSpectatorStates = null;

            if (mPendingStarStates != null)
            {
                for (int i = 0; i < mPendingStarStates.Count; ++i)
                {
                    // Buffered stars are passed with delayed set to true, unlike live ones.
                    HandleStarState(mPendingStarStates[i], true);
                }
            }
            mPendingStarStates = null;
        }

        public void OnRadarHUDLoaded(object obj)
        {
            DebugUtils.Assert(obj != null);
            mRadarHUD = NGUITools.AddChild(Game.Inst.UIRoot, obj as GameObject);
        }

        /// <summary>
        /// Replay HUD buttons are ignored in live battles. Quitting returns to the previous view
        /// without a battle log or id.
        /// </summary>
        void OnCombatHudReplayQuit()
        {
            if (!IsReplay || ReplayController == null)
                return;

            Singleton<RootView>.Inst.RequestPreviousView(null, null, false);
        }

        void OnCombatHudReplayPlayPauseRepeat()
        {
            if (!IsReplay || ReplayController == null)
                return;

            // One button doubles as play/pause and, once the replay has finished, as restart.
            if (ReplayController.IsFinished)
            {
                ReplayController.Restart();
            }
            else
            {
                ReplayController.TogglePause();
            }
        }

        public void AddSpectator(int id, string name)
        {
            if (mCombatHud != null)
            {
                mCombatHud.AddSpectator(id, name);
            }
            else if (mPendingSpectatorStates != null)
            {
                mPendingSpectatorStates[id] = name;
            }
        }

        public void RemoveSpectator(int id)
        {
            if (mCombatHud != null)
            {
                mCombatHud.RemoveSpectator(id);
            }
            else if (mPendingSpectatorStates != null && mPendingSpectatorStates.ContainsKey(id))
            {
                mPendingSpectatorStates.Remove(id);
            }
        }

        /// <summary>
        /// Forwards to the HUD's star group when it exists. Otherwise the id is queued in order,
        /// and duplicates are kept, for OnHudLoaded to replay.
        /// </summary>
        public void HandleStarState(uint id, bool delayed = false)
        {
            if (mCombatHud != null && mCombatHud.mCombatStarsGroup != null)
            {
                mCombatHud.mCombatStarsGroup.HandleStarState(id, delayed); 
            }
            else
            {
                if (mPendingStarStates == null)
                {
                    mPendingStarStates = new List<uint>();
                }
                mPendingStarStates.Add(id);
            }
        }

        /// <summary>
        /// The audio mixer is notified only when the value changes, so setting the same state each
        /// frame has no effect.
        /// </summary>
        MUSIC_STATE MusicState
        {
            get
            {
                return mMusicState;
            }

            set
            {
                if (mMusicState != value)
                {
                    Singleton<AudioStateMixer>.Inst.SecondaryStateInfo = (int)value;
                    mMusicState = value;
                }
            }
        }

        /// <summary>
        /// Called from outside with positive or negative amounts; UpdateMusic samples and resets
        /// the total every three seconds.
        /// </summary>
        public void AdjustBattleIntensity(int adjustment)
        {
            mIntensityCount += adjustment;
        }

        /// <summary>
        /// Every three seconds the intensity count is divided by the three-second window and
        /// compared with the threshold. For example, 9 events give 3 per second; if that reaches
        /// the threshold the high timer starts and the low timer stops, otherwise the reverse. The
        /// selected intensity branch then runs every frame until the End state.
        /// </summary>
        void UpdateMusic()
        {
            // check ship VO numbers to see if we have enough for combat to begin to a warn-up phase
            mMusicRampDecrementTimer -= Time.deltaTime;
            if (mMusicRampDecrementTimer <= 0f)
            {
                mMusicRampDecrementTimer = 3f;
                
                // The timer was just reset to 3, so this divides by the sample length rather than
                // by a leftover remainder.
                if (mIntensityCount / mMusicRampDecrementTimer >= AudioSettings.Inst.CombatIntensityThreshold)
                {
                    mIntensityLowTimer = 0f;

                    // Starts the timer only if it is not already running, so the warm-up time
                    // keeps counting across samples.
                    if (mIntensityHighTimer == 0)
                    {
                        mIntensityHighTimer = 0.01f;
                    }
                }
                else
                {
                    mIntensityHighTimer = 0f;

                    if (mIntensityLowTimer == 0)
                    {
                        mIntensityLowTimer = 0.01f;
                    }
                }
                mIntensityCount = 0;
            }

            if (MusicState != MUSIC_STATE.End)
            {
                if (mMusicIntensityHigh)
                {
                    UpdateMusicHighIntensity();
                }
                else
                {
                    UpdateMusicLowIntensity();
                }
                mLowIntensiveMusicTrigger = false;
            }
        }

        /// <summary>
        /// In high mode, idle music restarts the High state after the loop delay. Once the battle
        /// is quiet, the low timer counts up to the cooldown time, then all music stops and the
        /// view falls back to Tension in low mode.
        /// </summary>
        void UpdateMusicHighIntensity()
        {
            // checking when battle is low
            if (Singleton<MusicManager>.Inst.IsIdle && mMusicLoopDelayTimer > MUSIC_LOOP_DELAY_TIME)
            {
                MusicState = MUSIC_STATE.High;
                mMusicLoopDelayTimer = 0.01f;
            }
            else if (mIntensityLowTimer > 0f)
            {
                if (mIntensityLowTimer >= AudioSettings.Inst.ComabtIntensityCooldownTime)
                {
                    Singleton<MusicManager>.Inst.StopAll();
                    mMusicIntensityHigh = false;
                    mMusicLoopDelayTimer = 0.01f;
                    MusicState = MUSIC_STATE.Tension;
                }
                else
                {
                    mIntensityLowTimer += Time.deltaTime;
                }
            }
        }

        /// <summary>
        /// In low mode, idle music, or the trigger with an expired loop delay, restarts Low. A
        /// running high timer counts up to the warm-up time and then switches to High in high mode.
        /// </summary>
        void UpdateMusicLowIntensity()
        {
            if ((mLowIntensiveMusicTrigger && mMusicLoopDelayTimer > MUSIC_LOOP_DELAY_TIME) ||
                Singleton<MusicManager>.Inst.IsIdle)
            {
                MusicState = MUSIC_STATE.Low;
                mMusicLoopDelayTimer = 0.01f;
            }
            else if (mIntensityHighTimer > 0f)
            {
                if (mIntensityHighTimer >= AudioSettings.Inst.CombatIntensityWarmupTime)
                {
                    MusicState = MUSIC_STATE.High;
                    mMusicIntensityHigh = true;
                    mMusicLoopDelayTimer = 0.01f;
                }
                else
                {
                    mIntensityHighTimer += Time.deltaTime;
                }
            }
            else if (Singleton<MusicManager>.Inst.IsIdle)
            {
                MusicState = MUSIC_STATE.Tension;
            }
        }

        /// <summary>
        /// A debug text line showing the current intensity count against the threshold.
        /// </summary>
        public string GetCombatAudioInfo()
        {
            string output = "\nCombat Audio: ";
            output += mIntensityCount + "/" + AudioSettings.Inst.CombatIntensityThreshold;

            return output;
        }

        /// <summary>
        /// When the input lock is taken away in the middle of a gesture, the matching end method
        /// runs so the state returns to Normal. The lasso and drag-rotate endings are skipped once
        /// the view is disposed.
        /// </summary>
        public override bool OnLockRemoved()
        {
            if (mInputState == INPUT_STATE.Lasso && !IsDisposed)
                LassoEnd();

            if (mInputState == INPUT_STATE.DragRect)
                DragRectSelectEnd();

            if (mInputState == INPUT_STATE.DragMoveAndSetEndRotation && !IsDisposed)
                MoveAndSetEndRotationEnd();

            return true;
        }

        /// <summary>
        /// Routes an empty-space input action through the gesture state machine. Spectators and the
        /// base owner get only the base handling. In Normal state the checks run in a fixed order
        /// and the first match wins, so an action that fits several checks goes to the earliest
        /// one.
        /// </summary>
        public override bool OnEmptySpaceAction(int action)
        {
            if (this.BattleController.IsPlayerSpectator() || this.BattleController.BaseOwner.ToString() == Singleton<Config>.Inst.USER_ID)
                return base.OnEmptySpaceAction(action);

            if (mSnapCameraToShip != null)
            {
                mSnapCameraToShip = null;
            }

            // Action 63 is consumed here without any handling; the camera snap has already been
            // cleared.
            if (action == 63)
                return false;

            if (mInputState == INPUT_STATE.Lasso)
            {
                if (IsLassoSelect(action))
                    return LassoSelect();
                else if (IsLassoEnd(action))
                    return LassoEnd();
            }
            else if (mInputState == INPUT_STATE.DragRect)
            {
                if (IsDragRectSelectUpdate(action))
                    return DragRectSelect();

                if (IsDragRectSelectEnd(action))
                    return DragRectSelectEnd();
            }
            else if (mInputState == INPUT_STATE.DragMoveAndSetEndRotation)
            {
                // Each action during a drag-rotate either updates the arrow or, on release,
                // finishes the move.
                if (Singleton<InputManager>.Inst.IsReleaseAction())
                {
                    MoveAndSetEndRotationEnd();
                }
                else
                {
                    MoveAndSetEndRotationUpdate();
                }
            }
            else
            {
                if (IsMoveShips(action))
                    return MoveShips(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                else if (IsStrafeShips(action))
                    return StrafeShips(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                else if (IsMoveShipsDynamicStrafe(action))
                    return MoveShipsDynamicStrafe(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                else if (IsLassoSelect(action))
                    return LassoSelect();
                else if (IsCancelAction(action))
                    return CancelActionsOnSelectedShips();
                else if (IsMoveAndSetEndRotation(action))
                    return MoveAndSetEndRotationUpdate();
                else if (IsDragRectSelectStart(action))
                    return DragRectSelect();
                else if (IsSetSelectionAsGroup(action))
                    return SetSelectionAsGroup(Singleton<InputManager>.Inst.LastNumKey);
                else if (IsAddSelectionToGroup(action))
                    return AddSelectionToGroup(Singleton<InputManager>.Inst.LastNumKey);
                else if (IsShiftGroupSelectionLeft(action))
                    return ShiftGroupSelection(-1);
                else if (IsShiftGroupSelectionRight(action))
                    return ShiftGroupSelection(1);
                else if (IsSelectGroup(action))
                    return SelectGroup(Singleton<InputManager>.Inst.LastNumKey);
                else if (IsSelectAllShips(action))
                    return SelectAllShips();
            }

            return base.OnEmptySpaceAction(action);
        }

        /// <summary>
        /// Plain move, strafe and dynamic-strafe orders need a selection and a click without a
        /// drag, so a drag with the same action code is left for the drag handlers.
        /// </summary>
        bool IsMoveShips(int action)
        {
            return !MovementDisabled &&
                action == 21 &&
                mSelectedShips.Count > 0 &&
                !Singleton<InputManager>.Inst.HasBeenDragged();
        }

        /// <summary>
        /// Converts the screen point to world space, turns strafe off on every selected ship, and
        /// moves the group so it is centred on that point.
        /// </summary>
        public virtual bool MoveShips(Vector2 screenPosition)
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveShips";

            Vector2 mousepos = Camera.main.ScreenToWorldPoint(screenPosition);

            SetSelectedShipsToMoveOrStrafe(false);

            MoveSelectedShipsToLocation(mousepos.x, mousepos.y);

            return true;
        }

        bool IsStrafeShips(int action)
        {
            return !MovementDisabled &&
                action == 22 &&
                mSelectedShips.Count > 0 &&
                !Singleton<InputManager>.Inst.HasBeenDragged();
        }

        public virtual bool StrafeShips(Vector2 screenPosition)
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "StrafeShips";

            Vector2 mousepos = Camera.main.ScreenToWorldPoint(screenPosition);

            SetSelectedShipsToMoveOrStrafe(true);

            MoveSelectedShipsToLocation(mousepos.x, mousepos.y);

            return true;
        }

        bool IsMoveShipsDynamicStrafe(int action)
        {
            return !MovementDisabled &&
                action == 23 &&
                mSelectedShips.Count > 0 &&
                !Singleton<InputManager>.Inst.HasBeenDragged();
        }

        /// <summary>
        /// Keeps strafe on only if every selected ship already strafes; one non-strafing ship
        /// switches the whole selection to normal movement.
        /// </summary>
        public virtual bool MoveShipsDynamicStrafe(Vector2 screenPosition)
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveShips Dynamic Strafe";

            Vector2 mousepos = Camera.main.ScreenToWorldPoint(screenPosition);

            SetSelectedShipsToMoveOrStrafe(AllSelectedShipsInStrafeMode());

            MoveSelectedShipsToLocation(mousepos.x, mousepos.y);

            return true;
        }

        /// <summary>
        /// True when nothing is selected.
        /// </summary>
        public bool AllSelectedShipsInStrafeMode()
        {
            for (int i = 0; i < mSelectedShips.Count; i++)
            {
                if (!mSelectedShips[i].Strafe)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// On handheld devices no drag is needed; action 37 alone starts the move-and-rotate
        /// gesture.
        /// </summary>
        protected virtual bool IsMoveAndSetEndRotation(int action)
        {
            return action == 37 &&
                mSelectedShips.Count > 0 &&
                (Singleton<InputManager>.Inst.HasBeenDragged() || SystemInfo.deviceType == DeviceType.Handheld);
        }

        /// <summary>
        /// The first call enters the drag-rotate state, creates the direction arrow and locks
        /// input, and on handhelds also shows the destination indicator. Later calls stretch the
        /// arrow from the press point to the current pointer.
        /// </summary>
        public bool MoveAndSetEndRotationUpdate()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveAndSetEndRotationUpdate";
            if (mInputState != INPUT_STATE.DragMoveAndSetEndRotation)
            {
                if (SystemInfo.deviceType == DeviceType.Handheld)
                {
                    TriggerIndicator(Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
                }

                mInputState = INPUT_STATE.DragMoveAndSetEndRotation;

                mDirectionalArrow = new DirectionalArrow();
                mDirectionalArrow.Init(true);

                mNormalIEvent = Singleton<InputManager>.Inst.LockCurrent();
            }
            else
            {
                mDirectionalArrow.SetStartAndEnd(
                    Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition), 
                    Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
            }

            return true;
        }

        /// <summary>
        /// If the arrow is long enough, the selection moves to the press point and turns to face
        /// the release point; a short drag sends nothing. The state, arrow and input lock are
        /// always cleaned up.
        /// </summary>
        public virtual bool MoveAndSetEndRotationEnd()
        {
            Singleton<InputManager>.Inst.LastProcessedAction = "MoveAndSetEndRotationEnd";
            if (mDirectionalArrow.ValidLength)
            {
                SetSelectedShipsToMoveOrStrafe(false);

                Vector2 start = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition);
                Vector2 end = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                // The raw iso drag vector, used to turn each action node at once; the rotation
                // command itself uses the server-space angle.
                Vector2 lookat = end - start;

                MoveSelectedShipsToLocation(start.x, start.y);

                float rotation = GetLookatRotation(start, end);

                Command cmd = new Command();
                for (int u = 0; u < mSelectedShips.Count; ++u)
                {
                    RotateShip(cmd, mSelectedShips[u], rotation, false);

                    // This is the best way to make node immediately rotate;
                    // will just be a natural slerp after and will have no server incoming update
                    if (mSelectedShips[u].ActionNode)
                    {
                        mSelectedShips[u].ActionNode.OverwriteServerRotation = lookat;
                    }
                }

                // The move goes out in its own command from MoveSelectedShipsToLocation; all
                // rotations are batched into this second one.
                BattleComms.SendCommand(cmd);
            }

            mInputState = INPUT_STATE.Normal;

            mDirectionalArrow.Dispose();
            mDirectionalArrow = null;

            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);

            return true;
        }

        /// <summary>
        /// For one of the player's own ships, it is deselected, and if it was primary the first
        /// remaining selected ship becomes primary. For other ships, one random live own ship that
        /// had it as primary target plays the target-destroyed line. In both cases the ship leaves
        /// mAllShips.
        /// </summary>
        public void OnShipDeath(Ship s)
        {
            if (s == null || s.ShipController == null)
            {
                log.Warn("OnShipDeath. Ship or controller is null. Ship - ", s);
                return;
            }

            if (s.ShipController.IsPlayerOwnShip)
            {
                bool sel = s.PrimarySelected;

                SelectShip(s, false, false);

                if (sel && mSelectedShips.Count >= 1)
                {
                    SetPrimarySelected(mSelectedShips[0]);
                }
            }
            else if (mAllShips != null)
            {
                List<Ship> otherSelected = new List<Ship>();
                for (int i = 0; i < mAllShips.Count; ++i)
                {
                    if (mAllShips[i].IsDisposed || mAllShips[i].IsDying)
                    {
                        continue;
                    }

                    if (mAllShips[i].ShipController.IsPlayerOwnShip && mAllShips[i].PrimaryTargetId == s.ServerIdInt)
                        otherSelected.Add(mAllShips[i]);
                }

                if (otherSelected.Count > 0)
                {
                    int selectedIndex = UnityEngine.Random.Range(0, otherSelected.Count);
                    if (otherSelected[selectedIndex] != null && otherSelected[selectedIndex].ShipController != null)
                    {
                        Singleton<VoiceActor>.Inst.Play(otherSelected[selectedIndex].ShipController.VoiceActorInt, "voshipprimarytargetdestroyed", otherSelected[selectedIndex], MathUtils.ToVector3(otherSelected[selectedIndex].Pos));
                    }
                    else
                    {
                        log.Warn("Cannot play voshipprimarytargetdestroyed. Selected targetting ship or controller is null: ship = ", otherSelected[selectedIndex]);
                    }
                }
            }

            if (mAllShips != null)
            {
                mAllShips.Remove(s);
            }
        }

        /// <summary>
        /// Counts own ships that are alive and not escaped and compares with the selection size.
        /// With no such ships the result is true even for an empty selection.
        /// </summary>
        public bool AreAllShipsSelected()
        {
            int myShips = 0;
            for (int i = 0; i < mAllShips.Count; ++i)
            {
                if (mAllShips[i].ShipController.IsPlayerOwnShip && !mAllShips[i].HasEscaped && !mAllShips[i].ShipController.IsDead)
                {
                    ++myShips;
                }
            }

            return mSelectedShips.Count >= myShips;
        }

        public void ToggleSelectAll()
        {
            if (AreAllShipsSelected())
            {
                UnselectAllShips(false, null);
            }
            else
            {
                SelectAllShips();
            }
        }

        /// <summary>
        /// Iterates backwards because SelectShip removes entries from the list being walked;
        /// excludedShip stays selected.
        /// </summary>
        public void UnselectAllShips(bool isScriptCommand = false, Ship excludedShip = null)
        {
            for (int i = mSelectedShips.Count - 1; i >= 0; --i)
            {
                if (mSelectedShips[i] != excludedShip)
                {
                    SelectShip(mSelectedShips[i], false, true, isScriptCommand);
                }
            }
        }

        public bool IsSelectAllShips(int action)
        {
            return !SelectAllDisabled && (action == 19);
        }

        public bool SelectAllShips(bool isScriptCommand = false)
        {
            for (int i = 0; i < mAllShips.Count; ++i)
            {
                if (mAllShips[i].ShipController.IsPlayerShip())
                {
                    SelectShip(mAllShips[i], true, isScriptCommand, false);
                }
            }

            return true;
        }

        /// <summary>
        /// Selection changes are flagged even for dying or escaped ships that are then ignored. A
        /// new ship is appended; selecting one already selected only makes it primary. The select
        /// voice is shared across ships and throttled to once per VO_REPEAT_TIME, and the timestamp
        /// is updated even when playSound is false.
        /// </summary>
        public virtual void SelectShip(Ship ship, bool select = true, bool playSound = true, bool isScriptCommand = false)
        {
            mSelectionChanged = true;
            int index = -1;

            if (ship.IsDying || ship.HasEscaped)
            {
                return;
            }

            //find currently selected ship
            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                if (mSelectedShips[i] == ship)
                {
                    index = i;
                    break;
                }
            }

            if (select)
            {
                if (index == -1)
                {
                    mSelectedShips.Add(ship);
                    ship.SetSelected(true);

                    if (onShipSelectedInScene != null)
                        onShipSelectedInScene(ship, true);

                    if (!mLastTimeSoundPlayed.ContainsKey("select") || (Time.time - mLastTimeSoundPlayed["select"]) > VO_REPEAT_TIME)
                    {
                        mLastTimeSoundPlayed["select"] = Time.time;
                        if (playSound)
                        {
                            Singleton<VoiceActor>.Inst.Play(ship.ShipController.VoiceActorInt, "voshipselect", ship, ship.Pos);
                        }
                    }
                }

                SetPrimarySelected(ship);
            }
            else if (!select)
            {
                if (index>-1)
                {
                    mSelectedShips.RemoveAt(index);
                    ship.SetSelected(false);

                    if (onShipSelectedInScene != null)
                        onShipSelectedInScene(ship, false);
                }

                // Deselecting the primary ship leaves no primary; callers such as OnShipDeath pick
                // a new one when needed.
                if (ship == mPrimarySelectedShip)
                {
                    SetPrimarySelected(null);
                }
            }

            mSnapCameraToShip = null;
        }

        //This function deselects all currently selected ships 
        //if the given ship wasn't previously selected
        public void SelectOnlyThisShipIfNotSelected(Ship ship)
        {
            if (mSelectedShips.IndexOf(ship) < 0)
            {
                UnselectAllShips(false, null);

                SelectShip(ship);
            }
        }

        public void SetSelectedShipsToMoveOrStrafe(bool strafe = false)
        {
            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                mSelectedShips[i].Strafe = strafe;
            }
        }

        /// <summary>
        /// Returning early for the same ship avoids clearing and then setting its flag again.
        /// </summary>
        public void SetPrimarySelected(Ship ship)
        {
            if (mPrimarySelectedShip == ship)
                return;

            if (mPrimarySelectedShip != null)
                mPrimarySelectedShip.PrimarySelected = false;

            mPrimarySelectedShip = ship;

            if (ship != null)
                ship.PrimarySelected = true;
        }

        /// <summary>
        /// Matches player ships by exact type string and adds them to the current selection without
        /// clearing it first.
        /// </summary>
        public void SelectAllShipsOfType(string type)
        {
            for (int i = 0; i < mAllShips.Count; ++i)
            {
                if (mAllShips[i].ShipController.IsPlayerShip() && 
                    mAllShips[i].GetTypeString() == type)
                {
                    SelectShip(mAllShips[i]);
                }
            }
        }

        //For changing strafe mode from a node.
        public virtual void HandleActionNodeStrafeToggle(Ship ship, bool strafe)
        {
            if (MovementDisabled)
            {
                return;
            }

            if (mSelectedShips.IndexOf(ship) >= 0)
            {
                for (int i = 0; i < mSelectedShips.Count; ++i)
                {
                    mSelectedShips[i].ActionNode.SetStrafe(strafe);
                }
            }
            else
            {
                ship.ActionNode.SetStrafe(strafe);
            }
        }

        //Takes a wold position
        public void MoveSelectedShipsToLocation(float x, float y)
        {
            if (MovementDisabled)
            {
                return;
            }

            float xOffset = 0.0f;
            float yOffset = 0.0f;
            //Move to world position based on previously selected ship
            if (GfxQualitySettings.Inst.CurrentDevice != GfxQualitySettings.DeviceType.Mobile && mPrimarySelectedShip != null)
            {
                xOffset = x - mPrimarySelectedShip.Pos.x;
                yOffset = y - mPrimarySelectedShip.Pos.y;
            }
            else //use average position from ships
            {
                Vector2 avg = Vector2.zero;
                for (int i = 0; i < mSelectedShips.Count; ++i)
                {
                    avg += mSelectedShips[i].Pos;
                }

                // With no selected ships this divides by zero, but the relative move then loops
                // over no ships and sends an empty command.
                avg /= mSelectedShips.Count;

                xOffset = x - avg.x;
                yOffset = y - avg.y;
            }

            MoveSelectedShipsByRelativeVector(xOffset, yOffset);
        }

        /// <summary>
        /// Adds one move order to the shared command instead of sending it. The first manual move
        /// lifts the music from Tension to Low. Fleet battles clamp the target to the battle
        /// ellipse along the path from the ship. The node moves at once, and the server coordinates
        /// are truncated to integers.
        /// </summary>
        public virtual void MoveShipToLocation(Command cmd, Ship ship, float x, float y, float rotation)
        {
            if (MovementDisabled || ship == null)
            {
                return;
            }

            if (cmd == null)
            {
                log.Error("MoveShipToLocation: No Command passed to function");
                return;
            }

            if (MusicState == MUSIC_STATE.Tension)
            {
                MusicState = MUSIC_STATE.Low;
            }

            if ((ship.ShipController != null) && (!mLastTimeSoundPlayed.ContainsKey("move") || (Time.time - mLastTimeSoundPlayed["move"]) > VO_REPEAT_TIME))
            {
                mLastTimeSoundPlayed["move"] = Time.time;
                Singleton<VoiceActor>.Inst.Play(ship.ShipController.VoiceActorInt, "voshipmove", ship, MathUtils.ToVector3(ship.Pos));
            }
            
            Vector2 newPos = new Vector2(x, y);

            if (BattleController != null && BattleController.BattleType == CombatType.Fleet)
                newPos = this.ClampPosition(ship.Pos, new Vector2(x, y));

            Vector2 serverPos = Iso.isoToServerCoords(newPos.x, newPos.y);

            if (ship.ActionNode != null)
            {
                ship.ActionNode.SetWorldPosition(newPos, true);
            }

            cmd.AddMoveCommand(ship.ServerIdInt, (int)serverPos.x, (int)serverPos.y, float.PositiveInfinity, ship.Strafe);

            ship.EnableTurnSound = true;

            ship.IsAI = 0; // when the player issues any new manual commands, set the ship AI to OFF.
        }

        /// <summary>
        /// The ellipse case scales the y offsets by the ellipse ratio so the ellipse becomes a
        /// circle of radius BoundsEllipseRadiusX around the origin. For a point outside it, the
        /// intersection of the from-to segment with that circle is found and mapped back. The
        /// rectangle case returns the first crossing of the path with the top, right, bottom or
        /// left edge, in that order.
        /// </summary>
        private Vector2 ClampPosition(Vector2 from, Vector2 to, bool ellipse = true)
        {
            if (ellipse)
            {
                CombatController ctrl = this.Controller as CombatController;
                if (ctrl == null)
                    return to;

                float toX = to.x - ctrl.BoundsEllipseCenter.x;
                float toY = to.y - ctrl.BoundsEllipseCenter.y;

                toY /= ctrl.BoundsEllipseRatioYX;

                float d = toX*toX+toY*toY;
                if (d > ctrl.BoundsEllipseRadiusX*ctrl.BoundsEllipseRadiusX)
                {
                    float fromX = from.x - ctrl.BoundsEllipseCenter.x;
                    float fromY = from.y - ctrl.BoundsEllipseCenter.y;

                    fromY /= ctrl.BoundsEllipseRatioYX;

                    Vector2 o = Vector2.zero;
                    IntersectUtils.LineCircleIntersect(fromX, fromY, toX - fromX, toY - fromY, 0, 0, ctrl.BoundsEllipseRadiusX, out o);
                    // The second result component is the fraction along from-to: with from (0,0),
                    // to (200,0) and 0.5 it gives (100,0) before scaling back. If the first
                    // component is positive, the unclamped point is returned.
                    if (o.x <= 0)
                    {
                        to.x = fromX + (toX - fromX)*o.y;
                        to.y = fromY + (toY - fromY)*o.y;

                        to.y = to.y*ctrl.BoundsEllipseRatioYX;

                        to.x = to.x + ctrl.BoundsEllipseCenter.x;
                        to.y = to.y + ctrl.BoundsEllipseCenter.y;
                        return to;
                    }
                }
            }
            else
            {
                if (RectUtils.IsInside(Controller.Bounds, to))
                {
                    return to;
                }

                Vector2 intersection;
                Rect b = Controller.Bounds;
                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, b.xMin, b.yMin, b.xMax, b.yMin, out intersection))
                {
                    return intersection;
                }

                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, b.xMax, b.yMin, b.xMax, b.yMax, out intersection))
                {
                    return intersection;
                }

                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, b.xMin, b.yMax, b.xMax, b.yMax, out intersection))
                {
                    return intersection;
                }

                if (IntersectUtils.LineLineIntersect(from.x, from.y, to.x, to.y, b.xMin, b.yMax, b.xMin, b.yMin, out intersection))
                {
                    return intersection;
                }
            }

            return to;
        }

        /// <summary>
        /// Turns an offset into an absolute target from the ship's current position, then adds the
        /// move to the shared command.
        /// </summary>
        public void MoveShipByRelativeVector(Command cmd, Ship ship, float x, float y, float rotation)
        {
            if (MovementDisabled)
            {
                return;
            }

            x += ship.Pos.x;
            y += ship.Pos.y;

            MoveShipToLocation(cmd, ship, x, y, rotation);
        }

        /// <summary>
        /// Each selected ship is shifted by the same offset and all the moves go out in one
        /// command; the facing angle is from each ship's position toward its own target.
        /// </summary>
        public void MoveSelectedShipsByRelativeVector(float x, float y)
        {
            if (MovementDisabled)
            {
                return;
            }

            Vector2 temp;
            Command cmd = new Command();
            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                temp = mSelectedShips[i].Pos;
                temp.x += x;
                temp.y += y;

                MoveShipByRelativeVector(cmd, mSelectedShips[i], x, y, GetLookatRotation(mSelectedShips[i].Pos, temp));
            }

            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// Re-issues moves to each action node's current world position, for example after nodes
        /// were dragged by MoveSelectedShipsNodeToOffset.
        /// </summary>
        public void MoveSelectedShipsToTheirNode()
        {
            if (MovementDisabled)
            {
                return;
            }

            Command cmd = new Command();

            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                Ship ship = mSelectedShips[i];
                MoveShipToLocation(cmd, ship, ship.ActionNode.WorldPosition.x, ship.ActionNode.WorldPosition.y, 0);
            }

            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// Plays the attack line from one random selected ship, then sends one attack command for
        /// all of them. Ships without an action node still get the order, but their node and
        /// primary target id are not updated.
        /// </summary>
        public virtual void SelectedShipsAttackTarget(int targetId, Lib.Engine.Entity.Entity e = null)
        {
            if (mSelectedShips.Count == 0)
            {
                return;
            }

            int randomIndex = UnityEngine.Random.Range(0, mSelectedShips.Count);

            Singleton<VoiceActor>.Inst.Play(mSelectedShips[randomIndex].ShipController.VoiceActorInt, "voshipattack", mSelectedShips[randomIndex], MathUtils.ToVector3(mSelectedShips[randomIndex].Pos));

            Command cmd = new Command();

            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                // always set the tracking entity info no matter what the initial targetID is
                if (mSelectedShips[i].ActionNode != null)
                {
                    mSelectedShips[i].ActionNode.TrackingEntity = e;
                    mSelectedShips[i].ActionNode.EnemyTargetId = targetId;
                    mSelectedShips[i].PrimaryTargetId = targetId;
                }
                cmd.AddAttackCommand(mSelectedShips[i].ServerIdInt, targetId);
                mSelectedShips[i].EnableTurnSound = true;
            }

            BattleComms.SendCommand(cmd);
        }
                
        /// <summary>
        /// Unlike the attack order, this updates PrimaryTargetId on every selected ship, which
        /// UpdateEnemyTargetUI reads on the next frame.
        /// </summary>
        public virtual void SelectedShipsSetPrimaryTarget(int targetId, Lib.Engine.Entity.Entity e = null)
        {
            if (mSelectedShips.Count == 0)
            {
                return;
            }

            int randomIndex = UnityEngine.Random.Range(0, mSelectedShips.Count);
            Singleton<VoiceActor>.Inst.Play(mSelectedShips[randomIndex].ShipController.VoiceActorInt, "voshipprimarytargetacquired", mSelectedShips[randomIndex], MathUtils.ToVector3(mSelectedShips[randomIndex].Pos));

            Command cmd = new Command();

            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                mSelectedShips[i].PrimaryTargetId = targetId;
                
                cmd.AddPrimaryTargetCommand(mSelectedShips[i].ServerIdInt, targetId);
            }

            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// True when nothing is selected.
        /// </summary>
        public bool AllSelectedShipsTargetingEnemy(int targetId)
        {
            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                if (mSelectedShips[i].PrimaryTargetId != targetId)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// In Normal state a lasso starts on action 44 or 45 only if nothing is selected or the
        /// press was not on a target; while lassoing, only 46 extends it.
        /// </summary>
        bool IsLassoSelect(int action)
        {
            if (DragSelectDisabled)
                return false;

            if (mInputState == INPUT_STATE.Normal)
            {
                return (mSelectedShips.Count == 0 || Singleton<EntityManager>.Inst.CurrentMode.InputDownTarget == null) &&
                    (action == 44 || action == 45);
            }
            else if (mInputState == INPUT_STATE.Lasso)
            {
                return action == 46;
            }

            return false;
        }

        /// <summary>
        /// The lasso object is created on first use and reused. Starting a lasso clears old points,
        /// records the first world point, shows the indicator and locks input; later calls add
        /// points.
        /// </summary>
        public bool LassoSelect()
        {
            if (mLasso == null && (mInputState == INPUT_STATE.Normal || mInputState == INPUT_STATE.Lasso))
            {
                mLasso = new Lasso();
                mLasso.Init();
            }

            if (mInputState == INPUT_STATE.Normal)
            {
                mLasso.Clear();

                Vector3 p = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                mLasso.AddPoint(p);

                TriggerIndicator(p);

                mInputState = INPUT_STATE.Lasso;
                mNormalIEvent = Singleton<InputManager>.Inst.LockCurrent();
            }
            else if (mInputState == INPUT_STATE.Lasso)
            {
                mLasso.AddPoint(Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition));
            }

            return true;
        }

        bool IsLassoEnd(int action)
        {
            return action == 47;
        }

        /// <summary>
        /// Only player ships inside the lasso are considered. The previous selection is replaced
        /// only when at least one ship was captured, so an empty lasso keeps the current selection.
        /// The lasso is cleared and the input lock released either way.
        /// </summary>
        public bool LassoEnd()
        {
            DebugUtils.Assert(mLasso != null, "mLasso is Null in LassoEnd");
            if (mLasso == null) return true;

            mInputState = INPUT_STATE.Normal;

            List<Ship> selectedShips = new List<Ship>();

            for (int s = 0; s < mAllShips.Count; ++s)
            {
                Ship ship = mAllShips[s];
                if (!ship.ShipController.IsPlayerShip())
                {
                    continue;
                }

                Vector2 pos = ship.Pos;
                if (mLasso.IsPointInLasso(pos))
                {
                    selectedShips.Add(ship);
                }
            }

            if (selectedShips.Count > 0)
            {
                UnselectAllShips(false, null);
            }

            for (int i = 0; i < selectedShips.Count; ++i)
            {
                SelectShip(selectedShips[i], true, true);
            }

            mLasso.Clear();

            mSnapCameraToShip = null;

            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);

            return true;
        }

        bool IsDragRectSelectStart(int action)
        {
            return !DragSelectDisabled && (action == 48);
        }

        bool IsDragRectSelectUpdate(int action)
        {
            return (action == 49);
        }

        bool IsDragRectSelectEnd(int action)
        {
            return (action == 50);
        }
        
        /// <summary>
        /// The first call enters DragRect state, locks input and creates the rectangle, loading and
        /// caching the prefab the first time. Later calls resize it; a negative offset on an axis
        /// moves that edge's origin to the current pointer and flips the size, for example an x
        /// offset of -30 puts the origin at the current x with width 30.
        /// </summary>
        bool DragRectSelect()
        {
            if (mInputState != INPUT_STATE.DragRect)
            {
                mInputState = INPUT_STATE.DragRect;
                mNormalIEvent = Singleton<InputManager>.Inst.LockCurrent();

                if (mSelectionRectPrefab == null)
                {
                    Singleton<DataManager>.Inst.Load("UIAssets/Prefabs/CombatHUD/SelectionRectangle.prefab", OnSelectionRectangleLoaded);
                }
                else
                {
                    CreateSelectionRectFromPrefab(mSelectionRectPrefab);
                }
            }
            else if (mSelectionRectangle != null)
            {
                Vector3 currentWorldPoint = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
                Vector3 offset = currentWorldPoint - mDragRectStartWorldPoint;

                Vector2 position = Singleton<InputManager>.Inst.AbsoluteDownPosition;

                if (offset.x < 0 || offset.y < 0)
                {
                    //Take negative axis into account.
                    if (offset.x < 0)
                    {
                        position.x = Singleton<InputManager>.Inst.AbsoluteCurrentPosition.x;
                        offset.x = Mathf.Abs(offset.x);
                    }

                    if (offset.y < 0)
                    {
                        position.y = Singleton<InputManager>.Inst.AbsoluteCurrentPosition.y;
                        offset.y = Mathf.Abs(offset.y);
                    }
                }

                mSelectionRectangle.SetPos(position);
                mSelectionRectangle.SetSize(offset.ToVector2());
            }
            else
            {
                Debug.Log("mSelectionRectangle is null");
            }

            return true;
        }

        private void OnSelectionRectangleLoaded(object obj)
        {
            DebugUtils.Assert(obj != null);
            mSelectionRectPrefab = obj as GameObject;
            CreateSelectionRectFromPrefab(mSelectionRectPrefab);
        }

        /// <summary>
        /// The start world point is captured here, at creation, so after an asynchronous load it
        /// still comes from the original press position.
        /// </summary>
        private void CreateSelectionRectFromPrefab(GameObject prefab)
        {
            GameObject selectionRectObj = NGUITools.AddChild(Game.Inst.UIRoot, prefab);
            mSelectionRectangle = selectionRectObj.GetComponent<AdjustWidgetSize>();

            mDragRectStartWorldPoint = Camera.main.ScreenToWorldPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition);

            if (mSelectionRectangle != null)
            {
                mSelectionRectangle.SetPos(Singleton<InputManager>.Inst.AbsoluteDownPosition);
                mSelectionRectangle.SetSize(Vector2.zero);
            }
        }

        /// <summary>
        /// The gesture counts as a drag if the input moved far enough or the rectangle area is over
        /// 100, for example 12 by 10 gives 120 and counts while 8 by 10 gives 80 does not. A ship
        /// is inside when its centre plus or minus a quarter of its area size overlaps the
        /// rectangle. Returns whether the gesture was treated as a drag.
        /// </summary>
        bool DragRectSelectEnd()
        {
            mInputState = INPUT_STATE.Normal;
            bool inputIsDrag = !IsDisposed && Singleton<InputManager>.Inst.IsValidDragDistance();
            if (!inputIsDrag && mSelectionRectangle != null)
            {
                Rect rect = mSelectionRectangle.GetRect();
                if (rect.width * rect.height > 100)
                {
                    if (!IsDisposed)
                    {
                        inputIsDrag = true;
                    }
                }
            }

            if (inputIsDrag && mSelectionRectangle != null)
            {
                Rect rect = mSelectionRectangle.GetRect();
                List<Ship> selectedShips = new List<Ship>();

                for (int s = 0; s < mAllShips.Count; s++)
                {
                    Ship ship = mAllShips[s];
                    if (!ship.ShipController.IsPlayerShip())
                    {
                        continue;
                    }

                    if ((ship.Pos.x + ship.AbsArea.width / 4f) > rect.xMin && (ship.Pos.x - ship.AbsArea.width / 4f) < rect.xMax &&
                        (ship.Pos.y + ship.AbsArea.height / 4f) > rect.yMin && (ship.Pos.y - ship.AbsArea.height / 4f) < rect.yMax)
                    {
                        selectedShips.Add(ship);
                    }
                }

                // As with the lasso, an empty capture keeps the previous selection.
                if (selectedShips.Count > 0)
                {
                    UnselectAllShips(false, null);
                }

                for (int i = 0; i < selectedShips.Count; i++)
                {
                    SelectShip(selectedShips[i], true, true);
                }
            }

            if (mSelectionRectangle != null)
            {
                NGUITools.Destroy(mSelectionRectangle.gameObject);
                mSelectionRectangle = null;
            }
            
            Singleton<InputManager>.Inst.UnlockMe(mNormalIEvent);
            mSnapCameraToShip = null;

            return inputIsDrag;
        }

        /// <summary>
        /// Each ship gets its own angle toward the point, and its action node is turned right away
        /// with the normalized direction.
        /// </summary>
        public void RotateSelectedShipsToFacePoint(Vector2 point)
        {
            Command cmd = new Command();

            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                RotateShip(cmd, mSelectedShips[i], GetLookatRotation(mSelectedShips[i].Pos, point), mSelectedShips[i].Strafe);

                Vector2 action = point - mSelectedShips[i].Pos;
                action.Normalize();

                mSelectedShips[i].ActionNode.OverwriteServerRotation = action;
            }
            
            BattleComms.SendCommand(cmd);
        }

        /// <summary>
        /// The direction vector uses the angle minus a quarter turn, so an angle of PI/4 gives (1,
        /// 0); the command itself sends the unadjusted angle.
        /// </summary>
        public void RotateSelectedShipsToAngle(float angle)
        {
            Vector2 v = Vector2.zero;
            float a = angle - Mathf.PI * 0.25f;
            v.x = Mathf.Cos(a);
            v.y = Mathf.Sin(a);

            Command cmd = new Command();

            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                RotateShip(cmd, mSelectedShips[i], angle, mSelectedShips[i].Strafe);
                mSelectedShips[i].ActionNode.OverwriteServerRotation = v;
            }

            BattleComms.SendCommand(cmd);
        }

        // @note taking in angle here is a stop gap for the fact we are sending all rotations in the move command as well until
        // we can robustly determine when rotations and moves should be sent if at all.
        public virtual void RotateShip(Command cmd, Ship ship, float angle, bool strafe)
        {            
            cmd.AddRotationCommand(ship.ServerIdInt, angle, strafe);
        }

        public bool IsCancelAction(int action)
        {
            return !MovementDisabled &&
                action == 36;
        }

        /// <summary>
        /// Sends a cancel for every selected ship in one command and moves each action node back
        /// onto its ship.
        /// </summary>
        public bool CancelActionsOnSelectedShips()
        {
            Command cmd = new Command();

            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                CancelActionOnShip(cmd, mSelectedShips[i]);

                if (mSelectedShips[i].ActionNode != null)
                {
                    mSelectedShips[i].ActionNode.SetWorldPosition(mSelectedShips[i].Pos, false);
                }
            }

            BattleComms.SendCommand(cmd);

            return true;
        }

        public void CancelActionOnShip(Command cmd, Ship ship)
        {
            cmd.AddCancelCommand(ship.ServerIdInt);
        }

        public int AIMode
        {
            get
            {
                return (int)mAIMode;
            }
        }

        /// <summary>
        /// Does nothing without comms. Otherwise the mode flips between 0 and 1, plays the matching
        /// sound except on the first toggle, tells the server, then updates ships, context and
        /// saved setting.
        /// </summary>
        public virtual void ToggleAIMode(bool updateUI)
        {
            if (BattleComms != null)
            {
                if (mAIMode == 0)
                {
                    mAIMode = 1;
                    if (!mFirstToggleAI)
                    {
                        Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiaion"));  //On sound
                    }
                }
                else
                {
                    mAIMode = 0;
                    if (!mFirstToggleAI)
                    {
                        Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiaioff"));
                    }
                }

                if (mFirstToggleAI)
                {
                    mFirstToggleAI = false;
                }

                BattleComms.SetAIMode(mAIMode);

                UpdateAIModeState(updateUI);
            }
        }

        /// <summary>
        /// Only player ships get the AI flag. Passing updateUI as true requires the HUD to be
        /// loaded.
        /// </summary>
        protected void UpdateAIModeState(bool updateUI)
        {
            for (int i = 0; i < mAllShips.Count; ++i)
            {
                if (mAllShips[i].ShipController.IsPlayerShip())
                {
                    mAllShips[i].IsAI = (int)mAIMode;
                }
            }

            Context.Root["/dialog.combathud.aimode"] = (int)mAIMode;
            Singleton<ClientSettingsManager>.Inst.SetSetting("combatHud.combatAI", Convert.ToBoolean(mAIMode));

            if (updateUI)
            {
                mCombatHud.SetAIButtonState(Convert.ToBoolean(mAIMode));
            }
        }

        public bool IsShipSelected(Ship ship)
        {
            return mSelectedShips.IndexOf(ship) >= 0;
        }

        /// <summary>
        /// The iso direction is normalized and converted to server coordinates before Atan2, so the
        /// angle is in server space. Identical points give a zero vector and an angle of 0.
        /// </summary>
        public float GetLookatRotation(Vector2 start, Vector2 lookat)
        {
            Vector2 v = lookat - start;
            v.Normalize();
            v = Iso.isoToServerCoords(v.x, v.y);
            float a = (float)System.Math.Atan2(v.y, v.x);
            return a;
        }

        /// <summary>
        /// Moves the action node of every selected ship except s by the same offset from its own
        /// ship; nothing is sent to the server.
        /// </summary>
        public void MoveSelectedShipsNodeToOffset(Ship s, Vector2 offset)
        {
            for (int i = 0; i < mSelectedShips.Count; ++i)
            {
                if (mSelectedShips[i] == s)
                {
                    continue;
                }

                mSelectedShips[i].ActionNode.SetWorldPosition(mSelectedShips[i].Pos + offset, true);
            }
        }
        
        /// <summary>
        /// Until the indicator prefab has loaded, each call starts another load through
        /// InitIndicator.
        /// </summary>
        public void TriggerIndicator(Vector3 worldPos)
        {
            // Don't render destination cursor on low-quality device, and as current prefab has native particle.
            if (GfxQualitySettings.Inst.CurrentDevice == GfxQualitySettings.DeviceType.Mobile)
                return;

            if (mIndicator)
            {
                mIndicator.Reset(worldPos);
            }
            else
            {
                this.InitIndicator(worldPos);
            }
        }

        bool IsSelectGroup(int action)
        {
            return !GroupSelectionDisabled && action == 55;
        }

        /// <summary>
        /// Number keys start at 1 and group values at 0, so key 1 selects the first group.
        /// </summary>
        bool SelectGroup(int groupIndex)
        {
            CombatCardGroupManager.GROUPS group = (CombatCardGroupManager.GROUPS)(groupIndex - 1);
            combatCardManager.SelectAllShipsInGroup(group);
            return true;
        }

        bool IsSetSelectionAsGroup(int action)
        {
            return !GroupSelectionDisabled && action == 51;
        }

        /// <summary>
        /// After the group is created, card positions are refreshed for group indices 0 to 5.
        /// </summary>
        bool SetSelectionAsGroup(int group)
        {
            combatCardManager.CreateGroup(mSelectedShips, group);

            for (int i = 0; i < 6; i++)
            {
                combatCardManager.UpdateCardPositionOnGroup(i);
            }

            return true;
        }

        bool IsAddSelectionToGroup(int action)
        {
            return !GroupSelectionDisabled && action == 52;
        }

        /// <summary>
        /// Adds each selected ship to the group by its key number, refreshes the six card groups,
        /// then selects that group.
        /// </summary>
        bool AddSelectionToGroup(int group)
        {
            if (combatCardManager == null)
            {
                return false;
            }

            for (int i = 0; i < mSelectedShips.Count; i++)
            {
                combatCardManager.AddShipToGroup(mSelectedShips[i], group); 
            }

            for (int i = 0; i < 6; i++)
            {
                combatCardManager.UpdateCardPositionOnGroup(i);
            }

            SelectGroup(group);

            return true;
        }

        bool IsShiftGroupSelectionLeft(int action)
        {
            return !GroupSelectionDisabled && action == 53;
        }

        bool IsShiftGroupSelectionRight(int action)
        {
            return !GroupSelectionDisabled && action == 54;
        }

        bool ShiftGroupSelection(int dir)
        {
            combatCardManager.ShiftShipSelection(dir);

            return true;
        }

        /// <summary>
        /// Queued group assignments, keyed by ship index; OnGroupChanged fills it and OnUpdate
        /// sends and clears it each frame.
        /// </summary>
        Dictionary<int, int> mGroupsCommand = new Dictionary<int, int>();

        public void OnGroupChanged(int shipIndex, int groupIndex)
        {
            mGroupsCommand[shipIndex] = groupIndex;
        }
    }
}
