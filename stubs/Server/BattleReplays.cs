// Stand-in for the game's servers: the storage bucket of battle replays (AWS_ROOT_URL/<bucket>/<name>) on the HTTP endpoint.
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using game.combat.comms;
using ProtoBuf;

namespace Stubs.Server
{
	/// <summary>
	/// Answers GET /aws/battlereplays/&lt;name&gt; (the bucket that ClientSettings.txt names) with a replay file made from a
	/// replay of data/battles.txt, in the format BattleReplayStream reads: a 24-byte header (version 1, length in ms,
	/// frames, one key frame, key frame interval, compression 1), the key frame table, then one block (its size, then
	/// the zlib-compressed, length-prefixed BattleStates): the battle's full state, then a state every 100 ms with the
	/// replay's orders applied when their time comes. A name the file does not hold is answered 404.
	/// The signed query (AWSAccessKeyId, Expires, Signature) is not checked.
	/// </summary>
	internal sealed class BattleReplays
	{
		public const string PATH = "/aws/battlereplays/";

		private readonly StandInServer mServer;

		public BattleReplays(StandInServer server)
		{
			mServer = server;
		}

		// The client asks over https by default: a connection that opens with a TLS handshake gets TLS with the
		// server's certificate, any other is plain HTTP.
		public static Stream Open(TcpClient client, X509Certificate2 certificate)
		{
			byte[] first = new byte[1];
			if (client.Client.Receive(first, 0, 1, SocketFlags.Peek) == 1 && first[0] == 0x16)
			{
				SslStream tls = new SslStream(client.GetStream(), false);
				SslServerAuthenticationOptions options = new SslServerAuthenticationOptions();
				options.ServerCertificate = certificate;
				options.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
				tls.AuthenticateAsServer(options);
				return tls;
			}
			return client.GetStream();
		}

		/// <summary>Answers a request for the replay bucket and returns true; false for any other path.</summary>
		public bool Answer(string requestLine, Stream stream)
		{
			string[] request = requestLine == null ? new string[0] : requestLine.Split(' ');
			if (request.Length < 2 || request[0] != "GET" || !request[1].StartsWith(PATH, StringComparison.Ordinal))
			{
				return false;
			}
			mServer.OnMessageReceived("replays", requestLine);
			string name = Uri.UnescapeDataString(request[1].Substring(PATH.Length).Split('?')[0]);
			Battles.Replay replay = mServer.Battles.FindReplay(name);
			byte[] body = replay != null ? Make(replay) : Encoding.ASCII.GetBytes("NoSuchKey");
			StringBuilder head = new StringBuilder();
			head.Append("HTTP/1.1 ").Append(replay != null ? "200 OK" : "404 Not Found").Append("\r\n");
			head.Append("Content-Type: ").Append(replay != null ? "application/octet-stream" : "text/plain").Append("\r\n");
			head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
			head.Append("Connection: close\r\n\r\n");
			byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
			stream.Write(headBytes, 0, headBytes.Length);
			stream.Write(body, 0, body.Length);
			stream.Flush();
			return true;
		}

		private byte[] Make(Battles.Replay replay)
		{
			Battle battle = mServer.Battles.Make(replay.BattleId, int.Parse(mServer.Options.PlayerId), null);
			MemoryStream states = new MemoryStream();
			Write(states, battle.FullState());
			uint frames = 1;
			int next = 0;
			for (uint time = 0; time < replay.LengthMs; time += (uint)battle.StateMilliseconds)
			{
				while (next < replay.Orders.Count && replay.Orders[next].Key <= time)
				{
					battle.Apply(replay.Orders[next].Value);
					next++;
				}
				Write(states, battle.NextState());
				frames++;
			}

			MemoryStream compressed = new MemoryStream();
			using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
			{
				states.WriteTo(zlib);
			}

			MemoryStream file = new MemoryStream();
			using (BinaryWriter writer = new BinaryWriter(file))
			{
				writer.Write(1u);
				writer.Write(replay.LengthMs);
				writer.Write(frames);
				writer.Write(1u);
				writer.Write(replay.LengthMs);
				writer.Write((byte)1);
				writer.Write(new byte[3]);
				// the one key frame: time 0, frame 0
				writer.Write(0u);
				writer.Write(0u);
				writer.Write((uint)compressed.Length);
				compressed.WriteTo(file);
			}
			return file.ToArray();
		}

		private void Write(Stream stream, BattleState state)
		{
			mServer.Model.SerializeWithLengthPrefix(stream, state, typeof(BattleState), PrefixStyle.Base128, 0);
		}
	}
}
