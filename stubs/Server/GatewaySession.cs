// Stand-in for the game's servers: one client's TLS connection to the gateway and the services behind it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using com.belvora.net.proto;
using ProtoBuf;

namespace Stubs.Server
{
	/// <summary>
	/// Reads the client's length-prefixed Actions and answers them: PING with PONG, AUTHENTICATE with an
	/// AuthenticationResponse (its code from the answer table), base/sector/hydra text commands and framework
	/// requests from the answer table. Every answer carries the server time.
	/// </summary>
	internal sealed class GatewaySession
	{
		private static readonly Regex DELAY = new Regex(@"^\+(\d+)(?::(\S+))? ");

		private readonly StandInServer mServer;
		private readonly TcpClient mClient;
		private readonly object mWriteLock = new object();
		private SslStream mStream;
		private Thread mThread;
		private volatile bool mClosed;
		private bool mAuthenticated;
		// the named delayed answers that have not gone out, by name ("+S:name ..."), withdrawn by an answer "-name"; those an
		// answer "!name" sends at once
		private readonly Dictionary<string, CancellationTokenSource> mNamedAnswers = new Dictionary<string, CancellationTokenSource>();
		private readonly HashSet<CancellationTokenSource> mHastened = new HashSet<CancellationTokenSource>();

		public GatewaySession(StandInServer server, TcpClient client)
		{
			mServer = server;
			mClient = client;
		}

		public void Start()
		{
			mThread = new Thread(Run);
			mThread.IsBackground = true;
			mThread.Name = "StandInServer.Session";
			mThread.Start();
		}

		public void Close()
		{
			if (mClosed)
			{
				return;
			}
			mClosed = true;
			try
			{
				if (mStream != null)
				{
					mStream.Dispose();
				}
			}
			catch (Exception)
			{
				// closing a broken stream
			}
			mClient.Close();
			mServer.OnSessionClosed(this);
		}

		private void Run()
		{
			try
			{
				// the answers to a message go out at once (not held back until the client acknowledges the first), so that the
				// client reads them together, as it reads a server's answers
				mClient.NoDelay = true;
				mStream = new SslStream(mClient.GetStream(), false);
				SslServerAuthenticationOptions tls = new SslServerAuthenticationOptions();
				tls.ServerCertificate = mServer.Certificate;
				tls.ClientCertificateRequired = false;
#pragma warning disable SYSLIB0039 // the game's client asks for TLS 1.0
				tls.EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
#pragma warning restore SYSLIB0039
				mStream.AuthenticateAsServer(tls);

				while (!mClosed)
				{
					com.belvora.net.proto.Action action = (com.belvora.net.proto.Action)mServer.Model.DeserializeWithLengthPrefix(
						mStream, null, typeof(com.belvora.net.proto.Action), PrefixStyle.Base128, 0);
					if (action == null)
					{
						break;
					}
					Handle(action);
				}
			}
			catch (Exception ex)
			{
				if (!mClosed)
				{
					Console.Error.WriteLine("StandInServer: session ended: " + ex.Message);
				}
			}
			finally
			{
				Close();
			}
		}

		private void Handle(com.belvora.net.proto.Action action)
		{
			if (action.handler == ActionHandler.PUBLIC)
			{
				switch ((Actions)action.actionId)
				{
					case Actions.PING:
						mServer.OnMessageReceived("gateway", "PING");
						Send(ActionHandler.PUBLIC, (int)Actions.PONG, null, false);
						break;
					case Actions.AUTHENTICATE:
						Authenticate(Decode<UserInfo>(action.payload));
						break;
					default:
						mServer.OnMessageReceived("gateway", "unhandled public action " + action.actionId);
						break;
				}
			}
			else if (action.handler == ActionHandler.CONNECTION)
			{
				if (action.actionId == (int)ConnectionAction.PING)
				{
					mServer.OnMessageReceived("gateway", "PING");
					Send(ActionHandler.PUBLIC, (int)Actions.PONG, null, false);
				}
			}
			else if (action.handler == ActionHandler.GP)
			{
				if (mAuthenticated)
				{
					HandleGP((GPActions)action.actionId, action.payload);
				}
				else
				{
					mServer.OnMessageReceived("gateway", "GP action " + action.actionId + " dropped: not authenticated");
				}
			}
		}

