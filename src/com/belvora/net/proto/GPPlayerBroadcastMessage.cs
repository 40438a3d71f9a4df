using System.Collections.Generic;
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: a broadcast text to all players of a map, with its translations.</summary>
	[ProtoContract(Name = "GPPlayerBroadcastMessage")]
	public sealed class GPPlayerBroadcastMessage
	{
		/// <summary>One translation of the broadcast text.</summary>
		[ProtoContract(Name = "LocalisedText")]
		public sealed class LocalisedText
		{
			[ProtoMember(1, Name = "lang")]
			public string lang { get; set; }

			[ProtoMember(2, Name = "text")]
			public string text { get; set; }
		}

		[ProtoMember(1, Name = "text")]
		public string text { get; set; }

		private readonly List<LocalisedText> mLocalisation = new List<LocalisedText>();
		[ProtoMember(2, Name = "localisation")]
		public List<LocalisedText> localisation { get { return mLocalisation; } }
	}
}
