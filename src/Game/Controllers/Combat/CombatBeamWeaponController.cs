/*
 * Tracks one beam weapon's server-reported state in combat. InitBattleState binds the beam once to
 * its owning ship or module and records its fixed slot, range and beam type. Each ProcessState
 * call then updates activity, fire position and target from a BeamState. Active and Target raise
 * their events only when the value actually changes, and Finishing marks the step where an active
 * beam switches off. The target is looked up through the shared combat Controller, and audio
 * lookups read the type.soundLookup entry of the beam's context.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;

using System;
using UnityEngine;

namespace Game.Controllers.Combat
{
	public class CombatBeamWeaponController : CombatObjectController
	{
		public event Action<bool> OnActiveStateChanged;
		public event Action<CombatObjectController> OnTargetChanged;
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(CombatBeamWeaponController));
		public uint BattleStateID {
			get {
				return mBattleStateId;
			}
		}
		public uint SlotId {
			get {
				return mSlotId;
			}
		}
		public float MaxRange {
			get {
				return mMaxRange;
			}
		}
		public string BeamType {
			get {
				return mBeamType;
			}
		}
		public CombatObjectController AttachedTo {
			get {
				return mAttachedTo;
			}
		}
		public CombatObjectController Target {
			get {
				return mTarget;
			}
			protected set {
				if(mTarget == value) {
					return;
				}
				mTarget = value;
				if (OnTargetChanged != null) {
					OnTargetChanged(mTarget);
				}
			}
		}
		public bool IsAttachedToShip {
			get {
				return mAttachedTo is CombatShipController;
			}
		}
		public bool IsAttachedToModule {
			get {
				return mAttachedTo is CombatModuleController;
			}
		}
		public bool Active {
			get {
				return mActive;
			}
			protected set {
				if(mActive == value) {
					return;
				}
				mActive = value;
				if (OnActiveStateChanged != null) {
					OnActiveStateChanged(mActive);
				}
			}
		}
		public bool Finishing {
			get {
				return mFinishing;
			}
			set {
				mFinishing = value;
			}
		}
		public bool TargetIsShip {
			get {
				return mTargetIsShip;
			}
		}
		public bool TargetShielded {
			get {
				return mTargetShielded;
			}
		}
		public bool MaxRangeTargetPos {
			get {
				return mMaxRangeTargetPos;
			}
		}
		public float FirePosX {
			get {
				return mFirePosX;
			}
		}
		public float FirePosY {
			get {
				return mFirePosY;
			}
		}
		/// <summary>
		/// Built from the last reported fire position with z left at 0; the position persists while
		/// later states omit firePosX.
		/// </summary>
		public Vector3 FirePos {
			get {
				return new Vector3(mFirePosX, mFirePosY);
			}
		}
		private uint mBattleStateId;
		private uint mSlotId;
		private float mMaxRange;
		private CombatObjectController mAttachedTo;
		private bool mActive;
		private bool mFinishing = false;
		private CombatObjectController mTarget;
		private bool mTargetIsShip;
		private bool mTargetShielded;
		private string mBeamType = string.Empty;
		private bool mMaxRangeTargetPos;
		private float mFirePosX;
		private float mFirePosY;
		/// <summary>
		/// Must run before ProcessState. It adds the beam to its owner's beam list; an owner that
		/// is neither a ship nor a module is only logged, and the slot, range and type are still
		/// recorded.
		/// </summary>
		public void InitBattleState(game.combat.comms.BeamState beamState, uint battleStateId, CombatObjectController owner) {
			mBattleStateId = battleStateId;
			mAttachedTo = owner;
			if(owner is CombatShipController) {
				((CombatShipController)owner).AddBeamWeapon(this);
			} else if(owner is CombatModuleController) {
				((CombatModuleController)owner).AddBeamWeapon(this);
			} else {
				log.Error("Unable to find valid controller for beam weapon. BeamId=", battleStateId, ", Owner=", (owner == null ? "null" : owner.GetType().Name));
			}
			mSlotId = beamState.slotId;
			mMaxRange = beamState.maxRange;
			DebugUtils.Assert(beamState.beamtypeSpecified);
			mBeamType = beamState.beamtype;
		}
		public void ProcessState(game.combat.comms.BeamState beamState) {
			bool oldActive = Active;
			// A missing active flag counts as inactive.
			Active = beamState.activeSpecified && beamState.active;
			DebugUtils.Assert(!Active || beamState.targetIdSpecified || beamState.firePosXSpecified );
			// Starting from the current target means an inactive state leaves Target as it was, so
			// a finishing beam keeps its last target.
			CombatObjectController newTarget = Target;
			if(Active) {
				if(!oldActive) {
					Finishing = false;
				}
				// While active, the target is rebuilt from scratch on each state, so with no
				// targetId the beam has no object target and only the fire position applies.
				newTarget = null;
				if(beamState.firePosXSpecified) {
					mFirePosX = beamState.firePosX;
					mFirePosY = beamState.firePosY;
				}
				mMaxRangeTargetPos = beamState.maxRangeTargetPosSpecified ? beamState.maxRangeTargetPos : false;
				if(beamState.targetIdSpecified) {
					// Target ids are looked up by their string form through the combat controller.
					newTarget = Controller.FindObj<CombatObjectController>(beamState.targetId.ToString());
					// These flags keep their previous values when the state omits them.
					if(beamState.targetIsShipSpecified) {
						mTargetIsShip = beamState.targetIsShip;
					}
					if(beamState.targetShieldedSpecified) {
						mTargetShielded = beamState.targetShielded;
					}
				} else {
					mTargetIsShip = false;
					mTargetShielded = false;
				}
			} else if(oldActive) {
				Finishing = true;
			}
			Target = newTarget;
		}
		public override bool HasAudioProperty(string key, string value) {
			switch(key) {
			case "category":
				string val;
				return CurrentContext != null && CurrentContext.TryGetValue("type.soundLookup", out val) && val == value;
			default:
				return base.HasAudioProperty(key, value);
			}
		}
		/// <summary>
		/// Unlike HasAudioProperty, this does not check CurrentContext for null, so the context
		/// must exist.
		/// </summary>
		public string SoundLookupCategory() {
			string val;
			CurrentContext.TryGetValue("type.soundLookup", out val);
			return val;
		}
	}
}
