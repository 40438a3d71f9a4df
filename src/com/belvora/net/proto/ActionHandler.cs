/*
 * Names the four handler values for protobuf-net; Action.handler reads as PUBLIC when its field is
 * unset.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: which service handles an Action.</summary>
	[ProtoContract(Name = "ActionHandler")]
	public enum ActionHandler
	{
		[ProtoEnum(Name = "PUBLIC")]
		PUBLIC = 1,
		[ProtoEnum(Name = "CONNECTION")]
		CONNECTION = 2,
		[ProtoEnum(Name = "GP")]
		GP = 3,
		[ProtoEnum(Name = "ZLIB_COMPRESSED")]
		ZLIB_COMPRESSED = 4,
	}
}
