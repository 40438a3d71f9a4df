// Stand-in for the game's servers: the settings a test or the Player gives the stand-in server.
using System;
using System.IO;

namespace Stubs.Server
{
	/// <summary>How the stand-in server is set up. Ports 0 mean "any free port"; the bound ports are on the server.</summary>
	public sealed class StandInServerOptions
	{
		/// <summary>Host name the gateway certificate is made for (the client checks it against Config.GATEWAY_SERVER_HOSTNAME_SSL).</summary>
		public string GatewayHostName = "localhost";

		public int GatewayPort = 0;
		public int MaintenancePort = 0;
		public int CombatPort = 0;

		/// <summary>The player id the gateway gives the client when it authenticates (not the settings' USER_ID 1001, which
		/// the game takes for "no player yet").</summary>
		public string PlayerId = "2002";

		/// <summary>Refuse every login with this code (e.g. "INVALID_LOGIN"); null lets everyone in with "LOGIN_SUCCESS".</summary>
		public string RefuseLoginCode = null;

		/// <summary>The answers of the text services (see data/services.txt for the format).</summary>
		public string ServicesFile = Path.Combine(AppContext.BaseDirectory, "data", "services.txt");

		/// <summary>The table's delayed answers ("+S ...") go out S times this many seconds after the message: 1 as the game
		/// runs; smaller for a test that passes the game's time faster than real time. Read as each message is answered, and by
		/// the combat listener's battles, whose clock runs as much faster.</summary>
		public double AnswerDelayScale = 1;

		/// <summary>The maintenance JSON, read at every request ({host} and {gatewayPort} are put in).</summary>
		public string MaintenanceFile = Path.Combine(AppContext.BaseDirectory, "data", "maintenance.json");

		/// <summary>The image every avatar is (a blank placeholder).</summary>
		public string AvatarFile = Path.Combine(AppContext.BaseDirectory, "data", "avatar.png");

		/// <summary>The battles the combat listener knows and the replays made from them (see data/battles.txt).</summary>
		public string BattlesFile = Path.Combine(AppContext.BaseDirectory, "data", "battles.txt");
	}
}
