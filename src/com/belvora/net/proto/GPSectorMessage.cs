using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a text message to or from a sector (meta map) service.</summary>
	[ProtoContract(Name = "GPSectorMessage")]
	public sealed class GPSectorMessage
	{
		[ProtoMember(1, Name = "mapId", IsRequired = true)]
		public int mapId { get; set; }

		[ProtoMember(2, Name = "msg")]
		public string msg { get; set; }
	}
}
