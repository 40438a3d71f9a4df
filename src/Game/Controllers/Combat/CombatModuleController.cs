/*
 * Controls one base module in combat. It holds the components equipped in its slots, applies
 * server ModuleState updates to health, shields, status modifiers, mine state and component
 * states, and mirrors the results into its context. EquipComponent links each component into the
 * module's slot context and relays the component's view messages through this module, while turret
 * components drive a charging-state machine through their fire status. Init must run first to seed
 * context defaults and the base maximum health, which armor components then raise or lower as they
 * are equipped. Update counts status modifier timers down between server states.
 */
using Lib.Core;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Game.Controllers.Interfaces;

namespace Game.Controllers.Combat
{
	public class CombatModuleController : CombatGridPositionalController, IComponentController, IModuleController, ITutorialTag
	{
		/// <summary>
		/// Reports a modifier's remaining fraction: 1 when it is set or refreshed, the fraction
		/// left as it counts down, and 0 when it is removed.
		/// </summary>
		public event Action<CombatController.STATUS_MODIFIERS, float> OnStatusModifiersUpdate;
		public event Action<EquipedComponent> OnEquip;
		public event Action<EquipedComponent, EquipedComponent> OnEquipmentChange;
		public event Action<CombatBeamWeaponController> OnBeamWeaponAttach;
		public event Action OnDeath;
		public const string HEALTH_CONTEXT = "health";
		public const string SHIELD_HEALTH_CONTEXT = "shieldHealth";
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(CombatModuleController));
		/// <summary>
		/// The module's slots context, where EquipComponent writes a link to each equipped
		/// component under its slot id.
		/// </summary>
		private Context mSlotContext;
		private bool mIsMineFieldNode;
		private bool mShieldsOverloaded;
		/// <summary>
		/// Set by OnComponentEquipped for a turret that has delayAfterFire but no delayBeforeFire;
		/// the Normal charging state then waits for a PRE status before charging.
		/// </summary>
		private bool mPreFireDelay;
		// either this module can't shield, or it has - it can't change from having shields to not having shields, so just latch this;
		private bool mHasShield;
		private float mMaxHealth;
		public string TutorialTag {
			get {
				// Falls back to the object Id when the server sent no tag.
				return !string.IsNullOrEmpty(mTutorialTag) ? mTutorialTag : Id;
			}
		}
		public bool IsDead {
			get {
				return mIsDead;
			}
			// Each assignment of true fires OnDeath and the death message; Health guards this with
			// mIsDead so that its path runs only once.
			set {
				mIsDead = value;
				if (value) {
					if(OnDeath != null) {
						OnDeath();
					}
					OnMessageForViewRecieved(MessageForView.OnDeath, this);
				}
			}
		}
		public bool IsDamaged {
			get {
				return mIsDamaged;
			}
			set {
				mIsDamaged = value;
				if(value) {
					OnMessageForViewRecieved(MessageForView.OnDamaged, this);
				}
			}
		}
		public bool IsPlacement {
			get {
				return false;
			}
		}
		public bool IsPowered {
			get {
				return mIsPowered;
			}
		}
		public bool IsMineFieldNode {
			get {
				return mIsMineFieldNode;
			}
		}
		public bool IsShield {
			get {
				return false;
			}
		}
		public bool HasShield {
			get {
				return mHasShield;
			}
		}
		public bool DoIdleAnimation {
			get {
				return false;
			}
		}
		public bool ShieldsOverloaded {
			get {
				return mShieldsOverloaded;
			}
		}
		public List<EquipedComponent> EquipedComponents {
			get {
				return mEquipedComponents;
			}
		}
		/// <summary>
		/// The integer values are written into the "charging" context entry, and NoWeapon's -1
		/// matches the value Init seeds.
		/// </summary>
		public enum ChargingState {
			NoWeapon = -1,
			Normal = 0,
			FirstChargeUp = 2,
			Ready = 3,
			ReadyChargeUp = 4,
			Charged = 5
		}
		public ChargingState CurrentChargingState {
			get {
				return mCurrentChargingState;
			}
			protected set {
				if(mCurrentChargingState == value) {
					return;
				}
				mCurrentChargingState = value;
				CurrentContext["charging"] = (int)mCurrentChargingState;
			}
		}
		public float ShieldHealth {
			protected set {
				// This is checked before the equality test, so even a value equal to the current
				// one, such as the initial 1, marks the module as shielded.
				if(value != 0) {
					mHasShield = true;
				}
				if(mShieldHealth == value) {
					return;
				}
				mShieldHealth = value;
				CurrentContext[SHIELD_HEALTH_CONTEXT] = mShieldHealth;
			}
			get {
				return mShieldHealth;
			}
		}
		public float Health {
			get {
				return mHealth;
			}
			protected set {
				if(mHealth == value) {
					return;
				}
				mHealth = value;
				CurrentContext[HEALTH_CONTEXT] = mHealth;
				// Health is a fraction of MaxHealth. At 0 or below the module dies once, and at
				// 0.5 or below it is marked damaged once; there are no further thresholds.
				if(!mIsDead) {
					if(mHealth <= 0) {
						IsDead = true;
						// We could expand this later for more health updates, once we have a good reaction to this
					} else if(mHealth <= 0.5f && !IsDamaged) {
						IsDamaged = true;
					}
				}
			}
		}
		public float NonNormalisedHealth {
			get {
				// Scales the fractional health by the maximum; for example, 0.4 of 1250 is 500.
				return mHealth * mMaxHealth;
			}
		}
		public float MaxHealth {
			get {
				return mMaxHealth;
			}
		}
		public int ParticipantIndex {
			get {
				return  mParticipantIndex; 
			}
			set {
				mParticipantIndex = value;
			}
		}
		public List<CombatBeamWeaponController> BeamWeapons {
			get {
				return mBeamWeapons;
			}
		}
		private List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();
		private bool mIsPowered = true;
		private ChargingState mCurrentChargingState = ChargingState.NoWeapon;
		private float mShieldHealth = 1f;
		private float mHealth = 1f;
		private List<CombatBeamWeaponController> mBeamWeapons = new List<CombatBeamWeaponController>();
		private List<CombatController.StatusModifier> mModuleStatusModifiers = new List<CombatController.StatusModifier>();
		private bool mIsDead = false;
		private int mParticipantIndex;
		private string mTutorialTag;
		private bool mInitProcessState = false;
		private bool mIsDamaged = false;
		public CombatModuleController() : base(){
		}

