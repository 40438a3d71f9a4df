using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: an order to one unit; exactly one of the order fields is set.</summary>
	[ProtoContract(Name = "UnitCommand")]
	public sealed class UnitCommand
	{
		[ProtoMember(1, Name = "unit", IsRequired = true)]
		public int unit { get; set; }

		[ProtoMember(2, Name = "move")]
		public Move move { get; set; }

		[ProtoMember(3, Name = "attack")]
		public Attack attack { get; set; }

		[ProtoMember(4, Name = "primaryTarget")]
		public PrimaryTarget primaryTarget { get; set; }

		[ProtoMember(5, Name = "cancelAction")]
		public CancelAction cancelAction { get; set; }

		[ProtoMember(6, Name = "groupIndex")]
		public GroupIndex groupIndex { get; set; }
	}
}
