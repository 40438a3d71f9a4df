// Stand-in for the game's servers: the HTTP answers (the maintenance JSON that the client fetches before it logs in, avatars, support).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Stubs.Server
{
	/// <summary>
	/// A minimal HTTP endpoint on 127.0.0.1: the maintenance JSON (data/maintenance.json: the gateway's address, host
	/// name and port, the minimum client version, whether the game is in maintenance), the avatars under
	/// AWS_ROOT_URL's avatar bucket, and the answer table's "http" lines (customer support).
	/// </summary>
	internal sealed class MaintenanceEndpoint
	{
		private const string AVATARS_PATH = "/aws/avatars/";

		private readonly StandInServer mServer;
		private readonly LoopbackListener mListener;

		public MaintenanceEndpoint(StandInServer server)
		{
			mServer = server;
			mListener = new LoopbackListener("StandInServer.Maintenance", Accept);
		}

		public int Port { get { return mListener.Port; } }

		public void Start(int port)
		{
			mListener.Start(port);
		}

		public void Stop()
		{
			mListener.Stop();
			mListener.Join();
		}

		// The maintenance JSON: the data file as it is now (it can be edited while the server runs), with the gateway's
		// host name and port put in.
		public string MaintenanceJson()
		{
			return File.ReadAllText(mServer.Options.MaintenanceFile).Replace("{host}", mServer.Options.GatewayHostName).Replace("{gatewayPort}", mServer.GatewayPort.ToString());
		}

		private void Accept(TcpClient client)
		{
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

		// Reads the request and answers it by its path (the query, e.g. "?timestamp=", does not change the answer): the
		// maintenance JSON, an avatar (the placeholder image, base64 as the avatar bucket holds it), or the answer table's
		// line for "METHOD /path" (service "http"); other paths are not found.
		private void Answer(TcpClient client)
		{
			Stream stream = BattleReplays.Open(client, mServer.Certificate);
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string requestLine = reader.ReadLine() ?? string.Empty;
			int length = 0;
			string line;
			while ((line = reader.ReadLine()) != null && line.Length > 0)
			{
				if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
				{
					length = int.Parse(line.Substring("Content-Length:".Length).Trim());
				}
			}
			char[] data = new char[length];
			for (int read = 0; read < length; )
			{
				read += reader.Read(data, read, length - read);
			}
			mServer.OnMessageReceived("http", requestLine + (length > 0 ? " " + new string(data) : string.Empty));
			if (mServer.Replays.Answer(requestLine, stream))
			{
				return;
			}

			string[] request = requestLine.Split(' ');
			string method = request[0] == "HEAD" ? "GET" : request[0];
			string path = request.Length > 1 ? request[1].Split('?')[0] : "/";
			string status = "200 OK";
			string body;
			List<string> answers;
			if (method == "GET" && path == "/maintenance.json")
			{
				body = MaintenanceJson();
			}
			else if (method == "GET" && path.StartsWith(AVATARS_PATH))
			{
				body = Convert.ToBase64String(File.ReadAllBytes(mServer.Options.AvatarFile));
			}
			else if ((answers = mServer.Answers.Answer("http", method + " " + path, mServer.Options.PlayerId)).Count > 0)
			{
				body = answers[0];
			}
			else
			{
				status = "404 Not Found";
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
			if (!requestLine.StartsWith("HEAD "))
			{
				stream.Write(content, 0, content.Length);
			}
			stream.Flush();
		}
	}
}
