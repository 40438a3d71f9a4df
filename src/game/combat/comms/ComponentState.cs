/*
 * Describes one component of an entity: a required index, component and slot ids, an optional
 * facing and an optional firing phase. EntityState holds these in its components list.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a weapon or other component of a ship or module.</summary>
	[ProtoContract(Name = "ComponentState")]
	public sealed class ComponentState
	{
		/// <summary>
		/// Values start at 1 and there is no zero member, so the fire getter falls back to IDLE
		/// when the field was absent.
		/// </summary>
		[ProtoContract(Name = "FireStatus")]
		public enum FireStatus
		{
			[ProtoEnum(Name = "IDLE")]
			IDLE = 1,
			[ProtoEnum(Name = "PRE")]
			PRE = 2,
			[ProtoEnum(Name = "PERFORM")]
			PERFORM = 3,
			[ProtoEnum(Name = "POST")]
			POST = 4,
			[ProtoEnum(Name = "AFTER")]
			AFTER = 5,
		}

		/// <summary>
		/// Required, so index 0 is still written.
		/// </summary>
		[ProtoMember(1, Name = "index", IsRequired = true)]
		public uint index { get; set; }

		[ProtoMember(2, Name = "componentid")]
		public string componentid { get; set; }

		[ProtoMember(3, Name = "slotid")]
		public string slotid { get; set; }

		private float? mDirection;
		[ProtoMember(4, Name = "direction")]
		public float direction { get { return mDirection ?? 0f; } set { mDirection = value; } }
		public bool directionSpecified { get { return mDirection != null; } set { if (!value) { mDirection = null; } } }

		private FireStatus? mFire;
		[ProtoMember(5, Name = "fire")]
		public FireStatus fire { get { return mFire ?? FireStatus.IDLE; } set { mFire = value; } }
		public bool fireSpecified { get { return mFire != null; } set { if (!value) { mFire = null; } } }
	}
}
