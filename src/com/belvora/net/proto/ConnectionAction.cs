using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: action ids of the CONNECTION handler.</summary>
	[ProtoContract(Name = "ConnectionAction")]
	public enum ConnectionAction
	{
		[ProtoEnum(Name = "PING")]
		PING = 1,
	}
}
