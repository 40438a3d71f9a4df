/*
 * One earned star by id; unset, id reads 0 and idSpecified is false, so protobuf-net omits it.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a battle star earned.</summary>
	[ProtoContract(Name = "StarState")]
	public sealed class StarState
	{
		private uint? mId;
		[ProtoMember(1, Name = "id")]
		public uint id { get { return mId ?? 0; } set { mId = value; } }
		public bool idSpecified { get { return mId != null; } set { if (!value) { mId = null; } } }
	}
}
