using ProtoBuf;

namespace game.combat.comms.client
{
	/// <summary>Combat protocol: cancel the current order of a unit.</summary>
	[ProtoContract(Name = "CancelAction")]
	public sealed class CancelAction
	{
	}
}
