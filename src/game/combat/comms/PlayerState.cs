/*
 * Describes one battle participant in a frame: a required user id, optional profile and alliance
 * fields and an outcome code, then what it owns: an optional fleet and base, and lists of stars,
 * projectiles, strikers and beams. BattleState.playerstates holds one of these per participant.
 * Nested objects stay null and lists stay empty when the server omits them, while optional scalars
 * fall back to 0 through their nullable backing fields.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: one participant of a battle and everything it owns.</summary>
	[ProtoContract(Name = "PlayerState")]
	public sealed class PlayerState
	{
		/// <summary>
		/// Required and signed, so userid 0 is still written.
		/// </summary>
		[ProtoMember(1, Name = "userid", IsRequired = true)]
		public int userid { get; set; }

		/// <summary>
		/// playerName stays null when absent; playerNameSpecified is simply a null test on it.
		/// </summary>
		private string mPlayerName;
		[ProtoMember(2, Name = "playerName")]
		public string playerName { get { return mPlayerName; } set { mPlayerName = value; } }
		public bool playerNameSpecified { get { return mPlayerName != null; } set { if (!value) { mPlayerName = null; } } }

		private int? mBaseLevel;
		[ProtoMember(3, Name = "baseLevel")]
		public int baseLevel { get { return mBaseLevel ?? 0; } set { mBaseLevel = value; } }
		public bool baseLevelSpecified { get { return mBaseLevel != null; } set { if (!value) { mBaseLevel = null; } } }

		private int? mFleetLevel;
		[ProtoMember(4, Name = "fleetLevel")]
		public int fleetLevel { get { return mFleetLevel ?? 0; } set { mFleetLevel = value; } }
		public bool fleetLevelSpecified { get { return mFleetLevel != null; } set { if (!value) { mFleetLevel = null; } } }

		private float? mMaxHealth;
		[ProtoMember(5, Name = "maxHealth")]
		public float maxHealth { get { return mMaxHealth ?? 0f; } set { mMaxHealth = value; } }
		public bool maxHealthSpecified { get { return mMaxHealth != null; } set { if (!value) { mMaxHealth = null; } } }

		private string mAllianceId;
		[ProtoMember(6, Name = "allianceId")]
		public string allianceId { get { return mAllianceId; } set { mAllianceId = value; } }
		public bool allianceIdSpecified { get { return mAllianceId != null; } set { if (!value) { mAllianceId = null; } } }

		private string mAllianceTag;
		[ProtoMember(7, Name = "allianceTag")]
		public string allianceTag { get { return mAllianceTag; } set { mAllianceTag = value; } }
		public bool allianceTagSpecified { get { return mAllianceTag != null; } set { if (!value) { mAllianceTag = null; } } }

		/// <summary>
		/// battleOutcome reads 0 when absent, the same as an outcome sent as 0; test
		/// battleOutcomeSpecified before acting on it.
		/// </summary>
		private int? mBattleOutcome;
		[ProtoMember(8, Name = "battleOutcome")]
		public int battleOutcome { get { return mBattleOutcome ?? 0; } set { mBattleOutcome = value; } }
		public bool battleOutcomeSpecified { get { return mBattleOutcome != null; } set { if (!value) { mBattleOutcome = null; } } }

		/// <summary>
		/// fleetstate and basestate have no Specified flags: each is null when it was not sent and
		/// is not written while null.
		/// </summary>
		[ProtoMember(9, Name = "fleetstate")]
		public FleetState fleetstate { get; set; }

		[ProtoMember(10, Name = "basestate")]
		public BaseState basestate { get; set; }

		/// <summary>
		/// The four lists below are created empty with the object and never replaced, so they are
		/// never null; decoding appends each repeated entry in wire order.
		/// </summary>
		private readonly List<StarState> mStarstates = new List<StarState>();
		[ProtoMember(11, Name = "starstates")]
		public List<StarState> starstates { get { return mStarstates; } }

		private readonly List<ProjectileState> mProjectilestates = new List<ProjectileState>();
		[ProtoMember(12, Name = "projectilestates")]
		public List<ProjectileState> projectilestates { get { return mProjectilestates; } }

		private readonly List<StrikersState> mStrikersstates = new List<StrikersState>();
		[ProtoMember(13, Name = "strikersstates")]
		public List<StrikersState> strikersstates { get { return mStrikersstates; } }

		private readonly List<BeamState> mBeamstates = new List<BeamState>();
		[ProtoMember(14, Name = "beamstates")]
		public List<BeamState> beamstates { get { return mBeamstates; } }
	}
}
