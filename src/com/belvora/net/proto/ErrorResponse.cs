/*
 * Declares the error payload for protobuf-net as an optional code and a text message.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: the ERROR payload.</summary>
	[ProtoContract(Name = "ErrorResponse")]
	public sealed class ErrorResponse
	{
		/// <summary>
		/// When unset, errorCode reads as MAP_CHANNEL_JOIN; only errorCodeSpecified shows whether a
		/// code was sent.
		/// </summary>
		private ErrorCodes? mErrorCode;
		[ProtoMember(1, Name = "errorCode")]
		public ErrorCodes errorCode { get { return mErrorCode ?? ErrorCodes.MAP_CHANNEL_JOIN; } set { mErrorCode = value; } }
		public bool errorCodeSpecified { get { return mErrorCode != null; } set { if (!value) { mErrorCode = null; } } }

		[ProtoMember(2, Name = "errorMessage")]
		public string errorMessage { get; set; }
	}
}
