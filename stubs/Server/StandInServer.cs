// Stand-in for the game's servers: starts the TLS gateway, the maintenance HTTP endpoint and the combat listener on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.belvora.net.proto;

namespace Stubs.Server
{
	/// <summary>
	/// The stand-in for the game's servers, in-process: a TLS gateway speaking the game's length-prefixed
	/// Action protocol (with the base, sector, hydra and framework services behind it) and the maintenance
	/// JSON over HTTP. Listens on 127.0.0.1 only.
	///
	///     var server = new StandInServer(new StandInServerOptions()); server.Start();
	///     ... server.GatewayPort, server.MaintenanceUrl ...
	///     server.Stop();
	/// </summary>
	public sealed class StandInServer : IDisposable
	{
		private readonly StandInServerOptions mOptions;
		private readonly ServiceAnswers mAnswers;
		private readonly VCProto mModel = new VCProto();
		private readonly List<GatewaySession> mSessions = new List<GatewaySession>();
		private readonly List<string> mReceived = new List<string>();
		private LoopbackListener mGatewayListener;
		private MaintenanceEndpoint mMaintenance;
		private CombatListener mCombat;
		private X509Certificate2 mCertificate;
		private volatile bool mRunning;

		public StandInServer(StandInServerOptions options)
		{
			mOptions = options ?? new StandInServerOptions();
			mAnswers = new ServiceAnswers(mOptions.ServicesFile);
			Battles = new Battles(mOptions.BattlesFile);
			Replays = new BattleReplays(this);
		}

		/// <summary>Raised (on a session thread) for every text or JSON message the services receive: (service, message).</summary>
		public event Action<string, string> MessageReceived;

		public StandInServerOptions Options { get { return mOptions; } }
		public int GatewayPort { get { return mGatewayListener != null ? mGatewayListener.Port : 0; } }
		public int MaintenancePort { get { return mMaintenance != null ? mMaintenance.Port : 0; } }
		public string MaintenanceUrl { get { return "http://127.0.0.1:" + MaintenancePort + "/maintenance.json"; } }
		public X509Certificate2 Certificate { get { return mCertificate; } }
		/// <summary>The combat listener's port (the client's COMBAT_SERVER_PORTS).</summary>
		public int CombatPort { get { return mCombat != null ? mCombat.Port : 0; } }
		internal Battles Battles { get; private set; }
		internal BattleReplays Replays { get; private set; }
		internal VCProto Model { get { return mModel; } }
		internal ServiceAnswers Answers { get { return mAnswers; } }

		/// <summary>Every message the services received so far, as "service: message".</summary>
		public string[] ReceivedMessages
		{
			get { lock (mReceived) { return mReceived.ToArray(); } }
		}

		public StandInServer Start()
		{
			if (mRunning)
			{
				return this;
			}
			mCertificate = MakeCertificate(mOptions.GatewayHostName);

			mGatewayListener = new LoopbackListener("StandInServer.Gateway", AcceptGateway);
			mGatewayListener.Start(mOptions.GatewayPort);

			mMaintenance = new MaintenanceEndpoint(this);
			mMaintenance.Start(mOptions.MaintenancePort);
			mCombat = new CombatListener(this);
			mCombat.Start(mOptions.CombatPort);

			mRunning = true;
			return this;
		}

		public void Stop()
		{
			if (!mRunning)
			{
				return;
			}
			mRunning = false;
			mGatewayListener.Stop();
			mMaintenance.Stop();
			mCombat.Stop();
			GatewaySession[] sessions;
			lock (mSessions)
			{
				sessions = mSessions.ToArray();
				mSessions.Clear();
			}
			foreach (GatewaySession session in sessions)
			{
				session.Close();
			}
			mGatewayListener.Join();
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Sends an Action to every connected client. With compress, the payload goes zlib-compressed in an
		/// Action whose handler is ZLIB_COMPRESSED (first payload byte 1 = compressed), as the gateway sends large payloads.
		/// </summary>
		public void SendToClients(ActionHandler handler, int actionId, byte[] payload, bool compress)
		{
			GatewaySession[] sessions;
			lock (mSessions)
			{
				sessions = mSessions.ToArray();
			}
			foreach (GatewaySession session in sessions)
			{
				session.Send(handler, actionId, payload, compress);
			}
		}

		/// <summary>Sends a base service message to every connected client (another player's act, say); the answer table
		/// sees it as pushed.</summary>
		public void SendBaseMessage(string msg)
		{
			Push(msg, delegate(GatewaySession session) { session.SendBase(msg); });
		}

		/// <summary>Sends a hydra message (the chat, the alliance service) to every connected client; the answer table sees it
		/// as pushed.</summary>
		public void SendHydraMessage(string msg)
		{
			Push(msg, delegate(GatewaySession session) { session.SendHydra(msg); });
		}

		// A message pushed to every connected client: first offered to the answer table's "push" lines.
		private void Push(string msg, Action<GatewaySession> send)
		{
			mAnswers.Answer("push", msg, mOptions.PlayerId);
			GatewaySession[] sessions;
			lock (mSessions)
			{
				sessions = mSessions.ToArray();
			}
			foreach (GatewaySession session in sessions)
			{
				send(session);
			}
		}

		internal void OnMessageReceived(string service, string message)
		{
			lock (mReceived)
			{
				mReceived.Add(service + ": " + message);
			}
			Action<string, string> handler = MessageReceived;
			if (handler != null)
			{
				handler(service, message);
			}
		}

		internal void OnSessionClosed(GatewaySession session)
		{
			lock (mSessions)
			{
				mSessions.Remove(session);
			}
		}

		private void AcceptGateway(TcpClient client)
		{
			GatewaySession session = new GatewaySession(this, client);
			lock (mSessions)
			{
				mSessions.Add(session);
			}
			session.Start();
		}

		// A self-signed certificate for the gateway host name (and localhost / 127.0.0.1), made at every start.
		private static X509Certificate2 MakeCertificate(string hostName)
		{
			using (RSA rsa = RSA.Create(2048))
			{
				CertificateRequest request = new CertificateRequest("CN=" + hostName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
				names.AddDnsName(hostName);
				if (hostName != "localhost")
				{
					names.AddDnsName("localhost");
				}
				names.AddIpAddress(IPAddress.Loopback);
				request.CertificateExtensions.Add(names.Build());
				request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
				request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

				DateTimeOffset now = DateTimeOffset.UtcNow;
				using (X509Certificate2 cert = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(30)))
				{
					// Round trip through PKCS#12 so the private key is usable by SslStream on every platform.
					return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
				}
			}
		}
	}
}
