// Stand-in for the Unity player: builds in code the scene objects that the game's start looks up, starts the
// stand-in servers on 127.0.0.1, then runs frames until it is stopped (Ctrl+C), as the player would.
using System;
using System.Diagnostics;
using System.Threading;
using Stubs.Server;
using UnityEngine;

namespace Stubs.Player
{
	public static class Program
	{
		public const float FRAME_TIME = 1f / 30f;

		public static int Main(string[] args)
		{
			StandInServerOptions options = new StandInServerOptions();
			options.GatewayPort = 8443;
			options.MaintenancePort = 8080;
			options.CombatPort = 8444;
			using (StandInServer server = new StandInServer(options).Start())
			{
				Console.WriteLine("Player: stand-in servers on 127.0.0.1, gateway " + server.GatewayPort + ", maintenance " + server.MaintenanceUrl + ", combat " + server.CombatPort);
				// what the client sends the servers, beside the game's own log
				server.MessageReceived += delegate(string service, string message)
				{
					Console.WriteLine("Server received: " + service + ": " + (message.Length > 120 ? message.Substring(0, 120) + "..." : message));
				};
				Scene.Build();
				bool stop = false;
				Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
				{
					e.Cancel = true;
					stop = true;
				};
				Stopwatch clock = Stopwatch.StartNew();
				double last = 0;
				while (!stop && !FrameLoop.QuitRequested)
				{
					double now = clock.Elapsed.TotalSeconds;
					FrameLoop.RunFrame((float)(now - last));
					last = now;
					int wait = (int)((last + FRAME_TIME - clock.Elapsed.TotalSeconds) * 1000);
					if (wait > 0)
					{
						Thread.Sleep(wait);
					}
				}
				FrameLoop.SendApplicationQuit();
				Console.WriteLine("Player: stopped after " + Time.frameCount + " frames");
			}
			return 0;
		}
	}
}
