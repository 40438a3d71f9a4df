/*
 * Carries one framework API call: a correlation id (a field it shares with
 * GPFrameworkApiResponse), an endpoint, an ordered list of string parameters and an optional data
 * string.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a framework API request (JSON data).</summary>
	[ProtoContract(Name = "GPFrameworkApiMessage")]
	public sealed class GPFrameworkApiMessage
	{
		[ProtoMember(1, Name = "correlationId")]
		public string correlationId { get; set; }

		[ProtoMember(2, Name = "endpointId")]
		public string endpointId { get; set; }

		private readonly List<string> mParams = new List<string>();
		[ProtoMember(3, Name = "params")]
		public List<string> @params { get { return mParams; } }

		private string mData;
		[ProtoMember(4, Name = "data")]
		public string data { get { return mData; } set { mData = value; } }
		/// <summary>
		/// protobuf-net reads this flag before writing data, so a null string stays off the wire;
		/// assigning false clears data, while assigning true alone changes nothing.
		/// </summary>
		public bool dataSpecified { get { return mData != null; } set { if (!value) { mData = null; } } }
	}
}
