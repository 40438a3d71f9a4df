/*
 * Shows one combat ship on screen and turns player input on it into fleet commands. A
 * CombatShipController drives it: the events hooked in RegisterForControllerEvents feed health,
 * rotation, equipment, death, per-tick updates and view messages into this class. In response it
 * updates the 3D model pose, the shield shader, damage and selection effects, exhaust, sounds and
 * the ship's UI widgets. Construct must run before Init, because the ship params, clickable area
 * and components come from it; Init then builds the UI and starts async loads of the action node
 * and movement line. Effects are tracked in mEffects3D by FX manager id and category flags, and
 * the disposal helpers filter that list by those flags. Input arrives through OnInputChanged,
 * which routes integer action codes to the selection, targeting, node-dragging and drag-rotate
 * handlers that call into the current CombatView.
 */
#define USE_NEW_ARC_AND_VIS_STUFF

using System;
using System.Collections.Generic;

using UnityEngine;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;

using Lib.Engine.Entity;
using Lib.Core.Utils;
using Lib.Core.Math;
using Game.Controllers;
using Game.Entity.Combat;
using Lib.Engine.Audio;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine.Descriptor;
using Game.Descriptor;
using Game.Utils;
using Lib.Engine.Graphics.Display;
using Game.Entity.Combat.CombatUI;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Graphics.Fx;
using Game.Controllers.Combat;
using Lib.Engine.Graphics.Components;
using Lib.Core.Math;
using Game.Visual;
using Lib.Engine.Event;
using Lib.Engine.Params;

namespace Game.Entity.Combat
{
    public class Ship : BattleObject, ICombatEntity
    {
        #region Logger

        private static readonly Logger log = Log.GetLoggerForClass(typeof(Ship));

        #endregion //Logger

        /// <summary>
        /// Effect descriptors loaded through LoadCustomEffect: the enemy and friendly ones by
        /// PlaySelectionEffect and SetSelected, the primary one by the PrimarySelected setter.
        /// </summary>
        public static string ENEMY_SELECT_DESCRIPTOR        = "fxsystem/hud/select_enemy_fleet_01";
        public static string FRIENDLY_SELECT_DESCRIPTOR     = "fxsystem/hud/select_friend_fleet_01";
        public static string PRIMARY_SHIP_DESCRIPTOR        = "fxsystem/hud/select_friend_primary_fleet_01";

        /// <summary>
        /// Global debug switch read on every controller update. When it is true, each ship creates
        /// its DebugCircle once, using the collision radius at that moment, and keeps it on the
        /// ship position.
        /// </summary>
        public static bool sShowCollisionRadius = false;

        /// <summary>
        /// Seconds the hover-driven combat UI stays up after the pointer leaves. UpdateShipUI keeps
        /// it opaque for the first two seconds and fades alpha over the last one.
        /// </summary>
        private const float UI_FADEOUT_TIME = 3f;

        /// <summary>
        /// Movement line colours, chosen in OnControllerUpdate by the action node's move state:
        /// this one for normal moves, the next for strafing.
        /// </summary>
        private static readonly UnityEngine.Color32 MOVE_LINE_COLOR   = new Color32(255, 180, 0,   155);
        private static readonly UnityEngine.Color32 STRAFE_LINE_COLOR = new Color32(0,   200, 255, 155);

        private float           mTimeLastBeam;
        private float           mTimeLastBeamHit;
        private bool            mEnableTurnSound = true;
        private bool            mCanStartTurnSound = true;
        /// <summary>
        /// Used as a flag where 1 means AI-driven movement. It makes MoveStart always play its
        /// sound and lets MoveTurn count turns. It is reset from the view's AIMode on every
        /// MoveStop.
        /// </summary>
        private int             mIsAI = 1;
        /// <summary>
        /// Warmup sound currently playing. A new warmup or a weapon fire fades it out through
        /// OnWeaponWarmupPlayed, and its dispose callback clears it.
        /// </summary>
        private SoundObject     mWeaponWarmupSoundObject = null;
        /// <summary>
        /// Per sound-lookup-category caches, filled on first use by PlayWeaponFire and
        /// PlayWeaponWarmup.
        /// </summary>
        private Dictionary<string, ShipComponentAudio> mShipComponentAudio_WeaponFire   = new Dictionary<string, ShipComponentAudio>();
        private Dictionary<string, ShipComponentAudio> mShipComponentAudio_WeaponWarmup = new Dictionary<string, ShipComponentAudio>();
        /// <summary>
        /// Game time of the last fire sound per category, -1 until the first play. Two fires of one
        /// category within a millisecond play only once.
        /// </summary>
        private Dictionary<string, float> mTimeLast_WeaponFire   = new Dictionary<string, float>();
        
        /// <summary>
        /// Resolved once in Init from named sound banks; PlayStandardSound skips any that came back
        /// null.
        /// </summary>
        private SoundInitParams mSoundInitParams_MoveStart;
        private SoundInitParams mSoundInitParams_MoveTurn;
        private SoundInitParams mSoundInitParams_MoveStop;
        private SoundInitParams mSoundInitParams_ShieldDestroyed;
        private SoundInitParams mSoundInitParams_StasisDebuff;

        /// <summary>
        /// FX manager id of the primary-ship effect, 0 when none is shown.
        /// </summary>
        private uint            mPrimaryShipEffectID = 0;

        /// <summary>
        /// -1 until OnShipGroupChanged assigns a group.
        /// </summary>
        private int             mGroupNumber = -1;

        public event System.Action OnDragRotateStart;
        public event System.Action OnDragRotateEnd;

        public float TimeLastBeam
        {
            get { return mTimeLastBeam; }
            set { mTimeLastBeam = value; }
        }

        public float TimeLastBeamHit
        {
            get { return mTimeLastBeamHit; }
            set { mTimeLastBeamHit = value; }
        }

        public bool EnableTurnSound
        {
            set { mEnableTurnSound = value; }
        }

        public int IsAI
        {
            // Only player ships accept a new AI flag; for any other ship the written value is
            // dropped.
            set 
            {
                if(ShipController.IsPlayerShip()) {
                    mIsAI = value;
                }
            }
        }


        #region Effects3D

        /// <summary>
        /// One FX manager effect owned by this ship. The flags decide which disposal calls remove
        /// it and how RenderFx3D places it each frame. Select effects only follow the ship, exhaust
        /// effects take mExhaustIntensity, and Is3D offsets are rotated with the model.
        /// </summary>
        public struct FxInstance3D
        {
            public uint         Id;
            public bool         Is3D;
            public Vector3      Offset;
            public bool         IsDamage;
            public bool         IsRadar;
            public bool         IsSelectEffect;
            public bool         IsExhaust;

            public FxInstance3D(uint id, bool is3d, Vector3 offset, bool damage, bool radar, bool selectEffect, bool isExhaust)
            {
                Id       = id;
                Is3D     = is3d;
                Offset   = offset;
                IsDamage = damage;
                IsRadar = radar;
                IsExhaust = isExhaust;
                IsSelectEffect = selectEffect;
            }
        }

        private List<FxInstance3D> mEffects3D = new List<FxInstance3D>();
        /// <summary>
        /// Unit facing in iso screen space, set by OnRotationChanged. It steers effect directions
        /// and is the reference for exhaust intensity.
        /// </summary>
        private Vector2 mForwardVector = new Vector2(1f, 0f);

        /// <summary>
        /// Ids of the effects started for the destroyed state; while dying, OnControllerUpdate
        /// waits until none of them remain.
        /// </summary>
        private List<uint>                  mDestroyedIndexies      = new List<uint>();

        /// <summary>
        /// Maps dummy name to local offset; rebuilt from the model whenever the display changes.
        /// </summary>
        private Dictionary<string, Vector3> mDummies = new Dictionary<string, Vector3>();
        /// <summary>
        /// Time left in the current shield overload transition, counted down by dt in
        /// OnControllerUpdate. The state only advances once the count has reached zero or below.
        /// </summary>
        private int                         mOverloadTimeout = 1;

        private int mPrimaryTargetId = -1;

        /// <summary>
        /// Multiplier used as the intensity of selection effects, copied from the ship params in
        /// Construct.
        /// </summary>
        private float SelectionEffectSize = 1f;

        #endregion //Effects3D

