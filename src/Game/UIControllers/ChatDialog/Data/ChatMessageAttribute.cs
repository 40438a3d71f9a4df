using System;

namespace Game.UIControllers.ChatDialog.Data
{
	/// <summary>
	/// Flags sent with a player's chat line (the part before ':' in its second field).
	/// </summary>
	[Flags]
	public enum ChatMessageAttribute
	{
		None = 0,
		Private = 1,
		Announcement = 2
	}
}
