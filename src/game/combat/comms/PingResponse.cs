using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: the answer to a latency ping; a BattleState carrying it has no other data.</summary>
	[ProtoContract(Name = "PingResponse")]
	public sealed class PingResponse
	{
		private uint? mTime;
		[ProtoMember(1, Name = "time")]
		public uint time { get { return mTime ?? 0; } set { mTime = value; } }
		public bool timeSpecified { get { return mTime != null; } set { if (!value) { mTime = null; } } }
	}
}
