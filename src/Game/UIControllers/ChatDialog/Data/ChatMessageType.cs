namespace Game.UIControllers.ChatDialog.Data
{
	/// <summary>
	/// The kinds of chat lines. A player's line ("say" from the chat server) arrives as
	/// "id:name[:tag]@attributes:timestamp@body", which ChatMessageInfo parses for PlayerLine;
	/// Chat names the same kind as seen by the controller that receives it.
	/// </summary>
	public enum ChatMessageType
	{
		PlayerLine,
		Chat = PlayerLine,
		SystemInfo,
		SystemError,
		SystemPlayerLine
	}
}