		private void Authenticate(UserInfo user)
		{
			StandInServerOptions options = mServer.Options;
			mServer.OnMessageReceived("gateway", "AUTHENTICATE " + user.authPlatform + " " + user.authType + " v" + user.clientVersion + " " + user.clientTechnology + (string.IsNullOrEmpty(user.trackingIds) ? string.Empty : " " + user.trackingIds));

			AuthenticationResponse response = new AuthenticationResponse();
			if (options.RefuseLoginCode != null)
			{
				response.authenticated = false;
				response.code = options.RefuseLoginCode;
			}
			else
			{
				response.authenticated = true;
				response.playerid = options.PlayerId;
				response.isNew = false;
				// the login code for the kind of login (a guest token gets its own) from the answer table
				List<string> code = mServer.Answers.Answer("gateway", user.authType ?? string.Empty, options.PlayerId);
				response.code = code.Count > 0 ? code[0] : "LOGIN_SUCCESS";
			}
			mAuthenticated = response.authenticated;
			Send(ActionHandler.PUBLIC, (int)Actions.AUTHENTICATE_RESPONSE, Encode(response), false);
		}

		private void HandleGP(GPActions gpAction, byte[] payload)
		{
			switch (gpAction)
			{
				case GPActions.GP_BASE_REQUEST:
				{
					string msg = Decode<GPBaseMessage>(payload).msg ?? string.Empty;
					mServer.OnMessageReceived("base", msg);
					Reply("base", 0, mServer.Answers.Answer("base", msg, mServer.Options.PlayerId));
					break;
				}
				case GPActions.GP_SECTOR_REQUEST:
				{
					GPSectorMessage request = Decode<GPSectorMessage>(payload);
					string msg = request.msg ?? string.Empty;
					mServer.OnMessageReceived("sector", request.mapId + " " + msg);
					Reply("sector", request.mapId, mServer.Answers.Answer("sector", msg, mServer.Options.PlayerId));
					break;
				}
				case GPActions.GP_HYDRA_REQUEST:
				{
					GPHydraMessage request = Decode<GPHydraMessage>(payload);
					string msg = request.msg ?? string.Empty;
					mServer.OnMessageReceived("hydra", request.taskType + " " + msg);
					Reply("hydra", 0, mServer.Answers.Answer("hydra", msg, mServer.Options.PlayerId));
					break;
				}
				case GPActions.GP_FRAMEWORK_REQUEST:
				{
					GPFrameworkApiMessage request = Decode<GPFrameworkApiMessage>(payload);
					mServer.OnMessageReceived("framework", request.correlationId + " " + request.endpointId + " [" + string.Join(",", request.@params) + "] " + (request.dataSpecified ? request.data : string.Empty));
					GPFrameworkApiResponse response = new GPFrameworkApiResponse();
					response.correlationId = request.correlationId;
					response.success = true;
					// the framework's answer to the endpoint, its parameters and its data from the answer table; an empty JSON object
					// otherwise. Answers "@base ..." go out on that service (the language change's event "v -1 lang <code>").
					List<string> answers = mServer.Answers.Answer("framework", request.endpointId + " " + string.Join(" ", request.@params) + " " + (request.dataSpecified ? request.data : string.Empty), mServer.Options.PlayerId);
					List<string> events = answers.FindAll(delegate(string a) { return a.StartsWith("@"); });
					answers.RemoveAll(delegate(string a) { return a.StartsWith("@"); });
					response.data = answers.Count > 0 ? answers[0] : "{}";
					Send(ActionHandler.GP, (int)GPActions.GP_FRAMEWORK_RESPONSE, Encode(response), false);
					Reply("framework", 0, events);
					break;
				}
				case GPActions.GP_LOG_GENERIC_EVENT_MESSAGE:
				{
					GPLogGenericEventMessage message = Decode<GPLogGenericEventMessage>(payload);
					mServer.OnMessageReceived("analytics", message.tag + " " + message.data);
					break;
				}
				default:
					mServer.OnMessageReceived("gateway", "unhandled GP action " + (int)gpAction);
					break;
			}
		}

