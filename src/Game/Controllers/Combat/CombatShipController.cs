/*
 * Keeps a battle ship's model in step with the server. ProcessState takes each ship state: it sets
 * the interpolation target and sends movement messages, creates or updates components, then
 * applies shield, health and debuff timers, and finally checks for escape. Update moves the ship
 * through the base class and counts debuff timers down, reporting each timer's remaining fraction.
 * Health and shield are copied into CurrentContext under HEALTH_CONTEXT and SHIELD_HEALTH_CONTEXT.
 * Init must run before InitWorldPositionable or ProcessState, because Init reads the slot context
 * and the maximum health, and InitWorldPositionable writes into CurrentContext without a null
 * check.
 */
using System;
using System.Collections.Generic;
using Game.Controllers.Interfaces;
using game.combat.comms;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Combat
{
	// A ship in a battle, made by the CombatController from the ship states of a fleet. Each state moves it
	// (interpolated by CombatWorldPositionable), sets its health, shield and debuffs, and lists its
	// components, which the ship creates (CombatController.CreateShipComponent) and equips the first time
	// it sees them. Health and shield are normalised (0..1); the ship dies when its health reaches 0 and
	// escapes when it leaves the battle radius alive. Messages of its components (weapon fire, warm-up)
	// and its own (movement, shield destroyed, stasis) go to the view through OnMessageForView.
	public class CombatShipController : CombatWorldPositionable, IComponentController, ITutorialTag
	{
		private static Logger log = Log.GetLoggerForClass(typeof(CombatShipController));

		public const string HEALTH_CONTEXT = "health";
		public const string SHIELD_HEALTH_CONTEXT = "shieldHealth";

		// the nearest and farthest reach of the ship's weapons
		public struct WeaponRangeMinMax
		{
			public float Min;
			public float Max;
		}

		public event Action OnShipDeath;
		public event Action<uint, uint> OnUpdate;
		public event Action<CombatBeamWeaponController> OnBeamWeaponAttach;
		public event Action<CombatShipComponentController> OnEquip;
		public event Action<float> OnHealthUpdated;
		public event Action<CombatController.STATUS_MODIFIERS, float> OnStatusModifiersUpdate;

		private Context mSlotContext;
		private List<CombatShipComponentController> mComponents = new List<CombatShipComponentController>();
		private List<CombatBeamWeaponController> mBeamWeapons = new List<CombatBeamWeaponController>();
		private List<CombatController.StatusModifier> mStatusModifiers = new List<CombatController.StatusModifier>();

		/// <summary>
		/// Health and shield start full (1 on the 0..1 scale) until a value arrives.
		/// </summary>
		private float mHealth = 1f;
		private float mShieldHealth = 1f;
		/// <summary>
		/// The type's health plus the health of every armour equipped so far; it only scales
		/// NonNormalisedHealth.
		/// </summary>
		private float mMaxHealth;
		private bool mShieldsOverloaded;
		private bool mIsDead;
		private bool mHasEscaped;
		private bool mIsMoving;
		private bool mIsPlayerOwnShip;
		private int mParticipantIndex = -1;
		private int mGroupIndex = -1;
		/// <summary>
		/// Stored as text because HasAudioProperty compares it with property strings; the
		/// VoiceActorInt setter is its only writer, so the int.Parse in the getter gets a number.
		/// </summary>
		private string mVoiceActor = "1";

		public bool IsPlayerOwnShip
		{
			get { return mIsPlayerOwnShip; }
			set { mIsPlayerOwnShip = value; }
		}

		public int ParticipantIndex
		{
			get { return mParticipantIndex; }
			set { mParticipantIndex = value; }
		}

		// the control group the player put the ship in (-1: none yet)
		public int GroupIndex
		{
			get { return mGroupIndex; }
			set { mGroupIndex = value; }
		}

		public int VoiceActorInt
		{
			get { return int.Parse(mVoiceActor); }
			set { mVoiceActor = value.ToString(); }
		}

		public string VoiceActorString
		{
			get { return mVoiceActor; }
		}

		public string TutorialTag
		{
			get
			{
				string tag;
				// Falls back to the ship's Id when the context has no non-empty "tag".
				return CurrentContext != null && CurrentContext.TryGetValue("tag", out tag) && !string.IsNullOrEmpty(tag) ? tag : Id;
			}
		}

		public float Health
		{
			get { return mHealth; }
		}

		public float NonNormalisedHealth
		{
			// For example, health 0.25 with a maximum of 800 gives 200; it is 0 while type.health
			// is missing and no armour is equipped.
			get { return mHealth * mMaxHealth; }
		}

		public float ShieldHealth
		{
			get { return mShieldHealth; }
		}

		public bool ShieldsOverloaded
		{
			get { return mShieldsOverloaded; }
		}

		public bool IsDead
		{
			get { return mIsDead; }
		}

		public bool HasEscaped
		{
			get { return mHasEscaped; }
		}

		/// <summary>
		/// As an IComponentController, a ship is never a shield and never plays an idle animation.
		/// </summary>
		public bool IsShield
		{
			get { return false; }
		}

		public bool DoIdleAnimation
		{
			get { return false; }
		}

		public List<CombatShipComponentController> Components
		{
			get { return mComponents; }
		}

		public List<CombatBeamWeaponController> BeamWeapons
		{
			get { return mBeamWeapons; }
		}

		public WeaponRangeMinMax MinMaxWeaponRange
		{
			get
			{
				// Components with RangeMax <= 0 are skipped, the first weapon sets both bounds and
				// later weapons only widen them: (100, 400) and (50, 300) give Min 50 and Max 400.
				// With no weapon, both bounds are 0.
				WeaponRangeMinMax range = new WeaponRangeMinMax();
				bool found = false;
				for (int i = 0, count = mComponents.Count; i < count; i++)
				{
					CombatShipComponentController component = mComponents[i];
					if (component.RangeMax <= 0f)
					{
						continue;
					}
					if (!found || component.RangeMin < range.Min)
					{
						range.Min = component.RangeMin;
					}
					if (!found || component.RangeMax > range.Max)
					{
						range.Max = component.RangeMax;
					}
					found = true;
				}
				return range;
			}
		}

		// a ship this client commands: its own, in a live battle it takes part in
		public bool IsPlayerShip()
		{
			// False when there is no Controller, in replays and for spectators, even if the ship
			// is the player's own.
			return mIsPlayerOwnShip && Controller != null && !Controller.IsReplay && !Controller.IsPlayerSpectator();
		}

		public override void Init(CombatController controller, string context)
		{
			base.Init(controller, context);
			mSlotContext = CurrentContext.Get("slots");
			CurrentContext[HEALTH_CONTEXT] = mHealth;
			CurrentContext[SHIELD_HEALTH_CONTEXT] = mShieldHealth;
			// A missing type.health leaves the maximum at 0, and only armour adds to it.
			if (!CurrentContext.TryGetValue("type.health", out mMaxHealth))
			{
				mMaxHealth = 0f;
			}
		}

		// where the ship enters the battle, and its health and shield before its first state is processed
		// (that state sets them exactly and reports damage, shield loss or death)
		public void InitWorldPositionable(float x, float y, float rotation, float z, float health, float shieldHealth)
		{
			InitPosition(x, y, rotation);
			mHealth = health;
			mShieldHealth = shieldHealth;
			CurrentContext[HEALTH_CONTEXT] = mHealth;
			CurrentContext[SHIELD_HEALTH_CONTEXT] = mShieldHealth;
		}

		// the ship was put into a slot of a fleet
		public void OnEquippedTo(IComponentController obj, string slotId)
		{
			// Stored as ">/" plus the fleet's full context string, the same form EquipComponent
			// writes for slot entries.
			CurrentContext["fleet"] = ">/" + obj.FullContextStr;
			CurrentContext["fleetSlot"] = slotId;
		}

		public void ProcessState(ShipState state, uint endStateTime)
		{
			// Taken from every state; new components are created under this index.
			ServerIndex = state.entity.serverInd;

			// Read before SetInterpolationTarget replaces the start and target rotation, so
			// MoveTurn fires only when a turn begins.
			bool wasTurning = IsTurning;
			SetInterpolationTarget(state.x, state.y, state.rotation, endStateTime);
			UpdateMovementMessages(wasTurning);

			EntityState entity = state.entity;
			ProcessComponentStates(entity);

			// Each value is applied only when its Specified flag is set; an absent value keeps the
			// previous one.
			if (entity.shieldOverloadedSpecified)
			{
				mShieldsOverloaded = entity.shieldOverloaded;
			}
			if (entity.shieldHealthSpecified)
			{
				SetShieldHealth(entity.shieldHealth);
			}
			if (entity.healthSpecified)
			{
				SetHealth(entity.health);
			}
			if (entity.stasisTimeSpecified)
			{
				// A time of 0 removes the debuff; any other time restarts it at full length.
				SetStatusModifier(CombatController.STATUS_MODIFIERS.DEBUFF_STASIS, entity.stasisTime);
			}
			if (entity.weaponsOffTimeSpecified)
			{
				SetStatusModifier(CombatController.STATUS_MODIFIERS.DEBUFF_WEAPONS_OFF, entity.weaponsOffTime);
			}
			if (entity.shieldOffTimeSpecified)
			{
				SetStatusModifier(CombatController.STATUS_MODIFIERS.DEBUG_SHIELDS_OFF, entity.shieldOffTime);
			}

			// Position is still the current interpolated point, not the new target, so an escape
			// is noticed only once Update has moved the ship out.
			CheckEscaped();
		}

		public override void Update(uint currTime, uint dt)
		{
			base.Update(currTime, dt);
			// Runs after base.Update, so debuff timers count down in the same tick as the
			// movement.
			UpdateStatusModifiers(dt);
			if (OnUpdate != null)
			{
				OnUpdate(currTime, dt);
			}
		}

		public CombatShipComponentController GetShipComponentByServerIndex(uint index)
		{
			// Linear search; null means the ship has not seen this component yet, and
			// ProcessComponentStates then creates it.
			for (int i = 0, count = mComponents.Count; i < count; i++)
			{
				if (mComponents[i].ServerIndex == index)
				{
					return mComponents[i];
				}
			}
			return null;
		}

		public void AddBeamWeapon(CombatBeamWeaponController weapon)
		{
			mBeamWeapons.Add(weapon);
			if (OnBeamWeaponAttach != null)
			{
				OnBeamWeaponAttach(weapon);
			}
		}

		private void ProcessComponentStates(EntityState entity)
		{
			List<ComponentState> states = entity.components;
			for (int i = 0, count = states.Count; i < count; i++)
			{
				ComponentState componentState = states[i];
				CombatShipComponentController component = GetShipComponentByServerIndex(componentState.index);
				if (component == null)
				{
					// Creating a component needs both its type and its slot. A state for an
					// unknown index that lacks either is logged and skipped, and a later state
					// that carries both creates the component.
					if (string.IsNullOrEmpty(componentState.componentid) || string.IsNullOrEmpty(componentState.slotid))
					{
						log.Error("Ship ", Id, ": component ", componentState.index, " arrived without type or slot");
						continue;
					}
					component = Controller.CreateShipComponent(ServerIndex, componentState.index, componentState.componentid);
					EquipComponent(componentState.slotid, component);
				}
				component.ProcessState(componentState);
			}
		}

		private void EquipComponent(string slotId, CombatShipComponentController component)
		{
			component.OnEquippedTo(this, slotId);
			mComponents.Add(component);
			// armour adds its health to the ship's (as it does to a module's)
			float armorHealth;
			// Only a positive armour health is added; zero, negative or missing values leave the
			// maximum unchanged.
			if (component.CurrentContext.TryGetValue("type.armor_health", out armorHealth) && armorHealth > float.Epsilon)
			{
				mMaxHealth += armorHealth;
			}
			// Points the ship's slot entry at the component's context.
			mSlotContext[slotId] = ">/" + component.FullContextStr;
			// the view hears the component's weapon messages through the ship, which knows where it is
			component.OnMessageForView += OnMessageForViewRecieved;
			if (OnEquip != null)
			{
				OnEquip(component);
			}
		}

		private void UpdateMovementMessages(bool wasTurning)
		{
			// A squared threshold of 0.01 means the ship moves more than 0.1 server units between
			// two states.
			bool moving = MovementVector.sqrMagnitude > 0.01f;
			if (moving && !mIsMoving)
			{
				OnMessageForViewRecieved(MessageForView.MoveStart, this);
			}
			else if (!moving && mIsMoving)
			{
				OnMessageForViewRecieved(MessageForView.MoveStop, this);
			}
			if (IsTurning && !wasTurning)
			{
				OnMessageForViewRecieved(MessageForView.MoveTurn, this);
			}
			mIsMoving = moving;
		}

		private void SetHealth(float health)
		{
			// Exact equality suppresses repeated events for an unchanged value.
			if (mHealth == health)
			{
				return;
			}
			mHealth = health;
			if (CurrentContext != null)
			{
				CurrentContext[HEALTH_CONTEXT] = mHealth;
			}
			if (OnHealthUpdated != null)
			{
				OnHealthUpdated(mHealth);
			}
			// mIsDead is never reset, so death is reported once and a later positive health does
			// not revive the ship.
			if (!mIsDead && mHealth <= 0f)
			{
				mIsDead = true;
				if (OnShipDeath != null)
				{
					OnShipDeath();
				}
				OnMessageForViewRecieved(MessageForView.OnDeath, this);
			}
		}

		private void SetShieldHealth(float shieldHealth)
		{
			if (mShieldHealth == shieldHealth)
			{
				return;
			}
			// Only a drop from above 0 to 0 or below counts: 0.3 to 0 sends ShieldDestroyed, 0 to
			// -0.1 does not.
			bool destroyed = mShieldHealth > 0f && shieldHealth <= 0f;
			mShieldHealth = shieldHealth;
			if (CurrentContext != null)
			{
				CurrentContext[SHIELD_HEALTH_CONTEXT] = mShieldHealth;
			}
			if (destroyed)
			{
				OnMessageForViewRecieved(MessageForView.ShieldDestroyed, this);
			}
		}

		// a living ship that has flown beyond the battle radius has left the battle
		private void CheckEscaped()
		{
			// A BattleRadius of 0 or less turns the check off, and an escape is never undone.
			if (mIsDead || mHasEscaped || Controller == null || Controller.BattleRadius <= 0f)
			{
				return;
			}
			// For example, with radius 1000 a ship 1200 units from the server's weighted average
			// escapes.
			if ((Position - Controller.ServerWeightedAverage).magnitude > Controller.BattleRadius)
			{
				mHasEscaped = true;
				log.Info("Ship ", Id, " escaped the battle");
			}
		}

		#region Status modifiers

		private void SetStatusModifier(CombatController.STATUS_MODIFIERS status, float time)
		{
			int index = GetStatusModifierIndex(status);
			if (time == 0f)
			{
				RemoveStatusModifier(status);
				return;
			}
			// Total and remaining time are both set to time, which is why the fraction reported
			// below is 1.
			CombatController.StatusModifier modifier = new CombatController.StatusModifier(status, time, time);
			if (index == -1)
			{
				mStatusModifiers.Add(modifier);
				// StasisDebuff is sent only when stasis is newly added, not when its time is
				// refreshed.
				if (status == CombatController.STATUS_MODIFIERS.DEBUFF_STASIS)
				{
					OnMessageForViewRecieved(MessageForView.StasisDebuff, this);
				}
			}
			else
			{
				mStatusModifiers[index] = modifier;
			}
			if (OnStatusModifiersUpdate != null)
			{
				OnStatusModifiersUpdate(status, 1f);
			}
		}

		private void UpdateStatusModifiers(uint dt)
		{
			// dt is in milliseconds: 50 becomes 0.05 seconds.
			float deltaTime = (float)dt / 1000f;
			// Walks backwards because RemoveStatusModifier takes entries out of the list.
			// SetStatusModifier keeps one entry per type, so removing by type hits entry i.
			for (int i = mStatusModifiers.Count - 1; i >= 0; i--)
			{
				CombatController.StatusModifier modifier = mStatusModifiers[i];
				// Entries with no time never expire here; they leave only through
				// SetStatusModifier with a time of 0.
				if (modifier.totalTime == CombatController.STATUS_MODIFIER_NO_TIME)
				{
					continue;
				}
				modifier.remainingTime -= deltaTime;
				if (modifier.remainingTime < 0f)
				{
					RemoveStatusModifier(modifier.type);
				}
				else
				{
					// Stores the new remaining time back into the list.
					mStatusModifiers[i] = modifier;
					if (OnStatusModifiersUpdate != null)
					{
						// For example, 1.5 seconds left of 3 reports 0.5.
						OnStatusModifiersUpdate(modifier.type, modifier.remainingTime / modifier.totalTime);
					}
				}
			}
		}

		private int GetStatusModifierIndex(CombatController.STATUS_MODIFIERS status)
		{
			for (int i = 0; i < mStatusModifiers.Count; i++)
			{
				if (mStatusModifiers[i].type == status)
				{
					return i;
				}
			}
			return -1;
		}

		private void RemoveStatusModifier(CombatController.STATUS_MODIFIERS status)
		{
			int index = GetStatusModifierIndex(status);
			if (index == -1)
			{
				return;
			}
			mStatusModifiers.RemoveAt(index);
			if (OnStatusModifiersUpdate != null)
			{
				// A fraction of 0 tells listeners the debuff is gone.
				OnStatusModifiersUpdate(status, 0f);
			}
		}

		#endregion

		public override bool HasAudioProperty(string key, string value)
		{
			if (key == "voiceactor")
			{
				// The voice actor matches only its exact text form.
				return value == VoiceActorString;
			}
			return base.HasAudioProperty(key, value);
		}

		public override void Dispose()
		{
			// Only unsubscribes from the components' messages and clears the lists; the components
			// are not disposed here.
			for (int i = 0, count = mComponents.Count; i < count; i++)
			{
				mComponents[i].OnMessageForView -= OnMessageForViewRecieved;
			}
			mComponents.Clear();
			mBeamWeapons.Clear();
			OnShipDeath = null;
			OnUpdate = null;
			OnBeamWeaponAttach = null;
			OnEquip = null;
			OnHealthUpdated = null;
			OnStatusModifiersUpdate = null;
			base.Dispose();
		}
	}
}
