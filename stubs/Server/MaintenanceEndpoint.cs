// Stand-in for the game's servers: the maintenance JSON that the client fetches over HTTP before it logs in.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Stubs.Server
{
	/// <summary>
	/// A minimal HTTP endpoint on 127.0.0.1 that answers every GET with the maintenance JSON: the gateway's
	/// address, host name and port, the minimum client version (the client's own) and no maintenance.
	/// </summary>
	internal sealed class MaintenanceEndpoint
	{
		private readonly StandInServer mServer;
		private TcpListener mListener;
		private Thread mThread;
		private volatile bool mRunning;

		public MaintenanceEndpoint(StandInServer server)
		{
			mServer = server;
		}

		public int Port { get; private set; }

		public void Start(int port)
		{
			mListener = new TcpListener(IPAddress.Loopback, port);
			mListener.Start();
			Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
			mRunning = true;
			mThread = new Thread(AcceptLoop);
			mThread.IsBackground = true;
			mThread.Name = "StandInServer.Maintenance";
			mThread.Start();
		}

		public void Stop()
		{
			mRunning = false;
			mListener.Stop();
			if (mThread != null)
			{
				mThread.Join(2000);
			}
		}

		public string MaintenanceJson()
		{
			StandInServerOptions options = mServer.Options;
			StringWriter text = new StringWriter();
			using (JsonTextWriter json = new JsonTextWriter(text))
			{
				json.WriteStartObject();
				json.WritePropertyName("gatewaySSL");
				json.WriteValue("127.0.0.1");
				json.WritePropertyName("gatewaySSLHost");
				json.WriteValue(options.GatewayHostName);
				json.WritePropertyName("gatewaySSLPorts");
				json.WriteValue(mServer.GatewayPort.ToString());
				json.WritePropertyName("minVersion");
				json.WriteValue(global::Game.Config.BUILD_MARK);
				json.WritePropertyName("maintenance");
				json.WriteValue(false);
				json.WritePropertyName("clientIp");
				json.WriteValue("127.0.0.1");
				json.WriteEndObject();
			}
			return text.ToString();
		}

		private void AcceptLoop()
		{
			while (mRunning)
			{
				TcpClient client;
				try
				{
					client = mListener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					break;
				}
				catch (ObjectDisposedException)
				{
					break;
				}

				try
				{
					Answer(client);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("StandInServer: maintenance request failed: " + ex.Message);
				}
				finally
				{
					client.Close();
				}
			}
		}

		// Reads the request head and answers it; the path and query (e.g. "?timestamp=") do not change the answer.
		private void Answer(TcpClient client)
		{
			Stream stream = BattleReplays.Open(client, mServer.Certificate);
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string requestLine = reader.ReadLine();
			string line;
			while ((line = reader.ReadLine()) != null && line.Length > 0)
			{
				// headers are not needed
			}
			if (mServer.Replays.Answer(requestLine, stream))
			{
				return;
			}

			string status;
			string body;
			if (requestLine != null && (requestLine.StartsWith("GET ") || requestLine.StartsWith("HEAD ")))
			{
				status = "200 OK";
				body = MaintenanceJson();
				mServer.OnMessageReceived("maintenance", requestLine);
			}
			else
			{
				status = "405 Method Not Allowed";
				body = string.Empty;
			}

			byte[] content = Encoding.UTF8.GetBytes(body);
			StringBuilder head = new StringBuilder();
			head.Append("HTTP/1.1 ").Append(status).Append("\r\n");
			head.Append("Content-Type: application/json; charset=utf-8\r\n");
			head.Append("Content-Length: ").Append(content.Length).Append("\r\n");
			head.Append("Connection: close\r\n\r\n");
			byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
			stream.Write(headBytes, 0, headBytes.Length);
			if (requestLine == null || !requestLine.StartsWith("HEAD "))
			{
				stream.Write(content, 0, content.Length);
			}
			stream.Flush();
		}
	}
}
