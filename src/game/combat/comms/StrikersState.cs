/*
 * A strike craft group's id, type, owner index and slot index as a protobuf-net message.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a group of strike craft.</summary>
	[ProtoContract(Name = "StrikersState")]
	public sealed class StrikersState
	{
		[ProtoMember(1, Name = "id", IsRequired = true)]
		public uint id { get; set; }

		/// <summary>
		/// Only the type may be absent: null leaves tag 2 out, while the required ids are always
		/// written, even at 0.
		/// </summary>
		private string mStrikerstype;
		[ProtoMember(2, Name = "strikerstype")]
		public string strikerstype { get { return mStrikerstype; } set { mStrikerstype = value; } }
		public bool strikerstypeSpecified { get { return mStrikerstype != null; } set { if (!value) { mStrikerstype = null; } } }

		[ProtoMember(3, Name = "ownerInd", IsRequired = true)]
		public uint ownerInd { get; set; }

		[ProtoMember(4, Name = "slotInd", IsRequired = true)]
		public uint slotInd { get; set; }
	}
}
