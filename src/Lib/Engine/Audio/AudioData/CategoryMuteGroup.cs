namespace Lib.Engine.Audio.AudioData
{
	/// <summary>
	/// Which of the player's two mute switches (music, sound effects) silences a sound category.
	/// </summary>
	public enum CategoryMuteGroup
	{
		Sound,
		Music,
	}
}
