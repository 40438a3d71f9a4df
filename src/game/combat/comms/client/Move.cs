/*
 * Orders a move to pos, a turn to direction in radians, or both, with an optional strafe flag, for
 * protobuf-net.
 */
using ProtoBuf;
using game.combat.comms;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: move to a position and/or turn to a direction (radians).</summary>
	[ProtoContract(Name = "Move")]
	public sealed class Move
	{
		/// <summary>
		/// Null pos sends no position.
		/// </summary>
		[ProtoMember(1, Name = "pos")]
		public Coord pos { get; set; }

		/// <summary>
		/// direction reads 0 when unsent; check directionSpecified before treating 0 as a turn.
		/// </summary>
		private float? mDirection;
		[ProtoMember(2, Name = "direction")]
		public float direction { get { return mDirection ?? 0f; } set { mDirection = value; } }
		public bool directionSpecified { get { return mDirection != null; } set { if (!value) { mDirection = null; } } }

		private bool? mStrafe;
		[ProtoMember(3, Name = "strafe")]
		public bool strafe { get { return mStrafe ?? false; } set { mStrafe = value; } }
		public bool strafeSpecified { get { return mStrafe != null; } set { if (!value) { mStrafe = null; } } }
	}
}
