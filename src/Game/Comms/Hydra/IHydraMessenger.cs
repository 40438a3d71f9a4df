namespace Game.Comms.Hydra
{
	/// <summary>Receives the hydra service's messages, one method per task.</summary>
	public interface IHydraMessenger
	{
		void DispatchChat(string command);
		void DispatchBProxy(string msg);
		void DispatchAlliance(string command);
	}
}
