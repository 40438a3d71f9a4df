using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a point on the battle field in server units.</summary>
	[ProtoContract(Name = "Coord")]
	public sealed class Coord
	{
		[ProtoMember(1, Name = "x", IsRequired = true)]
		public int x { get; set; }

		[ProtoMember(2, Name = "y", IsRequired = true)]
		public int y { get; set; }
	}
}
