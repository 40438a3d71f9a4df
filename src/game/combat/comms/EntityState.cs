/*
 * Holds the state that ModuleState wraps through its entity field: a required server index, a type
 * id, health and shield figures, three timers and the list of components. Every optional figure is
 * a nullable backing field with a Specified flag, so on a freshly decoded object an omitted figure
 * reads as 0 or false and can still be told apart from one sent as zero.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: the state shared by ships and modules.</summary>
	[ProtoContract(Name = "EntityState")]
	public sealed class EntityState
	{
		/// <summary>
		/// Required, so serverInd 0 is still written; it is the only member here that protobuf-net
		/// writes unconditionally, because null strings, absent optional values and empty lists are
		/// left out.
		/// </summary>
		[ProtoMember(1, Name = "serverInd", IsRequired = true)]
		public uint serverInd { get; set; }

		[ProtoMember(2, Name = "typeId")]
		public string typeId { get; set; }

		/// <summary>
		/// health and shieldHealth read 0f when absent, so a reader that treats 0 as empty health
		/// should first test healthSpecified or shieldHealthSpecified.
		/// </summary>
		private float? mHealth;
		[ProtoMember(3, Name = "health")]
		public float health { get { return mHealth ?? 0f; } set { mHealth = value; } }
		public bool healthSpecified { get { return mHealth != null; } set { if (!value) { mHealth = null; } } }

		private float? mShieldHealth;
		[ProtoMember(4, Name = "shieldHealth")]
		public float shieldHealth { get { return mShieldHealth ?? 0f; } set { mShieldHealth = value; } }
		public bool shieldHealthSpecified { get { return mShieldHealth != null; } set { if (!value) { mShieldHealth = null; } } }

		private bool? mShieldOverloaded;
		[ProtoMember(5, Name = "shieldOverloaded")]
		public bool shieldOverloaded { get { return mShieldOverloaded ?? false; } set { mShieldOverloaded = value; } }
		public bool shieldOverloadedSpecified { get { return mShieldOverloaded != null; } set { if (!value) { mShieldOverloaded = null; } } }

		/// <summary>
		/// The three time fields below follow the same pattern; an absent one reads 0f, the same as
		/// a timer sent as 0.
		/// </summary>
		private float? mStasisTime;
		[ProtoMember(6, Name = "stasisTime")]
		public float stasisTime { get { return mStasisTime ?? 0f; } set { mStasisTime = value; } }
		public bool stasisTimeSpecified { get { return mStasisTime != null; } set { if (!value) { mStasisTime = null; } } }

		private float? mWeaponsOffTime;
		[ProtoMember(7, Name = "weaponsOffTime")]
		public float weaponsOffTime { get { return mWeaponsOffTime ?? 0f; } set { mWeaponsOffTime = value; } }
		public bool weaponsOffTimeSpecified { get { return mWeaponsOffTime != null; } set { if (!value) { mWeaponsOffTime = null; } } }

		private float? mShieldOffTime;
		[ProtoMember(8, Name = "shieldOffTime")]
		public float shieldOffTime { get { return mShieldOffTime ?? 0f; } set { mShieldOffTime = value; } }
		public bool shieldOffTimeSpecified { get { return mShieldOffTime != null; } set { if (!value) { mShieldOffTime = null; } } }

		/// <summary>
		/// Components of this entity in wire order; decoding appends to this list, which is never
		/// null.
		/// </summary>
		private readonly List<ComponentState> mComponents = new List<ComponentState>();
		[ProtoMember(9, Name = "components")]
		public List<ComponentState> components { get { return mComponents; } }
	}
}
