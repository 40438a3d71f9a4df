using Lib.Core;

namespace Game.Descriptor.Framework
{
	// The "friends" part of the framework's friends answer (FrameworkFriendsFullDescr). The game reads
	// the friends list itself from the answer's JSON (RootView.OnFriendListRequestComplete), so no field
	// of it is read through this descriptor.
	public class FrameworkFriendsDescr : TaldevexObject
	{
	}
}
