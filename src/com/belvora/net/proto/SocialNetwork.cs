using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: device and sign-in platforms.</summary>
	[ProtoContract(Name = "SocialNetwork")]
	public enum SocialNetwork
	{
		[ProtoEnum(Name = "NONE")]
		NONE = 1,
		[ProtoEnum(Name = "FACEBOOK")]
		FACEBOOK = 2,
		[ProtoEnum(Name = "FACEBOOK_GAMEPLAY")]
		FACEBOOK_GAMEPLAY = 3,
		[ProtoEnum(Name = "BELVORA")]
		BELVORA = 4,
		[ProtoEnum(Name = "GOOGLE_PLUS")]
		GOOGLE_PLUS = 5,
		[ProtoEnum(Name = "GOOGLE_PLAY_GAMES")]
		GOOGLE_PLAY_GAMES = 6,
		[ProtoEnum(Name = "GUEST")]
		GUEST = 7,
		[ProtoEnum(Name = "WEB")]
		WEB = 8,
		[ProtoEnum(Name = "MOCK")]
		MOCK = 9,
		[ProtoEnum(Name = "SOCIAL_NETWORK_UNKNOWN")]
		SOCIAL_NETWORK_UNKNOWN = 10,
	}
}
