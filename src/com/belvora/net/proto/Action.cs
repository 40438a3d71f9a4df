/*
 * Declares the gateway envelope for protobuf-net: a required action id and an optional handler,
 * payload and timestamp. Each optional field has a nullable backing field, so an unset value stays
 * distinct from a default.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: the length-prefixed envelope of every message.</summary>
	[ProtoContract(Name = "Action")]
	public sealed class Action
	{
		/// <summary>
		/// When unset, handler reads as PUBLIC. Setting handlerSpecified to false clears it, and
		/// setting it to true does nothing.
		/// </summary>
		private ActionHandler? mHandler;
		[ProtoMember(1, Name = "handler")]
		public ActionHandler handler { get { return mHandler ?? ActionHandler.PUBLIC; } set { mHandler = value; } }
		public bool handlerSpecified { get { return mHandler != null; } set { if (!value) { mHandler = null; } } }

		[ProtoMember(2, Name = "actionId", IsRequired = true)]
		public int actionId { get; set; }

		private byte[] mPayload;
		[ProtoMember(3, Name = "payload")]
		public byte[] payload { get { return mPayload; } set { mPayload = value; } }
		public bool payloadSpecified { get { return mPayload != null; } set { if (!value) { mPayload = null; } } }

		private long? mTimestamp;
		[ProtoMember(4, Name = "timestamp")]
		public long timestamp { get { return mTimestamp ?? 0; } set { mTimestamp = value; } }
		public bool timestampSpecified { get { return mTimestamp != null; } set { if (!value) { mTimestamp = null; } } }
	}
}