        /// <summary>
        /// Disposes and forgets the first tracked effect with this id. An unknown id, or a list
        /// already nulled by Dispose, does nothing. Breaking out right after Remove keeps the index
        /// loop from running over the shifted list.
        /// </summary>
        private void DisposeEffectWithId(uint id)
        {
            if (mEffects3D != null) {
                FxManager fxManager = Gfx.Inst.FxManager;
                for(int i = 0; i < mEffects3D.Count; i++) {
                    if(mEffects3D[i].Id == id) {
                        fxManager.DisposeFxObjectInternalId(mEffects3D[i].Id);
                        mEffects3D.Remove(mEffects3D[i]);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the group and pushes it to the entity UI if that UI exists; after DisposeUI only
        /// the field changes.
        /// </summary>
        public void OnShipGroupChanged(int newGroup)
        {
            mGroupNumber = newGroup;
            if (mShipUI != null)
            {
                mShipUI.SetGroupNumber(mGroupNumber);
            }
        }

        public bool HasEscaped { get { return mHasEscaped; } }

        private CombatView mCombatView;
        private ShipParams mShipParams;

        private ShipCombatUI mShipCombatUI;
        private CombatEntityUI mShipUI;

        public CombatActionNode ActionNode { get { return mActionNode; } }
        private GfxShape mMovementLine;

        bool mIsStrafing;
        /// <summary>
        /// Setting strafe also switches the action node's move state, which in turn picks the
        /// movement line colour.
        /// </summary>
        public bool Strafe
        {
            get { return mIsStrafing; }
            set
            {
                mIsStrafing = value;
                if (mActionNode != null) {
                    mActionNode.MoveState = mIsStrafing ? CombatActionNode.MOVE_STATE.strafe : CombatActionNode.MOVE_STATE.normal;
                }
            }
        }
        public int PrimaryTargetId
        {
            get { return mPrimaryTargetId; }
            set { mPrimaryTargetId = value; }
        }
        private bool    mIsPrimarySelected = false;

        /// <summary>
        /// Server index of the controller cast to int; with no controller it falls back to
        /// UInt32.MaxValue cast to int.
        /// </summary>
        public int ServerIdInt { get { return (int)(ShipController != null ? ShipController.ServerIndex : UInt32.MaxValue); } }
        /// <summary>
        /// Null when the controller is not a CombatShipController.
        /// </summary>
        public CombatShipController ShipController { get { return Controller as CombatShipController; } }

        ObjectController ICombatEntity.Controller { get { return Controller; } }

        private float   mCollisionRadius;

        private bool    mHasEscaped = false;

        private bool    mSelectionDisplayed = false;

        /// <summary>
        /// Mirrors the flag to the action node. Turning it on loads the primary-ship effect and
        /// records its id. Turning it off disposes that one effect and resets the id to 0.
        /// </summary>
        public bool PrimarySelected
        {
            get { return mIsPrimarySelected; }
            set
            {
                mIsPrimarySelected = value;

                if (mActionNode != null)
                {
                    mActionNode.PrimarySelected = mIsPrimarySelected;
                }

                if (mIsPrimarySelected)
                {
                    mPrimaryShipEffectID = LoadCustomEffect(PRIMARY_SHIP_DESCRIPTOR);
                }
                else if (mPrimaryShipEffectID != 0)
                {
                    DisposeEffectWithId(mPrimaryShipEffectID);
                    mPrimaryShipEffectID = 0;
                }
            }
        }
        /// <summary>
        /// The change goes through the current CombatView's SetPrimarySelected rather than this
        /// ship's own setter.
        /// </summary>
        public void RequestMakePrimarySelected()
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SetPrimarySelected(this);
            }
        }

        bool mIsBeingTargeted = false;
        /// <summary>
        /// True plays the friendly or enemy selection effect. False disposes every effect flagged
        /// as a select effect, so the primary-ship and selected-ship effects go as well.
        /// </summary>
        public bool IsBeingTargeted
        {
            get { return mIsBeingTargeted; }
            set 
            {
                if(value){
                    PlaySelectionEffect();
                }else{
                    EffectsDispose(disposeNonDamage:false, disposeDamage:false, disposeRadar:false, disposeSelection:true);
                }
                mIsBeingTargeted = value; 
            }
        }

        /// <summary>
        /// Visual shield overload state. UpdateShield moves Idle to Overloading and Overloaded to
        /// Underloading; OnControllerUpdate finishes each transition when mOverloadTimeout runs
        /// out.
        /// </summary>
        ShieldState mShieldState = ShieldState.Idle;
        /// <summary>
        /// Filled asynchronously as shield descriptors finish loading. It stays null until the
        /// first one arrives, and UpdateShield only reads the first entry.
        /// </summary>
        private List<ShipShieldComponentInstance> mShieldComponents = null;

        public struct ShipShieldComponentInstance
        {
            public CombatShipComponentController    Controller;
			public ShieldComponentDescr             Descr;
        }

        /// <summary>
        /// Seconds of hover visibility left for the combat UI, reset to UI_FADEOUT_TIME while the
        /// pointer is over the ship.
        /// </summary>
        float mHoverTimeout = 0.0f;
        bool mIsHoverTarget = false;
        CombatActionNode mActionNode;
        private DebugCircle mCollisionRadiusDebug = null;

        /// <summary>
        /// Camera tilt in degrees, used as the X rotation of the model in Render.
        /// </summary>
        float mViewAngle = 0;

        bool mIsDying;
        public bool IsDying
        {
            get { return mIsDying; }
            private set { mIsDying = value; }
        }

        BeamWeaponVisualArray mBeamWeapons;

        #region shields

        private float                   mShieldScrollSpeed;
        private GlobalParams.ShieldTypeParams mShieldParams;

        #endregion //shields

        /// <summary>
        /// Enemy ships check this in IsPlayerNodeActivate: when a player's action node targets this
        /// ship, action code 2 activates that node.
        /// </summary>
        public CombatActionNode ActionNodeTargetingMe;

        #region exhaust
        private bool  mExhaustFXOn = false;
        private float mExhaustIntensity = 0f;

        /// <summary>
        /// Starts the exhaust effects once; later calls do nothing while the flag is set.
        /// </summary>
        public void UpdateExhaust()
        {
            if(!mExhaustFXOn){
                EffectsCreateForState("exhauston", isDamageEffect:false);
                mExhaustFXOn = true;
            }
        }
        #endregion //exhaust

        #region ship_damage_states
        
        /// <summary>
        /// Damage effect tiers reached so far; RefreshDamageVisuals only moves upward through them.
        /// </summary>
        private enum Damage
        {
            Level0,
            Level20,
            Level40,
            Level60,
            Level80
        }

        #endregion //ship_damage_states

        #region Turn Rolling

        /// <summary>
        /// Roll animation state. OnControllerDirectionUpdated sets a target and a duration; Render
        /// counts the duration down and eases mRoll toward the target, then back to zero.
        /// </summary>
        private float mRollTarget;
        private float mRoll;        
        private float mRollDuration;
        /// <summary>
        /// Last direction seen, compared with the next one to pick the roll side.
        /// </summary>
        private float mPrevDir;

        #endregion //Turn Rolling

        private Damage CurrentDamageLevel = Ship.Damage.Level0;

        /// <summary>
        /// False until UpdateFxSlotPositions has matched placements to model dummies for the
        /// current display; SetDisplay3D clears it.
        /// </summary>
        private bool mFxSlotPositionsValid;

        /// <summary>
        /// Cache for ScreenToWorldOptimised: the last screen position converted and its world
        /// result.
        /// </summary>
        private Vector2 mLastScreenSpacePosition;
        private Vector2 mLastWorldSpacePosition;

        public enum INPUT_STATE
        {
            Normal,
            DragRotating
        }
        /// <summary>
        /// Normal, or DragRotating from the first DragRotate until DragRotateEnd or a lock removal.
        /// </summary>
        INPUT_STATE mInputState = INPUT_STATE.Normal;
        
        #region Init & Destroy

        public override void Init()
        {
            base.Init();

            // Assumes the current view is a CombatView; the cast throws otherwise. The view angle
            // arrives in radians and is kept in degrees for Render.
            mCombatView = (CombatView)RootView.Inst.CurrentView;
            mViewAngle = mCombatView.Iso.ViewAngle * Mathf.Rad2Deg;

            // One UI entry per ship component, hidden until hover or selection shows it.
            mShipCombatUI = new ShipCombatUI();
            mShipCombatUI.Init(this, RootView.Inst.CurrentView as GameView, "shipsbot");
            List<CombatShipComponentController> weapons = ShipController.Components;
            for (int i = 0, n = weapons.Count; i < n; ++i)
            {
                mShipCombatUI.AddUIForComponent(weapons[i]);
            }
            mShipCombatUI.Visible = false;

            // Only player ships in combat get an action node and a movement line. Both load
            // asynchronously, so mActionNode and mMovementLine stay null until OnActionNodeLoad
            // and OnShipMoveLineLoad run, and every user checks for null.
            if(ShipController.IsPlayerShip() && RootView.Inst.IsCombat()) {
                DataManager.Inst.Load("UIAssets/Prefabs/ShipUI/CombatActionNode.prefab", OnActionNodeLoad);
                Gfx.Inst.CreateShape("ui/shapes/lineshipmovement/descriptor.txt",
                    "shipsbot", Call<GfxShape>.Make(OnShipMoveLineLoad), 0);
                // Player ships start out selected.
                mCombatView.SelectShip(this, true, false, false);
            }

            mShipUI = new CombatEntityUI();
            mShipUI.Init();
            // Participant 0 is shown as the player side and any other index as the enemy.
            if(ShipController.ParticipantIndex == 0) {
                mShipUI.EntityType = CombatEntityUI.CombatEntityType.Player;
            }else{
                mShipUI.EntityType = CombatEntityUI.CombatEntityType.Enemy;
            }
            mShipUI.Visible = true;

            // Sounds are resolved once here with this ship as context; a bank that yields null
            // turns the matching PlayStandardSound call into a no-op.
            mSoundInitParams_MoveStart        = AudioEngine.Inst.GetSoundFromBankName("shipmovestart", this);
            mSoundInitParams_MoveTurn         = AudioEngine.Inst.GetSoundFromBankName("shipmoveturn", this);
            mSoundInitParams_MoveStop         = AudioEngine.Inst.GetSoundFromBankName("shipmovestop", this);
            mSoundInitParams_ShieldDestroyed  = AudioEngine.Inst.GetSoundFromBankName("shielddestroyed", this);
            mSoundInitParams_StasisDebuff     = AudioEngine.Inst.GetSoundFromBankName("stasis", this);
        }

        public override void Construct(EntityParams p)
        {
            base.Construct(p);
            // The params must be ShipParams; any other type leaves mShipParams null and the next
            // line throws.
            mShipParams = p as ShipParams;

            SelectionEffectSize = mShipParams.SelectionEffectSize;

            // Clickable square centred on the ship: a ClickableSize of 64 gives Rect(-32, -32, 64,
            // 64) with the hot spot at (32, 32).
            Area = new Rect(-mShipParams.ClickableSize * 0.5f, -mShipParams.ClickableSize * 0.5f, 
                    mShipParams.ClickableSize, mShipParams.ClickableSize);
            HotSpot = new Vector2(mShipParams.ClickableSize * 0.5f, mShipParams.ClickableSize * 0.5f);
            RefreshDummiesPositions();
            
            // Runs here and again in InitController. The null check on mBeamWeapons inside blocks
            // a second load unless InitController disposed the array first.
            LoadComponents();
        }

        /// <summary>
        /// Equips every component, which starts shield descriptor loads, then builds the beam
        /// weapon visuals from the controller's beam weapon list. Without a controller nothing
        /// happens, and a later call can retry.
        /// </summary>
        private void LoadComponents()
        {
            if(mBeamWeapons == null && ShipController != null)
            {
                List<CombatShipComponentController> weapons = ShipController.Components;
                int numWeapons = weapons.Count;
                for (int i = 0; i < numWeapons; ++i)
                {
                    OnEquipComponent(weapons[i]);
                }
                mBeamWeapons = new BeamWeaponVisualArray();
                // The flag passed marks participant 0, the player side.
                mBeamWeapons.Init(this, ShipController.ParticipantIndex == 0);
                CombatShipController ctrl = mController as CombatShipController;
                if (ctrl != null)
                {
                    mBeamWeapons.Clear();
                    List<CombatBeamWeaponController> bw = ctrl.BeamWeapons;
                    numWeapons = bw.Count;
                    for (int i = 0; i < numWeapons; ++i)
                    {
                        mBeamWeapons.Add(bw[i]);
                    }
                }                
            }
        }

        /// <summary>
        /// A new controller brings its own health and components. Damage visuals are refreshed, and
        /// the beam array is disposed so LoadComponents rebuilds it.
        /// </summary>
        public override void InitController(ObjectController controller)
        {
            base.InitController(controller);
            RefreshDamageVisuals();

            Disposable.SafeDispose(ref mBeamWeapons);
            LoadComponents();          
        }

        /// <summary>
        /// Replaces any earlier line and starts the new one collapsed to a point until
        /// OnControllerUpdate draws it.
        /// </summary>
        protected void OnShipMoveLineLoad(GfxShape shape)
        {
            Disposable.SafeDispose(ref mMovementLine);
            shape.SetLine(0, 0, 0, 0);
            mMovementLine = shape;
        }

        /// <summary>
        /// Callback from the prefab load. Places the node at the ship, links it back, and copies a
        /// primary flag that may have been set before the load finished.
        /// </summary>
        protected void OnActionNodeLoad(object obj)
        {
            GameObject dialogObj = NGUIHelper.AddDialog(obj);

            mActionNode = dialogObj.GetComponent<CombatActionNode>();
            mActionNode.SetInitialWorldPos(Pos);            
            mActionNode.ShipOwner       = this;
            mActionNode.PrimarySelected = PrimarySelected;
        }

        /// <summary>
        /// The input unlock comes first so the manager stops routing to this ship. Nulling
        /// mEffects3D after disposing all effects makes later calls to DisposeEffectWithId and
        /// EffectsDispose skip their work.
        /// </summary>
        public override void Dispose()
        {
            InputManager.Inst.UnlockMe(this);

            DisposeUI();

            EffectsDisposeAll();
            mEffects3D = null;

            Disposable.SafeDispose(ref mBeamWeapons);

            Disposable.SafeDispose(ref mCollisionRadiusDebug);
            base.Dispose();
        }

        /// <summary>
        /// Tears down every UI piece and nulls each field, so a repeat call from death, escape or
        /// Dispose finds nothing left to dispose.
        /// </summary>
        public void DisposeUI()
        {
            Disposable.SafeDispose(ref mShipCombatUI);
            if (mActionNode != null)
            {
                mActionNode.Dispose();
                mActionNode = null;
            }
            if(mShipUI != null)
            {
                mShipUI.Dispose();
                mShipUI = null;
            }
            if(mMovementLine != null)
            {
                mMovementLine.Dispose();
                mMovementLine = null;
            }
            if(mDirectionalArrow != null)
            {
                mDirectionalArrow.Dispose();
                mDirectionalArrow = null;
            }
        }
        #endregion //Init & Destroy

        #region Controller

        /// <summary>
        /// Hooks the controller events this view reacts to. It then fills mCombatView if Init has
        /// not set it yet, and applies the current rotation so mForwardVector is right before the
        /// first rotation event.
        /// </summary>
        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
            CombatShipController sc = mController as CombatShipController;
            if (sc != null)
            {
                sc.OnShipDeath          += OnControllerShipDeath;
                sc.OnUpdate             += OnControllerUpdate;
                sc.OnBeamWeaponAttach   += OnBeamWeaponAttach;
                sc.OnEquip              += OnEquipComponent;
                sc.OnHealthUpdated      += OnHealthUpdated;
                sc.OnStatusModifiersUpdate += OnStatusModifiersUpdate;
                sc.OnMessageForView += OnMessageFromController;

                sc.OnRotationUpdated += OnRotationChanged;
                if (mCombatView == null)
                {
                    mCombatView = (CombatView)RootView.Inst.CurrentView;
                }
                OnRotationChanged(ShipController.Rotation);
            }
        }

        /// <summary>
        /// Unhooks exactly the handlers added in RegisterForControllerEvents.
        /// </summary>
        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();
            CombatShipController sc = mController as CombatShipController;
            if (sc != null)
            {
                sc.OnShipDeath  -= OnControllerShipDeath;
                sc.OnUpdate     -= OnControllerUpdate;
                sc.OnBeamWeaponAttach -= OnBeamWeaponAttach;
                sc.OnEquip      -= OnEquipComponent;          
                sc.OnHealthUpdated  -= OnHealthUpdated;
                sc.OnStatusModifiersUpdate  -= OnStatusModifiersUpdate;
                sc.OnMessageForView -= OnMessageFromController;

                sc.OnRotationUpdated -= OnRotationChanged;               
            }
        }

