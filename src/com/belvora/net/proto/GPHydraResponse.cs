using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a text message from hydra.</summary>
	[ProtoContract(Name = "GPHydraResponse")]
	public sealed class GPHydraResponse
	{
		[ProtoMember(1, Name = "msg")]
		public string msg { get; set; }
	}
}
