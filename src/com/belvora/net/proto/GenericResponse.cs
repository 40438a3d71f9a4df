/*
 * Reports the outcome of a gateway request as a required success flag, written even when false,
 * and an optional message.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: the GENERIC_RESPONSE payload.</summary>
	[ProtoContract(Name = "GenericResponse")]
	public sealed class GenericResponse
	{
		[ProtoMember(1, Name = "success", IsRequired = true)]
		public bool success { get; set; }

		[ProtoMember(2, Name = "message")]
		public string message { get; set; }
	}
}
