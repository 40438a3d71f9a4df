namespace Lib.Engine.Comms
{
	/// <summary>A change of state of a connection (connected, failed to connect, disconnected).</summary>
	public delegate void ConnectionEventHandler(IConnection sender);
}