		public override void Init (CombatController controller, string context)
		{
			base.Init(controller, context);
			// Minefield modules are identified by their type category; the participant health
			// total uses this flag to leave mines out.
			mIsMineFieldNode = (string)CurrentContext["type.category"] == "minefield";
			mSlotContext = CurrentContext.Get("slots");
			CurrentContext["charging"] = -1;
			CurrentContext[HEALTH_CONTEXT] = 1f;
			CurrentContext[SHIELD_HEALTH_CONTEXT] = 1f;
			CurrentContext["visstate"] = "idle";
			CurrentContext["powered"] = 1;
			CurrentContext["hasBonusNode"] = 1;
			// 0 - Idle
			// 1 - Armed
			// 2 - Trans [to Arm]
			// 3 - Fire
			// 4 - Det
			CurrentContext["minestate"] = 0;
			float maxHealth;
			// A type without a health entry gives a maximum of 0, so NonNormalisedHealth stays 0
			// unless armor adds to it.
			if(!CurrentContext.TryGetValue("type.health", out maxHealth)) {
				maxHealth = 0;
			}
			mMaxHealth = maxHealth;
		}
		public override void Dispose ()
		{
			base.Dispose ();
			// After Dispose both lists are null, so equip, slot lookup and beam attach calls must
			// not follow.
			mBeamWeapons = null;
			// Unsubscribes the message relay from every equipped component so they no longer call
			// into this module.
			for (int i = 0, count = mEquipedComponents.Count; i < count; i++) {
				CombatComponentController comp = mEquipedComponents[i].Component as CombatComponentController;
				if(comp != null) {
					comp.OnMessageForView -= OnMessageForViewRecieved;
				}
			}
			mEquipedComponents = null;
		}
		protected void OnComponentEquipped(IComponentController component) {
			CombatTurretComponentController turretComp = component as CombatTurretComponentController;
			if(turretComp != null) {
				// The turret's fire status now drives UpdateChargingState, and the module leaves
				// NoWeapon for Normal.
				turretComp.OnFireStatusChanged += UpdateChargingState;
				CurrentChargingState = ChargingState.Normal;
				float delay;
				// This shouldn't be types type.delayAfterFire currently - If we start putting spinup/chargeup type delays there, we should change this check
				if(!component.CurrentContext.TryGetValue("type.delayBeforeFire", out delay)
					&& component.CurrentContext.TryGetValue("type.delayAfterFire", out delay)) {
					mPreFireDelay = true;
				}
				if(!float.IsNaN(delay)) {
					CurrentContext["framespeed"] = delay/90f;
					turretComp.WarmupSoundDelay = (int)(delay*1000);
				}
			} else {
				float armorHealth;
				// This is kind of dirty, we need to check if any of the modules are armor modules and add their number onto the health
				if(component.CurrentContext.TryGetValue("type.armor_health", out armorHealth) && armorHealth > float.Epsilon) {
					mMaxHealth += armorHealth;
				}
			}
		}
		protected void OnComponentUnEquipped(IComponentController component) {
			CombatTurretComponentController turretComp = component as CombatTurretComponentController;
			if(turretComp != null) {
				// Mirrors OnComponentEquipped: the handler is removed, the charging state drops to
				// NoWeapon, and armor health is subtracted again.
				turretComp.OnFireStatusChanged -= UpdateChargingState;
				CurrentChargingState = ChargingState.NoWeapon;
			} else {
				float armorHealth;
				if(component.CurrentContext.TryGetValue("type.armor_health", out armorHealth) && armorHealth > float.Epsilon) {
					mMaxHealth -= armorHealth;
				}
			}
		}
		public void EquipComponent(string slotId, IComponentController component) {
			EquipedComponent equippedComponent = new EquipedComponent(slotId, component);
			int count = mEquipedComponents.Count;
			int alreadyEquippedComponentSlotIndex = -1;
			for (int i = 0; i < count; i++) {
				if(mEquipedComponents[i].SlotId == slotId) {
					alreadyEquippedComponentSlotIndex = i;
					break;
				}
			}
			// The new component is linked to this module before any replacement, so its context
			// already points here when the events fire.
			equippedComponent.Component.OnEquippedTo(this, slotId);
			// First, we need to check if something was already equipped to this slot - if so, we need to UNEQUIP that and 
			// equip the new one!
			if(alreadyEquippedComponentSlotIndex != -1) {
				EquipedComponent previousComponent = mEquipedComponents[alreadyEquippedComponentSlotIndex];
				// OnEquipmentChange fires before the old component is unequipped, so handlers see
				// the old component still in place.
				if(OnEquipmentChange != null) {
					OnEquipmentChange(previousComponent, equippedComponent);
				}
				OnComponentUnEquipped(previousComponent.Component);
				CombatComponentController previousComp = previousComponent.Component as CombatComponentController;
				if(previousComp != null) {
					previousComp.OnMessageForView -= OnMessageForViewRecieved;
				}
				// Replace the one we already have!
				mEquipedComponents[alreadyEquippedComponentSlotIndex] = equippedComponent;
				((CombatComponentController)equippedComponent.Component).OnMessageForView += OnMessageForViewRecieved;
			} else {
				// Otherwise, if nothing was previously equipped to this slot we just equip it!
				mEquipedComponents.Add(equippedComponent);
				// This is used to relay messages for visuals and audio, components can't relay their own messages as the component doesn't know about the binding
				((CombatComponentController)equippedComponent.Component).OnMessageForView += OnMessageForViewRecieved;
			}
			// Each slot holds one component, so the link under slotId is overwritten on
			// replacement, matching the single list entry per slot.
			mSlotContext[slotId] = ">/" + component.FullContextStr;
			OnComponentEquipped(equippedComponent.Component);
			if(OnEquip != null) {
				OnEquip(equippedComponent);
			}
		}
		public IComponentController GetComponentInSlot(string slotId) {
			for(int i=0, count = mEquipedComponents.Count; i < count; i++) {
				if(mEquipedComponents[i].SlotId == slotId) {
					return mEquipedComponents[i].Component;
				}
			}
			return null;
		}
		public void OnEquippedTo(IComponentController obj, string slotId) {
			CurrentContext["module"] = ">/" + obj.FullContextStr;
			string siSlotId = slotId.Substring(0, 2);
			CurrentContext["slotId"] = siSlotId;
			CurrentContext["fullSlotId"] = slotId;
			// We just default this to the game SlotId, allows us to override if we need to
			if(CurrentContext.Exists("slotType") == null) {
				CurrentContext["slotType"] = ">/objects." + siSlotId;
			}
		}
		public void Update(uint currTime, uint dt) {
			UpdateStatusModifiers(dt);
		}
		public void ProcessState(game.combat.comms.ModuleState state) {
			// ServerIndex is updated first so the public GetComponentByServerIndex uses the
			// current value.
			ServerIndex = state.entity.serverInd;
			if(state.gridXSpecified && state.gridYSpecified) {
				GridPos = new Vector2(state.gridX, state.gridY);
			}
			if(state.tagSpecified) {
				mTutorialTag = state.tag;
			}
			// Health runs before component states, so the module's death or damage messages go out
			// before component fire messages from the same state.
			UpdateModuleHealthState(state);

			UpdateModuleComponentStates(state);
			UpdateModuleMineState(state);
			if(state.entity.shieldOverloadedSpecified) {
				mShieldsOverloaded = state.entity.shieldOverloaded;
			}
			// Power is read from the first state only and later noPower values are ignored; only
			// an unpowered module changes the seeded "powered" value.
			if(!mInitProcessState) {
				mIsPowered = !state.noPower;
				if(!mIsPowered) {
					CurrentContext["powered"] = 0;
				}
				mInitProcessState = true;
			}
		}
		public CombatComponentController GetComponentByServerIndex(uint componentIndex) {
			return GetComponentByServerIndex(ServerIndex, componentIndex);
		}
		private CombatComponentController GetComponentByServerIndex(uint moduleId, uint componentIndex) {
			// Components are matched by the instance id the combat controller derives from the
			// module and component index, compared as strings.
			string id = Controller.GetComponentModuleInstanceId(moduleId, componentIndex).ToString();
			for(int i=0, count = mEquipedComponents.Count; i < count; i++) {
				if(mEquipedComponents[i].Component.Id == id) {
					return mEquipedComponents[i].Component as CombatComponentController;
				}
			}
			return null;
		}
		private void UpdateModuleHealthState(game.combat.comms.ModuleState state) {
			if(state.entity.shieldHealthSpecified) {
				ShieldHealth = state.entity.shieldHealth;
			}
			if(state.entity.healthSpecified) {
				Health = state.entity.health;
			}
			if(state.entity.stasisTimeSpecified) {
				SetStatusModifiers(CombatController.STATUS_MODIFIERS.DEBUFF_STASIS, state.entity.stasisTime);
			}
			if(state.entity.weaponsOffTimeSpecified) {
				SetStatusModifiers(CombatController.STATUS_MODIFIERS.DEBUFF_WEAPONS_OFF, state.entity.weaponsOffTime);
			}
			if(state.entity.shieldOffTimeSpecified) {
				SetStatusModifiers(CombatController.STATUS_MODIFIERS.DEBUG_SHIELDS_OFF, state.entity.shieldOffTime);
			}
		}
		private void SetStatusModifiers(CombatController.STATUS_MODIFIERS status, float time) {
			// A time of 0 clears the modifier; any other time creates it or restarts it with both
			// total and remaining set to that time.
			if(time == 0) {
				RemoveStatusModifier(status);
			} else {
				int modifierIndex = GetStatusModifierByKey(status);
				CombatController.StatusModifier modifier;
				if(modifierIndex == -1) {
					modifier = new CombatController.StatusModifier(status, time, time);
					mModuleStatusModifiers.Add(modifier);
					modifierIndex = GetStatusModifierByKey(status);
				} else {
					modifier.type = status;
					modifier.totalTime = time;
					modifier.remainingTime = time;
				}
				mModuleStatusModifiers[modifierIndex] = modifier;
				if(OnStatusModifiersUpdate != null) {
					OnStatusModifiersUpdate(status, 1);
				}
			}
		}
		private void UpdateStatusModifiers(uint dt) {
			// dt is in milliseconds; for example, dt 50 subtracts 0.05 s, and a modifier with a
			// total of 6 and 3 left reports 0.5.
			float deltaTime = (float)dt / 1000f;
			for(int i = 0; i < mModuleStatusModifiers.Count; i++) {
				CombatController.StatusModifier mod = mModuleStatusModifiers[i];
				// Skip mod if it cannot be tracked by seconds.
				if (mod.totalTime == CombatController.STATUS_MODIFIER_NO_TIME) {
					continue;
				}
				mod.remainingTime -= deltaTime;
				// A modifier is removed only once its remaining time goes below zero, and the
				// removal reports 0.
				if(mod.remainingTime < 0) {
					RemoveStatusModifier(mod.type);
				} else {
					if(OnStatusModifiersUpdate != null) {
						OnStatusModifiersUpdate(mod.type, mod.remainingTime / mod.totalTime);
					}
					mModuleStatusModifiers[i] = mod;
				}
			}
		}
		private int GetStatusModifierByKey(CombatController.STATUS_MODIFIERS status) {
			for(int i=0; i < mModuleStatusModifiers.Count; i++) {
				if(mModuleStatusModifiers[i].type == status) {
					return i;
				}
			}
			return -1;
		}
		private void RemoveStatusModifier(CombatController.STATUS_MODIFIERS status) {
			int index = GetStatusModifierByKey(status);
			if(index == -1) {
				return;
			}
			mModuleStatusModifiers.RemoveAt(index);
			if(OnStatusModifiersUpdate != null) {
				OnStatusModifiersUpdate(status, 0f);
			}
		}
		private void UpdateModuleMineState(game.combat.comms.ModuleState moduleState) {
			// We can just set it directly, enum matches context input already
			if(moduleState.minefieldStatusSpecified) {
				CurrentContext["minestate"] = (int)moduleState.minefieldStatus;
			}
		}

