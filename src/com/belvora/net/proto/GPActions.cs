/*
 * Lists the ten GP handler action ids for protobuf-net. Ids 1 to 8 pair each request (odd id) with
 * its response (the next even id), and ids 9 and 10, a map logon broadcast and a generic event log
 * message, stand alone.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: action ids of the GP (game platform) handler.</summary>
	[ProtoContract(Name = "GPActions")]
	public enum GPActions
	{
		[ProtoEnum(Name = "GP_BASE_REQUEST")]
		GP_BASE_REQUEST = 1,
		[ProtoEnum(Name = "GP_BASE_RESPONSE")]
		GP_BASE_RESPONSE = 2,
		[ProtoEnum(Name = "GP_SECTOR_REQUEST")]
		GP_SECTOR_REQUEST = 3,
		[ProtoEnum(Name = "GP_SECTOR_RESPONSE")]
		GP_SECTOR_RESPONSE = 4,
		[ProtoEnum(Name = "GP_HYDRA_REQUEST")]
		GP_HYDRA_REQUEST = 5,
		[ProtoEnum(Name = "GP_HYDRA_RESPONSE")]
		GP_HYDRA_RESPONSE = 6,
		[ProtoEnum(Name = "GP_FRAMEWORK_REQUEST")]
		GP_FRAMEWORK_REQUEST = 7,
		[ProtoEnum(Name = "GP_FRAMEWORK_RESPONSE")]
		GP_FRAMEWORK_RESPONSE = 8,
		[ProtoEnum(Name = "GP_MAP_LOGON_BROADCAST")]
		GP_MAP_LOGON_BROADCAST = 9,
		[ProtoEnum(Name = "GP_LOG_GENERIC_EVENT_MESSAGE")]
		GP_LOG_GENERIC_EVENT_MESSAGE = 10,
	}
}
