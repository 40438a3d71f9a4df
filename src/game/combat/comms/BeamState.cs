/*
 * Describes one beam weapon in a frame: its owner and slot, its range, whether it is active, where
 * it fires from and what it targets. Owner, slot and range are required and written even at 0; the
 * rest are optional and read as 0 or false when absent. PlayerState holds these in its beamstates
 * list.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a beam weapon.</summary>
	[ProtoContract(Name = "BeamState")]
	public sealed class BeamState
	{
		/// <summary>
		/// id reads 0 when the server left it out, so a 0 alone does not prove an id was sent; use
		/// idSpecified.
		/// </summary>
		private uint? mId;
		[ProtoMember(1, Name = "id")]
		public uint id { get { return mId ?? 0; } set { mId = value; } }
		public bool idSpecified { get { return mId != null; } set { if (!value) { mId = null; } } }

		private string mBeamtype;
		[ProtoMember(2, Name = "beamtype")]
		public string beamtype { get { return mBeamtype; } set { mBeamtype = value; } }
		public bool beamtypeSpecified { get { return mBeamtype != null; } set { if (!value) { mBeamtype = null; } } }

		private bool? mActive;
		[ProtoMember(3, Name = "active")]
		public bool active { get { return mActive ?? false; } set { mActive = value; } }
		public bool activeSpecified { get { return mActive != null; } set { if (!value) { mActive = null; } } }

		/// <summary>
		/// ownerId, slotId and maxRange are required: protobuf-net writes each even when it is 0,
		/// so every beam it encodes carries all three.
		/// </summary>
		[ProtoMember(4, Name = "ownerId", IsRequired = true)]
		public uint ownerId { get; set; }

		[ProtoMember(5, Name = "slotId", IsRequired = true)]
		public uint slotId { get; set; }

		[ProtoMember(6, Name = "maxRange", IsRequired = true)]
		public float maxRange { get; set; }

		private bool? mMaxRangeTargetPos;
		[ProtoMember(7, Name = "maxRangeTargetPos")]
		public bool maxRangeTargetPos { get { return mMaxRangeTargetPos ?? false; } set { mMaxRangeTargetPos = value; } }
		public bool maxRangeTargetPosSpecified { get { return mMaxRangeTargetPos != null; } set { if (!value) { mMaxRangeTargetPos = null; } } }

		/// <summary>
		/// firePosX and firePosY are separate optional floats; one can be present without the
		/// other, and each falls back to 0f on its own.
		/// </summary>
		private float? mFirePosX;
		[ProtoMember(8, Name = "firePosX")]
		public float firePosX { get { return mFirePosX ?? 0f; } set { mFirePosX = value; } }
		public bool firePosXSpecified { get { return mFirePosX != null; } set { if (!value) { mFirePosX = null; } } }

		private float? mFirePosY;
		[ProtoMember(9, Name = "firePosY")]
		public float firePosY { get { return mFirePosY ?? 0f; } set { mFirePosY = value; } }
		public bool firePosYSpecified { get { return mFirePosY != null; } set { if (!value) { mFirePosY = null; } } }

		/// <summary>
		/// targetId, targetIsShip and targetShielded are each optional; targetIdSpecified false
		/// with targetId reading 0 means no target id was sent.
		/// </summary>
		private uint? mTargetId;
		[ProtoMember(10, Name = "targetId")]
		public uint targetId { get { return mTargetId ?? 0; } set { mTargetId = value; } }
		public bool targetIdSpecified { get { return mTargetId != null; } set { if (!value) { mTargetId = null; } } }

		private bool? mTargetIsShip;
		[ProtoMember(11, Name = "targetIsShip")]
		public bool targetIsShip { get { return mTargetIsShip ?? false; } set { mTargetIsShip = value; } }
		public bool targetIsShipSpecified { get { return mTargetIsShip != null; } set { if (!value) { mTargetIsShip = null; } } }

		private bool? mTargetShielded;
		[ProtoMember(12, Name = "targetShielded")]
		public bool targetShielded { get { return mTargetShielded ?? false; } set { mTargetShielded = value; } }
		public bool targetShieldedSpecified { get { return mTargetShielded != null; } set { if (!value) { mTargetShielded = null; } } }
	}
}
