using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a text command to a hydra task (chat, bproxy, alliance manager).</summary>
	[ProtoContract(Name = "GPHydraMessage")]
	public sealed class GPHydraMessage
	{
		[ProtoMember(1, Name = "taskType")]
		public string taskType { get; set; }

		[ProtoMember(2, Name = "msg")]
		public string msg { get; set; }
	}
}
