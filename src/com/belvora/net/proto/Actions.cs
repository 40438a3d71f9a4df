/*
 * Lists the six action ids of the PUBLIC handler, numbered 1 to 6, each tagged with its protobuf
 * name; Action.actionId holds them as a plain int.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: action ids of the PUBLIC handler.</summary>
	[ProtoContract(Name = "Actions")]
	public enum Actions
	{
		[ProtoEnum(Name = "AUTHENTICATE")]
		AUTHENTICATE = 1,
		[ProtoEnum(Name = "AUTHENTICATE_RESPONSE")]
		AUTHENTICATE_RESPONSE = 2,
		[ProtoEnum(Name = "PING")]
		PING = 3,
		[ProtoEnum(Name = "PONG")]
		PONG = 4,
		[ProtoEnum(Name = "ERROR")]
		ERROR = 5,
		[ProtoEnum(Name = "GENERIC_RESPONSE")]
		GENERIC_RESPONSE = 6,
	}
}
