namespace Lib.Engine.Audio
{
	/// <summary>
	/// Answers the audio engine's question whether the owner of a sound has a property (e.g. "faction" = "x"),
	/// which picks among a sound bank's variants.
	/// </summary>
	public interface IAudioPropertyProvider
	{
		bool HasAudioProperty(string key, string value);
	}
}
