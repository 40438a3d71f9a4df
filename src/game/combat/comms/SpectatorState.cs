/*
 * A spectator's user id, connection flag and name as a protobuf-net message in which each field
 * may be absent.
 */
using ProtoBuf;

namespace game.combat.comms
{
	/// <summary>Combat protocol: a spectator joining or leaving a battle.</summary>
	[ProtoContract(Name = "SpectatorState")]
	public sealed class SpectatorState
	{
		/// <summary>
		/// Null means tag 1 is absent; userid then reads 0, so useridSpecified tells absent from a
		/// sent 0.
		/// </summary>
		private int? mUserid;
		[ProtoMember(1, Name = "userid")]
		public int userid { get { return mUserid ?? 0; } set { mUserid = value; } }
		/// <summary>
		/// Setting true does nothing; only false clears the field.
		/// </summary>
		public bool useridSpecified { get { return mUserid != null; } set { if (!value) { mUserid = null; } } }

		private bool? mConnected;
		[ProtoMember(2, Name = "connected")]
		public bool connected { get { return mConnected ?? false; } set { mConnected = value; } }
		public bool connectedSpecified { get { return mConnected != null; } set { if (!value) { mConnected = null; } } }

		private string mPlayername;
		[ProtoMember(3, Name = "playername")]
		public string playername { get { return mPlayername; } set { mPlayername = value; } }
		public bool playernameSpecified { get { return mPlayername != null; } set { if (!value) { mPlayername = null; } } }
	}
}
