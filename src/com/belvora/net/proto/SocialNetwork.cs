using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: device and sign-in platforms, in the order AccountLinkingDialogController's platform table reads them (network - 1).</summary>
	[ProtoContract(Name = "SocialNetwork")]
	public enum SocialNetwork
	{
		[ProtoEnum(Name = "NONE")]
		NONE = 0,
		[ProtoEnum(Name = "FACEBOOK_GAMEPLAY")]
		FACEBOOK_GAMEPLAY = 1,
		[ProtoEnum(Name = "BELVORA")]
		BELVORA = 2,
		[ProtoEnum(Name = "WEB")]
		WEB = 3,
		[ProtoEnum(Name = "SOCIAL_NETWORK_UNKNOWN")]
		SOCIAL_NETWORK_UNKNOWN = 4,
		[ProtoEnum(Name = "MOCK")]
		MOCK = 5,
		[ProtoEnum(Name = "GOOGLE_PLAY_GAMES")]
		GOOGLE_PLAY_GAMES = 6,
		[ProtoEnum(Name = "GUEST")]
		GUEST = 7,
		[ProtoEnum(Name = "FACEBOOK")]
		FACEBOOK = 8,
		[ProtoEnum(Name = "GOOGLE_PLUS")]
		GOOGLE_PLUS = 9,
	}
}