        /// <summary>
        /// Refreshes mCollisionRadius from the controller context key type.collisionRadius; every
        /// server-space geometry test below uses it.
        /// </summary>
        protected override void UpdateController()
        {
            base.UpdateController();

            CombatShipController sc = (mController as CombatShipController);

            if (sc != null)
            {
                sc.CurrentContext.TryGetValue("type.collisionRadius", out mCollisionRadius);
            }
        }

        #endregion //Controller

        #region Component slots

        /// <summary>
        /// Rebuilds the dummy map from the DummyObjects component on the model root; with no model
        /// it stays empty. A duplicate dummy name makes Dictionary.Add throw.
        /// </summary>
        void RefreshDummiesPositions()
        {
            mDummies = new Dictionary<string, Vector3>();
            if (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null)
            {
                DummyObjects obj = mCurrentDisplay3D.Root.GetComponent<DummyObjects>();
                foreach (var pair in obj.Dummies)
                {
                    mDummies.Add(pair.Name, pair.Position);
                }
            }
        }


        /// <summary>
        /// Returns a slot offset rotated into world orientation by the model root, keeping only x
        /// and y; the ship position is not added. Returns zero when there is no model or the slot
        /// is unknown, logging an error in the second case.
        /// </summary>
        public Vector2 GetWeaponSlotPosition(string slot)
        {
            Vector2 slotPos = Vector2.zero;
            if (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null)
            {
                Vector3 position = Vector3.zero;
                if (mDummies.TryGetValue(slot, out position))
                {
                    position = mCurrentDisplay3D.Root.transform.TransformDirection(position);
                    slotPos.Set(position.x, position.y);
                }
                else
                {
                    log.Error("ship ", mShipParams.Url, " doesn't have weapon slot [", slot, "] configured");
                }
            }
            return slotPos;
        }

        #endregion //Component slots

        #region Ship Position

        /// <summary>
        /// Converts the iso display position to server coordinates; every edge, arc and beam test
        /// works in this space with the server radius.
        /// </summary>
        public Vector2 GetServerPos()
        {
            GameView gv = RootView.Inst.CurrentView as GameView;
            DebugUtils.Assert(gv != null);
            Vector2 pos = Pos;
            return gv.Iso.isoToServerCoords(pos.x, pos.y);
        }

        public float GetServerRotation()
        {
            return ((CombatShipController)mController).CurrRot;
        }

        public float GetServerRadius()
        {
            return mCollisionRadius;
        }

        /// <summary>
        /// True when the segment from edge0 to edge1 meets the collision circle; the intersection
        /// data from IntersectUtils is passed out unchanged.
        /// </summary>
        public bool IntersectEdge(float edge0x, float edge0y, float edge1x, float edge1y, out Vector2 intersect)
        {
            Vector2 myPos = GetServerPos();

            int numIntersects = IntersectUtils.LineCircleIntersect(edge0x, edge0y, edge1x - edge0x, edge1y - edge0y,
                myPos.x, myPos.y, GetServerRadius(), out intersect);

            return numIntersects > 0;
        }

        /// <summary>
        /// Returns how far along the edge, as a fraction of its length, the ship's near side
        /// projects. Example: edge (0,0) to (100,0) and a ship at (60,10) with radius 10 give d =
        /// 60 - 10 = 50 and a result of 0.5. Edges shorter than 1 return 1, and a ship whose near
        /// side lies before edge0 returns 0; the result has no upper cap.
        /// </summary>
        public float ClosestToEdge(float edge0x, float edge0y, float edge1x, float edge1y)
        {
            float edgeDx = edge1x - edge0x;
            float edgeDy = edge1y - edge0y;
            float edgeLen = Mathf.Sqrt(edgeDx * edgeDx + edgeDy * edgeDy);
            if (edgeLen < 1.0f) return 1;
            edgeDx /= edgeLen;
            edgeDy /= edgeLen;

            Vector2 myPos = GetServerPos();
            float r = GetServerRadius();

            // distance to projected point in segment
            float d = edgeDx * (myPos.x - edgeDx * r - edge0x) + edgeDy * (myPos.y - edgeDy * r - edge0y);
            if (d < 0) return 0.0f;
            return d / edgeLen;
        }

        /// <summary>
        /// Counts the ship as inside the arc for any GetFireDir status other than 2; fireDirOut
        /// holds the direction that call computed.
        /// </summary>
        public bool CheckInFireArc(FireArc arc, out Vector2 fireDirOut)
        {
            Vector2 myPos = GetServerPos();
            fireDirOut = Vector2.zero;
            float status = IntersectUtils.GetFireDir(myPos.x, myPos.y, GetServerRadius(), arc, out fireDirOut);
            return (status != 2f);
        }

        /// <summary>
        /// Builds the beam impact segment on this ship. A line of length len through (x, y) is laid
        /// perpendicular to fireDir, clipped to the collision circle, then clipped again to the
        /// fire arc. targetLine holds the start in x,y and the end in z,w; if either clip leaves
        /// nothing, the segment collapses to the point (x, y).
        /// </summary>
        public void GetBeamTargetLine(float x, float y, float len, Vector2 fireDir, FireArc arc, out Vector4 targetLine)
        {
            targetLine = Vector4.zero;

            Vector2 myPos = GetServerPos();
            float r = GetServerRadius();

            // Rotates fireDir by 90 degrees. Example: fireDir (1,0), x = y = 0 and len 100 give a
            // segment from (0,-50) to (0,50). With the ship at the origin and radius 20, the
            // circle clip returns 0.3 and 0.7, giving (0,-20) to (0,20).
            float odx = -fireDir.y;
            float ody = fireDir.x;
            float cx = x - odx * len * 0.5f;
            float cy = y - ody * len * 0.5f;
            Vector2 outPoints;
            if (IntersectUtils.LineCircleIntersect(cx, cy, odx * len, ody * len, myPos.x, myPos.y, r, out outPoints) != 0
                && outPoints.x < outPoints.y)
            {
                // The intersection results are used as fractions along the segment, so they are
                // clamped to [0,1] to stay inside it.
                if (outPoints.x < 0) outPoints.x = 0;
                if (outPoints.y > 1) outPoints.y = 1;
                targetLine.x = cx + odx * len * outPoints.x;
                targetLine.y = cy + ody * len * outPoints.x;
                targetLine.z = cx + odx * len * outPoints.y;
                targetLine.w = cy + ody * len * outPoints.y;

                bool arcIntersect = IntersectUtils.LineIntersectArc(targetLine.x, targetLine.y, targetLine.z - targetLine.x, targetLine.w - targetLine.y,
                    arc, out outPoints);
                if (outPoints.x < 0) outPoints.x = 0;
                if (outPoints.y > 1) outPoints.y = 1;
                if (arcIntersect && outPoints.x < outPoints.y)
                {
                    // Second clip: the arc fractions are applied to the circle-clipped segment. z
                    // and w are set before x and y because they are computed from the old start.
                    odx = targetLine.z - targetLine.x;
                    ody = targetLine.w - targetLine.y;
                    targetLine.z = targetLine.x + odx * outPoints.y;
                    targetLine.w = targetLine.y + ody * outPoints.y;
                    targetLine.x = targetLine.x + odx * outPoints.x;
                    targetLine.y = targetLine.y + ody * outPoints.x;
                    return;
                }
            }
            // Fallback when nothing overlaps the circle or the arc.
            targetLine.x = x;
            targetLine.y = y;
            targetLine.z = x;
            targetLine.w = y;
        }

