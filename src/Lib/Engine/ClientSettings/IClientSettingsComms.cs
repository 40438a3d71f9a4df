namespace Lib.Engine.ClientSettings
{
	/// <summary>Saves a client setting on the server.</summary>
	public interface IClientSettingsComms
	{
		/// <summary>
		/// Sends one key and value pair, and nothing comes back to the caller.
		/// </summary>
		void ChangeClientSetting(string key, string value);
	}
}
