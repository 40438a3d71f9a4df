using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: put a unit into a control group.</summary>
	[ProtoContract(Name = "GroupIndex")]
	public sealed class GroupIndex
	{
		[ProtoMember(1, Name = "index", IsRequired = true)]
		public uint index { get; set; }
	}
}
