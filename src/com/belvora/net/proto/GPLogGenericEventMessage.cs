using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: an analytics event (JSON data).</summary>
	[ProtoContract(Name = "GPLogGenericEventMessage")]
	public sealed class GPLogGenericEventMessage
	{
		[ProtoMember(1, Name = "tag")]
		public string tag { get; set; }

		[ProtoMember(2, Name = "data")]
		public string data { get; set; }
	}
}
