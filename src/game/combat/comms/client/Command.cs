using System.Collections.Generic;
using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: the orders a player gives in one step.</summary>
	[ProtoContract(Name = "Command")]
	public sealed class Command
	{
		private readonly List<UnitCommand> mUnitCommands = new List<UnitCommand>();
		[ProtoMember(1, Name = "unitCommands")]
		public List<UnitCommand> unitCommands { get { return mUnitCommands; } }
	}
}