        #endregion //Ship Position

        #region Components Update

        /// <summary>
        /// Requires mBeamWeapons to exist; LoadComponents creates it.
        /// </summary>
        void OnBeamWeaponAttach(CombatBeamWeaponController weapon)
        {
            mBeamWeapons.Add(weapon);
        }

        /// <summary>
        /// Only shield components whose context has a type.descriptor are handled. The descriptor
        /// loads asynchronously, and OnShieldComponentLoaded receives the controller passed along.
        /// </summary>
        void OnEquipComponent(CombatShipComponentController equipment)
        { 
            string descurl;
            if (equipment.IsShield 
                && equipment.CurrentContext.TryGetValue("type.descriptor", out descurl))
			{
                DescrManager.Inst.Load(descurl, Call<Descr>.Make<CombatShipComponentController>(OnShieldComponentLoaded, equipment));
			}
        }

        /// <summary>
        /// Casts the loaded descriptor to ShieldComponentDescr, so a descriptor of another type
        /// throws, then appends it with its controller.
        /// </summary>
        void OnShieldComponentLoaded(Descr desc, CombatShipComponentController controller) 
        {
            ShieldComponentDescr sd = (ShieldComponentDescr)desc;
            if (mShieldComponents == null)
            {
                mShieldComponents = new List<ShipShieldComponentInstance>();
            }
            mShieldComponents.Add(new ShipShieldComponentInstance() { Controller = controller, Descr = sd });           
        }

        /// <summary>
        /// Picks the radar icon state. Own ships show radar or radar_selected; a spectator sees
        /// participant 0 as radar and others as radar_enemy; anyone else sees radar_enemy. Passing
        /// isRadar true makes EffectsCreateForState replace the old radar icon.
        /// </summary>
        protected void SetRadarIcon()
        {
            if (ShipController.IsPlayerShip())
            {
                if (IsSelected)
                {
                    EffectsCreateForState("radar_selected", false, true);
                }
                else
                {
                    EffectsCreateForState("radar", false, true);
                }
            }
            else if (RootView.Inst.CombatControl != null && RootView.Inst.CombatControl.IsPlayerSpectator())
            {
                if (ShipController.ParticipantIndex == 0)
                {
                    EffectsCreateForState("radar", false, true);
                }
                else
                {
                    EffectsCreateForState("radar_enemy", false, true);
                }
            }
            else
            {
                EffectsCreateForState("radar_enemy", false, true);
            }
        }

        /// <summary>
        /// Drives the shield shader on the model from the first shield component. The shield shows
        /// only when ship and shield health are both above zero and the visual state is not
        /// Overloaded; otherwise the tint is set to black.
        /// </summary>
        void UpdateShield(GameObject mesh)
        {
            if (mShieldComponents == null || mShieldComponents.Count == 0)
            {
                return;
            }
            ShipShieldComponentInstance inst = mShieldComponents[0];
            ShieldComponentDescr descr = inst.Descr;

            bool shieldsOK = ShipController.ShieldHealth > 0;
            bool  shipOk = ShipController.Health > 0;
            bool shieldOn = shipOk && shieldsOK;

            // Overload edges start a transition timed by the descriptor's GradientDur, truncated
            // to int. Example: a GradientDur of 500 with a dt of 100 per tick reaches 0 after five
            // updates, and the state advances on the sixth.
            if(ShipController.ShieldsOverloaded && mShieldState == ShieldState.Idle) {
                mOverloadTimeout = (int)descr.GradientDur;
                mShieldState = ShieldState.Overloading;
            }else if(!ShipController.ShieldsOverloaded && mShieldState == ShieldState.Overloaded){
                mOverloadTimeout = (int)descr.GradientDur;
                mShieldState = ShieldState.Underloading;
            }
            if(mShieldState == ShieldState.Overloaded){
                shieldOn = false;
            }

            if (shieldOn)
            { 
                // Shield type params are looked up by name in the global shield list once and
                // cached; the assert fires if the type is absent.
                if (mShieldParams == null) 
                {
                    var type = descr.ShieldType;
                    var shields = RootView.Inst.GlobalParams.Shields;

                    mShieldParams = shields.ShieldTypes.Find(x => x.Name == type);
                    DebugUtils.Assert(mShieldParams != null, "Cannot find shield params for shield [" + type + "]");
                    mShieldScrollSpeed = shields.ScrollSpeed;
                }

                // x is the fractional scroll phase: at 12.5 s of game time and a scroll speed of
                // 0.2 it is Frac(2.5) = 0.5. y and z are the type's U scale and U offset.
                Vector4 shieldParams = new Vector4(
                    ((float)TimeManager.GetGameTimeSeconds() * mShieldScrollSpeed).Frac(), 
                    mShieldParams.UVScaleU, 
                    mShieldParams.UVOffsetU,
                    0);

                // In Unity, renderer.material gives a per-object material instance, so these
                // settings reach only this ship's model.
                mesh.renderer.material.SetVector("_ShieldParam", shieldParams);
                mesh.renderer.material.SetVector("_ShieldTint", mShieldParams.Color.ToColor());
                mesh.renderer.material.SetTexture("_DynShieldTex", mCombatView.RTShieldShip);
            }
            else 
            {
                mesh.renderer.material.SetVector("_ShieldTint", Color.black);
            }
        }

        #endregion

        #region Fx

