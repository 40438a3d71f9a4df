namespace Game.Controllers
{
	/// <summary>How the client is connected to a meta map: watching its fleets, its fleets in full, or spectating everything.</summary>
	public enum MetaConnectionType
	{
		Fleet,
		FleetExtended,
		Spectator
	}
}
