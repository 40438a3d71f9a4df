/*
 * Holds one TCP connection to a combat server for one battle. The constructor starts connecting at
 * once and tries the ports one after another through a static index that every instance shares, so
 * a new instance can retry the same port when CurrentPortSuccessful is set. Bytes arrive on the
 * socket's thread and are decoded under mLock into a queue of states, which the main thread drains
 * through NextBattleState. Requests are encoded on the caller's thread and sent only while
 * connected. Two flags track joining and disconnection, and both the socket callbacks and Update
 * read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using game.combat.comms;
using game.combat.comms.client;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Comms;
using com.belvora.net.proto;

namespace Game.Comms.Combat
{
	/// <summary>
	/// The socket to a combat server. Tries the ports in order; once connected, joins a battle, sends the
	/// player's orders (length-prefixed ClientRequest) and queues the battle states the server streams back
	/// (length-prefixed BattleState). The first state received after joining means the battle was joined.
	/// </summary>
	public sealed class BattleSocketConnection : Disposable, IClientBattleComms, IServerBattleComms
	{
		private static Logger log = Log.GetLoggerForClass(typeof(BattleSocketConnection));

		private const int SOCKET_TIMEOUT_MS = 5000;

		/// <summary>Set when the last port tried worked, so the next connection starts with it.</summary>
		public static bool CurrentPortSuccessful = false;
		/// <summary>
		/// Index into mPorts of the port being tried. -1 means none yet, so the first TryNextPort
		/// moves it to 0. It is static, so it outlives an instance.
		/// </summary>
		private static int sPortIndex = -1;

		public event System.Action OnConnected;
		public event System.Action OnConnectionFailed;
		public event System.Action OnBattleJoined;

		private readonly int mUserId;
		private readonly string mHost;
		private readonly int[] mPorts;
		private readonly VCProto mProto = new VCProto();
		/// <summary>
		/// Guards mBuffer and mStates: the socket thread fills them and the main thread reads them.
		/// </summary>
		private readonly object mLock = new object();
		/// <summary>
		/// Holds bytes received but not yet decoded. It is not readonly because it is passed by ref
		/// to the decoder.
		/// </summary>
		private MemoryStream mBuffer = new MemoryStream();
		private readonly Queue<BattleState> mStates = new Queue<BattleState>();
		private IConnection mConnection;
		/// <summary>
		/// ConnectToBattle sets mJoining and the first state that arrives clears it. mJoined then
		/// stays true until a disconnect, an error or Update finds the connection gone.
		/// </summary>
		private bool mJoining = false;
		private bool mJoined = false;

		public BattleSocketConnection(int userId, string host, int[] ports)
		{
			mUserId = userId;
			mHost = host;
			mPorts = ports;

			// Without a success carried over from an earlier instance, the port search starts
			// again from the first port.
			if (!CurrentPortSuccessful)
			{
				sPortIndex = -1;
			}
			TryNextPort();
		}

		public int NumQueuedStates
		{
			get
			{
				lock (mLock)
				{
					return mStates.Count;
				}
			}
		}

		public BattleState NextBattleState
		{
			get
			{
				lock (mLock)
				{
					// Reading this property removes the state it returns. It returns null when the
					// queue is empty.
					return mStates.Count > 0 ? mStates.Dequeue() : null;
				}
			}
		}

		public uint CalculateQueuedTime()
		{
			uint result = 0;
			lock (mLock)
			{
				foreach (BattleState state in mStates)
				{
					// Sums the time of every queued state; for example, three states of 100 ms
					// each give 300.
					result += state.time;
				}
			}
			return result;
		}

		#region Connection

		private void TryNextPort()
		{
			// A success carried over reuses the current index once instead of advancing it, and
			// the flag is cleared so a later failure advances normally. Example with three ports:
			// the constructor sets -1 and the first try uses 0, failures try 1 and 2, and the next
			// failure reaches 3, which is past the end.
			if (CurrentPortSuccessful)
			{
				CurrentPortSuccessful = false;
			}
			else
			{
				sPortIndex++;
			}

			// Running out resets the index so that the next instance starts from the first port.
			if (mPorts == null || sPortIndex >= mPorts.Length)
			{
				log.Error("Ran out of ports to connect to combat server ", mHost);
				sPortIndex = -1;
				if (OnConnectionFailed != null) { OnConnectionFailed(); }
				return;
			}

			string ip = ResolveHost(mHost);
			// If the host cannot be resolved, the attempt fails without trying any other port.
			if (ip == null)
			{
				log.Error("Cannot resolve combat server ", mHost);
				if (OnConnectionFailed != null) { OnConnectionFailed(); }
				return;
			}

			// The previous attempt is dropped first, and its handlers are detached so that its
			// late callbacks cannot start another retry.
			DisposeConnection();
			log.Info("Connecting to combat server ", mHost, " (", ip, "):", mPorts[sPortIndex]);
			mConnection = new ConnectionAsync();
			mConnection.Connected += OnConnect;
			mConnection.ConnectFailed += OnConnectFailed;
			mConnection.Disconnected += OnDisconnect;
			mConnection.Errored += OnError;
			mConnection.DataReceived += OnDataReceived;
			mConnection.Connect(mHost, ip, mPorts[sPortIndex], SOCKET_TIMEOUT_MS);
		}

		private static string ResolveHost(string host)
		{
			IPAddress address;
			// An address literal is used as given. Otherwise the first IPv4 address from DNS is
			// taken; null means none was found or the lookup threw.
			if (IPAddress.TryParse(host, out address))
			{
				return address.ToString();
			}
			try
			{
				foreach (IPAddress candidate in Dns.GetHostAddresses(host))
				{
					if (candidate.AddressFamily == AddressFamily.InterNetwork)
					{
						return candidate.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("DNS lookup of ", host, " failed: ", ex.Message);
			}
			return null;
		}

		private void DisposeConnection()
		{
			if (mConnection != null)
			{
				mConnection.Connected -= OnConnect;
				mConnection.ConnectFailed -= OnConnectFailed;
				mConnection.Disconnected -= OnDisconnect;
				mConnection.Errored -= OnError;
				mConnection.DataReceived -= OnDataReceived;
				mConnection.Dispose();
				mConnection = null;
			}
		}

		private void OnConnect(IConnection sender)
		{
			log.Info("Connected to combat server");
			if (OnConnected != null) { OnConnected(); }
		}

		private void OnConnectFailed(IConnection sender)
		{
			log.Warn("Combat server connection failed, trying the next port");
			TryNextPort();
		}

		private void OnDisconnect(IConnection sender)
		{
			log.Info("Combat server disconnected");
			// mJoining is still true only if no state has arrived since ConnectToBattle.
			if (mJoining)
			{
				// closed before the join: the battle could not be joined
				if (OnConnectionFailed != null) { OnConnectionFailed(); }
				return;
			}
			mJoined = false;
			global::Game.Entity.RootView.Inst.OnBattleDisconnected(this);
		}

		private void OnError(Exception ex)
		{
			log.Error("Combat connection error: ", ex == null ? "unknown" : ex.Message);
			mJoined = false;
			global::Game.Entity.RootView.Inst.OnBattleDisconnected(this);
		}

		// Called on the socket's thread: decode every complete state and queue it.
		private void OnDataReceived(IConnection sender, MemoryStream data)
		{
			if (data == null || data.Length == 0) { return; }

			bool joinedNow = false;
			lock (mLock)
			{
				// New bytes are appended first because one state may span several packets, or one
				// packet may hold several states.
				data.WriteTo(mBuffer);
				while (true)
				{
					// Returns null once no complete state is left, which ends the loop.
					BattleState state = ProtoBufferUtils.DecodeDelimited<BattleState>(mProto, ref mBuffer);
					if (state == null)
					{
						break;
					}
					mStates.Enqueue(state);
					// Only the first state after a join changes the flags; joinedNow carries that
					// result out of the lock.
					if (mJoining && !mJoined)
					{
						mJoining = false;
						mJoined = true;
						joinedNow = true;
					}
				}
			}

			if (joinedNow)
			{
				// The event is raised on the main thread after the lock is released. The
				// IsDisposed check covers a Dispose that happens before the lambda runs.
				Singleton<ThreadManager>.Inst.RunInMainThread(() =>
				{
					if (!IsDisposed && OnBattleJoined != null) { OnBattleJoined(); }
				});
			}
		}

		#endregion Connection

		#region Sending

		private void Send(ClientRequest request)
		{
			// Requests made while not connected are dropped with a warning; they are not queued.
			if (mConnection == null || !mConnection.IsConnected)
			{
				log.Warn("Cannot send to combat server: not connected");
				return;
			}
			using (MemoryStream ms = new MemoryStream())
			{
				// Writes the request with its length prefix, the framing the server reads.
				ProtoBufferUtils.EncodeDelimited<ClientRequest>(mProto, ms, request);
				mConnection.Send(ms.ToArray(), 0, (int)ms.Length);
			}
		}

		public void ConnectToBattle(string battleId, string battleUID, bool isSpectator, string playerName)
		{
			JoinBattle join = new JoinBattle();
			join.userId = mUserId;
			join.battleId = battleId;
			if (!string.IsNullOrEmpty(battleUID))
			{
				join.battleUID = battleUID;
			}
			join.spectator = isSpectator;
			join.playerName = playerName;

			// Set before sending, so that the first state back on the socket thread is taken as
			// the join.
			mJoining = true;
			mJoined = false;
			Send(new ClientRequest { join = join });
		}

		public void SendCommand(Command command)
		{
			Send(new ClientRequest { command = command });
		}

		public void SendBattleRestartCommand()
		{
			Send(new ClientRequest { restart = true });
		}

		public void SendMaxDamageCommand(float maxDamage)
		{
			Send(new ClientRequest { maxDamage = maxDamage });
		}

		public void SendNextTutorialStep()
		{
			Send(new ClientRequest { nextTutorialStep = true });
		}

		public void SendNextTutorialStepID(int id)
		{
			Send(new ClientRequest { tutorialStepId = id });
		}

		public void SetAIMode(uint mode)
		{
			Send(new ClientRequest { aiMode = mode });
		}

		#endregion Sending

		/// <summary>Per frame: a broken connection that was joined is reported as a disconnection.</summary>
		public void Update(float dt)
		{
			// Catches a lost connection that raised no Disconnected or Errored callback. Clearing
			// mJoined means it is reported only once.
			if (mJoined && mConnection != null && !mConnection.IsConnected)
			{
				mJoined = false;
				global::Game.Entity.RootView.Inst.OnBattleDisconnected(this);
			}
		}

		public override void Dispose()
		{
			// Detaching first stops socket callbacks from adding states after the queue is
			// cleared.
			DisposeConnection();
			lock (mLock)
			{
				mStates.Clear();
			}
			OnConnected = null;
			OnConnectionFailed = null;
			OnBattleJoined = null;
			base.Dispose();
		}
	}
}
