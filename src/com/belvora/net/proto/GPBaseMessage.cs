using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a text command to the base service.</summary>
	[ProtoContract(Name = "GPBaseMessage")]
	public sealed class GPBaseMessage
	{
		[ProtoMember(1, Name = "msg")]
		public string msg { get; set; }
	}
}
