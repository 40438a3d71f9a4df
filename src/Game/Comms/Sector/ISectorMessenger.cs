namespace Game.Comms.Sector
{
	/// <summary>Receives the sector (meta map) services' messages: the whole message, its tokens and the map.</summary>
	public interface ISectorMessenger
	{
		/// <summary>
		/// mapId is -1 when SectorGatewayConnection.Dispatch is called without one.
		/// </summary>
		void DispatchMeta(string fullMsg, string[] tokens, int mapId);
	}
}
