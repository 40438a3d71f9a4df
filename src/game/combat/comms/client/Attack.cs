using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: attack a target unit.</summary>
	[ProtoContract(Name = "Attack")]
	public sealed class Attack
	{
		[ProtoMember(1, Name = "target", IsRequired = true)]
		public int target { get; set; }
	}
}
