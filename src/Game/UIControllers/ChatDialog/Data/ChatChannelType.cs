namespace Game.UIControllers.ChatDialog.Data
{
	/// <summary>
	/// The chat channels, one tab each. The first four values index the ChatUIController's tabs
	/// (its tab names are these value names); None marks a channel id that could not be parsed.
	/// </summary>
	public enum ChatChannelType
	{
		Group,
		Sector,
		Planet,
		Alliance,
		None
	}
}
