/*
 * Answers a framework API call with a correlation id, a success flag and optional result data.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a framework API response (JSON data).</summary>
	[ProtoContract(Name = "GPFrameworkApiResponse")]
	public sealed class GPFrameworkApiResponse
	{
		[ProtoMember(1, Name = "correlationId")]
		public string correlationId { get; set; }

		/// <summary>
		/// IsRequired makes protobuf-net write success even when false, so a failure still appears
		/// on the wire.
		/// </summary>
		[ProtoMember(2, Name = "success", IsRequired = true)]
		public bool success { get; set; }

		private string mData;
		[ProtoMember(3, Name = "data")]
		public string data { get { return mData; } set { mData = value; } }
		public bool dataSpecified { get { return mData != null; } set { if (!value) { mData = null; } } }
	}
}
