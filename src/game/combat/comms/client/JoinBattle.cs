/*
 * Asks to join a battle by user id and battle id or UID, optionally as a spectator with a player
 * name; protobuf-net writes userId always, even when 0.
 */
using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: join a battle as a fighter or a spectator.</summary>
	[ProtoContract(Name = "JoinBattle")]
	public sealed class JoinBattle
	{
		[ProtoMember(1, Name = "userId", IsRequired = true)]
		public int userId { get; set; }

		/// <summary>
		/// Unlike battleUID this has no Specified flag; a null value is simply not written.
		/// </summary>
		[ProtoMember(2, Name = "battleId")]
		public string battleId { get; set; }

		private string mBattleUID;
		[ProtoMember(3, Name = "battleUID")]
		public string battleUID { get { return mBattleUID; } set { mBattleUID = value; } }
		public bool battleUIDSpecified { get { return mBattleUID != null; } set { if (!value) { mBattleUID = null; } } }

		/// <summary>
		/// An absent spectator flag reads false, the same as a fighter's join.
		/// </summary>
		private bool? mSpectator;
		[ProtoMember(4, Name = "spectator")]
		public bool spectator { get { return mSpectator ?? false; } set { mSpectator = value; } }
		public bool spectatorSpecified { get { return mSpectator != null; } set { if (!value) { mSpectator = null; } } }

		private string mPlayerName;
		[ProtoMember(5, Name = "playerName")]
		public string playerName { get { return mPlayerName; } set { mPlayerName = value; } }
		public bool playerNameSpecified { get { return mPlayerName != null; } set { if (!value) { mPlayerName = null; } } }
	}
}
