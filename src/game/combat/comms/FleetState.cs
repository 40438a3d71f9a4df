/*
 * Wraps the ShipState list for a PlayerState's fleetstate; an empty fleet encodes to no fields and
 * decodes to an empty, non-null list.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: the ships of a participant.</summary>
	[ProtoContract(Name = "FleetState")]
	public sealed class FleetState
	{
		private readonly List<ShipState> mShipstates = new List<ShipState>();
		[ProtoMember(1, Name = "shipstates")]
		public List<ShipState> shipstates { get { return mShipstates; } }
	}
}
