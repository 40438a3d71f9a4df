// Stand-in for Unity's Social API (UnityEngine, UnityEngine.SocialPlatforms): no social platform is signed in; user lookups answer with no users.
using System;

namespace UnityEngine.SocialPlatforms
{
	public enum UserState
	{
		Online = 0,
		OnlineAndAway = 1,
		OnlineAndBusy = 2,
		Offline = 3,
		Playing = 4
	}

	public interface IUserProfile
	{
		string userName { get; }
		string id { get; }
		UserState state { get; }
		Texture2D image { get; }
	}

	/// <summary>
	/// Unity's ILocalUser also has authenticated, friends and Authenticate; this one lacks them, so
	/// code that calls them does not build here.
	/// </summary>
	public interface ILocalUser : IUserProfile
	{
		bool underage { get; }
	}

	internal sealed class LocalUser : ILocalUser
	{
		public string userName { get { return Environment.UserName; } }
		public string id { get { return "0"; } }
		public UserState state { get { return UserState.Offline; } }
		public Texture2D image { get { return null; } }
		public bool underage { get { return false; } }
	}
}

namespace UnityEngine
{
	using UnityEngine.SocialPlatforms;

	public static class Social
	{
		private static ILocalUser sLocalUser = new LocalUser();

		public static ILocalUser localUser
		{
			get { return sLocalUser; }
		}

		public static void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
		{
			if (callback != null)
			{
				callback(new IUserProfile[0]);
			}
		}
	}
}
