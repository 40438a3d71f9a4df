using System.IO;

namespace Lib.Engine.Comms
{
	/// <summary>Bytes received on a connection.</summary>
	public delegate void ConnectionDataEventHandler(IConnection sender, MemoryStream data);
}
