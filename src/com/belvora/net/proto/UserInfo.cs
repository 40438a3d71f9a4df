/*
 * Describes a sign-in: device and sign-in platforms, an auth type with its data string, client
 * address, tracking ids, client version and technology.
 */
using ProtoBuf;

namespace com.belvora.net.proto
{
	/// <summary>Gateway protocol: the AUTHENTICATE payload.</summary>
	[ProtoContract(Name = "UserInfo")]
	public sealed class UserInfo
	{
		/// <summary>
		/// Null means the field was absent; the public getter then reports NONE, and
		/// devicePlatformSpecified tells an absent platform apart from one sent as NONE.
		/// </summary>
		private SocialNetwork? mDevicePlatform;
		[ProtoMember(1, Name = "devicePlatform")]
		public SocialNetwork devicePlatform { get { return mDevicePlatform ?? SocialNetwork.NONE; } set { mDevicePlatform = value; } }
		/// <summary>
		/// protobuf-net consults this flag before writing devicePlatform; assigning false clears
		/// the value back to absent, and assigning true does nothing on its own because the flag
		/// only follows the stored value.
		/// </summary>
		public bool devicePlatformSpecified { get { return mDevicePlatform != null; } set { if (!value) { mDevicePlatform = null; } } }

		private SocialNetwork? mAuthPlatform;
		[ProtoMember(2, Name = "authPlatform")]
		public SocialNetwork authPlatform { get { return mAuthPlatform ?? SocialNetwork.NONE; } set { mAuthPlatform = value; } }
		public bool authPlatformSpecified { get { return mAuthPlatform != null; } set { if (!value) { mAuthPlatform = null; } } }

		[ProtoMember(3, Name = "authType")]
		public string authType { get; set; }

		[ProtoMember(4, Name = "authData")]
		public string authData { get; set; }

		[ProtoMember(5, Name = "clientIp")]
		public string clientIp { get; set; }

		[ProtoMember(6, Name = "trackingIds")]
		public string trackingIds { get; set; }

		/// <summary>
		/// An absent version reads as 0; check clientVersionSpecified to tell it from a version
		/// actually sent as 0.
		/// </summary>
		private int? mClientVersion;
		[ProtoMember(7, Name = "clientVersion")]
		public int clientVersion { get { return mClientVersion ?? 0; } set { mClientVersion = value; } }
		public bool clientVersionSpecified { get { return mClientVersion != null; } set { if (!value) { mClientVersion = null; } } }

		[ProtoMember(8, Name = "clientTechnology")]
		public string clientTechnology { get; set; }
	}
}
