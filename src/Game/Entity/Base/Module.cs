/*
 * Presents a game building as an entity that can sit in a base view or a combat view. Construct
 * reads a BuildingDescr and asynchronously loads its slot descriptor. Once slots are known, each
 * equipped component is loaded as a child ModuleComponent placed by slot name. Every Render pass
 * updates the hover, health or progress UI, the shield mesh, the mining arm, tracked effects and
 * beam visuals, all positioned from center-point caches that UpdatePos refreshes. Controller
 * events and combat messages drive effects and sounds, and geometry helpers turn the grid position
 * into server coordinates for edge, fire-arc and beam-line tests. In base views, input actions run
 * a lock-pickup, drag, rotate and drop cycle through a Footprint, and a legal new position is sent
 * to the server.
 */
namespace Game.Entity.Base
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using UnityEngine;
	
	using Lib.Core.Logging;
	using Lib.Core.Process;
	using Lib.Core.Math;
	using Lib.Core.Utils;
	using Lib.Engine.GameData;
	using Lib.Engine.Event;
	using Lib.Engine.Entity;
	using Lib.Engine.Entity.UI.UIManagement;
	using Lib.Engine.Graphics.Display;
	using Lib.Engine.Audio;
	using Lib.Engine.Graphics;
	using Lib.Engine.Descriptor;
	using Lib.Engine.Graphics.Fx;
	using global::Game.Controllers.Interfaces;
	using global::Game.Controllers;
	using global::Game.Controllers.Base;
	using global::Game.Controllers.Combat;
	using global::Game.Descriptor.Combat;
	using global::Game.Descriptor;
	using global::Game.Entity.Combat;
	using global::Game.Entity.Combat.CombatUI;
	using global::Game.UIControllers;
	using static global::Game.Visual.ShieldMesh;
	using global::Game.Utils;
	
	/// <summary>
	/// Module Base class for a Module
	/// </summary>
	public class Module : BaseObject, ICombatEntity
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Module));
		
		/// <summary>
		/// Server units per grid cell. GetServerPos, GetServerRadius and the intersection helpers
		/// multiply grid sizes by it, so a 2x2 module spans 200 by 200 server units.
		/// </summary>
		public const float SERVER_GRID_SIZE = 100.0f;
		/// <summary>
		/// Extra slack added to the range early-out in CheckInFireArc, so a module whose center
		/// lies somewhat past maxRange plus ownerRadius still reaches the exact rounded-box test.
		/// </summary>
		private const float sMaxRadius = 142.0f;
		private const float UI_FADEOUT_TIME = 3.0f; // How long until the combat ui fades out when not needed.
		
		/// <summary>
		/// One effect created through FxManager and tracked by this module. id is the FxManager
		/// handle, and the offsets are added to the render position each frame in RenderFX. The
		/// flags decide which EffectsDispose calls remove the effect.
		/// </summary>
		public struct FxInstance
		{
			public string name;
			public uint id;
			public float offsetx;
			public float offsety;
			public bool isRadar;
			public bool isFullVfx;
			public bool isMineWarn;
			public bool isMineDamaging;
			public bool isSelectionEffect;

			public FxInstance(string n, uint id0, float offx, float offy, bool radar, bool fullVfx, bool mineWarn, bool mineDamaging, bool selectionEffect)
			{
				this.name = n;
				this.id = id0;
				this.offsetx = offx;
				this.offsety = offy;
				this.isRadar = radar;
				this.isFullVfx = fullVfx;
				this.isMineWarn = mineWarn;
				this.isMineDamaging = mineDamaging;
				this.isSelectionEffect = selectionEffect;
			}
		}

		// Used for modules that have components that require audio to be played when they fire
		private struct BaseComponentAudio 
		{
			/// <summary>
			/// LastTimePlayed is compared with Time.time in PlayComponentSoundInternal to throttle
			/// repeated plays.
			/// </summary>
			public SoundInitParams Sip;
			public float LastTimePlayed;
		}

		public static string ENEMY_SELECT_DESCRIPTOR = "fxsystem/hud/select_enemy_base_01";
		public static string FRIENDLY_SELECT_DESCRIPTOR = "fxsystem/hud/select_friend_base_01";
		
		/********************************************************************************
		Variables
		********************************************************************************/
		private Dictionary<string, BaseComponentAudio> mBaseComponentAudio_WeaponWarmup = new Dictionary<string, BaseComponentAudio>(); // Used for modules that have components that require audio to be played
		/// <summary>
		/// Shared scratch value used by PlayWeaponWarmup and PlayAfterWeaponWarmup. Its Sip
		/// survives between calls, and PlayWeaponWarmup checks it before looking up a new warmup
		/// sound.
		/// </summary>
		private BaseComponentAudio sca = default(BaseComponentAudio);

		/// <summary>
		/// Set while the slot descriptor requested in Construct is loading. LoadComponents and
		/// OnEquipComponent return at once while it is set; OnSlotDescriptorLoaded clears it and
		/// reruns LoadComponents.
		/// </summary>
		protected bool mLoadingSlotDesc = false;
		/// <summary>
		/// Every effect this module has created. Entries are added by LoadCustomEffect and
		/// EffectsCreateForState and removed only by EffectsDispose, which also frees the FxManager
		/// object.
		/// </summary>
		protected List<FxInstance> mEffects = new List<FxInstance>();
		/// <summary>
		/// Set whenever a center-point cache is recomputed. UpdateModuleUI clears it after
		/// repositioning the health UI, so the UI is pushed again only after a move or a health or
		/// shield change.
		/// </summary>
		protected bool mPosDirty = true;
		
		protected BuildingDescr mBuildingDesc;
		/// <summary>
		/// Slots from frame 0 of the slot descriptor. While this is null, OnEquipComponent queues
		/// its calls in mPendingSlotDataCalls instead of loading anything.
		/// </summary>
		protected SlotDescr.Slot[] mSlotData = null;
		
		/// <summary>
		/// Loaded component entity per slot name. OnEquipComponent disposes and removes an existing
		/// entry before a new load, and OnEquipLoaded stores the result.
		/// </summary>
		Dictionary<string, Lib.Engine.Entity.Entity> mSlotComponents = new Dictionary<string, Lib.Engine.Entity.Entity>();
		protected ModuleCombatUI mCombatUI = null;
		protected CombatEntityUI mModuleUI = null;
		protected ModuleProgressUI mModuleProgressUI = null;
		protected BankedResourceTextComponent mBankedText = null;
		
		// Use for miners
		protected GfxShape mMiningArm = null;
		protected bool mMineFxOn = false;
		protected bool mMineWarningFxOn = false;
		
		/// <summary>
		/// Both start at -1 so they differ from any nonnegative controller value on the first
		/// health-UI pass.
		/// </summary>
		protected float mHealthCache = -1.0f;
		protected float mShieldCache = -1.0f;
		
		/// <summary>
		/// Added to the touch offset in ModulePickup, so the picked-up module sits shifted by (0,
		/// -50) from the point under the finger or cursor.
		/// </summary>
		private Vector2 pickupOffset = new Vector2(0.0f, -50.0f);
		private float mVisualScale = 1.0f;
		/// <summary>
		/// Counts down in UpdateShieldOverload; -1 means no shield transition is running.
		/// RenderUpdateShield sets it to the descriptor's GradientDur when it enters Overloading or
		/// Underloading.
		/// </summary>
		private float mOverloadTimeout = -1.0f;

		/// <summary>
		/// The moving cache is Pos plus the iso offset for the grid size and is used while
		/// dragging. The other cache is the iso center of the occupied grid cells. Both are read
		/// through accessors and refreshed in UpdatePos.
		/// </summary>
		protected Vector2 mMovingModuleCenterPointFromGridPositionCache = new Vector2();
		protected Vector2 mModuleCenterPointFromGridPositionCache = new Vector2();

		/// <summary>
		/// Created on demand by OnEquipComponent and drained once by OnSlotDescriptorLoaded.
		/// </summary>
		private List<Call> mPendingSlotDataCalls = null;
		private bool mIsMoving = false;
		private bool mIsBeingTargeted = false;

		/// <summary>
		/// When set, action code 2 in CombatInput activates this node through PlayerNodeActivate.
		/// </summary>
		public CombatActionNode ActionNodeTargetingMe;
		
		public event Action OnModulePickup;
		public event Action OnModuleDrop;

		private Footprint mFootprint;
		/// <summary>
		/// Assigning the footprint also runs RefreshFootprint, which pushes this module's view, iso
		/// projection and grid size onto it.
		/// </summary>
		public Footprint Footprint
		{
			get { return mFootprint; }
			set
			{
				mFootprint = value;
				RefreshFootprint();
			}
		}

		protected bool mInViewFrustum = true;

		public IModuleController ModuleControl
		{
			get { return Controller as IModuleController; }
		}

		public ModuleController BaseModuleControl
		{
			get { return Controller as ModuleController; }
		}

		public CombatModuleController CombatModuleControl
		{
			get { return Controller as CombatModuleController; }
		}

		public bool IsPowered
		{
			get { return ModuleControl.IsPowered; }
		}

		/// <summary>
		/// The result depends only on the current combat's BaseOwner and the configured user id,
		/// not on anything stored in this module, so every module in the view gets the same answer.
		/// </summary>
		public bool IsPlayerOwned()
		{
			return RootView.Inst.CombatControl.BaseOwner == Convert.ToInt32(Config.Inst.USER_ID);
		}

		/// <summary>
		/// The combat controller's ServerIndex takes precedence. Otherwise the entity Id is parsed
		/// as an integer: Id "17" gives 17, and an Id that does not parse gives -1.
		/// </summary>
		public int ServerIdInt
		{
			get
			{
				if (CombatModuleControl != null)
				{
					return (int)CombatModuleControl.ServerIndex;
				}
				
				int idAsInt;
				if (Int32.TryParse(this.Id, out idAsInt))
				{
					return idAsInt;
				}
				return -1;
			}
		}

		/// <summary>
		/// Setting the same value does nothing, so the selection effect is never created twice.
		/// Setting true creates the friendly or enemy selection effect; setting false disposes only
		/// effects flagged as selection effects.
		/// </summary>
		public bool IsBeingTargeted
		{
			get { return mIsBeingTargeted; }
			set
			{
				if (value == mIsBeingTargeted)
				{
					return;
				}
				if (value)
				{
					PlaySelectionEffect();
				}
				else
				{
					EffectsDispose(false, false, false, false, false, true);
				}
				mIsBeingTargeted = value;
			}
		}

		public bool IsMoving
		{
			get { return mIsMoving; }
			set { mIsMoving = value; }
		}
		
		//beam weapons
		private BeamWeaponVisualArray mBeamWeapons = null;
		
		/// <summary>
		/// Shield overload cycle: Idle, then Overloading while a timer runs, then Overloaded with
		/// the shield hidden, then Underloading while a timer runs, then Idle again.
		/// RenderUpdateShield starts each timed step and UpdateShieldOverload completes it.
		/// </summary>
		private ShieldState mShieldState = ShieldState.Idle;
		private List<ShieldComponentInstance> mShieldComponents;
		private Instance mShieldInstance;
		private enum ShieldState
		{
			Idle,
			Overloading,
			Overloaded,
			Underloading,
		}
		/// <summary>
		/// Record for a shield component whose type is marked invisible. It is built in
		/// OnShieldComponentLoaded, and only the first entry's descriptor is rendered.
		/// </summary>
		public struct ShieldComponentInstance
		{
			public EquipedComponent Controller;
			public ShieldComponentDescr Descr;
			public string SlotName;
		}
		
		/********************************************************************************
		Properties
		********************************************************************************/
		public override float Depth
		{
			// Display depth is the inverse of entity depth: entity depth 0 gives display depth
			// 0.9, and the -0.11 used while dragging gives 1.01. OnDisplayLoad applies the same
			// mapping to a newly loaded display.
			set
			{
				float val = value;
				base.Depth = val;
				if (mCurrentDisplay != null)
				{
					mCurrentDisplay.Depth = 0.9f - val;
				}
			}
		}
		
		/// <summary>
		/// UpdateModuleUI reads the hover flag, and the timer holds the fade-out time left after
		/// hover ends.
		/// </summary>
		private bool mIsHoverTarget = false;
		private float mHoverTimeout = 0.0f;
		/// <summary>
		/// While hovered, UpdateModuleUI keeps the combat UI fully opaque and resets the fade timer
		/// to UI_FADEOUT_TIME.
		/// </summary>
		public override bool OnEnter()
		{
			mIsHoverTarget = true;
			SendEntityEvent("OnEnter", null);
			return false;
		}
		
		public override bool OnLeave()
		{
			mIsHoverTarget = false;
			SendEntityEvent("OnLeave", null);
			return false;
		}
		
		/// <summary>
		/// Always loads the friendly selection effect, whoever owns the module, and shows the
		/// combat UI if one exists.
		/// </summary>
		public override void Select()
		{
			base.Select();
			LoadCustomEffect(FRIENDLY_SELECT_DESCRIPTOR);
			
			if (mCombatUI != null)
			{
				mCombatUI.Visible = true;
			}
		}
		
		/// <summary>
		/// Removes only selection-flagged effects, so state, radar and mine effects stay.
		/// </summary>
		public override void Deselect()
		{
			base.Deselect();
			EffectsDispose(false, false, false, false, false, true);
			
			if (mCombatUI != null)
			{
				mCombatUI.Visible = false;
			}
		}

		/// <summary>
		/// A 2x2 module reports 100 server units; every other size, for example 1x1 or 3x3, reports
		/// 50. EffectsCreateForState adds this to the AoE radius.
		/// </summary>
		public float GetServerRadius()
		{
			if (mGridSize.x == 2.0f && mGridSize.y == 2.0f)
				return SERVER_GRID_SIZE;
			return SERVER_GRID_SIZE * 0.5f;
		}
		
		/// <summary>
		/// Construct Entity from a descriptor
		/// </summary>
		/// <param name="descr">Descriptor of Entity</param>
		public override void Construct(Descr descr)
		{
			base.Construct(descr);
			mBuildingDesc = descr as BuildingDescr;
			// The descriptor gives the scale in percent: VisualScale 150 becomes 1.5, which Render
			// passes to the beam visuals.
			mVisualScale = mBuildingDesc.VisualScale / 100.0f;
			// Without a slot descriptor, mSlotData stays null and mLoadingSlotDesc stays false.
			if (string.IsNullOrEmpty(mBuildingDesc.SlotDescriptor))
				return;

			mLoadingSlotDesc = true;
			DescrManager.Inst.Load(mBuildingDesc.SlotDescriptor, Call<Descr>.Make(this.OnSlotDescriptorLoaded));
		}
		
		/// <summary>
		/// mTimeInst is recorded first so that OnDeath and OnDamaged play no sound during the first
		/// second after Init; a module created already dead, for example, explodes silently.
		/// </summary>
		public override void Init()
		{
			mTimeInst = Time.time;
			base.Init();
			
			
			GameView gameView = RootView.Inst.CurrentView as GameView;
			// The combat UI is created only in a GameView, and only once.
			if (mCombatUI == null && gameView != null)
			{
				mCombatUI = new ModuleCombatUI();
				mCombatUI.Init(this, gameView, "buildingsbot");
			}
			 
			CombatView combatView = RootView.Inst.CurrentView as CombatView;
			// Minefield nodes get no health UI. Participant 0 is shown as the player and any other
			// index as an enemy.
			if (combatView != null)
			{
				if (!CombatModuleControl.IsMineFieldNode)
				{
					mModuleUI = new CombatEntityUI();
					mModuleUI.Init();
					if (CombatModuleControl.ParticipantIndex == 0)
					{
						mModuleUI.EntityType = CombatEntityUI.CombatEntityType.Player;
					}
					else
					{
						mModuleUI.EntityType = CombatEntityUI.CombatEntityType.Enemy;
					}
					
					// A module that is already dead runs the death handling at once and never
					// subscribes to beam attachment.
					if (CombatModuleControl.IsDead)
					{
						this.OnDeath();
					}
					else
					{
						CombatModuleControl.OnBeamWeaponAttach += OnBeamWeaponAttach;
					}
				}
			}

			// These two subscriptions, plus the beam one, are removed in Dispose.
			if (CombatModuleControl != null)
			{
				CombatModuleControl.OnMessageForView += OnMessageFromController;
				CombatModuleControl.OnStatusModifiersUpdate += OnStatusModifiersUpdate;
			}
			
			// Runs after the combat UI exists, because OnEquipComponent adds per-component UI to
			// mCombatUI.
			LoadComponents();
		}
		
		public override void Dispose()
		{
			base.Dispose();
			// Passing disposeAll removes every tracked effect whatever its flags.
			this.EffectsDispose(true);
			SafeDispose(ref mBeamWeapons);
			SafeDispose(ref mShieldInstance);
			
			if (mFootprint != null)
			{
				mFootprint.Dispose();
				mFootprint = null;
			}
			
			if (mModuleUI != null)
			{
				mModuleUI.Dispose();
				mModuleUI = null;
			}
			
			if (mModuleProgressUI != null)
			{
				mModuleProgressUI.Dispose();
				mModuleProgressUI = null;
			}

			SafeDispose(ref mCombatUI);
			SafeDispose(ref mMiningArm);
			
			if (mBankedText != null)
			{
				mBankedText.Close();
				mBankedText = null;
			}

			if (CombatModuleControl != null)
			{
				CombatModuleControl.OnMessageForView -= OnMessageFromController;
				CombatModuleControl.OnBeamWeaponAttach -= OnBeamWeaponAttach;
				CombatModuleControl.OnStatusModifiersUpdate -= OnStatusModifiersUpdate;
			}
		}
		
		/// <summary>
		/// Only logs the update; status modifiers have no visual effect here.
		/// </summary>
		private void OnStatusModifiersUpdate(CombatController.STATUS_MODIFIERS modifier, float percent)
		{
			log.Info("UpdateStatusModifier - ", modifier, " ", percent, "%");
		}

		/// <summary>
		/// Render calls this with dt 0, so the hover fade timer only moves when another caller
		/// passes a real dt. The first block controls the combat UI in combat or replay views. The
		/// second shows the health and shield bar when mModuleUI exists; otherwise base modules get
		/// a progress bar.
		/// </summary>
		public void UpdateModuleUI(float dt)
		{
			CombatModuleController controller = this.mController as CombatModuleController;
			if (RootView.Inst.IsCombat() || RootView.Inst.CurrentViewType == RootView.ViewType.CombatReplay)
			{
				if (controller != null)
				{
					// A dead or unpowered module hides its combat UI at once, whatever the hover
					// state.
					if (controller.Health <= 0 || !controller.IsPowered)
					{
						mCombatUI.Visible = false;
					}
					else if (mIsHoverTarget)
					{
						// While hovered, the UI is fully opaque and the fade timer restarts at 3
						// seconds.
						mCombatUI.Visible = true;
						mHoverTimeout = UI_FADEOUT_TIME;
						mCombatUI.Alpha = 1.0f;
					}

					else if (mHoverTimeout > 0.0f)
					{
						// After hover ends, the timer counts down, and its last second maps
						// straight to alpha: 0.4 seconds left gives alpha 0.4, and a negative
						// value gives 0.
						mHoverTimeout -= dt;

						if (mHoverTimeout < 1.0f)
						{
							float newFade = mHoverTimeout;
							mCombatUI.Alpha = Mathf.Max(0.0f, newFade);
						}

						else if (mHoverTimeout < 0.5f)
						{
							mHoverTimeout = 0.0f;
						}
					}
					else
					{
						// The UI is hidden once the timer is at or below zero.
						mCombatUI.Visible = false;
					}
				}
			}
			
			
			// The health bar is shown while the module is targeted or below full health, or while
			// an existing shield is below full.
			if (mModuleUI != null && controller != null)
			{
				// The UI only appears when the module is targeted or has been damaged.
				if (IsBeingTargeted || controller.Health < 1 || ( controller.HasShield && controller.ShieldHealth < 1) )
				{
					// Health and shield are compared with the caches, so position, height and
					// values are sent only when something changed.
					float health = controller.Health;
					float shield = controller.ShieldHealth;
					
					if (health <= 0)
					{
						mModuleUI.Visible = false;
					}
					else
					{
						mModuleUI.Visible = true;
						if (this.mPosDirty == true || health != this.mHealthCache || shield != this.mShieldCache)
						{
							this.mHealthCache = health;
							this.mShieldCache = shield;
							this.mPosDirty = false;
							mModuleUI.SetPos(this.ModuleCenterPointFromGridPosition());
							mModuleUI.ShowSelectionRectangle(IsBeingTargeted);
							if (this.mCurrentDisplay != null)
							{
								mModuleUI.SetHeight(this.mCurrentDisplay.Area.height);
							}
							mModuleUI.UpdateHealth(health, shield);
						}
					}
				}
				else
				{
					mModuleUI.Visible = false;
				}
			}
			else if (this.mModuleProgressUI != null && this.mCurrentDisplay != null && this.mController is ModuleController)
			{
				// Below full health the bar shows health. At full health, or during a repair, it
				// shows the current process's progress and remaining time; for example, Remaining
				// 61.2 seconds is formatted as 62.
				ModuleController controller2 = this.ModuleControl as ModuleController;
				float progress = controller2.Health;
				Process process = null;
				if (progress >= 1 || controller2.ActivityType == "repair")
				{
					process = controller2.CurrentProcess;
					if (process != null)
					{
						progress = process.Progress;
					}
				}
				
				string timeString = string.Empty;
				
				if (process != null)
				{
					timeString = StringUtil.FormatTime(Mathf.CeilToInt(process.Remaining));
				}
				
				// While dragging, the bar follows the moving center rather than the grid center.
				if (IsMoving)
				{
					mModuleProgressUI.SetPos(MovingModuleCenterPointFromGridPosition());
				}
				else
				{
					mModuleProgressUI.SetPos(ModuleCenterPointFromGridPosition());
				}
				
				mModuleProgressUI.SetSize(new Vector2(this.mCurrentDisplay.Area.width, this.mCurrentDisplay.Area.height));
				mModuleProgressUI.UpdateProgress(progress, timeString);
			}
		}
		
		/// <summary>
		/// Finishes the timed half of the shield cycle. With GradientDur 0.5 and dt 0.2, successive
		/// calls leave 0.3, 0.1 and -0.1, and the fourth call sees a value at or below zero, resets
		/// the timer to -1 and advances Overloading to Overloaded or Underloading to Idle.
		/// </summary>
		public void UpdateShieldOverload(float dt)
		{
			if (mOverloadTimeout > 0.0f)
			{
				mOverloadTimeout -= dt;
			}
			//once that's done, we're going to switch to idle or overloaded or whatever
			else if (mOverloadTimeout <= 0.0f)
			{
				mOverloadTimeout = -1.0f;
				if (mShieldState == ShieldState.Overloading)
				{
					mShieldState = ShieldState.Overloaded;
				}
				else if (mShieldState == ShieldState.Underloading)
				{
					mShieldState = ShieldState.Idle;
				}
			}
		}
		
		public void SetModuleUIVisibility(bool vis)
		{
			if (mModuleUI != null)
			{
				mModuleUI.Visible = vis;
			}
		}
		
		public void SetCombatUIVisibility(bool vis)
		{
			if (mCombatUI != null)
			{
				mCombatUI.Visible = vis;
			}
		}
		
		/// <summary>
		/// Subscribes to equip, upgrade, power and progress events. A process already running at
		/// subscription time gets its bar at once, since no progress event will announce it.
		/// </summary>
		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			ModuleController controller = this.ModuleControl as ModuleController;
			if (controller != null)
			{
				controller.OnEquip += OnEquipComponent;
				controller.OnEquipmentChange += OnEquipmentChange;
				controller.OnUpgraded += OnModuleUpgraded;
				controller.OnIsPoweredChanged += OnIsPoweredChanged;
				controller.OnProgressState += OnProgressState;
				if (controller.CurrentProcess != null)
				{
					this.CreateProgressBar();
				}
			}
			
			// Production controllers also report mining-arm direction changes and banked
			// resources.
			ProductionModuleController prodController = this.ModuleControl as ProductionModuleController;
			if (prodController != null)
			{
				prodController.OnMiningArmDirectionChanged += OnMiningArmStateChanged;
				prodController.OnResourcesBanked += OnResourcesBanked;
			}
		}
		
		/// <summary>
		/// Mirrors RegisterForControllerEvents so the same handlers are removed.
		/// </summary>
		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			ModuleController controller = this.ModuleControl as ModuleController;
			if (controller != null)
			{
				controller.OnEquip -= OnEquipComponent;
				controller.OnEquipmentChange -= OnEquipmentChange;
				controller.OnUpgraded -= OnModuleUpgraded;
				controller.OnIsPoweredChanged -= OnIsPoweredChanged;
				controller.OnProgressState -= OnProgressState;
			}
			
			ProductionModuleController prodController = this.ModuleControl as ProductionModuleController;
			if (prodController != null)
			{
				prodController.OnMiningArmDirectionChanged -= OnMiningArmStateChanged;
				prodController.OnResourcesBanked -= OnResourcesBanked;
			}
		}

		/// <summary>
		/// Replays an equip for every component the controller reports, then, for combat
		/// controllers, builds the beam visuals. It returns early during the slot load, and
		/// OnSlotDescriptorLoaded calls it again afterwards.
		/// </summary>
		private void LoadComponents()
		{
			if (this.mLoadingSlotDesc || ModuleControl == null)
			{
				return;
			}

			List<EquipedComponent> components = ModuleControl.EquipedComponents;
			int num = components.Count;
			for (int i = 0; i < num; i++)
			{
				this.OnEquipComponent(components[i]);
			}
			
			// Participant 0 is treated as the player side for the beam visuals.
			if (this.mController is CombatModuleController)
			{
				mBeamWeapons = new BeamWeaponVisualArray();
				mBeamWeapons.Init(this, CombatModuleControl.ParticipantIndex == 0);
				
				// Fills the array from the controller's current beam weapons; weapons attached
				// later arrive through OnBeamWeaponAttach.
				mBeamWeapons.Clear();
				List<CombatBeamWeaponController> weapons = (this.mController as CombatModuleController).BeamWeapons;
				num = weapons.Count;
				for (int i = 0; i < num; i++)
				{
					mBeamWeapons.Add(weapons[i]);
				}
			}
		}
		
		/// <summary>
		/// Ignored until LoadComponents has created the beam array.
		/// </summary>
		public void OnBeamWeaponAttach(CombatBeamWeaponController weapon)
		{
			if (mBeamWeapons != null)
			{
				mBeamWeapons.Add(weapon);
			}
		}
		
		/// <summary>
		/// Only the first frame's slots are used.
		/// </summary>
		private void OnSlotDescriptorLoaded(Descr slot)
		{
			SlotDescr slotDescr = slot as SlotDescr;
			this.mSlotData = slotDescr.Frames[0].Slots;
			// The flag is cleared before LoadComponents, which would otherwise return at once.
			this.mLoadingSlotDesc = false;

			this.LoadComponents();
			if (this.mPendingSlotDataCalls != null)
			{
				// The pending list is detached before it is processed, so any call that queues
				// itself again goes into a fresh list.
				List<Call> pendingSlotDataCalls = this.mPendingSlotDataCalls;
				this.mPendingSlotDataCalls = null;
				foreach (Call current in pendingSlotDataCalls)
				{
					current.Process();
				}
			}
		}
		
		/// <summary>
		/// Linear search by slot name. When slots are not loaded or no name matches, a default Slot
		/// is returned, which OnEquipComponent treats as no slot because its Name is empty.
		/// </summary>
		public SlotDescr.Slot GetSlotData(string slot)
		{
			if (mSlotData == null)
				return new SlotDescr.Slot();
			
			int arrayLen = mSlotData.Length;
			for (int i = 0; i < arrayLen; i++)
			{
				if (mSlotData[i].Name == slot)
				{
					return mSlotData[i];
				}
			}
			return new SlotDescr.Slot();
		}

		/// <summary>
		/// Redraws power lines so they match the new powered state.
		/// </summary>
		private void OnIsPoweredChanged(bool isPowered)
		{
			if (mView != null)
			{
				mView.RefreshPowerLines();
			}
		}
		
		/// <summary>
		/// Upgrades are forwarded only in a BaseView with a ModuleController.
		/// </summary>
		private void OnModuleUpgraded()
		{
			if (mView != null && mView is BaseView && ModuleControl is ModuleController)
			{
				((BaseView) mView).OnModuleUpgrade(this, ModuleControl as ModuleController);
			}
		}

		private void OnEquipmentChange(EquipedComponent oldComponent, EquipedComponent newComponent)
		{
		}

		/// <summary>
		/// Handles one equip in this order: skip while loading, queue while slots are unknown,
		/// refresh the UI for an unknown slot, replace any existing slot entity and its UI, drop
		/// the slot's shield record, add UI, then load either a shield descriptor for an invisible
		/// shield or a visible component entity.
		/// </summary>
		private void OnEquipComponent(EquipedComponent equipData)
		{
			if (this.mLoadingSlotDesc)
			{
				return;
			}
			// Each queued call re-enters this method with the same data once
			// OnSlotDescriptorLoaded runs.
			if (this.mSlotData == null)
			{
				if (this.mPendingSlotDataCalls == null)
				{
					this.mPendingSlotDataCalls = new List<Call>();
				}
				this.mPendingSlotDataCalls.Add(Call.Make<EquipedComponent>(this.OnEquipComponent, equipData));
				return;
			}
			SlotDescr.Slot slotData = this.GetSlotData(equipData.SlotId);
			if (string.IsNullOrEmpty(slotData.Name))
			{
				if (mCombatUI != null) { mCombatUI.OnUpdate(0f); }
				return;
			}

			Lib.Engine.Entity.Entity equipment;
			// Re-equipping a slot disposes the previous entity and its UI before the new load
			// begins.
			if (this.mSlotComponents.TryGetValue(slotData.Name, out equipment))
			{
				equipment.Dispose();
				this.mSlotComponents.Remove(slotData.Name);
				if (mCombatUI != null)
				{
					mCombatUI.RemoveUIForComponent(equipData.SlotId);
				}
			}
			
			// Clears the slot's shield record; the break removes at most one entry.
			if (mShieldComponents != null)
			{
				for (int i = 0; i < mShieldComponents.Count; i++)
				{
					if (mShieldComponents[i].SlotName == slotData.Name)
					{
						mShieldComponents.RemoveAt(i);
						break;
					}
				}
			}
			
			if (mCombatUI != null)
			{
				string type;
				// No UI is added for the EmptyModuleComponent type or when the context has no
				// type.
				if (equipData.Component.CurrentContext.TryGetValue("type.type", out type) && type != "EmptyModuleComponent")
				{
					mCombatUI.AddUIForComponent(equipData);
				}
			
				mCombatUI.OnUpdate(0f);
			}
			else
			{
				log.Error("Module ", mCurrentUrl, " CombatUI is null");
			}
			
			Context rootCtx = equipData.Component.CurrentContext;
			string url = rootCtx["type.descriptor"] as string;
			// The visibility flag defaults to "true", and the comparison ignores case, so "FALSE"
			// also hides the component.
			string visible = rootCtx.GetOrElse("type.visible", "true") as string;
			if (visible.Equals("false", StringComparison.OrdinalIgnoreCase))
			{
				// An invisible non-shield component loads nothing at all.
				if (equipData.Component.IsShield)
				{
					DescrManager.Inst.Load(url, Call<Descr>.Make<EquipedComponent, string>(this.OnShieldComponentLoaded, equipData, slotData.Name));
				}
				return;
			}
			// The equip data and slot travel with the load and reach OnEquipLoaded.
			EntityManager.Inst.Load(url, Call<Lib.Engine.Entity.Entity>.Make<EquipedComponent, SlotDescr.Slot>(this.OnEquipLoaded, equipData, slotData));
		}

		private void RemoveComponentInSlot(string slot)
		{
		}
		
		/// <summary>
		/// Appends the shield record, creating the list on first use; RenderUpdateShield reads it
		/// every frame.
		/// </summary>
		private void OnShieldComponentLoaded(Descr desc, EquipedComponent controller, String slotName)
		{
			ShieldComponentDescr descr = (ShieldComponentDescr)desc;
			if (mShieldComponents == null)
			{
				mShieldComponents = new List<ShieldComponentInstance>();
			}
			mShieldComponents.Add(new ShieldComponentInstance {Controller = controller, Descr = descr, SlotName = slotName});
		}

		/// <summary>
		/// A late load is dropped if the module is disposed or the slot now holds another
		/// component, so a re-equip during loading cannot be overwritten by the older request.
		/// </summary>
		private void OnEquipLoaded(Lib.Engine.Entity.Entity newEquipment, EquipedComponent equipData, SlotDescr.Slot slotData)
		{
			if (this.IsDisposed || this.ModuleControl.GetComponentInSlot(equipData.SlotId) != equipData.Component)
			{
				return;
			}
			DebugUtils.Assert(newEquipment is ModuleComponent);
			this.mSlotComponents[slotData.Name] = newEquipment;
			ModuleComponent component = newEquipment as ModuleComponent;
			// The comparer treats all children as equal in order.
			InsertChild(component, (Lib.Engine.Entity.Entity a, Lib.Engine.Entity.Entity b) => 0);
			component.Init();
			// The child is initialised before it is bound to this module, the component and the
			// slot.
			component.InitComponent(this, equipData.Component, slotData);
		}

		/// <summary>
		/// Applies the inverted depth to a freshly loaded display. A module with a weapon gets the
		/// frame-speed override.
		/// </summary>
		protected override void OnDisplayLoad(GfxDisplay disp, string dispUrl)
		{
			base.OnDisplayLoad(disp, dispUrl);
			 
			if (mCurrentDisplay != null)
			{
				mCurrentDisplay.Depth = 0.9f - Depth;
			}
			
			if (this.mController is CombatModuleController && (this.mController as CombatModuleController).CurrentChargingState != CombatModuleController.ChargingState.NoWeapon)
			{
				SetFrameAnimatorSpeed();
			}
		}
		
		/// <summary>
		/// Only container displays are changed. Each element whose animator overrides FPS takes the
		/// context "framespeed" value; when that key is missing nothing changes.
		/// </summary>
		protected void SetFrameAnimatorSpeed()
		{
			GfxContainer container = mCurrentDisplay as GfxContainer;
			if (container != null)
			{
				for (int i = 0; i < container.Elements.Count; i++)
				{
					var display = container.Elements[i];
					float framespeed;
					if (display != null && display.Animator != null && display.Animator.OverrideFPS && CurrentContext.TryGetValue("framespeed", out framespeed))
					{
						display.Animator.FrameSpeed = framespeed;
					}
				}
			}
		}
		
		/// <summary>
		/// Reuses the banked-text component once loaded. Until then it queues a dialog keyed by
		/// controller id, and OnBankedResourceTextLoad stores the component.
		/// </summary>
		private void OnResourcesBanked(int amount)
		{
			if (mBankedText != null)
			{
				mBankedText.Init(this, amount);
			}
			else
			{
				UIManager.Inst.QueueDialog("ModuleResources_" + Controller.Id, "UIAssets/Prefabs/UI/BankedResourceText.prefab", Call<GameObject>.Make(this.OnBankedResourceTextLoad, amount), RootView.LAYER_SCENE, 1);
			}
			
			string type;
			// The resource is chosen by case-sensitive substring of the type: "ORE" gives ore,
			// then "ZYN" gives zynth, and anything else gives stella. A type containing both
			// tokens picks ore.
			if (CurrentContext.TryGetValue("type.type", out type))
			{
				string pendingBk;
				if (type.IndexOf("ORE") >= 0)
				{
					pendingBk = "ore";
				}
				else if (type.IndexOf("ZYN") >= 0)
				{
					pendingBk = "zynth";
				}
				else
				{
					pendingBk = "stella";
				}
				
				// The bank effects start at Pos, shifted by the descriptor's "bank" placement when
				// one exists.
				Vector2 pos = this.Pos;
				if (Descr != null && Descr is BuildingDescr)
				{
					var bankPlacement = ((BuildingDescr) Descr).GetFxPlacementWithName("bank");
					if (bankPlacement != null)
					{
						pos.x += bankPlacement.OffsetX;
						pos.y += bankPlacement.OffsetY;
					}
				}
				
				// Builds three names by overwriting the final character: "..._bank_01", then
				// "..._bank_02", then "..._bank_03".
				StringBuilder sb = StringUtil.EmptyStringBuilder;
				string bank1Fx = sb.Append("fxsystem/bank_anims/").Append(pendingBk).Append("_bank_01").ToString();
				sb[sb.Length - 1] = '2';
				string bank2Fx = sb.ToString();
				sb[sb.Length - 1] = '3';
				string bank3Fx = sb.ToString();
				FxManager fxMan = Gfx.Inst.FxManager;
				// These effects are not added to mEffects, so this module never moves or disposes
				// them.
				fxMan.CreateFxObjectInternal(bank1Fx, pos.x, pos.y);
				fxMan.CreateFxObjectInternal(bank2Fx, pos.x, pos.y);
				fxMan.CreateFxObjectInternal(bank3Fx, pos.x, pos.y);
			}
		}

		/// <summary>
		/// Storing the component makes later bank events reuse it instead of queuing another
		/// dialog.
		/// </summary>
		private void OnBankedResourceTextLoad(GameObject obj, int amount)
		{
			BankedResourceTextComponent comp = obj.GetComponent<BankedResourceTextComponent>();
			mBankedText = comp;
			mBankedText.Init(this, amount);
		}

		/// <summary>
		/// Dropping the arm shape makes Render clone a new one for the current direction on the
		/// next frame.
		/// </summary>
		private void OnMiningArmStateChanged(MiningArmDirection dir, bool active)
		{
			Lib.Core.Process.Disposable.SafeDispose<Lib.Engine.Graphics.Display.GfxShape>(ref mMiningArm);
		}
		
		/// <summary>
		/// Disposes the shield instance when there are no shield components or no display. The
		/// shield is active while the module is alive; in a CombatView it also needs shield health,
		/// and other views ignore shield health.
		/// </summary>
		private void RenderUpdateShield()
		{
			if (mShieldComponents == null || mShieldComponents.Count == 0 || mCurrentDisplay == null)
			{
				SafeDispose(ref mShieldInstance);
				return;
			}
			
			// We only actually have one shield per building so far, so we don't care about descr index
			var descr = mShieldComponents[0].Descr;
			
			bool shieldAlive = true;
			bool combatAlive = true;
			bool forceRender = !(mView is CombatView);
			var combatController = mController as CombatModuleController;
			if (combatController != null)
			{
				shieldAlive = combatController.ShieldHealth > 0;
				combatAlive = combatController.Health > 0;
			}
			else
			{
				float moduleHealth = 1;
				// For non-combat controllers, the context health decides whether the module counts
				// as alive.
				mController.CurrentContext.TryGetValue("health", out moduleHealth);
				combatAlive = moduleHealth > 0;
			}
			
			bool shouldBeActive = combatAlive && (forceRender || shieldAlive);
			
			// A combat overload starts the timed transition from Idle, and its end starts the
			// reverse transition from Overloaded.
			if (combatController != null)
			{
				if (combatController.ShieldsOverloaded && mShieldState == ShieldState.Idle)
				{
					mOverloadTimeout = descr.GradientDur;
					mShieldState = ShieldState.Overloading;
				}
				else if (!combatController.ShieldsOverloaded && mShieldState == ShieldState.Overloaded)
				{
					mOverloadTimeout = descr.GradientDur;
					mShieldState = ShieldState.Underloading;
				}
			}
			
			// The shield is hidden only in the Overloaded state; it stays visible during both
			// timed transitions.
			if (mShieldState == ShieldState.Overloaded)
			{
				shouldBeActive = false;
			}
			

			// A change of shield descriptor forces the mesh instance to be rebuilt.
			if (mShieldInstance != null && mShieldInstance.Descr != descr)
			{
				Lib.Core.Process.Disposable.SafeDispose<Instance>(ref mShieldInstance);
			}

			// The instance comes from the view's shield mesh and only exists for a non-empty
			// ShieldType.
			if (mShieldInstance == null && !String.IsNullOrEmpty(descr.ShieldType))
			{
				mShieldInstance = mView.mShieldMesh.CreateInstance(descr.ShieldType);
				if (mShieldInstance != null)
				{
					mShieldInstance.Descr = descr;
				}
			}
			
			if (mShieldInstance != null)
			{
				// Outside combat and replay, only the selected module shows its shield.
				if (!RootView.Inst.IsCombat() && RootView.Inst.CurrentViewType != RootView.ViewType.CombatReplay && !this.IsSelected)
				{
					shouldBeActive = false;
				}
				
				if (shouldBeActive)
				{
					// The scale is 350 times ShieldScale per grid cell, and z uses the larger
					// side: ShieldScale 1 on a 2x3 module gives (700, 1050, 1050).
					float ssVal = 350f * mBuildingDesc.ShieldScale;
					var shieldScaleVec = new Vector3(ssVal * GridSize.x, ssVal * GridSize.y, ssVal * Mathf.Max(GridSize.x, GridSize.y));
					
					Vector2 pos = ModuleCenterPointFromGridPosition();

					// The center is lowered by the shield type's and the building's Y offsets and
					// uses the display depth as z.
					Vector3 shieldInstanceCenter = new Vector3(pos.x, pos.y - mShieldInstance.ShieldTypeParams.OffsetY - mBuildingDesc.ShieldOffsetY, mCurrentDisplay.Depth);
					float angle_deg = mView.Iso.ViewAngle * Mathf.Rad2Deg;
					
					// Tilt follows the iso view angle, with a fixed 45-degree twist about z.
					mShieldInstance.Matrix = Matrix4x4.TRS(shieldInstanceCenter, Quaternion.Euler(180.0f - angle_deg, 0.0f, 45.0f), shieldScaleVec);
				}
				
				mShieldInstance.Visible = shouldBeActive;
			}
		}

		/// <summary>
		/// Tests an area twice the module's width and height at the given point.
		/// </summary>
		protected virtual bool IsInViewFrustum(float x, float y)
		{
			return this.mView.mGameRenderAction.ViewFrustum.IsAreaVisible(x, y, this.Area.width * 2.0f, this.Area.height * 2.0f);
		}
		
		/// <summary>
		/// Accumulates the parent offset, so Render and every child receive this module's absolute
		/// position.
		/// </summary>
		public override void GfxUpdate(float posX, float posY)
		{
			float newPosX = posX + Pos.x;
			float newPosY = posY + Pos.y;
			Render(newPosX, newPosY);
			List<Lib.Engine.Entity.Entity> children = this.mChildren;
			int childCount = (children == null) ? 0 : children.Count;
			for (int i = 0; i < childCount; i++)
			{
				children[i].GfxUpdate(newPosX, newPosY);
			}
		}

		/// <summary>
		/// Order each frame: UI, shield, mining arm, tracked effects, then beam visuals at the
		/// module's visual scale.
		/// </summary>
		public override void Render(float posX, float posY)
		{
			base.Render(posX, posY);
			
			UpdateModuleUI(0.0f);
			
			RenderUpdateShield();
			// If this module has a mining arm render it when display is visible.
			IProductionModuleController prodControl = ModuleControl as IProductionModuleController;
			if (prodControl != null)
			{
				// The arm shape is cloned lazily once the direction is not None;
				// OnMiningArmStateChanged discards it so it is rebuilt.
				if (mMiningArm == null && prodControl.MiningArmDirection != MiningArmDirection.None && mView != null)
				{
					mMiningArm = mView.CloneMiningArmShape(prodControl.MiningArmDirection, prodControl.MiningArmActive);
				}
				
				if (mMiningArm != null)
				{
					RenderArm(mMiningArm, posX, posY, prodControl.MiningArmDirection);
				}
			}
			
			RenderFX(posX, posY);
			if (mBeamWeapons != null)
			{
				mBeamWeapons.Render(posX, posY, mVisualScale);
			}
		}
		
		/// <summary>
		/// Hides tracked effects by zeroing intensity; the next RenderFX call turns them back on.
		/// </summary>
		protected void HideEffects()
		{
			FxManager fxMan = Gfx.Inst.FxManager;
			int numEffects = mEffects.Count;
			for (int i = 0; i < numEffects; ++i)
			{
				FxObject fx = fxMan.GetFxObjectInternalId(mEffects[i].id);
				if (fx != null)
				{
					fx.InViewFrustum = false;
					fx.Intensity = 0.0f;
				}
			}
		}
		
		/// <summary>
		/// Places each tracked effect at the render position plus its stored offset, at full
		/// intensity. Handles FxManager no longer knows are skipped.
		/// </summary>
		private void RenderFX(float posX, float posY)
		{
			int numEffects = mEffects.Count;
			if (numEffects == 0)
				return;
			
			FxManager fxMan = Gfx.Inst.FxManager;
			for (int i = 0; i < numEffects; ++i)
			{
				FxInstance inst = mEffects[i];
				FxObject fx = fxMan.GetFxObjectInternalId(inst.id);
				
				if (fx != null)
				{
					fx.InViewFrustum = true;
					fx.Intensity = 1.0f;
					fx.PosX = posX + inst.offsetx;
					fx.PosY = posY + inst.offsety;
				}
			}
		}

		/// <summary>
		/// Renders the arm.
		/// </summary>
		/// <param name="shape">Shape.</param>
		/// <param name="posX">Position X.</param>
		/// <param name="posY">Position Y.</param>
		/// <param name="dir">Dir.</param>
		private void RenderArm(GfxShape shape, float posX, float posY, MiningArmDirection dir, int curPosX = 0, int curPosY = 0)
		{
			// Logs and returns when the shape or its descriptor is missing.
			if (shape == null || shape.Descr == null)
			{
				log.Error("RenderArm got null shape");
				return;
			}
			// Each direction draws a horizontal line as long as the descriptor width from a fixed
			// offset. The curPosX and curPosY terms step by 188 and 133 and are zero here, because
			// the defaults are used.
			float desrW = shape.Descr.Width;
			switch (dir)
			{
				case MiningArmDirection.RightBottom:
					shape.SetLine(posX - 191f + (188f * curPosX), posY - 92f - (133f * curPosX), posX - 191f + desrW + (188f * curPosX), posY - 92f - (133f * curPosX));
					break;
				case MiningArmDirection.LeftTop:
					shape.SetLine(posX + 83f + (188f * curPosX) + (188f * curPosY), posY + 109f - (133f * curPosX) + (133f * curPosY), posX + 83f + desrW + (188f * curPosX) + (188f * curPosY), posY + 109f - (133f * curPosX) + (133f * curPosY));
					break;
				case MiningArmDirection.RightTop:
					shape.SetLine(posX - 178f + (188f * curPosX) + (188f * curPosY), posY + 110f - (133f * curPosX) + (133f * curPosY), posX - 178f + desrW + (188f * curPosX) + (188f * curPosY), posY + 110f - (133f * curPosX) + (133f * curPosY));
					break;
				case MiningArmDirection.LeftBottom:
					shape.SetLine(posX + 78f + (188f * curPosX) + (188f * curPosY), posY - 87f - (133f * curPosX) + (133f * curPosY), posX + 78f + desrW + (188f * curPosX) + (188f * curPosY), posY - 87f - (133f * curPosX) + (133f * curPosY));
					break;
			}
			// The arm animates at a tenth of the frame time.
			shape.Update(TimeManager.GetDt() * 0.1f);
		}
		
		/// <summary>
		/// Combat controllers report health directly; other controllers read the context "health"
		/// value, starting from 1.
		/// </summary>
		float Health
		{
			get {
				CombatModuleController controller = mController as CombatModuleController;
				float health = 1;
				if (controller != null)
				{
					health = controller.Health;
				}
				else
				{
					mController.CurrentContext.TryGetValue("health", out health);
				}
				return health;
			}
		}
		
		/// <summary>
		/// Resets the frustum flag to visible after a state change.
		/// </summary>
		public void VisualChanged()
		{
			mInViewFrustum = true;
		}
		
		/// <summary>
		/// Builds the effects for the new state label. At zero health, each slot component also
		/// refreshes its binds and display.
		/// </summary>
		protected override void OnStateChanged(string label)
		{
			base.OnStateChanged(label);
			this.EffectsCreateForState(label);
			this.Controller.TriggerContextMenuStateChange();
			if (this.Health <= 0f)
			{
				foreach (Lib.Engine.Entity.Entity component in this.mSlotComponents.Values)
				{
					component.UpdateBindsAndDisplay();
				}
			}
			VisualChanged();
		}

		/// <summary>
		/// Radar effects are flagged, so only existing radar effects are replaced when the icon
		/// changes.
		/// </summary>
		protected void SetRadarIcon()
		{
			if (CombatModuleControl.IsDead)
			{
				EffectsCreateForState("radar_destroyed", true);
			}
			else
			{
				EffectsCreateForState("radar", true);
			}
		}

		/// <summary>
		/// Chooses the friendly or enemy selection effect by IsPlayerOwned.
		/// </summary>
		private void PlaySelectionEffect()
		{
			if (this.IsPlayerOwned())
			{
				LoadCustomEffect(FRIENDLY_SELECT_DESCRIPTOR);
			}
			else
			{
				LoadCustomEffect(ENEMY_SELECT_DESCRIPTOR);
			}
		}

		/// <summary>
		/// Does nothing after disposal.
		/// </summary>
		public void LoadCustomEffect(string effectsURL)
		{
			if (IsDisposed)
			{
				return;
			}
			
			// The offset is the center minus Pos, because RenderFX later adds the render position
			// back.
			Vector2 offset = ModuleCenterPointFromGridPosition() - Pos;
			uint id = Gfx.Inst.FxManager.CreateFxObjectInternal(effectsURL, offset.x, offset.y);
			// Handle 0 means creation failed, and such an effect is not tracked.
			if (id != 0)
			{
				mEffects.Add(new FxInstance(effectsURL, id, offset.x, offset.y, false, false, false, false, true));
			}
		}

		/// <summary>
		/// Walks backwards so that RemoveAt does not skip entries. An effect is removed when
		/// disposeAll is set, or when it has no flags and none of the radar, full-VFX or selection
		/// requests is set, or when one of its flags matches a set request.
		/// </summary>
		public void EffectsDispose(bool disposeAll = false, bool disposeRadar = false, bool disposeFullVfx = false, bool disposeMineWarm = false, bool disposeMineDamaging = false, bool disposeSelectionEffect = false)
		{
			FxManager fxMan = Gfx.Inst.FxManager;

			int numEffects = mEffects.Count;
			for (int i = numEffects - 1; i >= 0; --i)
			{
				FxInstance inst = mEffects[i];
				
				// The mine requests do not block removal of plain effects. Only the radar,
				// full-VFX and selection requests protect them.
				bool noEffectsForm = !inst.isMineWarn && !inst.isFullVfx && !inst.isRadar && !inst.isMineDamaging && !inst.isSelectionEffect && !disposeRadar && !disposeFullVfx && !disposeSelectionEffect;
				
				// For example, requesting only selection removes just selection effects, while
				// requesting only mine warnings removes plain effects and mine-warning effects.
				if(disposeAll ||
				   noEffectsForm || // no effects for forms at all
				   ((inst.isMineWarn || inst.isFullVfx || inst.isRadar || inst.isMineDamaging || inst.isSelectionEffect) && ((inst.isMineWarn && disposeMineWarm) || (inst.isMineDamaging && disposeMineDamaging) || (inst.isFullVfx && disposeFullVfx) || (inst.isRadar && disposeRadar) || (inst.isSelectionEffect && disposeSelectionEffect))))
				   {
						// To be able to have multiple forms with fx, we need to set the flags here again.
						if (inst.isFullVfx)
						{
							// These flags are cleared so that a later full-VFX or mine-warning
							// state can create its effect again.
							mMineFxOn = false;
						}
						if (inst.isMineWarn)
						{
							mMineWarningFxOn = false;
						}
						
						fxMan.DisposeFxObjectInternalId(inst.id);
						mEffects.RemoveAt(i);
					}		
			}
		}

		/// <summary>
		/// The state kind comes from substrings of the label. A plain state such as "idle" disposes
		/// plain and both mine-flagged effects but keeps radar, full-VFX and selection effects. A
		/// "mine_warn" state keeps the warning effects and disposes mine-damaging and plain ones.
		/// </summary>
		public void EffectsCreateForState(string stateName, bool isRadar = false)
		{
			bool isFullVfx = stateName.IndexOf("fullvfx") >= 0;
			bool isMineWarn = stateName.IndexOf("mine_warn") >= 0;
			bool isMineDamaging = stateName.IndexOf("mine_explode") >= 0;
			EffectsDispose(false, isRadar, isFullVfx, !isMineWarn && !isMineDamaging && !isRadar, !isMineDamaging, false);
			BuildingDescr descr = mBuildingDesc;
			if (descr.FxPlacements != null)
			{
				FxManager fxMan = Gfx.Inst.FxManager;
				for (int i = 0, numFx = descr.FxPlacements.Length; i < numFx; i++)
				{
					FxPlacementDescr fxDescr = descr.FxPlacements[i];
					
					if (fxDescr.ActionState == stateName)
					{
						// An effect of the same kind that is already on is not created a second
						// time.
						if ((isFullVfx && mMineFxOn) || (isMineWarn && mMineWarningFxOn))
						{
							continue;
						}
						
						uint id = fxMan.CreateFxObjectInternal(fxDescr.Fx, fxDescr.OffsetX, fxDescr.OffsetY);
						if (id != 0)
						{
							float radiusForScalingPurposes;
							// AoE effects scale by radius: aoeRadius 200 on a 2x2 module becomes
							// 300 server units. That value is converted to an iso length and
							// divided by 50 to give the intensity.
							if (fxDescr.UseAoESize && this.CurrentContext.TryGetValue("type.aoeRadius", out radiusForScalingPurposes) && radiusForScalingPurposes > 0)
							{
								radiusForScalingPurposes += GetServerRadius();//base width of effect
								
								float scaleToUse = mView.Iso.serverToIsoLength(1.0f, 0.0f, radiusForScalingPurposes);
								float fxWidth = 50.0f;
								
								var fx = fxMan.GetFxObjectInternalId(id);
								fx.Intensity = scaleToUse / fxWidth;
							}
							
							bool fullVfxOn = false;
							if(isFullVfx)
							{
								if (mMineFxOn == false)
								{
									mMineWarningFxOn = false; // set the mine warning to false as we started a mine (remember, only one fx can be on per state
									mMineFxOn = true;
								} else
								{
									// This return leaves the whole method, so later placements for
									// the same state are skipped too.
									return; // skip any effect from being added
								}
								
								// Mine sound codes: 0 stops the current mine sound, 1 plays the
								// warning and 2 plays the damage sound.
								HandleOnMineStateChanged(0);
								fullVfxOn = true;
							}
							
							bool mineWarnState = false;
							if (isMineWarn)
							{
								if (mMineWarningFxOn == false)
								{
									mMineWarningFxOn = true;
									mMineFxOn = false;
								} else
								{
									return; // skip any effect from being added
								}
								mineWarnState = true;
								HandleOnMineStateChanged(1);
							}
							
							if (isMineDamaging)
							{
								HandleOnMineStateChanged(2);
							}
							
							mEffects.Add(new FxInstance(fxDescr.Fx, id, fxDescr.OffsetX, fxDescr.OffsetY, isRadar, fullVfxOn, mineWarnState, isMineDamaging, false));
						}
					}
				}
			}
		}

		/// <summary>
		/// Gives the center in server units, with width and height swapped when rotated. GridPos
		/// (3,4) with size (2,1) gives (400,450) unrotated and (350,500) rotated.
		/// </summary>
		public Vector2 GetServerPos()
		{
			Vector2 halfSize = (GridSize * SERVER_GRID_SIZE) * 0.5f;
			if (mGridRot == 0)
				return (GridPos * SERVER_GRID_SIZE) + halfSize;
			else
				return (GridPos * SERVER_GRID_SIZE) + new Vector2(halfSize.y, halfSize.x);
		}

		/// <summary>
		/// Module rotation is always reported as zero.
		/// </summary>
		public float GetServerRotation()
		{
			return 0.0f;
		}

		/// <summary>
		/// Tests the edge, passed as an origin plus a delta, against the module's server rectangle
		/// with corners rounded by 50 units.
		/// </summary>
		public bool IntersectEdge(float edge0x, float edge0y, float edge1x, float edge1y, out Vector2 intersect)
		{
			// Rounded box, we should allow a small amount of miss
			Vector2 pos = GetServerPos();
			Vector2 rawSize = GridSize;
			Vector2 halfSize;
			if (mGridRot == 0)
				halfSize = (rawSize * SERVER_GRID_SIZE) * 0.5f;
			else
				halfSize = new Vector2((rawSize.y * SERVER_GRID_SIZE) * 0.5f, (rawSize.x * SERVER_GRID_SIZE) * 0.5f);
			
			return IntersectUtils.LineRoudedAABBIntersect(edge0x, edge0y, edge1x - edge0x, edge1y - edge0y, pos.x, pos.y, halfSize.x, halfSize.y, 50.0f, out intersect);
		}

		/// <summary>
		/// Returns how far along the edge the module lies, as a fraction. Edges shorter than 1 unit
		/// return 1.
		/// </summary>
		public float ClosestToEdge(float edge0x, float edge0y, float edge1x, float edge1y)
		{
			// This needs to be continuously changing to promote order changing or
			// promote target switching with one target always closest
			float len = edge1x - edge0x;
			float height = edge1y - edge0y;
			float edgeLen = Mathf.Sqrt(len * len + height * height);
			// The edge is then normalised, so the later dot products are distances in server
			// units.
			if (edgeLen < 1.0f)
				return 1.0f;
			len /= edgeLen;
			height /= edgeLen;

			// Uses box corners pulled 50 units inward and keeps the projection of the corner
			// nearest the edge line. Edge (0,0)-(1000,0) against a 2x2 module at (500,300) picks
			// corner (450,250) and returns 450/1000, or 0.45.
			float shrink = 50.0f;
			Vector2 pos = GetServerPos();
			Vector2 rawSize = GridSize;
			Vector2 halfSize;
			if (mGridRot == 0)
				halfSize = (rawSize * SERVER_GRID_SIZE) * 0.5f;
			else
				halfSize = new Vector2((rawSize.y * SERVER_GRID_SIZE) * 0.5f, (rawSize.x * SERVER_GRID_SIZE) * 0.5f);
			float cX = pos.x - (halfSize.x - shrink);
			float cY = pos.y - (halfSize.y - shrink);

			float normalLen = Mathf.Abs(-height * (cX - edge0x) + len * (cY - edge0y));
			float intersection = len * (cX - edge0x) + height * (cY - edge0y);

			cX = pos.x + (halfSize.x - shrink);
			cY = pos.y - (halfSize.y - shrink);
			float lenBtoT = Mathf.Abs(-height * (cX - edge0x) + len * (cY - edge0y));
			if (lenBtoT < normalLen)
				intersection = len * (cX - edge0x) + height * (cY - edge0y);

			cX = pos.x + (halfSize.x - shrink);
			cY = pos.y + (halfSize.y - shrink);
			float lenTtoT = Mathf.Abs(-height * (cX - edge0x) + len * (cY - edge0y));
			if (lenTtoT < normalLen)
				intersection = len * (cX - edge0x) + height * (cY - edge0y);

			cX = pos.x - (halfSize.x - shrink);
			cY = pos.y + (halfSize.y - shrink);
			float lenTtoB = Mathf.Abs(-height * (cX - edge0x) + len * (cY - edge0y));
			if (lenTtoB < normalLen)
				intersection = len * (cX - edge0x) + height * (cY - edge0y);

			// Modules behind the edge start report 0.
			if (intersection <= 0.0f)
				return 0.0f;

			return intersection / edgeLen;
		}

		/// <summary>
		/// Determines whether this Entity is within the fire arc.
		/// </summary>
		/// <returns><c>true</c> if the Entity is in Fire Arc; otherwise, <c>false</c>.</returns>
		/// <param name="arc">Arc.</param>
		/// <param name="fireDirOut">Fire direction.</param>
		public bool CheckInFireArc(FireArc arc, out Vector2 fireDirOut)
		{
			// fireDirOut becomes the unit direction from the arc origin to this module; within 1
			// unit it falls back to the arc direction.
			Vector2 pos = GetServerPos();
			fireDirOut.x = pos.x - arc.x;
			fireDirOut.y = pos.y - arc.y;
			float len = Mathf.Sqrt(fireDirOut.x * fireDirOut.x + fireDirOut.y * fireDirOut.y);
			// Avoid div by zero
			if (len < 1.0f)
			{
				fireDirOut.x = arc.dirx;
				fireDirOut.y = arc.diry;
			}
			else
			{
				fireDirOut.x /= len;
				fireDirOut.y /= len;
			}

			// Do some distance checks before any math
			if (len > arc.maxRange + arc.ownerRadius + Module.sMaxRadius)
				return false;

			// Only change if we are outside of the fire arc
			float cosAngle = fireDirOut.x * arc.dirx + fireDirOut.y * arc.diry;
			// Outside the cone, where the cosine is below cosa, the direction snaps to whichever
			// arc edge has the larger dot product with it.
			if (cosAngle < arc.cosa)
			{
				float angleLeft = fireDirOut.x * arc.leftEdgeX + fireDirOut.y * arc.leftEdgeY;
				float angleRight = fireDirOut.x * arc.rightEdgeX + fireDirOut.y * arc.rightEdgeY;
				fireDirOut.x = angleLeft > angleRight ? arc.leftEdgeX : arc.rightEdgeX;
				fireDirOut.y = angleLeft > angleRight ? arc.leftEdgeY : arc.rightEdgeY;
				cosAngle = fireDirOut.x * arc.dirx + fireDirOut.y * arc.diry;
			}

			// Tests the segment from minRange out to maxRange plus ownerRadius along that
			// direction against the rounded box.
			float newX = arc.x + fireDirOut.x * arc.minRange;
			float newY = arc.y + fireDirOut.y * arc.minRange;
			float finalX = arc.x + fireDirOut.x * (arc.maxRange + arc.ownerRadius);
			float finalY = arc.y + fireDirOut.y * (arc.maxRange + arc.ownerRadius);

			Vector2 rawSize = GridSize;
			Vector2 halfSize;
			if (mGridRot == 0)
				halfSize = (rawSize * SERVER_GRID_SIZE) * 0.5f;
			else
				halfSize = new Vector2((rawSize.y * SERVER_GRID_SIZE) * 0.5f, (rawSize.x * SERVER_GRID_SIZE) * 0.5f);
			
			return IntersectUtils.LineRoudedAABBIntersect(newX, newY, finalX - newX, finalY - newY, pos.x, pos.y, halfSize.x, halfSize.y, 50.0f);
		}
		
		/// <summary>
		/// Builds a segment of length len centered on (x,y) and perpendicular to fireDir. For
		/// example, fireDir (1,0) and len 200 at (500,0) gives (500,-100) to (500,100).
		/// </summary>
		public void GetBeamTargetLine(float x, float y, float len, Vector2 fireDir, FireArc arc, out Vector4 targetLine)
		{
			targetLine = Vector4.zero;
			Vector2 pos = GetServerPos();
			Vector2 rawSize = GridSize;
			Vector2 halfSize;
			if (mGridRot == 0)
				halfSize = (rawSize * SERVER_GRID_SIZE) * 0.5f;
			else
				halfSize = new Vector2((rawSize.y * SERVER_GRID_SIZE) * 0.5f, (rawSize.x * SERVER_GRID_SIZE) * 0.5f);

			// (-y, x) is fireDir rotated by 90 degrees.
			float fireDirtX = -fireDir.y;
			float fireDirtY = fireDir.x;
			float originX = x - fireDirtX * len * 0.5f;
			float originY = y - fireDirtY * len * 0.5f;
			Vector2 unused;
			bool hit = IntersectUtils.LineRoudedAABBIntersect(originX, originY, fireDirtX * len, fireDirtY * len, pos.x, pos.y, halfSize.x, halfSize.y, 50.0f, out unused);
			
			// Only return something if the line was a hit.
			if (hit && unused.x < unused.y)
			{
				// The hit interval is clamped to the segment's own 0..1 range before its ends are
				// computed.
				if (unused.x < 0.0f) unused.x = 0.0f;
				if (unused.y > 1.0f) unused.y = 1.0f;
				targetLine.x = originX + fireDirtX * len * unused.x;
				targetLine.y = originY + fireDirtY * len * unused.x;
				targetLine.z = originX + fireDirtX * len * unused.y;
				targetLine.w = originY + fireDirtY * len * unused.y;
				// The clipped line is then clipped again by the arc, and only a double hit returns
				// that sub-segment.
				hit = IntersectUtils.LineIntersectArc(targetLine.x, targetLine.y, targetLine.z - targetLine.x, targetLine.w - targetLine.y, arc, out unused);
				if (unused.x < 0.0f) unused.x = 0.0f;
				if (unused.y > 1.0f) unused.y = 1.0f;
				if (hit && unused.x < unused.y)
				{
					fireDirtX = targetLine.z - targetLine.x;
					fireDirtY = targetLine.w - targetLine.y;
					targetLine.z = targetLine.x + fireDirtX * unused.y;
					targetLine.w = targetLine.y + fireDirtY * unused.y;
					targetLine.x = targetLine.x + fireDirtX * unused.x;
					targetLine.y = targetLine.y + fireDirtY * unused.x;
					return;
				}
			}

			// On a miss, a zero-length line at (x,y) is returned.
			targetLine.x = x;
			targetLine.y = y;
			targetLine.z = x;
			targetLine.w = y;
		}

		#region Input Actions
		public enum STATE
		{
			Normal,
			Dragging
		}
		
		private STATE mInputState = STATE.Normal;
		public STATE InputState
		{
			get { return mInputState; }
			set { mInputState = value; }
		}
		
		/// <summary>
		/// While dragging with input locked to this module, each update continues the drag once the
		/// drag distance is valid.
		/// </summary>
		public override void OnLockedUpdate()
		{
			if (mInputState == STATE.Dragging &&
				InputManager.Inst.IsValidDragDistance())
				ModuleDrag();
		}
		/// <summary>
		/// Executes the input actions.
		/// </summary>
		/// <returns><c>true</c>, if input actions was consumed, <c>false</c> otherwise.</returns>
		/// <param name="action">Action.</param>
		public override bool OnInputChanged(int action)
		{
			// Input is dispatched by controller type: combat controllers get CombatInput and base
			// controllers get BaseInput.
			if (RootView.Inst.CurrentController == null)
			{
				return false;
			}
			if (this.mController is CombatModuleController)
			{
				return CombatInput(action);
			}
			else if (this.mController is ModuleController)
			{
				return BaseInput(action);
			}
			return false;
		}
		
		public bool BaseInput(int action)
		{
			// While dragging, only the rotate, drag and drop codes are handled.
			if (mInputState == STATE.Dragging)
			{
				// while dragging there are only 3 actions - rotate, drag and drop
				if (IsModuleRotate(action)) return ModuleRotate();
				else if (IsModuleDrag(action)) return ModuleDrag();
				else if (IsModuleDrop(action)) return ModuleDrop();
			}
			else
			{
				// On handheld devices, a drag on the module that is the current context-menu
				// target also picks it up.
				if (IsSelectedModuleMove(action)) return ModulePickup();
				if (IsModulePickup(action)) return ModulePickup();
				else if (IsModuleSelect(action)) return ModuleSelect();
			}
			// this action is bad
			return false;
		}
		
		public bool CombatInput(int action)
		{
			// Target commands apply only while IsPlayerOwned is false. They are checked in order:
			// attack, clear primary, set primary, node activation.
			if (!IsPlayerOwned())
			{
				if (IsSetAttackTarget(action))
				{
					return SetAttackTarget();
				}
				else if (IsClearPrimaryTarget(action))
				{
					return ClearPrimaryTarget();
				}
				else if (IsSetPrimaryTarget(action))
				{
					return SetPrimaryTarget();
				}
				else if (IsPlayerNodeActivate(action))
				{
					return PlayerNodeActivate();
				}
			}
			
			return false;
		}
		
		//	mobile input support
		private bool IsSelectedModuleMove(int action)
		{
			// Requires a handheld device, input scheme index 2, drag code 40, and this module as
			// the current context-menu target.
			return UnityEngine.SystemInfo.deviceType == DeviceType.Handheld &&
				InputMap.CurrentSchemeIndex == 2 &&
					IsModuleDrag(action) &&
					RootView.Inst.ContextMenu.IsCurrentContextTarget(Controller);
		}
		
		/*****************************
		 * Drag
		 *****************************/
		private bool IsModulePickup(int action)
		{
			// Action codes 38 and 39 both pick up.
			return action == 38
				|| action == 39;
		}
		
		public bool ModulePickup(bool rotated = false)
		{
			// No pickup during any repair state, and none when the view disallows moving.
			if (mCurrentState == "repairing" ||
			    mCurrentState == "repairing_minor" ||
			    mCurrentState == "unpoweredrepairing" ||
			    mCurrentState == "unpoweredrepairing_minor")
			{
				return false;
			}
			
			if (mView == null || mView.AllowModuleMove == false)
				return false;
			
			RootView.Inst.ContextMenu.Hide();

			InputManager.Inst.LastProcessedAction = "ModulePickup";
			// this is already dragging a module, this will not allow
			// the ability to double grab, and cause the module to
			// get stuck in picked up state stuff
			if (mFootprint != null ||
			    mInputState == STATE.Dragging)
			{
				// An existing footprint or drag reports the pickup as handled without starting a
				// second one.
				Debug.Log("already picked up");
				return true;
			}
			
			// oldWorldPoint is the base for the drag deltas in ModuleDrag and the first snap in
			// OnFootprintLoad.
			oldWorldPoint = Camera.main.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition);
			Vector2 vectorFromTouch = new Vector2(oldWorldPoint.x, oldWorldPoint.y);
			
			// The footprint arrives asynchronously in OnFootprintLoad; ModuleDrag does nothing
			// until then.
			EntityManager.Inst.Load("ui/baseui/footprint/footprint.txt",
			                       Call<Lib.Engine.Entity.Entity>.Make(OnFootprintLoad));

			// set me to a locked input state so all
			// my actions will get sent to me
			InputManager.Inst.SetLocked(this);
			
			// Moves the module under the touch: touch (400,300), center (380,320) and offset
			// (0,-50) shift Pos by (20,-70).
			Pos = Pos + (vectorFromTouch - ModuleCenterPointFromGridPosition() + this.pickupOffset);
			
			// update the action state
			mInputState = STATE.Dragging;
			IsMoving = true;
			UpdateMovingModuleCenterPointFromGridPositionCache();
			
			if (mMiningArm != null)
			{
				mMiningArm.Visible = false;
			}
			// update the view so it knows we are dragging
			if (mView != null)
			{
				mView.SelectedEntity = null;
				mView.RefreshPowerLines();
				mView.SetGridBoundsVisible(true);
				mView.SetModuleCombatUIVisible(true);
			}
			
			// A normal pickup plays the sound and marks the original orientation. A rotated pickup
			// toggles that flag, and while reverting it drops at once.
			if (!rotated)
			{
				if (mSoundInitParams_Pickup == null)
				{
					mSoundInitParams_Pickup = AudioEngine.Inst.GetSoundFromBankName("uimodulemove", null);
				}
				PlaySoundWithPosition(mSoundInitParams_Pickup);
				if (this.Controller is BaseGridPositionableController)
				{
					var baseGridPositionableController = (this.Controller as BaseGridPositionableController);
					baseGridPositionableController.IsInOriginalOrientation = true;
				}
			}
			else if (this.Controller is BaseGridPositionableController)
			{
				var baseGridPositionableController = (this.Controller as BaseGridPositionableController);
				// Each rotated pickup flips the flag, so two rotations restore the original
				// orientation.
				baseGridPositionableController.IsInOriginalOrientation = !baseGridPositionableController.IsInOriginalOrientation;
				if (baseGridPositionableController.IsRevertingLocation)
				{
					ModuleDrop();
					mView.RefreshPowerLines();
				}
			}
			if (OnModulePickup != null)
			{
				OnModulePickup();
			}
			return true;
		}
		
		private bool IsModuleDrag(int action)
		{
			// Action code 40 is the drag action.
			return action == 40;
		}

		private bool ModuleDrag()
		{
			InputManager.Inst.LastProcessedAction = "ModuleDrag";
			// set display to update if frozen
			if (CurrentDisplay != null)
				CurrentDisplay.ForceRefresh = true;

			// not a valid call
			if (mFootprint == null)
				return false;
			
			// May scroll the camera before the world delta is measured.
			KeepHeldModuleOnScreen();
			var touch = Camera.main.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition);
			// Both negations turn old minus new into new minus old, so the module moves with the
			// touch.
			Vector2 vectorFromTouch = (Vector2)(oldWorldPoint - touch);
			vectorFromTouch.x = -vectorFromTouch.x;
			vectorFromTouch.y = -vectorFromTouch.y;
			
			Pos = Pos + vectorFromTouch;
			
		
			UpdateMovingModuleCenterPointFromGridPositionCache();

			if (mCombatUI != null)
			{
				mCombatUI.OnUpdate(0.0f);
			}

			// The snap sound plays when SetToGridPositionFromWorld returns true.
			bool valid = mFootprint.SetToGridPositionFromWorld(touch);
			if (valid)
			{
				if (mSoundInitParams_GridSnap == null)
				{
					mSoundInitParams_GridSnap = AudioEngine.Inst.GetSoundFromBankName("uimodulemovesnap", null);
				}
				PlaySoundWithPosition(mSoundInitParams_GridSnap);
			}
			// Remembered so that the next drag step moves only by the new delta.
			oldWorldPoint = touch;
			
			return true;
		}
		
		private bool IsModuleDrop(int action)
		{
			// Action code 43 is the drop action.
			return action == 43;
		}
		
		private Vector3 oldWorldPoint = new Vector3(0.0f, 0.0f, 0.0f);
		private bool ModuleDrop()
		{
			InputManager.Inst.LastProcessedAction = "ModuleDrop";
			// Undoes the raised depth set in OnFootprintLoad and shows the component displays
			// hidden there again.
			Depth = 0.0f;
			
			foreach (Lib.Engine.Entity.Entity component in mSlotComponents.Values)
			{
				ModuleComponent moduleComponent = component as ModuleComponent;
				if (moduleComponent != null && moduleComponent.CurrentDisplay != null)
				{
					moduleComponent.CurrentDisplay.Visible = true;
				}
			}
			
			// unfreeze the display
			if (CurrentDisplay != null)
				CurrentDisplay.ForceRefresh = false;
			
			// reset to somewhere sane
			if (mFootprint != null)
			{
				// hide the module
				mFootprint.Visible = false;
				
				// do a valid location check
				if (mFootprint.Legal && mView != null)
				{
					// The old grid position is kept both to detect a move and to restore it.
					Vector2 currGridPos = this.GridPosController.GridPos;
					this.GridPosController.GridPos = mFootprint.GridPos;
					
					mView.ModuleEntityLayer.ReInsertChild(this, mView.CompareBuildingDrawOrder);

					var baseGridPositionableController = (this.Controller as BaseGridPositionableController);
					// Set only while a rotation back to the original orientation is in progress;
					// such a drop never sends a move.
					bool isOrientationOk = baseGridPositionableController != null && baseGridPositionableController.IsRevertingLocation;
						
					// A move is sent when the grid position changed at all or the orientation
					// differs from the original.
					if (((currGridPos - this.GridPos).sqrMagnitude > Single.Epsilon || baseGridPositionableController.IsInOriginalOrientation == false) && !isOrientationOk)
					{
						RootView.Inst.BaseComms.Move(this.mController.Id, (int) this.GridPos.x, (int) this.GridPos.y, this.mGridRot);
						mView.OnModulePositioned(this);
					}
					else
					{
						if (this.mMiningArm != null)
						{
							this.mMiningArm.Visible = true;
						}
						
						//Return the module to the original grid position because the new position is the same as the old.
						if (baseGridPositionableController != null)
						{
							baseGridPositionableController.IsRevertingLocation = false;
						}
						// No move: the controller gets its old grid position back.
						this.GridPosController.GridPos = currGridPos;
					}
					mView.RefreshPowerLines();
					if (mSoundInitParams_PutDown == null)
					{
						mSoundInitParams_PutDown = AudioEngine.Inst.GetSoundFromBankName("uimodulemovecomplete", null);
					}
					PlaySoundWithPosition(mSoundInitParams_PutDown);
				}
				else
				{
					// An illegal footprint restores the original position and orientation.
					ReturnToOriginalPosition();
				}
				
				if (mFootprint != null)
				{
					mFootprint.Dispose();
				}
				
				mFootprint = null;
			}
			else
			{
				ReturnToOriginalPosition();
			}
			
			// Every drop path ends by hiding the grid, unlocking input, resetting state and
			// raising OnModuleDrop.
			if (mView != null)
			{
				mView.SetGridBoundsVisible(false);
				mView.SetModuleCombatUIVisible(false);
			}
			UpdateMovingModuleCenterPointFromGridPositionCache();
			InputManager.Inst.UnlockMe(this);// release the input lock
			mInputState = STATE.Normal;// update the action state
			IsMoving = false;
			if (OnModuleDrop != null)
			{
				OnModuleDrop();
			}
			
			return true;
		}

		/// <summary>
		/// Writes the entity's grid position back to the controller. A changed orientation is
		/// rotated back with the reverting flag set, and ModuleRotate plays no sound in that case.
		/// </summary>
		private void ReturnToOriginalPosition()
		{
			this.GridPosController.GridPos = this.GridPos;
			if (this.mMiningArm != null)
			{
				this.mMiningArm.Visible = true;
			}
			
			if (this.Controller is BaseGridPositionableController)
			{
				var baseGridPositionableController = (this.Controller as BaseGridPositionableController);
				if (baseGridPositionableController.IsInOriginalOrientation == false) {
					baseGridPositionableController.IsRevertingLocation = true;
					ModuleRotate();
				}
				else
				{
					baseGridPositionableController.IsRevertingLocation = false;
				}
			}			
			
			if (mView != null)
				mView.RefreshPowerLines();
		}

		/*****************************
		 * Select
		 *****************************/
		private bool IsModuleSelect(int action)
		{
			// Action code 6 selects only when no drag happened, so releasing a drag does not also
			// select.
			return action == 6 
				&& !InputManager.Inst.HasBeenDragged();
		}

		public bool ModuleSelect()
		{
			// log it
			InputManager.Inst.LastProcessedAction = "ModuleSelect";
			
			// The action counts as handled even when the view disallows selection.
			if (mView != null && mView.AllowModuleSelect)
			{
				// update the view
				if (mView is BaseView)
				{
					((BaseView) mView).SetContextMenuTarget(this);
				}
				
				if (mSoundInitParams_Select == null)
				{
					mSoundInitParams_Select = AudioEngine.Inst.GetSoundFromBankName("uiselectmodule", this);
				}
				PlaySoundWithPosition(mSoundInitParams_Select);
			}
			
			return true;
		}

		/*****************************
		 * Rotate
		 *****************************/
		private bool IsModuleRotate(int action)
		{
			// Action codes 41 and 42 both rotate.
			return action == 41 
				|| action == 42;
		}

		private bool ModuleRotate()
		{
			InputManager.Inst.LastProcessedAction = "ModuleRotate";

			if (mView != null && mView is BaseView)
			{
				BaseGridPositionableController moduleController = null;
				if (this.Controller is BaseGridPositionableController)
				{
					moduleController = (this.Controller as BaseGridPositionableController);
				}
				
				// A rotation made to revert plays no sound; both paths rotate the same way.
				if (moduleController == null || moduleController.IsRevertingLocation == false)
				{
					((BaseView) mView).OnRotateModule(GridPosController, this);
					if (mSoundInitParams_Rotate == null)
					{
						mSoundInitParams_Rotate = AudioEngine.Inst.GetSoundFromBankName("uimodulemoverotate", null);
					}
					PlaySoundWithPosition(mSoundInitParams_Rotate);
				}
				else
				{
					((BaseView) mView).OnRotateModule(GridPosController, this);
				}
			}
			
			return true;
		}

		/*****************************
		 * Set Attack Target
		 *****************************/
		private bool IsSetAttackTarget(int action)
		{
			// Action code 24 sends the selected ships to attack this module.
			return action == 24 && !InputManager.Inst.HasBeenDragged();
		}

		/// <summary>
		/// Passes this module's server id and entity to the selected ships.
		/// </summary>
		public bool SetAttackTarget()
		{
			InputManager.Inst.LastProcessedAction = "SetAttackTarget:Module";
			CombatView combatView = mView as CombatView;
			if (combatView != null)
			{
				combatView.SelectedShipsAttackTarget(ServerIdInt, this); 
			}
			return true;
		}

		/*****************************
		 * Set Primary Target
		 *****************************/
		private bool IsSetPrimaryTarget(int action)
		{
			// Action code 25 makes this module the primary target.
			return action == 25 && !InputManager.Inst.HasBeenDragged();
		}

		/// <summary>
		/// Unlike SetAttackTarget, no entity is passed.
		/// </summary>
		public bool SetPrimaryTarget()
		{
			InputManager.Inst.LastProcessedAction = "SetPrimaryTarget:Module";
			CombatView combatView = mView as CombatView;
			if (combatView != null)
			{
				combatView.SelectedShipsSetPrimaryTarget(ServerIdInt, null);
			}
			return true;
		}

		/*****************************
		 * Clear Primary Target
		 *****************************/
		private bool IsClearPrimaryTarget(int action)
		{
			// Action code 26 applies only when every selected ship already targets this module.
			return action == 26 && 
				GetCombatView().AllSelectedShipsTargetingEnemy(this.ServerIdInt);
		}

		/// <summary>
		/// A primary target of -1 clears it.
		/// </summary>
		public bool ClearPrimaryTarget()
		{
			InputManager.Inst.LastProcessedAction = "ClearPrimaryTarget:Ship";
			CombatView combatView = (CombatView)RootView.Inst.CurrentView;
			if (combatView != null)
			{
				combatView.SelectedShipsSetPrimaryTarget(-1, null);
			}
			return true;
		}
		
		/******************************
		* Player Node Activate
		******************************/
		private bool IsPlayerNodeActivate(int action)
		{
			// Action code 2 applies only when a node targets this module.
			return ActionNodeTargetingMe != null &&
							action == 2;
		}
		
		private bool PlayerNodeActivate()
		{
			ActionNodeTargetingMe.Activate();
			return true;
		}
		
		/******************************
		 * GFX
		 ******************************/
		protected void OnFootprintLoad(Lib.Engine.Entity.Entity e)
		{
			// The footprint is added beside the module under the same parent.
			Parent.AddChild(e);
			
			mFootprint = (Footprint) e;
			// A drop that finished before the load leaves Dropped set, and the footprint is
			// discarded.
			if (mFootprint.Dropped)
			{
				mFootprint.Dispose();
				mFootprint = null;
			}
			else
			{
				// Raises the module (display depth 1.01), hides its component displays and freezes
				// its display while it is carried.
				this.Depth = -0.11f;
				foreach (Lib.Engine.Entity.Entity component in mSlotComponents.Values)
				{
					ModuleComponent moduleComponent = component as ModuleComponent;
					if (moduleComponent != null && moduleComponent.CurrentDisplay != null)
					{
						moduleComponent.CurrentDisplay.Visible = false;
					}
				}
				if (CurrentDisplay != null)
				{
					CurrentDisplay.ForceRefresh = true;
				}
				
				// take footprint out of standby
				if (mFootprint != null)
				{
					// Starts the footprint, applies view data, and snaps it to the last touch
					// point.
					mFootprint.Init();
					RefreshFootprint();
					mFootprint.SetToGridPositionFromWorld(oldWorldPoint);
				}
			}
		}

		/// <summary>
		/// Needs mFootprint set whenever mView is set. It reapplies the current state so the
		/// footprint reflects the new size and projection.
		/// </summary>
		private void RefreshFootprint()
		{
			//if mFootPrint is there --> constructed
			if (mView != null)
			{
				mFootprint.Module = this;
				mFootprint.GameView = mView;
				mFootprint.Iso = mView.Iso;
				mFootprint.BuildingSize = this.GridSize;
				mFootprint.SetState(mFootprint.CurrentState);
			}
		}
		#endregion
		
		#region Mobile Support
		/// <summary>
		/// Keeps the held module on screen.
		/// -- mobile support
		/// </summary>
		public void KeepHeldModuleOnScreen()
		{
			// Scrolls the camera when the touch enters the screen-edge margins, by three times the
			// overshoot.
			if (mView != null && mView.AllowModuleDragMoveCamera)
			{
				Vector2 moveVec = new Vector2(0, 0);
	
				Vector2 touchPos = InputManager.Inst.AbsoluteCurrentPosition;
				
				if (touchPos.x < mView.ScreenBounds.x)
				{
					// For example, margin x 50 and touch x 20 give 90, which is negated to -90
					// before the scroll. Y is handled with the opposite sign.
					moveVec.x += ( mView.ScreenBounds.x - touchPos.x ) * 3;
				}
				if (touchPos.x > (Screen.width - mView.ScreenBounds.x))
				{
					moveVec.x += (Screen.width - mView.ScreenBounds.x - touchPos.x) * 3;
				}
				
				if (touchPos.y < mView.ScreenBounds.y)
				{
					moveVec.y -= ( mView.ScreenBounds.y - touchPos.y ) * 3;
				}
				if (touchPos.y > (Screen.height - mView.ScreenBounds.y))
				{
					moveVec.y -= (Screen.height - mView.ScreenBounds.y - touchPos.y) * 3;
				}

				if (moveVec.x != 0 || moveVec.y != 0)
				{
					// The offset is lerped over 0.5.
					moveVec.x = -moveVec.x;
					mView.ScrollCamera.LerpToOffset(moveVec, 0.5f);
				}
			}
		}
		#endregion
		
		/// <summary>
		/// Valid only after UpdatePos or a pickup or drag has refreshed it.
		/// </summary>
		public Vector2 MovingModuleCenterPointFromGridPosition()
		{
			return this.mMovingModuleCenterPointFromGridPositionCache;
		}
		
		/// <summary>
		/// Valid only after UpdatePos has refreshed it.
		/// </summary>
		public Vector2 ModuleCenterPointFromGridPosition()
		{
			return this.mModuleCenterPointFromGridPositionCache;
		}
		
		/// <summary>
		/// Needs mView, and marks the health UI for repositioning.
		/// </summary>
		public void UpdateMovingModuleCenterPointFromGridPositionCache()
		{
			this.mPosDirty = true;
			this.mMovingModuleCenterPointFromGridPositionCache = this.Pos + mView.Iso.getIsoOffsetFromSize(this.GridSize);
		}
		
		/// <summary>
		/// Centers within the occupied cells: GridPos (3,4) with size 2x2 gives (3.5,4.5) before
		/// iso conversion.
		/// </summary>
		public void UpdateModuleCenterPointFromGridPositionCache()
		{
			this.mPosDirty = true;
			Vector2 tempCenter = this.GridPos;
			tempCenter.x += (this.GridSize.x - 1) / 2.0f;
			tempCenter.y += (this.GridSize.y - 1) / 2.0f;
			this.mModuleCenterPointFromGridPositionCache = mView.Iso.cartGridToIsoCellCenter(tempCenter, 1, 1);
		}
		
		/// <summary>
		/// Both caches follow every position update.
		/// </summary>
		public override void UpdatePos()
		{
			base.UpdatePos();
			this.UpdateMovingModuleCenterPointFromGridPositionCache();
			this.UpdateModuleCenterPointFromGridPositionCache();
		}
		
		private float mTimeInst;
		
		/// <summary>
		/// Stops further entity events, plays the explosion only after the first second, and
		/// refreshes the component displays.
		/// </summary>
		private void OnDeath()
		{
			SetOption(Option.NoEvents);
			
			if (Time.time - mTimeInst > 1.0f)
			{
				PlaySoundWithPosition(AudioEngine.Inst.GetSoundFromBankName("moduleexplosion", this));
			}
			
			foreach (var entity in mSlotComponents.Values)
			{
				entity.UpdateBindsAndDisplay();
			}
		}
		
		private void OnDamaged()
		{
			if (Time.time - mTimeInst > 1.0f)
			{
				PlaySoundWithPosition(AudioEngine.Inst.GetSoundFromBankName("moduledamaged", this));
			}
		}
		
		/// <summary>
		/// Turns controller messages into sounds, beam warm-up effects and death or damage
		/// handling.
		/// </summary>
		public void OnMessageFromController(ObjectController.MessageForView message, ObjectController obj)
		{
			if (message == ObjectController.MessageForView.WeaponFire)
			{
				PlayWeaponFire(obj as CombatComponentController);
			}
			else if (message == ObjectController.MessageForView.WeaponWarmup)
			{
				// Beam warm-up effects start at the module position.
				if (mBeamWeapons != null)
				{
					mBeamWeapons.TriggerWarmpUpFx(Pos.x, Pos.y);
				}
				PlayWeaponWarmup(obj as CombatComponentController);
			} 
			else if (message == ObjectController.MessageForView.WeaponAfter)
			{
				PlayAfterWeaponWarmup(obj as CombatComponentController);
			}
			else if (message == ObjectController.MessageForView.OnDeath)
			{
				this.OnDeath();
			}
			else if (message == ObjectController.MessageForView.OnDamaged)
			{
				this.OnDamaged();
			}
		}
		
		/// <summary>
		/// Positions the sound at the module before playing it.
		/// </summary>
		private void PlaySoundWithPosition(SoundInitParams sip)
		{
			sip.SetPos(this.Pos.ToVector3());
			AudioEngine.Inst.Play(sip);
		}
		
		/// <summary>
		/// Latest warm-up sound; a newly played one fades it, and its disposal clears it.
		/// </summary>
		private SoundObject mWarmupSound;
		
		/// <summary>
		/// This is called from OnMessageFromController
		/// </summary>
		public void PlayWeaponFire(CombatComponentController component)
		{
			// Firing first fades any warm-up sound. The fire sound is looked up once, with the
			// first call's component.
			StopWarmupSound();
			if (component != null)
			{
				if (mSoundInitParams_Fire == null)
				{
					mSoundInitParams_Fire = AudioEngine.Inst.GetSoundFromBankName("weaponfire", component);
				}
				
				mSoundInitParams_Fire.SetPos(Pos);
				AudioEngine.Inst.Play(mSoundInitParams_Fire);
			}
		}
		
		/// <summary>
		/// This is called from OnMessageFromController
		/// </summary>
		public void PlayWeaponWarmup(CombatComponentController component)
		{
			// Sounds are kept per sound category. A known category replays its stored entry,
			// subject to the throttle in PlayComponentSoundInternal.
			if (component != null)
			{
				string weaponSoundCategory = component.SoundLookupCategory();
				if (mBaseComponentAudio_WeaponWarmup.ContainsKey(weaponSoundCategory))
				{
					// We've already played the warmup of this one
					PlayComponentSoundInternal(mBaseComponentAudio_WeaponWarmup[weaponSoundCategory]);
				}
				else
				{
					// First time this weapon has been charged, play the starting sound and set whether or
					// not the weapons just been charged. We will check this later when it's charged to play
					// the charged up sound
					if (sca.Sip == null)
					{
						// When the shared entry has no sound, a beam or a normal warm-up is chosen
						// by "beam" in the category. The component is marked first-play and the
						// entry stored; the method returns if no sound exists.
						component.FirstPlay = true;
						bool isBeam = component.SoundLookupCategory().Contains("beam");
						if (isBeam)
						{
							sca.Sip = AudioEngine.Inst.GetSoundFromBankName("beamwarmup", component);
						}
						else
						{
							sca.Sip = AudioEngine.Inst.GetSoundFromBankName("weaponwarmup", component);
						}
						
						//Sometimes we just don't have a sound.
						if (sca.Sip == null)
							return;
						
						mBaseComponentAudio_WeaponWarmup[weaponSoundCategory] = sca;
					}

					// Hooks the played and disposed callbacks so the previous warm-up fades out.
					sca.Sip.OnPlay.Add(OnWarmupSoundPlayed);
					sca.Sip.OnDispose.Add(OnWarmupSoundPlayed);
					sca.LastTimePlayed = Time.time;
					
					if (mBaseComponentAudio_WeaponWarmup.ContainsKey(weaponSoundCategory))
					{
						PlayComponentSoundInternal(mBaseComponentAudio_WeaponWarmup[weaponSoundCategory]);
					}
					
					// On first play, the sound is looked up again with a delay: beams multiply the
					// module context's delayBeforeFire by 1000, and other weapons use
					// SetupWarmupDelay.
					if (component.FirstPlay)
					{
						component.FirstPlay = false;
						bool isBeam = component.SoundLookupCategory().Contains("beam");
						if (isBeam)
						{
							//Get the delay time from beams only:
							sca.Sip = AudioEngine.Inst.GetSoundFromBankName("beamwarmup", component);
							string _component = string.Empty;
							string delay;
							
							if (sca.Sip != null && component.CurrentContext.TryGetValue("type", out _component) && CurrentContext.TryGetValue(string.Format("/objects.{0}.delayBeforeFire", _component), out delay))
							{
								//whole warmup animation without delay
								sca.Sip.DelayIncrease = Int32.Parse(delay) * 1000;
							}
						}
						else
						{
							sca.Sip = AudioEngine.Inst.GetSoundFromBankName("weaponwarmup", component);
							if (sca.Sip != null)
								sca.Sip.DelayIncrease = this.SetupWarmupDelay(sca.Sip, component);
						}
					}

					mBaseComponentAudio_WeaponWarmup[weaponSoundCategory] = sca;
				}
			}
		}
		
		/// <summary>
		/// This is called from OnMessageFromController
		/// </summary>
		public void PlayAfterWeaponWarmup(CombatComponentController component)
		{
			// Runs only for weapons with no delay before firing, where the warm-up plays after
			// firing instead.
			if (component != null)
			{
				string weaponSoundCategory = component.SoundLookupCategory();
				// The warm-up sound is stored under its category and played with the delay from
				// SetupWarmupDelay.
				if (this.isNoDelayBeforeFire(component))
				{
					sca.Sip = AudioEngine.Inst.GetSoundFromBankName("weaponwarmup", component);
					
					//Sometimes we just don't have a sound.
					if (sca.Sip == null)
						return;
					
					sca.Sip.OnPlay.Add(OnWarmupSoundPlayed);
					sca.Sip.OnDispose.Add(this.OnWarmupSoundDisposed);
					sca.Sip.DelayIncrease = this.SetupWarmupDelay(sca.Sip, component);
					mBaseComponentAudio_WeaponWarmup[weaponSoundCategory] = sca;
					
					if (mBaseComponentAudio_WeaponWarmup.ContainsKey(weaponSoundCategory))
					{
						PlayComponentSoundInternal(mBaseComponentAudio_WeaponWarmup[weaponSoundCategory]);
					}
				}
			}
		}
		
		/// <summary>
		/// The struct argument is a copy, so the LastTimePlayed written at the end changes only
		/// this local value.
		/// </summary>
		private void PlayComponentSoundInternal(BaseComponentAudio sca)
		{
			// Slight throttle for when they puncuated and get the same weapon twice
			if (Time.time - sca.LastTimePlayed < 0.001f || sca.Sip == null)
			{
				return;
			}
			
			sca.Sip.SetPos(Pos.ToVector3());
			AudioEngine.Inst.Play(sca.Sip);
			sca.LastTimePlayed = Time.time;
		}
		
		/// <summary>
		/// Clears the tracked warm-up only if this exact sound was disposed.
		/// </summary>
		private void OnWarmupSoundDisposed(SoundObject so)
		{
			if (mWarmupSound == so)
			{
				mWarmupSound = null;
			}
		}
		
		/// <summary>
		/// StopWarmupSound passes null, which fades the current sound and clears it.
		/// </summary>
		private void OnWarmupSoundPlayed(SoundObject so)
		{
			if (mWarmupSound != null)
			{
				mWarmupSound.FadeOut();
			}
			mWarmupSound = so;
		}
		
		public void StopWarmupSound()
		{
			OnWarmupSoundPlayed(null);
		}
		
		/// <summary>
		/// Uses delayAfterFire when delayBeforeFire is missing or "0". The value is truncated to
		/// int before the multiplication: "2.5" gives 2000.
		/// </summary>
		private int SetupWarmupDelay(SoundInitParams sip, CombatComponentController component)
		{
			string _component;
			if (component.CurrentContext.TryGetValue("type", out _component))
			{
				string delay;
				if (!Context.Root.TryGetValue(string.Format("objects.{0}.delayBeforeFire", _component), out delay) || delay == "0")
				{
					Context.Root.TryGetValue(string.Format("objects.{0}.delayAfterFire", _component), out delay);
				}
				// float.Parse receives whatever delay holds after the lookups.
				float num = float.Parse(delay);
				int res = (int)num * 1000;
				return res;
			}
			return 0;
		}
		
		/// <summary>
		/// True when the root context has no delayBeforeFire, or it is "0", for the component's
		/// type; false when the type is missing.
		/// </summary>
		private bool isNoDelayBeforeFire(CombatComponentController component)
		{
			string _component;
			if (component.CurrentContext.TryGetValue("type", out _component))
			{
				string delay;
				if (!Context.Root.TryGetValue(string.Format("objects.{0}.delayBeforeFire", _component), out delay) || delay == "0")
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Warning and damage sounds are built once and positioned at creation time. Playing one
		/// fades the previous mine sound through OnMineSoundPlayed.
		/// </summary>
		public void HandleOnMineStateChanged(int state)
		{
			if (state == 0)
			{
				StopMineSound();
				
			}
			else if (state == 1)
			{
				if (mMineWarning == null)
				{
					mMineWarning = AudioEngine.Inst.GetSoundFromBankName("minewarning", this);
					mMineWarning.SetPos(Pos.ToVector3());
					mMineWarning.OnPlay.Add(OnMineSoundPlayed);
					mMineWarning.OnDispose.Add(OnMineSoundPlayed);
				}

				AudioEngine.Inst.Play(mMineWarning);
			}
			else if (state == 2)
			{
				if (mMineExplode == null)
				{
					mMineExplode = AudioEngine.Inst.GetSoundFromBankName("minedamage", this);
					mMineExplode.SetPos(Pos.ToVector3());
					mMineExplode.OnPlay.Add(OnMineSoundPlayed);
					mMineExplode.OnDispose.Add(OnMineSoundPlayed);
				}
				AudioEngine.Inst.Play(mMineExplode);
			}
		}
		
		private void OnMineSoundDisposed(SoundObject so)
		{
			mMineSound = null;
		}
		
		/// <summary>
		/// Fades the previous mine sound and remembers the new one.
		/// </summary>
		private void OnMineSoundPlayed(SoundObject so)
		{
			if (mMineSound != null)
			{
				mMineSound.FadeOut();
			}
			mMineSound = so;
		}
		
		/// <summary>
		/// Fades the current mine sound and forgets it.
		/// </summary>
		private void StopMineSound()
		{
			if(mMineSound != null)
			{
				mMineSound.FadeOut();
			}
			mMineSound = null;
		}
		
		
		/// <summary>
		/// Built on first use in HandleOnMineStateChanged.
		/// </summary>
		private SoundInitParams mMineWarning;
		private SoundInitParams mMineExplode;
		
		private SoundInitParams mSoundInitParams_Select;
		private SoundInitParams mSoundInitParams_Pickup;
		private SoundInitParams mSoundInitParams_PutDown;
		private SoundInitParams mSoundInitParams_Rotate;
		private SoundInitParams mSoundInitParams_GridSnap;
		private SoundInitParams mSoundInitParams_Fire;
		private SoundInitParams mSoundInitParams_Warmup;
		
		private SoundObject mMineSound = null;

		/// <summary>
		/// Used by IsClearPrimaryTarget, which reads it as a combat view.
		/// </summary>
		public CombatView GetCombatView()
		{
			return (CombatView)RootView.Inst.CurrentView;
		}
		
		/// <summary>
		/// Returns the friendly name, or an empty string when there is none.
		/// </summary>
		private string GetAudioPropertyName()
		{
			if (CurrentContext != null)
			{
				string friendlyName = null;
				if (CurrentContext.TryGetValue("type.friendlyName", out friendlyName))
				{
					return friendlyName;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// "name" matches the friendly name exactly; every other key goes to the base class.
		/// </summary>
		public override bool HasAudioProperty(string key, string value)
		{
			switch (key)
			{
				case "name":
					{
						string friendlyName = null;
						return (this.CurrentContext != null
						        && this.CurrentContext.TryGetValue("type.friendlyName", out friendlyName)
						        && friendlyName == value);
					}
				default:
					return base.HasAudioProperty(key, value);
			}
		}

		/// <summary>
		/// The progress state creates or removes the progress bar.
		/// </summary>
		private void OnProgressState(bool value)
		{
			if (value)
			{
				CreateProgressBar();
			}
			else
			{
				RemoveProcessBar();
			}
		}

		/// <summary>
		/// Does nothing when a bar already exists.
		/// </summary>
		private void CreateProgressBar()
		{
			if (this.mModuleProgressUI == null)
			{
				this.mModuleProgressUI = new ModuleProgressUI();
				this.mModuleProgressUI.Init();
				this.mModuleProgressUI.Visible = true;
			}
		}

		/// <summary>
		/// Safe to call when no bar exists.
		/// </summary>
		private void RemoveProcessBar()
		{
			if (mModuleProgressUI != null)
			{
				mModuleProgressUI.Dispose();
				mModuleProgressUI = null;
			}
		}

		/// <summary>
		/// Exposes the inherited Controller through ICombatEntity.
		/// </summary>
		ObjectController ICombatEntity.Controller
		{
			get { return Controller; }
		}
	}
}
