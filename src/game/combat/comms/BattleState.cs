/*
 * Holds one frame of a battle: the required server time, optional flags and arena measurements,
 * per-frame lists of player and spectator states, and an optional ping answer. It is one of the
 * root contracts VCProto registers, and its member types (PlayerState, SpectatorState,
 * PingResponse, and through them fleets, projectiles and beams) make up the rest of the combat
 * tree. Optional scalars use a nullable backing field with a matching Specified flag, so an absent
 * field reads as 0 or false yet can still be told apart from one sent as zero.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: one frame of a battle as the combat server streams it.</summary>
	[ProtoContract(Name = "BattleState")]
	public sealed class BattleState
	{
		/// <summary>
		/// Required, so protobuf-net writes time even when it is 0.
		/// </summary>
		[ProtoMember(1, Name = "time", IsRequired = true)]
		public uint time { get; set; }

		/// <summary>
		/// When absent, isfullstate reads false; isfullstateSpecified shows whether the server sent
		/// the flag at all.
		/// </summary>
		private bool? mIsfullstate;
		[ProtoMember(2, Name = "isfullstate")]
		public bool isfullstate { get { return mIsfullstate ?? false; } set { mIsfullstate = value; } }
		public bool isfullstateSpecified { get { return mIsfullstate != null; } set { if (!value) { mIsfullstate = null; } } }

		private int? mMapId;
		[ProtoMember(3, Name = "mapId")]
		public int mapId { get { return mMapId ?? 0; } set { mMapId = value; } }
		public bool mapIdSpecified { get { return mMapId != null; } set { if (!value) { mMapId = null; } } }

		private string mBattleLog;
		[ProtoMember(4, Name = "battleLog")]
		public string battleLog { get { return mBattleLog; } set { mBattleLog = value; } }
		public bool battleLogSpecified { get { return mBattleLog != null; } set { if (!value) { mBattleLog = null; } } }

		private string mMetaVisual;
		[ProtoMember(5, Name = "metaVisual")]
		public string metaVisual { get { return mMetaVisual; } set { mMetaVisual = value; } }
		public bool metaVisualSpecified { get { return mMetaVisual != null; } set { if (!value) { mMetaVisual = null; } } }

		/// <summary>
		/// The float fields from here to shipsWeightedAverageY share one rule: an absent field
		/// reads as 0f, so a reader that must separate a real 0 from a missing value checks the
		/// Specified flag, not the value.
		/// </summary>
		private float? mBattleTime;
		[ProtoMember(6, Name = "battleTime")]
		public float battleTime { get { return mBattleTime ?? 0f; } set { mBattleTime = value; } }
		public bool battleTimeSpecified { get { return mBattleTime != null; } set { if (!value) { mBattleTime = null; } } }

		private float? mBattleRadius;
		[ProtoMember(7, Name = "battleRadius")]
		public float battleRadius { get { return mBattleRadius ?? 0f; } set { mBattleRadius = value; } }
		public bool battleRadiusSpecified { get { return mBattleRadius != null; } set { if (!value) { mBattleRadius = null; } } }

		private float? mEscapeRadius;
		[ProtoMember(8, Name = "escapeRadius")]
		public float escapeRadius { get { return mEscapeRadius ?? 0f; } set { mEscapeRadius = value; } }
		public bool escapeRadiusSpecified { get { return mEscapeRadius != null; } set { if (!value) { mEscapeRadius = null; } } }

		private float? mCountdownTime;
		[ProtoMember(9, Name = "countdownTime")]
		public float countdownTime { get { return mCountdownTime ?? 0f; } set { mCountdownTime = value; } }
		public bool countdownTimeSpecified { get { return mCountdownTime != null; } set { if (!value) { mCountdownTime = null; } } }

		private float? mShipLayerHeight;
		[ProtoMember(10, Name = "shipLayerHeight")]
		public float shipLayerHeight { get { return mShipLayerHeight ?? 0f; } set { mShipLayerHeight = value; } }
		public bool shipLayerHeightSpecified { get { return mShipLayerHeight != null; } set { if (!value) { mShipLayerHeight = null; } } }

		private float? mShipsWeightedAverageX;
		[ProtoMember(11, Name = "shipsWeightedAverageX")]
		public float shipsWeightedAverageX { get { return mShipsWeightedAverageX ?? 0f; } set { mShipsWeightedAverageX = value; } }
		public bool shipsWeightedAverageXSpecified { get { return mShipsWeightedAverageX != null; } set { if (!value) { mShipsWeightedAverageX = null; } } }

		private float? mShipsWeightedAverageY;
		[ProtoMember(12, Name = "shipsWeightedAverageY")]
		public float shipsWeightedAverageY { get { return mShipsWeightedAverageY ?? 0f; } set { mShipsWeightedAverageY = value; } }
		public bool shipsWeightedAverageYSpecified { get { return mShipsWeightedAverageY != null; } set { if (!value) { mShipsWeightedAverageY = null; } } }

		/// <summary>
		/// Read-only list created with the object; protobuf-net adds decoded entries to it, so
		/// decoding into an existing BattleState appends to the players already there instead of
		/// replacing them. An empty list writes nothing.
		/// </summary>
		private readonly List<PlayerState> mPlayerstates = new List<PlayerState>();
		[ProtoMember(13, Name = "playerstates")]
		public List<PlayerState> playerstates { get { return mPlayerstates; } }

		private readonly List<SpectatorState> mSpectatorstates = new List<SpectatorState>();
		[ProtoMember(14, Name = "spectatorstates")]
		public List<SpectatorState> spectatorstates { get { return mSpectatorstates; } }

		/// <summary>
		/// Plain reference with no Specified flag: it is null when the frame carries no ping
		/// answer, and a null is not written.
		/// </summary>
		[ProtoMember(15, Name = "pingResponse")]
		public PingResponse pingResponse { get; set; }
	}
}
