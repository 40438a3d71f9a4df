/*
 * Holds one ship's entity data, position and rotation for protobuf-net; the four floats are
 * required, so they are written even at 0.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a ship.</summary>
	[ProtoContract(Name = "ShipState")]
	public sealed class ShipState
	{
		/// <summary>
		/// A null entity leaves tag 1 out.
		/// </summary>
		[ProtoMember(1, Name = "entity")]
		public EntityState entity { get; set; }

		[ProtoMember(2, Name = "x", IsRequired = true)]
		public float x { get; set; }

		[ProtoMember(3, Name = "y", IsRequired = true)]
		public float y { get; set; }

		[ProtoMember(4, Name = "z", IsRequired = true)]
		public float z { get; set; }

		[ProtoMember(5, Name = "rotation", IsRequired = true)]
		public float rotation { get; set; }
	}
}