		// Sends the answers on the service that asked, or on the one an answer names ("@hydra ..."; "@sector:<map> ..." to that
		// map, not the one asked about, which {map} is). Answers "+S ..." go out S seconds later (times the options'
		// AnswerDelayScale), in their order; "+S:name ..." unless an answer "-name" withdraws them first, and "!name" (once this
		// message's own are waiting) sends them at once. An answer ">message" that goes out so (late, or to another service or
		// map) is the table's answers to that message when it goes out.
		private void Reply(string service, int mapId, List<string> answers)
		{
			Dictionary<string, List<string>> later = new Dictionary<string, List<string>>();
			foreach (string answer in answers)
			{
				if (answer.StartsWith("-"))
				{
					Withdraw(answer.Substring(1), false);
					continue;
				}
				if (answer.StartsWith("!"))
				{
					continue;
				}
				Match delay = DELAY.Match(answer);
				if (delay.Success)
				{
					if (!later.ContainsKey(delay.Value))
					{
						later[delay.Value] = new List<string>();
					}
					later[delay.Value].Add(answer.Substring(delay.Length));
					continue;
				}
				string msg = answer.Replace("{map}", mapId.ToString());
				string to = service;
				int map = mapId;
				if (msg.StartsWith("@"))
				{
					int space = msg.IndexOf(' ');
					to = msg.Substring(1, space - 1);
					msg = msg.Substring(space + 1);
					if (to.StartsWith("sector:"))
					{
						map = int.Parse(to.Substring(7));
						to = "sector";
					}
				}
				if (msg.StartsWith(">"))
				{
					Reply(to, map, mServer.Answers.Answer(to, msg.Substring(1), mServer.Options.PlayerId));
				}
				else if (to == "base")
				{
					SendBase(msg);
				}
				else if (to == "sector")
				{
					GPSectorMessage response = new GPSectorMessage();
					response.mapId = map;
					response.msg = msg;
					Send(ActionHandler.GP, (int)GPActions.GP_SECTOR_RESPONSE, Encode(response), false);
				}
				else
				{
					SendHydra(msg);
				}
			}
			foreach (KeyValuePair<string, List<string>> batch in later)
			{
				List<string> batchAnswers = batch.Value;
				Match delay = DELAY.Match(batch.Key);
				CancellationTokenSource named = null;
				if (delay.Groups[2].Success)
				{
					lock (mNamedAnswers)
					{
						if (!mNamedAnswers.TryGetValue(delay.Groups[2].Value, out named))
						{
							named = mNamedAnswers[delay.Groups[2].Value] = new CancellationTokenSource();
						}
					}
				}
				Task.Delay(TimeSpan.FromSeconds(int.Parse(delay.Groups[1].Value) * mServer.Options.AnswerDelayScale), named == null ? CancellationToken.None : named.Token).ContinueWith(delegate(Task wait)
				{
					bool hastened;
					lock (mNamedAnswers)
					{
						hastened = named != null && mHastened.Contains(named);
					}
					if (!wait.IsCanceled || hastened)
					{
						Reply(service, mapId, batchAnswers);
					}
				});
			}
			foreach (string answer in answers)
			{
				if (answer.StartsWith("!"))
				{
					Withdraw(answer.Substring(1), true);
				}
			}
		}

		// Ends the wait of the named delayed answers that have not gone out: withdrawn, or (hastened) sent at once.
		private void Withdraw(string name, bool hastened)
		{
			lock (mNamedAnswers)
			{
				CancellationTokenSource named;
				if (mNamedAnswers.Remove(name, out named))
				{
					if (hastened)
					{
						mHastened.Add(named);
					}
					named.Cancel();
				}
			}
		}

		public void SendBase(string msg)
		{
			GPBaseResponse response = new GPBaseResponse();
			response.msg = msg;
			Send(ActionHandler.GP, (int)GPActions.GP_BASE_RESPONSE, Encode(response), false);
		}

		public void SendHydra(string msg)
		{
			GPHydraResponse response = new GPHydraResponse();
			response.msg = msg;
			Send(ActionHandler.GP, (int)GPActions.GP_HYDRA_RESPONSE, Encode(response), false);
		}

		public void Send(ActionHandler handler, int actionId, byte[] payload, bool compress)
		{
			com.belvora.net.proto.Action action = new com.belvora.net.proto.Action();
			action.actionId = actionId;
			action.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			if (compress)
			{
				action.handler = ActionHandler.ZLIB_COMPRESSED;
				action.payload = Compress(payload ?? new byte[0]);
			}
			else
			{
				action.handler = handler;
				action.payload = payload;
			}

			using (MemoryStream ms = new MemoryStream())
			{
				mServer.Model.SerializeWithLengthPrefix(ms, action, typeof(com.belvora.net.proto.Action), PrefixStyle.Base128, 0);
				lock (mWriteLock)
				{
					if (mClosed || mStream == null)
					{
						return;
					}
					try
					{
						ms.WriteTo(mStream);
						mStream.Flush();
					}
					catch (Exception ex)
					{
						Console.Error.WriteLine("StandInServer: send failed: " + ex.Message);
					}
				}
			}
		}

		// Compression flag byte 1, then the zlib stream.
		private static byte[] Compress(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				ms.WriteByte(1);
				using (ZLibStream zlib = new ZLibStream(ms, CompressionLevel.Optimal, true))
				{
					zlib.Write(data, 0, data.Length);
				}
				return ms.ToArray();
			}
		}

		private byte[] Encode<T>(T message) where T : class
		{
			using (MemoryStream ms = new MemoryStream())
			{
				mServer.Model.Serialize(ms, message);
				return ms.ToArray();
			}
		}

		private T Decode<T>(byte[] payload) where T : class
		{
			using (MemoryStream ms = new MemoryStream(payload ?? new byte[0]))
			{
				return (T)mServer.Model.Deserialize(ms, null, typeof(T));
			}
		}
	}
}
