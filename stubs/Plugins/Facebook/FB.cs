// Stand-in for the Facebook Unity SDK's FB: nobody signs in to Facebook in this build, so no feed dialog opens.
using System;

public static class FB
{
	public static bool IsLoggedIn
	{
		// Always false, unlike the SDK, where it turns true once a user has logged in.
		get { return false; }
	}

	public static string UserId
	{
		get { return string.Empty; }
	}

	// The SDK would open the share dialog for the signed-in user; without a user the post is dropped, as the SDK drops it.
	public static void Feed(string toId, string link, string linkName, string linkCaption, string linkDescription, string picture)
	{
		Console.WriteLine("FB.Feed not posted (no Facebook sign-in in this build): " + linkName + " " + link);
	}
}
