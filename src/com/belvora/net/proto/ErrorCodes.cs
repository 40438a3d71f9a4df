using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: error codes carried by ErrorResponse.</summary>
	[ProtoContract(Name = "ErrorCodes")]
	public enum ErrorCodes
	{
		[ProtoEnum(Name = "MAP_CHANNEL_JOIN")]
		MAP_CHANNEL_JOIN = 1,
		[ProtoEnum(Name = "NOT_CONNECTED_TO_MAP")]
		NOT_CONNECTED_TO_MAP = 2,
	}
}
