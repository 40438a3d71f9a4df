using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: set the primary target of a unit.</summary>
	[ProtoContract(Name = "PrimaryTarget")]
	public sealed class PrimaryTarget
	{
		[ProtoMember(1, Name = "target", IsRequired = true)]
		public int target { get; set; }
	}
}