        /// <summary>
        /// Places every tracked effect relative to the ship each frame, and eases exhaust intensity
        /// toward how closely the movement matches the facing.
        /// </summary>
        private void RenderFx3D(float posX, float posY, float posZ)
        {
            Vector2 movementVec     = mCombatView.Iso.serverToIsoCoords(ShipController.MovementVector).normalized;
            // Dot product of two unit vectors: moving 60 degrees off the nose gives 0.5, and
            // anything under 0.35, reversing included, gives no exhaust.
            float   targetIntensity = Vector2.Dot(movementVec, mForwardVector);
            if (targetIntensity < 0.35f)
            {
                targetIntensity = 0;
            }

            targetIntensity = targetIntensity.Saturate();

            // The factor is twice the scaled frame time, so at 0.016 s the intensity closes about
            // 3 percent of the gap per frame.
            mExhaustIntensity = Mathf.Lerp(mExhaustIntensity, targetIntensity, 2f * TimeManager.GetDtScaled());
            
            Transform myTransform = mCurrentDisplay3D.Root.transform;

            FxManager fxMgr = Gfx.Inst.FxManager;
            FxInstance3D fxInstance;
            FxObject fxObject;

            int size = mEffects3D.Count;
            for (int i = 0; i < size; i++)
            {
                fxInstance = mEffects3D[i];
                fxObject = fxMgr.GetFxObjectInternalId(fxInstance.Id);
                if (fxObject != null)
                {
                    // Selection effects follow the ship in x and y only and take the selection
                    // size as intensity. Their offset comes from LoadCustomEffect and is zero.
                    if (fxInstance.IsSelectEffect) {
                        fxObject.PosX = posX + fxInstance.Offset.x;
                        fxObject.PosY = posY + fxInstance.Offset.y;
                        fxObject.Intensity = 1f * SelectionEffectSize;
                    }else{
                        // Is3D offsets come from model dummies and are rotated with the model;
                        // other offsets are used as given.
                        var offset = fxInstance.Is3D ? myTransform.TransformDirection(fxInstance.Offset) : fxInstance.Offset;
                        fxObject.PosX = posX + offset.x;
                        fxObject.PosY = posY + offset.y;
                        fxObject.PosZ = posZ + offset.z;
                        fxObject.DirX = mForwardVector.x;
                        fxObject.DirY = mForwardVector.y;
                        if(fxInstance.IsExhaust){
                            fxObject.Intensity = mExhaustIntensity;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Debug drawing of weapon slots. Child transforms whose names contain a listed prefix get
        /// blue boxes; matching dummies get red boxes when the name contains _L and green ones
        /// otherwise. Nothing is drawn when the entity has no layer.
        /// </summary>
        public void RenderWeaponSlots(GameObject go)
        {
            string[] desired =
            {
                "BW_", "AR_", "AT_",
                "FL_", "AR_", "DP_", "HA_"
            };

            Layer renderLayer = GetLayer();
            if (renderLayer != null)
            {
                // render empty objects
                for (int i = 0; i < go.transform.childCount; i++)
                {
                    Transform child = go.transform.GetChild(i);
                    for (int j = 0; j < desired.Length; j++)
                    {
                        if (child.name.Contains(desired[j]))
                        {
                            renderLayer.RenderAction.Debug.AddBox3D(child.position, 5, 5, Color.blue);
                        }
                    }
                }

                DummyObjects d = go.GetComponent<DummyObjects>();
                if (d != null)
                {
                    // render dummies
                    foreach (DummyObjects.Dummy data in d.Dummies)
                    {
                        for (int i = 0; i < desired.Length; i++)
                        {
                            if (data.Name.Contains(desired[i]))
                            {
                                var isLeft = data.Name.Contains("_L");
                                var offset = go.transform.TransformDirection(data.Position);
                                renderLayer.RenderAction.Debug.AddBox3D(go.transform.position + offset, 5, 5, isLeft ? Color.red : Color.green);
                            }
                        }
                    }
                }
            }
        }

        private Vector2 mStartTurnPos;
        private int mAITurnCount = 0;

        /// <summary>
        /// A falling direction rolls to +RollRange and a rising one to -RollRange, held for 0.2 s
        /// before Render eases back to zero. Ignored until Construct sets the params.
        /// </summary>
        protected override void OnControllerDirectionUpdated(float dir)
        {
            if (mShipParams != null)
            {
                if (dir < mPrevDir)
                {
                    mRollTarget = mShipParams.RollRange;
                }
                else
                {
                    mRollTarget = -mShipParams.RollRange;
                }

                mRollDuration = 0.2f;
                mPrevDir = dir;
            }
        }

        /// <summary>
        /// Positions and orients the model, then updates the shader, shield, exhaust, effects and
        /// beams, in that order. RenderFx3D reads the transform set here, so the transform must
        /// come first. All of it is skipped while no model is loaded.
        /// </summary>
        public override void Render(float posX, float posY)
        {
            if (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null)
            {
                // move visuals
                GameObject go = mCurrentDisplay3D.Root;

                // The model sits at the viewport's near depth.
                float posZ = mCurrentDisplay3D.Viewport.DepthNear;

                go.transform.position = new Vector3(posX, posY, posZ);

                // animate roll effect
                mRollDuration -= TimeManager.GetDtScaled();
                if (mRollDuration <= 0.0f)
                {
                    mRollTarget = 0.0f;
                }
                // The lerp factor is RollSpeed times the time scale, applied once per frame and
                // not multiplied by the frame time.
                mRoll = Mathf.Lerp(mRoll, mRollTarget, mShipParams.RollSpeed * TimeManager.TimeScale);

                Quaternion rollEffect = Quaternion.Euler(0f, mRoll, 0f);
                // Tilts the model back by the camera angle, sets the heading about Z as 135 minus
                // the controller direction, then applies the roll about the model's Y axis.
                go.transform.rotation =
                    Quaternion.Euler(180 - mViewAngle, 0f, 135 - ShipController.Direction) * rollEffect;

                // update effects
                if (TimeManager.TimeFifthSecondPassed)
                {
                    // The health shader value is refreshed only on frames flagged by
                    // TimeFifthSecondPassed.
                    go.renderer.material.SetFloat("_Health", ShipController.Health);
                }

                UpdateShield(go);

                UpdateExhaust();
                RenderFx3D(posX, posY, posZ);

                if (mBeamWeapons != null) {
                    mBeamWeapons.Render(posX, posY, 1.0f);
                }
            }

            base.Render(posX, posY);
        }

        /// <summary>
        /// Resolves each FX placement's slot to a model dummy once per display. A match writes the
        /// dummy position into the placement entry held by mShipParams and marks it Is3D. With no
        /// match, Is3D is false and the configured offset is kept; if several dummies share the
        /// name, the last one wins.
        /// </summary>
        private void UpdateFxSlotPositions()
        {
            if (!mFxSlotPositionsValid && mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null 
                    && mShipParams.FxPlacements != null)
            {
                DummyObjects objects = mCurrentDisplay3D.Root.GetComponent<DummyObjects>();
                mFxSlotPositionsValid = true;
                foreach (FxPlacementParam3D data in mShipParams.FxPlacements)
                {
                    string slot = data.Slot;
                    bool isValid = false;
                    foreach (DummyObjects.Dummy dummy in objects.Dummies)
                    {
                        if (dummy.Name == slot)
                        {
                            data.Offset = dummy.Position;
                            isValid = true;
                        }
                    }
                    data.Is3D = isValid;
                }
            }
        }

        #endregion //Fx

        /// <summary>
        /// Per-tick handler from the controller. Dying and escaped ships return early; otherwise it
        /// updates the UI, the movement line, the debug circle and the shield overload timer.
        /// </summary>
        private void OnControllerUpdate(uint currTime, uint dt)
        {
            if (IsDying)
            {
                // While dying, checks whether the FX manager still returns any destroyed-state
                // effect. Once none remain, it calls OnExplosionEnd on this and every later tick.
                bool hasEnded = true;
                FxManager fxManager = Gfx.Inst.FxManager;
                foreach (uint id in mDestroyedIndexies)
                {

                    FxObject obj = fxManager.GetFxObjectInternalId(id);
                    if (obj != null)
                    {
                        hasEnded = false;
                        break;
                    }
                }
                if (hasEnded)
                {
                    OnExplosionEnd();
                }
                return;
            }

            if (ShipController.HasEscaped)
            {
                // Escape is handled once: the UI is removed, the model hidden, input released, the
                // ship deselected and the view told.
                if (!mHasEscaped)
                {
                    DisposeUI();
                    if (mCurrentDisplay3D != null)
                    {
                        mCurrentDisplay3D.Visible = false;
                    }
                    InputManager.Inst.UnlockMe(this);
                    mCombatView.SelectShip(this, false, false, false);
                    mCombatView.ShipEscaped(this);
                    mHasEscaped = true;
                }
                return;
            }

            if (mShipCombatUI != null)
            {
                mShipCombatUI.OnUpdate();
            }

            if (mActionNode != null)
            {
                mActionNode.OnUpdate();
                if (mMovementLine != null)
                {
                    // Draws the line from the ship to the node's rim. Example: ship at (0,0), node
                    // at (300,400) with radius 50 give length 450, ending at (270,360).
                    Vector2 targetPos = mActionNode.WorldPosition - Pos;

                    float len = targetPos.magnitude - mActionNode.Radius;
                    targetPos.Normalize();
                    mMovementLine.SetLine(Pos.x, Pos.y, Pos.x + targetPos.x * len, Pos.y + targetPos.y * len);
                    mMovementLine.Color = mActionNode.MoveState == CombatActionNode.MOVE_STATE.normal 
                        ? MOVE_LINE_COLOR : STRAFE_LINE_COLOR;
                    mMovementLine.Visible = mActionNode.Visible;
                }
            }

            UpdateShipUI();

            if (sShowCollisionRadius)
            {
                // show collision debug
                if (mCollisionRadiusDebug == null)
                {
                    mCollisionRadiusDebug = new DebugCircle();
                    mCollisionRadiusDebug.Init(new Color32(0, 255, 0, 128));                    
                    mCollisionRadiusDebug.SetRadius(mCollisionRadius);
                }
                mCollisionRadiusDebug.SetPosition(Pos);
                mCollisionRadiusDebug.Visible = true;
            }
            else if (mCollisionRadiusDebug != null)
            {
                mCollisionRadiusDebug.Visible = false;
            }
			if( mCollisionRadiusDebug != null )
			{
				mCollisionRadiusDebug.Update (currTime, dt);
			}
            //Doing overload timer here since it's a visual and controller doesn't want to do visual stuff.
            if(mOverloadTimeout > 0){
                mOverloadTimeout -= (int) dt;
            }else if(mOverloadTimeout <= 0){
                // Parks the timer at -1 so it stays non-positive; each later tick then only
                // rechecks the state.
                mOverloadTimeout = -1;
                if(mShieldState == ShieldState.Overloading){
                    mShieldState = ShieldState.Overloaded;
                }else if(mShieldState == ShieldState.Underloading){
                    mShieldState = ShieldState.Idle;
                }
            }
        }

        public void OnHealthUpdated(float health)
        {
            RefreshDamageVisuals();
        }

        /// <summary>
        /// Adds damage effects as health, a 0 to 1 fraction, falls through 0.8, 0.6, 0.4 and 0.2.
        /// Levels only rise and each effect starts once, so a drop from full to 0.35 starts
        /// damage_20, damage_40 and damage_60 in one call. Healing removes none of them.
        /// </summary>
        public void RefreshDamageVisuals()
        {
            float health = ShipController.Health;

            if (health <= 0.8f)
            {
                if (CurrentDamageLevel < Damage.Level20)
                {
                    CurrentDamageLevel = Damage.Level20;
                    // Damage effects are created with isDamageEffect true, which leaves every
                    // existing effect in place.
                    EffectsCreateForState("damage_20", true);
                    
                }
                if (health <= 0.6f)
                {
                    if (CurrentDamageLevel < Damage.Level40)
                    {
                        CurrentDamageLevel = Damage.Level40;
                        EffectsCreateForState("damage_40", true);
                        
                    }
                    if (health <= 0.4f)
                    {
                        if (CurrentDamageLevel < Damage.Level60)
                        {
                            CurrentDamageLevel = Damage.Level60;
                            EffectsCreateForState("damage_60", true);
                        }
                        if (health <= 0.2f)
                        {
                            if (CurrentDamageLevel < Damage.Level80)
                            {
                                CurrentDamageLevel = Damage.Level80;
                                EffectsCreateForState("damage_80", true);
                            }


                        }
                    }

                }
            }
        }
        /// <summary>
        /// Only logs the modifier and the percent.
        /// </summary>
        private void OnStatusModifiersUpdate(CombatController.STATUS_MODIFIERS modifier, float percent)
        {
            log.Info("UpdateStatusModifier - ", modifier, " ", percent, "%");
        }
        /// <summary>
        /// Keeps the entity UI on the ship and sets combat UI visibility. It is hidden when the
        /// view hides arcs, driven by hover for ships that are not the player's own and in replays,
        /// and driven by selection otherwise.
        /// </summary>
        private void UpdateShipUI()
        {
            if(mShipUI != null && mCurrentDisplay3D != null && mCombatView != null) {
                if (ShipController.IsPlayerShip())
                {
                    mShipUI.ShowSelectionRectangle(!mCombatView.HideShipSelectionUI && IsSelected);
                }
                mShipUI.SetHeight(Area.height);
                mShipUI.SetPos(Pos);

                // Without a controller, the health values are read from the entity context
                // instead.
                float health = 0.0f;
                float shieldHealth = 0.0f;
                var controller = ShipController;
                if (controller != null)
                {
                    health = ShipController.Health;
                    shieldHealth = ShipController.ShieldHealth;
                }
                else
                {
                    CurrentContext.TryGetValue("health", out health);
                    CurrentContext.TryGetValue("shieldHealth", out shieldHealth);
                }
                mShipUI.UpdateHealth(health, shieldHealth);
            }

            if(mShipCombatUI != null) {

                if(mCombatView != null && mCombatView.HideShipArcs) {
                    mShipCombatUI.Visible = false;
                }else if(!ShipController.IsPlayerOwnShip || RootView.Inst.CurrentController is CombatReplayController){
                    if (mIsHoverTarget)
                    {
                        mShipCombatUI.Visible = true;
                        mHoverTimeout = UI_FADEOUT_TIME;
                        mShipCombatUI.Alpha = 1.0f;
                    }
                    else if (mHoverTimeout > 0)
                    {
                        // Counts down with Unity's Time.deltaTime rather than TimeManager. Alpha
                        // follows the remaining time once it is below one second, so the UI stays
                        // opaque for two seconds, fades over the last one, and is hidden on the
                        // update after it runs out.
                        mHoverTimeout -= Time.deltaTime;
                        if (mHoverTimeout < 1.0f)
                        {
                            float fadeValue = mHoverTimeout;
                            mShipCombatUI.Alpha = Mathf.Max(0.0f, fadeValue);
                        }
                        else if (mHoverTimeout < 0.5f)
                        {
                            mHoverTimeout = 0.0f;
                        }
                    }
                    else
                    {
                        mShipCombatUI.Visible = false;
                    }
                }else{
                    if (IsSelected)
                    {
                        mShipCombatUI.Visible = true;
                    }
                    else
                    {
                        mShipCombatUI.Visible = false;
                    }
                }
            }
        }

        /// <summary>
        /// A new model invalidates the slot matching and the dummy offsets, so both are rebuilt
        /// against it.
        /// </summary>
        protected override void SetDisplay3D(GfxDisplay3D disp)
        {
            base.SetDisplay3D(disp);
            mFxSlotPositionsValid = false;
            RefreshDummiesPositions();
        }

        private void OnExplosionEnd()
        {

        }

        /// <summary>
        /// Switches to the destroyed presentation: disposes every effect, starts the destroyed
        /// effects while recording their ids, plays voice and explosion sounds, tells the view,
        /// then sets IsDying. The order matters because EffectsCreateForState does nothing once
        /// IsDying is true.
        /// </summary>
        private void OnControllerShipDeath()
        {
            log.Info("Ship ", Id, " started dying");
            EffectsDisposeAll();
            EffectsCreateForState("destroyed", false, false, mDestroyedIndexies);

            // The destroyed voice line plays only for the player's own ships.
            if (ShipController.IsPlayerOwnShip) {
                VoiceActor.Inst.Play(ShipController.VoiceActorInt, 
                                     "voshipdestroyed", 
                                     this,
                                     MathUtils.ToVector3(Pos));
            }

            // The explosion sound is resolved at death rather than in Init, and is skipped when
            // the bank yields nothing.
            SoundInitParams sip = AudioEngine.Inst.GetSoundFromBankName("shipexplosion", this);
            if (sip != null)
            {
                sip.SetPos(Pos.ToVector3());
                AudioEngine.Inst.Play(sip);
            }

            CombatView cv = (CombatView)RootView.Inst.CurrentView;
            if (cv != null)
            {                
                cv.OnShipDeath(this);                
            }
            
            IsDying = true;

            DisposeUI();
            if (mCurrentDisplay3D != null)
            {
                mCurrentDisplay3D.Visible = false;
            }

            InputManager.Inst.UnlockMe(this);
        }

        #region Effects       

        /// <summary>
        /// Disposes every tracked effect in the FX manager but leaves the entries in mEffects3D.
        /// </summary>
        private void EffectsDisposeAll()
        {
            foreach (FxInstance3D inst in mEffects3D)
            {
                Gfx.Inst.FxManager.DisposeFxObjectInternalId(inst.Id);
            }
        }

        /// <summary>
        /// Disposes the effects that match the given categories and keeps the rest. Plain effects
        /// are those that are not damage, radar, select or exhaust, so exhaust effects are never
        /// disposed here. The list named removed collects the kept entries and replaces mEffects3D.
        /// </summary>
        private void EffectsDispose(bool disposeNonDamage, bool disposeDamage, 
            bool disposeRadar = false, bool disposeSelection = false)
        {
            if (mEffects3D != null)
            {                
                FxManager fxMgr = Gfx.Inst.FxManager;
                List<FxInstance3D> removed = new List<FxInstance3D>();
                foreach (FxInstance3D inst in mEffects3D)
                {
                    if ((inst.IsDamage && disposeDamage) 
                        || (!inst.IsDamage && !inst.IsRadar
                            && !inst.IsSelectEffect && !inst.IsExhaust
                            && disposeNonDamage)
                        || (inst.IsRadar && disposeRadar) || (inst.IsSelectEffect && disposeSelection ))
                    {
                        fxMgr.DisposeFxObjectInternalId(inst.Id);
                    }
                    else
                    {
                        removed.Add(inst);
                    }
                    
                }
                mEffects3D = removed;
            }
        }

        /// <summary>
        /// Starts every placement effect configured for stateName, first replacing effects of the
        /// same kind. Non-damage states dispose plain effects, radar states also dispose radar
        /// icons, and damage states dispose nothing. Placement offsets are refreshed first so new
        /// effects use dummy positions.
        /// </summary>
        private void EffectsCreateForState(string stateName, bool isDamageEffect, bool isRadar = false, 
            List<uint> indexArrayOut = null)
        {
            if (IsDying)
            {
                return;
            }
            UpdateFxSlotPositions();
            EffectsDispose(!isDamageEffect, false, isRadar);
            if (mShipParams != null && mShipParams.FxPlacements != null)
            {
                FxManager fxMgr = Gfx.Inst.FxManager;
                foreach (FxPlacementParam3D data in mShipParams.FxPlacements)
                {                    
                    if (data.ActionState == stateName)
                    {
                        // The effect starts at the placement offset, and RenderFx3D moves it with
                        // the ship from the next frame on. An id of 0 is still reported to
                        // indexArrayOut but is not tracked.
                        uint id = fxMgr.CreateFxObjectInternal(data.Fx, data.Offset.x, data.Offset.y, FxObject.Flag.None);
                        if (indexArrayOut != null)
                        {
                            indexArrayOut.Add(id);
                        }
                        bool isExhaust = false;
                        // Any state whose name contains exhaust marks its effects as exhaust, so
                        // RenderFx3D drives their intensity.
                        if(stateName.IndexOf("exhaust") >= 0){
                            isExhaust = true;
                        }

                        if (id != 0)
                        {
                            mEffects3D.Add(new FxInstance3D(id, data.Is3D, data.Offset, isDamageEffect, isRadar, false, isExhaust));
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Own ships get the friendly effect; any other ship, or a missing controller, gets the
        /// enemy one. The returned id is not kept.
        /// </summary>
        public void PlaySelectionEffect()
        {

            if (ShipController != null && ShipController.IsPlayerShip()) {
                LoadCustomEffect(FRIENDLY_SELECT_DESCRIPTOR);
            } else {
                LoadCustomEffect(ENEMY_SELECT_DESCRIPTOR);
            }
        }

        /// <summary>
        /// Starts a selection-flagged effect at the ship origin and tracks it. Returns its id, or 0
        /// when the ship is disposed or creation failed.
        /// </summary>
        public uint LoadCustomEffect(string effectsURL)
        {
            if (!IsDisposed)
            {
                //effects are rendered in ship cordinates
                uint customEffectId = Gfx.Inst.FxManager.CreateFxObjectInternal(effectsURL, 0f, 0f, FxObject.Flag.None);
                if (customEffectId != 0)
                {
                    mEffects3D.Add(new FxInstance3D(customEffectId, false, Vector3.zero, false, false, true, false));
                    return customEffectId;
                }
            }
            return 0;
        }

        #endregion //Effects

        #region Sound

        /// <summary>
        /// Converts the controller's server direction into a normalised iso vector; skipped while
        /// no view is known.
        /// </summary>
        public void OnRotationChanged(Vector2 dir) 
        {
            if (mCombatView != null)
            {
                mForwardVector = mCombatView.Iso.serverToIsoCoords(dir.x, dir.y).normalized;
            }
        }

        /// <summary>
        /// Routes controller messages to sounds and beam warmup effects.
        /// </summary>
        public void OnMessageFromController(ObjectController.MessageForView message, ObjectController obj)
        {
            if(message == ObjectController.MessageForView.WeaponFire)
                PlayWeaponFire(obj as CombatShipComponentController);
            else if(message == ObjectController.MessageForView.WeaponWarmup){
                if (mBeamWeapons != null) {
                    mBeamWeapons.TriggerWarmpUpFx(Pos.x, Pos.y);
                }
                PlayWeaponWarmup(obj as CombatShipComponentController);
            }
            else if (message == ObjectController.MessageForView.MoveStart) {
                // Move start plays when the turn sound is enabled or the ship is AI-driven, then
                // arms the next turn sound.
                if (mEnableTurnSound || mIsAI == 1) {
                    PlayStandardSound(mSoundInitParams_MoveStart);
                    mEnableTurnSound = false;
                    mCanStartTurnSound = true;
                }
            }else if(message == ObjectController.MessageForView.MoveTurn) {
                if(mIsAI == 1){
                    mAITurnCount++;
                }
                // A turn sound plays when enabled, when armed by a move start or stop, or after
                // more than 10 AI turns. After those turns it plays at once for ships not owned by
                // the player, and for own ships only after moving over 400 units since the last
                // turn sound. Example: a steadily turning AI enemy plays on its first turn and
                // then on every eleventh.
                if ( mEnableTurnSound || mCanStartTurnSound || 
                    (mAITurnCount > 10 && !this.ShipController.IsPlayerOwnShip) || 
                    (mAITurnCount > 10 && (this.ShipController.IsPlayerOwnShip) && 
                     (mStartTurnPos - this.Pos).magnitude>400 )) {

                    PlayStandardSound(mSoundInitParams_MoveTurn);
                    mStartTurnPos = this.Pos;
                    mEnableTurnSound = false;
                    mCanStartTurnSound = false;
                    mAITurnCount = 0;
                }

                // The counter resets past 10 even when no sound played, so an own ship that has
                // not moved far enough starts counting again.
                if(mAITurnCount > 10)
                    mAITurnCount = 0;

            }else if(message == ObjectController.MessageForView.MoveStop) {
                PlayStandardSound(mSoundInitParams_MoveStop);

                // The AI flag is refreshed from the view at every stop.
                mIsAI = mCombatView.AIMode;
                mCanStartTurnSound = true;
                mAITurnCount = 0;
            }
			else if( message == ObjectController.MessageForView.ShieldDestroyed )
			{
				PlayStandardSound( mSoundInitParams_ShieldDestroyed );

				if (ShipController.IsPlayerOwnShip) {
					// Own ships also get a voice line when their shield drops.
					VoiceActor.Inst.Play(ShipController.VoiceActorInt, "voshielddestroyed", 
						this, Pos.ToVector3());
				}

			}
			else if( message == ObjectController.MessageForView.StasisDebuff )
			{
				PlayStandardSound( mSoundInitParams_StasisDebuff );
			}
        }

        /// <summary>
        /// Skips the play when the sound is missing or the recorded play time is less than a
        /// millisecond ago.
        /// </summary>
        private void PlayComponentSoundInternal(ShipComponentAudio sca)
        {
            if (UnityEngine.Time.time - sca.LastTimePlayed < 0.001f || sca.Sip == null)
            {
                return;
            }

            sca.Sip.SetPos(Pos.ToVector3());
            AudioEngine.Inst.Play(sca.Sip);
            sca.LastTimePlayed = UnityEngine.Time.time;
        }

        /// <summary>
        /// Same guard as above, but the last play time comes from the caller.
        /// </summary>
        private void PlayComponentSoundInternal(ShipComponentAudio sca, float timeLastPlayed)
        {
            if (UnityEngine.Time.time - timeLastPlayed < 0.001f || sca.Sip == null)
                return;

            sca.Sip.SetPos(Pos.ToVector3());
            AudioEngine.Inst.Play(sca.Sip);
        }

        /// <summary>
        /// Fades any playing warmup first, then plays the fire sound for the component's category.
        /// On first use it creates and caches the sound with the component as sound context.
        /// </summary>
        public void PlayWeaponFire(CombatShipComponentController component)
        {
            if (component != null)
            {
                string category = component.SoundLookupCategory();

                OnWeaponWarmupPlayed(null);

                if (mShipComponentAudio_WeaponFire.ContainsKey(category))
                {
                    PlayComponentSoundInternal(mShipComponentAudio_WeaponFire[category], mTimeLast_WeaponFire[category]);
                    mTimeLast_WeaponFire[category] = UnityEngine.Time.time;
                }
                else
                {
                    // A null sound is still cached; PlayComponentSoundInternal then skips it on
                    // every call.
                    ShipComponentAudio sca = new ShipComponentAudio();
                    sca.Sip = AudioEngine.Inst.GetSoundFromBankName("weaponfire", component);

                    mShipComponentAudio_WeaponFire[category] = sca;
                    mTimeLast_WeaponFire[category] = -1.0f;

                    if (mShipComponentAudio_WeaponFire.ContainsKey(category))
                    {
                        PlayComponentSoundInternal(mShipComponentAudio_WeaponFire[category], mTimeLast_WeaponFire[category]);
                        mTimeLast_WeaponFire[category] = UnityEngine.Time.time;
                    }
                }
            }
        }

        /// <summary>
        /// Plays the cached warmup sound for the category, or builds one. Beam categories use the
        /// beam warmup bank; when this ship's context defines delayBeforeFire for the component
        /// type, the sound's delay grows by that value times 1000, and int.Parse throws if it is
        /// not an integer. A null sound returns without caching, so the next warmup tries again.
        /// </summary>
        private void PlayWeaponWarmup(CombatShipComponentController component)
        {
            if (component != null)
            {
                string category = component.SoundLookupCategory();

                if (mShipComponentAudio_WeaponWarmup.ContainsKey(category))
                {
                    PlayComponentSoundInternal(mShipComponentAudio_WeaponWarmup[category]);
                }
                else
                {
                    ShipComponentAudio sca = new ShipComponentAudio();

                    bool beamWarmup = component.SoundLookupCategory().Contains("beam");
                    if (beamWarmup)
                    {
                        sca.Sip = AudioEngine.Inst.GetSoundFromBankName("beamwarmup", component);

                        String type = string.Empty;
                        String delayBeforeFire = string.Empty;

                        if (sca.Sip != null && component.CurrentContext.TryGetValue("type", out type)
                            && CurrentContext.TryGetValue("/objects." + type + ".delayBeforeFire", out delayBeforeFire))
                        {
                            sca.Sip.DelayIncrease = int.Parse(delayBeforeFire) * 1000;
                        }
                    }
                    else
                    {
                        sca.Sip = AudioEngine.Inst.GetSoundFromBankName("weaponwarmup", component);
                    }

                    if (sca.Sip == null) return;

                    // The play and dispose callbacks keep mWeaponWarmupSoundObject on the latest
                    // warmup, so overlapping warmups fade out the older one.
                    sca.Sip.OnPlay.Add(OnWeaponWarmupPlayed);
                    sca.Sip.OnDispose.Add(OnWeaponWarmupDisposed);
                    sca.LastTimePlayed = -1.0f;

                    mShipComponentAudio_WeaponWarmup[category] = sca;

                    if (mShipComponentAudio_WeaponWarmup.ContainsKey(category))
                    {
                        PlayComponentSoundInternal(mShipComponentAudio_WeaponWarmup[category]);
                    }
                }
            }
        }

        private void OnWeaponWarmupDisposed(SoundObject so)
        {
            mWeaponWarmupSoundObject = null;
        }

        /// <summary>
        /// Fades out the tracked warmup and tracks the new one; PlayWeaponFire passes null to fade
        /// without tracking another.
        /// </summary>
        private void OnWeaponWarmupPlayed(SoundObject so)
        {
            if (mWeaponWarmupSoundObject != null)
            {
                mWeaponWarmupSoundObject.FadeOut();
            }
            mWeaponWarmupSoundObject = so;
        }

        /// <summary>
        /// Plays at the ship position; a null params object, from a missing bank, plays nothing.
        /// </summary>
        private void PlayStandardSound(SoundInitParams sip)
        {
            if (sip == null)
                return;

            sip.SetPos(Pos);
            AudioEngine.Inst.Play(sip);
        }

        #endregion //Sound        

        #region Input Handling
        
        public INPUT_STATE InputState
        {
            get { return mInputState; }
            set { mInputState = value; }
        }

        /// <summary>
        /// Any lock removal leaves drag rotating.
        /// </summary>
        public override bool OnLockRemoved()
        {
            mInputState = INPUT_STATE.Normal;
            return base.OnLockRemoved();
        }

        /// <summary>
        /// Called while this ship holds the input lock; during drag rotating, the arrow follows the
        /// cursor from the ship.
        /// </summary>
        public override void OnLockedUpdate()
        {
            if (mInputState == INPUT_STATE.DragRotating)
            {
                if(mDirectionalArrow != null)
                {
                    mDirectionalArrow.SetStartAndEnd(Pos, ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));
                }
            }
        }

        /// <summary>
        /// Dispatches an input action code. Dying ships, a missing controller or a non-combat view
        /// consume nothing. Player ships handle selection, node activation and drag rotate; other
        /// ships handle attack, primary target and player node activation. The first match wins, so
        /// the order of the checks settles overlaps. Returns true when the action was consumed.
        /// </summary>
        public override bool OnInputChanged(int action)
        {
            if (IsDying || mController == null || !RootView.Inst.IsCombat())
            {
                return false;
            }

            // Code 63 drops the input lock and is not consumed.
            if(action == 63) {
                InputManager.Inst.UnlockMe(this);
                return false;
            }

            if (mInputState == INPUT_STATE.Normal)
            {
                if (ShipController.IsPlayerShip())
                {
                    if (IsSelectShipAdd(action))
                        return SelectShipAdd();
                    if (IsSelectShipIndividual(action))
                        return SelectShipIndividual();
                    if (IsSelectShipToggle(action))
                        return SelectShipToggle();
                    if (IsSelectAllOfType(action))
                        return SelectAllOfType();
                    if (IsActivateNode(action))
                        return ActivateNode();
                    if (IsDragRotate(action))
                        return DragRotate();
                }
                else
                {
                    if (IsSetAttackTarget(action))
                        return SetAttackTarget();
                    if (IsClearPrimaryTarget(action))
                        return ClearPrimaryTarget();
                    if (IsSetPrimaryTarget(action))
                        return SetPrimaryTarget();
                    if (IsPlayerNodeActivate(action))
                        return PlayerNodeActivate();
                }
            }
            else if (mInputState == INPUT_STATE.DragRotating)
            {
                if (IsDragRotate(action))
                    return DragRotate();
                if (IsDragRotateEnd(action))
                    return DragRotateEnd();
            }
            return false;
        }

        /// <summary>
        /// These selection checks ignore the action when the pointer has been dragged.
        /// </summary>
        private bool IsSelectShipIndividual(int action)
        {
            return ((action == 16) && (!InputManager.Inst.HasBeenDragged()));
        }

        /// <summary>
        /// Clears the selection except for this ship, then selects it.
        /// </summary>
        public bool SelectShipIndividual()
        {
            InputManager.Inst.LastProcessedAction = "SelectShipIndividual";

            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.UnselectAllShips(false, this);
                cView.SelectShip(this, true);
            }
            return true;
        }
        
        private bool IsSelectAllOfType(int action)
        {
            return ((action == 18) && (!InputManager.Inst.HasBeenDragged()));
        }

        /// <summary>
        /// Clears the selection, then selects every ship that shares this ship's type string.
        /// </summary>
        public bool SelectAllOfType()
        {
            InputManager.Inst.LastProcessedAction = "SelectAllShipsOfType";

            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.UnselectAllShips(false, this);
                cView.SelectAllShipsOfType(GetTypeString());
            }
            return true;
        }
        
        private bool IsSelectShipAdd(int action)
        {
            return ((action == 17) && (!InputManager.Inst.HasBeenDragged()));
        }

        public bool SelectShipAdd()
        {
            InputManager.Inst.LastProcessedAction = "SelectShipAdd";
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SelectShip(this, true, true);
            }
            return true;
        }

        private bool IsSelectShipToggle(int action)
        {
            return ((action == 20) && (!InputManager.Inst.HasBeenDragged()));
        }

        /// <summary>
        /// Flips this ship's selection in the view.
        /// </summary>
        public bool SelectShipToggle()
        {
            InputManager.Inst.LastProcessedAction = "SelectShipToggle";

            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SelectShip(this, cView.IsShipSelected(this) ? false : true);
            }
            return true;
        }

        private bool IsSetAttackTarget(int action)
        {
            return ((action == 24) && (!InputManager.Inst.HasBeenDragged()));
        }

        /// <summary>
        /// Orders every selected ship to attack this one by server id.
        /// </summary>
        public bool SetAttackTarget()
        {
            InputManager.Inst.LastProcessedAction = "SetAttackTarget:Ship";
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SelectedShipsAttackTarget(ServerIdInt, this);
            }
            return true;
        }

        /// <summary>
        /// Same order, for any given id and optional entity.
        /// </summary>
        public bool SetAttackTargetTo(int enemyId, Lib.Engine.Entity.Entity e = null)
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SelectedShipsAttackTarget(enemyId, e);
            }
            return true;
        }

        private bool IsSetPrimaryTarget(int action)
        {
            return ((action == 25) && (!InputManager.Inst.HasBeenDragged()));
        }

        public bool SetPrimaryTarget()
        {
            InputManager.Inst.LastProcessedAction = "SetPrimaryTarget:Ship";
            CombatView cView = (CombatView)RootView.Inst.CurrentView;

            if (cView != null)
            {
                cView.SelectedShipsSetPrimaryTarget(ServerIdInt, null);
            }
            return true;
        }

        /// <summary>
        /// Checked before the set-primary code. Code 26 counts only when every selected ship
        /// already targets this enemy, and then sets their primary target to -1.
        /// </summary>
        private bool IsClearPrimaryTarget(int action)
        {
            return ((action == 26) && mCombatView.AllSelectedShipsTargetingEnemy(ServerIdInt));
        }

        public bool ClearPrimaryTarget()
        {
            InputManager.Inst.LastProcessedAction = "ClearPrimaryTarget:Ship";
           
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SelectedShipsSetPrimaryTarget(-1, null);
            }

            return true;
        }

        /// <summary>
        /// Passes the offset from this ship to targetPosition to the view, which applies it to the
        /// selected ships.
        /// </summary>
        public void MoveSelectedShipsByRelativeVector(Vector2 targetPosition)
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                Vector2 moveVector = targetPosition - Pos;
                cView.MoveSelectedShipsByRelativeVector(moveVector.x, moveVector.y);
            }
        }