		private void UpdateModuleComponentStates(game.combat.comms.ModuleState moduleState) {
			var comps = moduleState.entity.components;
			for (var i = 0; i < comps.Count; i++) {
				game.combat.comms.ComponentState curCompState = comps[i];
				// Uses the server index carried in the state itself rather than ServerIndex.
				CombatComponentController controller = GetComponentByServerIndex(moduleState.entity.serverInd, 
					curCompState.index);
				if(controller != null) {
					controller.ProcessState(curCompState);
				} else {
					// A component state with no matching equipped component is logged and skipped,
					// and the remaining states are still processed.
					log.Error("Unable to find component in slot index: ", curCompState.index);
				}
			}
		}
		private void UpdateChargingState(game.combat.comms.ComponentState.FireStatus state) {
			// Modules without a turret ignore fire status.
			if(mCurrentChargingState == ChargingState.NoWeapon) {
				return;
			}
			if(mCurrentChargingState == ChargingState.Normal) {
				// Normal moves to FirstChargeUp on the first status received, or only on PRE when
				// the pre-fire flag is set. The charge-up states then go to Charged on PERFORM or
				// to Ready on AFTER. Ready goes back to ReadyChargeUp on PRE, and Charged goes to
				// ReadyChargeUp on PRE or to Ready on AFTER or POST.
				if(!mPreFireDelay || state == game.combat.comms.ComponentState.FireStatus.PRE) {
					CurrentChargingState = ChargingState.FirstChargeUp;
				}
			} else if(mCurrentChargingState == ChargingState.FirstChargeUp || mCurrentChargingState == ChargingState.ReadyChargeUp) {
				if(state == game.combat.comms.ComponentState.FireStatus.PERFORM) {
					CurrentChargingState = ChargingState.Charged;
				} else if(state == game.combat.comms.ComponentState.FireStatus.AFTER) {
					CurrentChargingState = ChargingState.Ready;
				}
			} else if(mCurrentChargingState == ChargingState.Ready) {
				if(state == game.combat.comms.ComponentState.FireStatus.PRE) {
					CurrentChargingState = ChargingState.ReadyChargeUp;
				}
			} else if(mCurrentChargingState == ChargingState.Charged) {
				if(state == game.combat.comms.ComponentState.FireStatus.PRE) {
					CurrentChargingState = ChargingState.ReadyChargeUp;
				} else if(state == game.combat.comms.ComponentState.FireStatus.AFTER || state == game.combat.comms.ComponentState.FireStatus.POST) {
					CurrentChargingState = ChargingState.Ready;
				}
			}
		}
		/// <summary>
		/// Called by CombatBeamWeaponController.InitBattleState when this module owns the beam.
		/// </summary>
		public void AddBeamWeapon(CombatBeamWeaponController weapon) {
			mBeamWeapons.Add(weapon);
			if( OnBeamWeaponAttach != null ) {
				OnBeamWeaponAttach(weapon);
			}
		}
	}
}
