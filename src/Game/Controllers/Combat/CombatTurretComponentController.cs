using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using game.combat.comms;
using Lib.Engine.GameData;

namespace Game.Controllers.Combat
{
	// A weapon component of a battle (registered for the "Weapon" tag): besides the fire messages of
	// CombatComponentController it reports every change of its fire status (PRE, PERFORM, POST, AFTER),
	// which the module uses for its charging animation, and it knows its range band, widened or narrowed
	// by the weapon boosters equipped in the same module (as in the base's ModuleController.CalculateRange).
	public class CombatTurretComponentController : CombatComponentController, IWeaponComponentController
	{
		public event Action<ComponentState.FireStatus> OnFireStatusChanged;

		private float mRangeMin;
		private float mRangeMax;
		private int mWarmupSoundDelay;
		private IModuleController mModule;

		public float RangeMin
		{
			get { return mRangeMin; }
		}

		public float RangeMax
		{
			get { return mRangeMax; }
		}

		// milliseconds between the warm-up and the shot, taken from the weapon's delay by its module;
		// sound descriptors ask for it as the audio property "warmupSoundDelay"
		public int WarmupSoundDelay
		{
			get { return mWarmupSoundDelay; }
			set { mWarmupSoundDelay = value; }
		}

		public override void Init(CombatController controller, string context)
		{
			base.Init(controller, context);
			ReadBaseRange();
		}

		public override void Dispose()
		{
			CombatModuleController module = mModule as CombatModuleController;
			if (module != null)
			{
				module.OnEquip -= OnModuleEquip;
			}
			mModule = null;
			OnFireStatusChanged = null;
			base.Dispose();
		}

		public override void OnEquippedTo(IComponentController obj, string slotId)
		{
			base.OnEquippedTo(obj, slotId);

			IModuleController module = obj as IModuleController;
			if (module != null && module != mModule)
			{
				CombatModuleController previous = mModule as CombatModuleController;
				if (previous != null)
				{
					previous.OnEquip -= OnModuleEquip;
				}
				mModule = module;
				// boosters equipped after this weapon change its range too
				CombatModuleController combatModule = module as CombatModuleController;
				if (combatModule != null)
				{
					combatModule.OnEquip += OnModuleEquip;
				}
				UpdateWeaponBoosters(module);
			}
		}

		private void OnModuleEquip(EquipedComponent component)
		{
			if (mModule != null && !IsDisposed)
			{
				UpdateWeaponBoosters(mModule);
			}
		}

		public override void ProcessState(ComponentState state)
		{
			ComponentState.FireStatus previous = mCurrentState;
			base.ProcessState(state);
			if (mCurrentState != previous && OnFireStatusChanged != null)
			{
				OnFireStatusChanged(mCurrentState);
			}
		}

		private void ReadBaseRange()
		{
			if (!CurrentContext.TryGetValue("type.rangeMin", out mRangeMin))
			{
				mRangeMin = 0f;
			}
			if (!CurrentContext.TryGetValue("type.rangeMax", out mRangeMax))
			{
				mRangeMax = 0f;
			}
		}

		// the range of the weapon's type, with the boosters of its boost category that the module holds
		public void UpdateWeaponBoosters(IModuleController moduleController)
		{
			ReadBaseRange();
			string boostCategory;
			ModuleController module = moduleController as ModuleController;
			if (module != null && CurrentContext.TryGetValue("type.boostCategory", out boostCategory))
			{
				module.CalculateRange(boostCategory, ref mRangeMin, ref mRangeMax);
			}
		}

		public override bool HasAudioProperty(string key, string value)
		{
			if (key == "warmupSoundDelay")
			{
				return mWarmupSoundDelay.ToString() == value;
			}
			return base.HasAudioProperty(key, value);
		}
	}
}
