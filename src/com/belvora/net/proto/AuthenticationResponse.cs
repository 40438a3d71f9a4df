/*
 * Declares the authentication reply for protobuf-net: a required authenticated flag, an optional
 * player id, and optional isNew and code fields whose Specified properties show whether they were
 * set.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: the AUTHENTICATE_RESPONSE payload; code is "CODE|json".</summary>
	[ProtoContract(Name = "AuthenticationResponse")]
	public sealed class AuthenticationResponse
	{
		[ProtoMember(1, Name = "authenticated", IsRequired = true)]
		public bool authenticated { get; set; }

		[ProtoMember(2, Name = "playerid")]
		public string playerid { get; set; }

		/// <summary>
		/// When unset, isNew reads as false, the same as an explicit false; only isNewSpecified
		/// tells the two apart.
		/// </summary>
		private bool? mIsNew;
		[ProtoMember(3, Name = "isNew")]
		public bool isNew { get { return mIsNew ?? false; } set { mIsNew = value; } }
		public bool isNewSpecified { get { return mIsNew != null; } set { if (!value) { mIsNew = null; } } }

		private string mCode;
		[ProtoMember(4, Name = "code")]
		public string code { get { return mCode; } set { mCode = value; } }
		public bool codeSpecified { get { return mCode != null; } set { if (!value) { mCode = null; } } }
	}
}
