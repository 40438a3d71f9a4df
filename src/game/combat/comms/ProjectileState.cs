/*
 * Describes one projectile: an id, type, explosion phase and flight progress, required start and
 * target points on three axes, optional travel time and chain data, a required area size and
 * impact flags. The required floats are written even at 0, so every projectile protobuf-net
 * encodes carries a complete start and target. The optional fields read as 0 or false when absent
 * and keep their Specified flags for telling the two apart.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a projectile in flight or exploding.</summary>
	[ProtoContract(Name = "ProjectileState")]
	public sealed class ProjectileState
	{
		/// <summary>
		/// Values start at 1 and there is no zero member, so the state getter falls back to None
		/// when the field was absent; None here is a declared member, not the C# default of 0.
		/// </summary>
		[ProtoContract(Name = "ExplosionState")]
		public enum ExplosionState
		{
			[ProtoEnum(Name = "None")]
			None = 1,
			[ProtoEnum(Name = "IMPACT")]
			IMPACT = 2,
			[ProtoEnum(Name = "Hit")]
			Hit = 3,
			[ProtoEnum(Name = "Miss")]
			Miss = 4,
		}

		private uint? mId;
		[ProtoMember(1, Name = "id")]
		public uint id { get { return mId ?? 0; } set { mId = value; } }
		public bool idSpecified { get { return mId != null; } set { if (!value) { mId = null; } } }

		private string mProjectiletype;
		[ProtoMember(2, Name = "projectiletype")]
		public string projectiletype { get { return mProjectiletype; } set { mProjectiletype = value; } }
		public bool projectiletypeSpecified { get { return mProjectiletype != null; } set { if (!value) { mProjectiletype = null; } } }

		/// <summary>
		/// state is nullable so absence can be told from an explicit None: stateSpecified is false
		/// only when nothing was sent or the value was cleared.
		/// </summary>
		private ExplosionState? mState;
		[ProtoMember(3, Name = "state")]
		public ExplosionState state { get { return mState ?? ExplosionState.None; } set { mState = value; } }
		public bool stateSpecified { get { return mState != null; } set { if (!value) { mState = null; } } }

		/// <summary>
		/// progress and the six coordinates below are required; protobuf-net writes each even when
		/// it is 0f.
		/// </summary>
		[ProtoMember(4, Name = "progress", IsRequired = true)]
		public float progress { get; set; }

		[ProtoMember(5, Name = "startX", IsRequired = true)]
		public float startX { get; set; }

		[ProtoMember(6, Name = "startY", IsRequired = true)]
		public float startY { get; set; }

		[ProtoMember(7, Name = "startZ", IsRequired = true)]
		public float startZ { get; set; }

		[ProtoMember(8, Name = "targetX", IsRequired = true)]
		public float targetX { get; set; }

		[ProtoMember(9, Name = "targetY", IsRequired = true)]
		public float targetY { get; set; }

		[ProtoMember(10, Name = "targetZ", IsRequired = true)]
		public float targetZ { get; set; }

		private float? mTimeToTarget;
		[ProtoMember(11, Name = "timeToTarget")]
		public float timeToTarget { get { return mTimeToTarget ?? 0f; } set { mTimeToTarget = value; } }
		public bool timeToTargetSpecified { get { return mTimeToTarget != null; } set { if (!value) { mTimeToTarget = null; } } }

		/// <summary>
		/// chain reads 0 when absent and parentProjectileId does likewise, so chainSpecified and
		/// parentProjectileIdSpecified show whether either was sent at all.
		/// </summary>
		private int? mChain;
		[ProtoMember(12, Name = "chain")]
		public int chain { get { return mChain ?? 0; } set { mChain = value; } }
		public bool chainSpecified { get { return mChain != null; } set { if (!value) { mChain = null; } } }

		private uint? mParentProjectileId;
		[ProtoMember(13, Name = "parentProjectileId")]
		public uint parentProjectileId { get { return mParentProjectileId ?? 0; } set { mParentProjectileId = value; } }
		public bool parentProjectileIdSpecified { get { return mParentProjectileId != null; } set { if (!value) { mParentProjectileId = null; } } }

		/// <summary>
		/// Required like the coordinates, so modaoesize is written even at 0f.
		/// </summary>
		[ProtoMember(14, Name = "modaoesize", IsRequired = true)]
		public float modaoesize { get; set; }

		/// <summary>
		/// The four flags below each read false when absent; their Specified flags separate that
		/// from a false actually sent.
		/// </summary>
		private bool? mRicochet;
		[ProtoMember(15, Name = "ricochet")]
		public bool ricochet { get { return mRicochet ?? false; } set { mRicochet = value; } }
		public bool ricochetSpecified { get { return mRicochet != null; } set { if (!value) { mRicochet = null; } } }

		private bool? mShipVsShip;
		[ProtoMember(16, Name = "shipVsShip")]
		public bool shipVsShip { get { return mShipVsShip ?? false; } set { mShipVsShip = value; } }
		public bool shipVsShipSpecified { get { return mShipVsShip != null; } set { if (!value) { mShipVsShip = null; } } }

		private bool? mTargetIsShip;
		[ProtoMember(17, Name = "targetIsShip")]
		public bool targetIsShip { get { return mTargetIsShip ?? false; } set { mTargetIsShip = value; } }
		public bool targetIsShipSpecified { get { return mTargetIsShip != null; } set { if (!value) { mTargetIsShip = null; } } }

		private bool? mTargetShielded;
		[ProtoMember(18, Name = "targetShielded")]
		public bool targetShielded { get { return mTargetShielded ?? false; } set { mTargetShielded = value; } }
		public bool targetShieldedSpecified { get { return mTargetShielded != null; } set { if (!value) { mTargetShielded = null; } } }
	}
}