        /// <summary>
        /// Has the view send the selected ships to their own action nodes.
        /// </summary>
        public void MoveSelectedShipsToTheirNode()
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.MoveSelectedShipsToTheirNode();
            }
        }

        /// <summary>
        /// Moves this ship alone: builds one command with the offset and the facing toward the
        /// target, then sends it.
        /// </summary>
        public void MoveOnlyThisByRelativeVector(Vector2 targetPosition)
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                Vector2 moveVector = targetPosition - Pos;

                var command = new game.combat.comms.client.Command();
                cView.MoveShipByRelativeVector(command, this, 
                                               moveVector.x, moveVector.y, 
                                               cView.GetLookatRotation(Pos, targetPosition));
                cView.BattleComms.SendCommand(command);
            }
        }

        /// <summary>
        /// Cancels for the whole selection when this ship is part of it; otherwise sends a cancel
        /// command for this ship alone.
        /// </summary>
        public void CancelAction()
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                if (cView.IsShipSelected(this))
                {
                    cView.CancelActionsOnSelectedShips();
                }
                else
                {
                    var cmd = new game.combat.comms.client.Command();
                    cView.CancelActionOnShip(cmd, this);
                    cView.BattleComms.SendCommand(cmd);
                }
            }
        }

        private bool IsActivateNode(int action)
        {
            return ((action == 27));
        }

        /// <summary>
        /// Only a drag activates the node. The ship is selected if needed, and if the node accepts
        /// the drag at the cursor, the input lock moves to the node. A click without a drag is
        /// still consumed.
        /// </summary>
        public bool ActivateNode()
        {
            if(InputManager.Inst.HasBeenDragged()) {

                SelectOnlyThisShipIfNotSelected();

                InputManager.Inst.LastProcessedAction = "Activate Node: triggered";
                if (mActionNode != null && mActionNode.NodeDrag(InputManager.Inst.AbsoluteCurrentPosition))
                {
                    InputManager.Inst.SetLocked(mActionNode);
                }
            }else{
                InputManager.Inst.LastProcessedAction = "Activate Node: Not moved enough to trigger";
            }
            return true;
        }
        #region PLAYER
        /// <summary>
        /// Code 2 on a ship targeted by a player's action node activates that node.
        /// </summary>
        private bool IsPlayerNodeActivate(int action)
        {
            return ActionNodeTargetingMe != null && action == 2;
        }

        bool PlayerNodeActivate()
        {
            ActionNodeTargetingMe.Activate();
            return true;
        }
        #endregion

        /// <summary>
        /// Drag rotate needs an action node that is not tracking an entity. Codes 31 and 32 start
        /// it from Normal, and 33 and 34 continue it while rotating.
        /// </summary>
        private bool IsDragRotate(int action)
        {
            if (mActionNode == null || mActionNode.TrackingEntity != null)
            {
                return false;
            }
            if (mInputState == INPUT_STATE.Normal)
                return ((action == 31) || (action == 32));
            if (mInputState == INPUT_STATE.DragRotating)
                return ((action == 33) || (action == 34));
            return false;
        }

        private DirectionalArrow mDirectionalArrow;

        /// <summary>
        /// The first call enters DragRotating, shows the indicator, creates the arrow and locks
        /// input to this ship, so OnLockedUpdate and later actions arrive here. Later calls move
        /// the arrow end to the cursor.
        /// </summary>
        public bool DragRotate()
        {
            InputManager.Inst.LastProcessedAction = "Drag Rotate";

            if (mInputState != INPUT_STATE.DragRotating)
            {
                mCombatView.TriggerIndicator(ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));

                InputState = INPUT_STATE.DragRotating;
                mDirectionalArrow = new DirectionalArrow();
                mDirectionalArrow.Init(true);
                InputManager.Inst.SetLocked(this);

                if (OnDragRotateStart != null)
                {
                    OnDragRotateStart();
                }
            }
            else
            {
                mDirectionalArrow.SetStartAndEnd(Pos, ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));
            }

            return true;
        }

        /// <summary>
        /// Any release action ends the drag, whatever its code.
        /// </summary>
        private bool IsDragRotateEnd(int action)
        {
            return InputManager.Inst.IsReleaseAction();
        }

        /// <summary>
        /// Releases the lock and returns to Normal. If the arrow is long enough, it rotates the
        /// selection, with this ship selected if needed, toward the release point. It then disposes
        /// the arrow and raises OnDragRotateEnd.
        /// </summary>
        public bool DragRotateEnd()
        {
            InputManager.Inst.UnlockMe(this);

            InputManager.Inst.LastProcessedAction = "Drag Rotate End";
            InputState = INPUT_STATE.Normal;
            if(mDirectionalArrow.ValidLength) {
                CombatView cView = (CombatView)RootView.Inst.CurrentView;
                if(cView != null) {
                    cView.SelectOnlyThisShipIfNotSelected(this);
                    cView.RotateSelectedShipsToAngle(cView.GetLookatRotation(Pos, Camera.main.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition)));
                }
            }
            mDirectionalArrow.Dispose();
            mDirectionalArrow = null;

            if (OnDragRotateEnd != null)
            {
                OnDragRotateEnd();
            }

            return true;
        }

        /// <summary>
        /// Converts screen to world through the main camera, reusing the last result when the
        /// screen position has not changed.
        /// </summary>
        private Vector2 ScreenToWorldOptimised(Vector2 screenPos)
        {
            if (mLastScreenSpacePosition.x == screenPos.x && mLastScreenSpacePosition.y == screenPos.y)
            {
                return mLastWorldSpacePosition;
            }
            else
            {
                mLastScreenSpacePosition = screenPos;
                mLastWorldSpacePosition = Camera.main.ScreenToWorldPoint(screenPos);
                return mLastWorldSpacePosition;
            }
        }
        
        public void SelectOnlyThisShipIfNotSelected()
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SelectOnlyThisShipIfNotSelected(this);
            }
        }
        
        /// <summary>
        /// Ignored for dying or escaped ships. mSelectionDisplayed keeps one friendly selection
        /// effect per selection, and deselecting disposes every select-flagged effect. Combat UI
        /// visibility follows the flag.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (IsDying || mHasEscaped)
            {
                return;
            }
            if (selected)
            {
                SetOption(Lib.Engine.Entity.Entity.Option.Selected);
                if (!mSelectionDisplayed)
                {
                    LoadCustomEffect(FRIENDLY_SELECT_DESCRIPTOR);
                    mSelectionDisplayed = true;
                }
            }
            else
            {
                ClearOption(Lib.Engine.Entity.Entity.Option.Selected);
                if (mSelectionDisplayed)
                {
                    EffectsDispose(false, false, false, true);
                    mSelectionDisplayed = false;
                }
            }

            if(mShipCombatUI != null) {
                mShipCombatUI.Visible = selected;
            }
           
        }

        /// <summary>
        /// Forwards the action node's strafe toggle to the view, together with this ship.
        /// </summary>
        public void HandleActionNodeStrafeToggle(bool strafe)
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.HandleActionNodeStrafeToggle(this, strafe);
            }
        }

        /// <summary>
        /// When the node is dragged, selects this ship only if it is not already selected, then has
        /// the view move the selected ships' nodes by the offset.
        /// </summary>
        public void HandleSelectedWhenActionNodeMoved(Vector2 offset)
        {
            CombatView cView = (CombatView)RootView.Inst.CurrentView;
            if (cView != null)
            {
                cView.SelectOnlyThisShipIfNotSelected(this);
                cView.MoveSelectedShipsNodeToOffset(this, offset);
            }
        }               

        /// <summary>
        /// Sets the hover flag that UpdateShipUI reads to show the combat UI.
        /// </summary>
        public override bool OnEnter() 
        {
            mIsHoverTarget = true;

            return base.OnEnter();
        }

        public override bool OnLeave() 
        {
            mIsHoverTarget = false;

            return base.OnLeave();
        }

        /// <summary>
        /// Answers audio property queries from the context keys type.sizeCategory and type.type, or
        /// from the controller's voice actor string. Other keys go to the base class.
        /// </summary>
        public override bool HasAudioProperty(string key, string value)
        {
            switch(key) {
                case "sizeCategory":
                {
                    String valueFromContext = null;
                    return CurrentContext != null && 
                        CurrentContext.TryGetValue("type.sizeCategory", out valueFromContext) && 
                        valueFromContext == value;
                }
                case "type":
                {
                    String valueFromContext = null;
                    return CurrentContext != null && 
                        CurrentContext.TryGetValue("type.type", out valueFromContext) && 
                        valueFromContext == value;
                }
                case "voiceactor":
                    return ShipController != null && value == ShipController.VoiceActorString;
            }
            return base.HasAudioProperty(key, value);
        }
        #endregion //Input Handling

        /// <summary>
        /// Visual states of the shield overload cycle: Idle, Overloading, Overloaded with the
        /// shield hidden, and Underloading back to Idle.
        /// </summary>
        private enum ShieldState
        {
            Idle,
            Overloading,
            Overloaded,
            Underloading
        }

        /// <summary>
        /// Cached sound and last play time for one weapon sound category. It is a struct, so the
        /// dictionaries hold copies.
        /// </summary>
        private struct ShipComponentAudio
        {
            public SoundInitParams  Sip;
            public float            LastTimePlayed;
        }
    }
}
