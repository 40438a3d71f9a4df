using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a text message from the base service.</summary>
	[ProtoContract(Name = "GPBaseResponse")]
	public sealed class GPBaseResponse
	{
		[ProtoMember(1, Name = "msg")]
		public string msg { get; set; }
	}
}
