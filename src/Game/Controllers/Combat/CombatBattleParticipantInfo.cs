using game.combat.comms;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.Controllers.Combat
{
	/// <summary>
	/// Mirrors one battle participant into a UI Context. Every setter that changes shown data also
	/// writes its context key, so bindings stay current.
	/// </summary>
	public class CombatBattleParticipantInfo : TaldevexObject
	{
		public const string CONTEXT_USER_ID = "userId";
		public const string CONTEXT_PARTICIPANT_INDEX = "participantIndex";
		public const string CONTEXT_NAME = "name";
		public const string CONTEXT_LEVEL = "level";
		public const string CONTEXT_HEALTH_PERCENT = "health";
		public const string CONTEXT_BASE_DEF = "isBaseDef";
		public int UserId {
			get {
				return mUserId;
			}
		}
		public int ParticipantIndex {
			get {
				return mParticipantIndex;
			}
		}
		public int IsBaseDef {
			get {
				return mIsBaseDef;
			}
			set {
				this.mIsBaseDef = value;
				this.mContext[CONTEXT_BASE_DEF] = this.mIsBaseDef;
			}
		}
		public string Name {
			get {
				return mName;
			}
			set {
				// Equal names return early and skip rebuilding the context name. Underscores in
				// the new name are shown as spaces.
				if(mName == value) {
					return;
				}
				mName = value;
				mName = mName.Replace('_', ' ');
				// The tag prefix is built here and in AllianceTag, so the context name is correct
				// whichever of the two is set last.
				mContext[CONTEXT_NAME] = mAllianceTag.Length > 0 ? "&#91;" + mAllianceTag + "&#93;" + mName : mName;
			}
		}
		public int Level {
			get {
				return mLevel;
			}
			set {
				if(mLevel == value) {
					return;
				}
				mLevel = value;
				mContext[CONTEXT_LEVEL] = (int)value;
			}
		}
		public string AllianceId {
			get {
				return mAllianceId;
			}
			set {
				mAllianceId = value;
			}
		}
		public string AllianceTag {
			get {
				return mAllianceTag;
			}
			set {
				mAllianceTag = value;
				mContext[CONTEXT_NAME] = mAllianceTag.Length > 0 ? "&#91;" + mAllianceTag + "&#93;" + mName : mName;
			}
		}
		public float MaxHealth {
			get {
				return mFleetMaxHealth;
			}
			set {
				mFleetMaxHealth = value;
			}
		}
		public float HealthPerc {
			get {
				return mHealthPerc;
			}
			set {
				// This compares the raw value with the stored rounded one. A value that rounds to
				// the current percentage still passes and rewrites the context.
				if(mHealthPerc == value) {
					return;
				}
				// We round to 2 dec places. Trying to prevent jitter and to try and keep player healths from
				// being kind of weird (100%, 100%, 86%, 86%, 86%, 44%); In reality at a lobby level, you only 
				// see 2 dec points TOP. Then you hover over, for more details.
				value = Mathf.Ceil(value * 100f ) / 100f;
				// The stored value is rounded up. For example, 0.861 becomes 86.1, ceils to 87,
				// and is stored as 0.87.
				mHealthPerc = value;
				mContext[CONTEXT_HEALTH_PERCENT] = value;
			}
		}
		private int mIsBaseDef;
		private Context mContext;
		private CombatController mController;
		/// <summary>
		/// These placeholders are published by the constructor until real values arrive. Health 1
		/// means full.
		/// </summary>
		private string mName = "Vega";
		private int mLevel = -1;
		private int mUserId = -1;
		private int mParticipantIndex = -1;
		private float mFleetMaxHealth = -1;
		private float mHealthPerc = 1;
		private string mAllianceId = string.Empty;
		private string mAllianceTag = string.Empty;
		public CombatBattleParticipantInfo(CombatController controller, string contextStr, int userId, int participantIndex){
			mController = controller;
			mUserId = userId;
			mParticipantIndex = participantIndex;
			// Every key is seeded here, so bindings have values before any setter runs.
			mContext = Context.Root.Get(contextStr);
			mContext[CONTEXT_USER_ID] = userId;
			mContext[CONTEXT_PARTICIPANT_INDEX] = participantIndex;
			mContext[CONTEXT_NAME] = mName;
			mContext[CONTEXT_LEVEL] = mLevel;
			mContext[CONTEXT_HEALTH_PERCENT] = mHealthPerc;
			mContext[CONTEXT_BASE_DEF] = 0;
		}
		public void UpdateHealth() {
			// Skips while max health is unset (-1) or zero, which avoids dividing by it.
			// HealthPerc then keeps its last value.
			if(mFleetMaxHealth < float.Epsilon) {
				return;
			}
			float totalHealth = 0;
			List<CombatShipController> ships =  mController.Ships;
			int count = ships.Count;
			for (int i = 0; i < count; i++) {
				CombatShipController curShipController = ships[i];
				if(curShipController.ParticipantIndex == ParticipantIndex) {
					totalHealth += curShipController.NonNormalisedHealth;
				}
			}
			// We need to check if this is person's base, if it's the base - We also add in the modules health!
			if(mController.BaseOwner == mUserId) {
				// Modules count only toward the base owner's total. Mine-field nodes are left out.
				List<CombatModuleController> modules =  mController.Modules;
				count = modules.Count;
				for (int i = 0; i < count; i++) {
					CombatModuleController curModuleController = modules[i];
					// DAAATTTAAAA - We need to filter out mine modules this is the only way to tell them apart right now!
					if(!curModuleController.IsMineFieldNode) {
						totalHealth += curModuleController.NonNormalisedHealth;
					}
				}
			}
			// For example, 4500 remaining of 6000 max gives 0.75.
			HealthPerc = totalHealth / mFleetMaxHealth;
		}
	}
}
