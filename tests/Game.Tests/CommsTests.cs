/*
 * Runs the game's gateway networking against an in-process server on a free loopback port, and
 * checks connecting, authentication, base commands, compressed actions and a refused login. Each
 * test starts the server with StartServer and makes a bare Game with NewGame. It then either
 * builds a GameServiceProvider or GatewayConnection itself, or lets the Game build its own comms
 * through ConnectGame. Pump advances the client until a condition holds or WAIT_MS runs out.
 * Dispose tears down whichever comms exist, stops the server and clears the Game singleton, so
 * static state does not leak into the next test of the collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using com.belvora.net.proto;
using Game.Comms;
using Game.UIControllers;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Comms;
using Stubs.Server;
using UnityEngine;
using Xunit;
using Action = com.belvora.net.proto.Action;

namespace Game.Tests
{
	// The gateway comms against the stand-in server (stubs/Server) in this process, on a free port of 127.0.0.1.
	// The client side is pumped as Game.Update pumps it: ThreadManager.UpdateMainThread, then the gateway's Update.
	[Collection("Engine")]
	public class CommsTests : IDisposable
	{
		/// <summary>
		/// Upper bound in milliseconds for each Pump wait; a condition still false after it fails
		/// the test's assertion instead of hanging the run.
		/// </summary>
		private const int WAIT_MS = 5000;

		private StandInServer mServer;
		private global::Game.Game mGame;
		private GameServiceProvider mGatewayComms;
		/// <summary>
		/// True once ConnectGame has let the Game create its comms; Dispose then disposes through
		/// the Game, because mGatewayComms is the Game's own object in that case.
		/// </summary>
		private bool mGameComms;

		public CommsTests()
		{
			// Reset here and again in Dispose, so frame state left by an earlier test of the
			// "Engine" collection cannot reach this one.
			FrameLoop.Reset();
			if (Resources.RootPath == null)
			{
				// built outside the repository (--artifacts-path): the data files are beside this source tree
				Resources.RootPath = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "Resources"));
			}
			ThreadManager.Inst.Init();
			Config.Inst.Init();
			// A static flag, cleared so a value set by a previous test's connection does not carry
			// over.
			GatewayConnection.CurrentPortSuccessful = false;
		}

		public void Dispose()
		{
			// Only one owner disposes the gateway: the Game's disposal when it built the comms,
			// otherwise the provider or nothing.
			if (mGameComms)
			{
				// Game.DisposeComms' first stage: keep-alive process, inactivity timer and every comms object
				typeof(global::Game.Game).GetMethod("DisposeCommsInternalDisposeEntities", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mGame, null);
			}
			else if (mGatewayComms != null)
			{
				mGatewayComms.Dispose();
			}
			if (mServer != null)
			{
				mServer.Stop();
			}
			if (mGame != null)
			{
				// Clears the singleton that NewGame set, so a later test does not reach this
				// test's Game through the static.
				typeof(global::Game.Game).GetField("mInst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			}
			FrameLoop.Reset();
		}

		[Fact]
		public void GatewayConnectsGetsPongAndAuthenticates()
		{
			StartServer(null);
			NewGame();
			mGatewayComms = new GameServiceProvider();
			bool connected = false;
			AuthenticationResponse auth = null;
			mGatewayComms.OnConnectionChanged += delegate(bool isConnected)
			{
				connected = isConnected;
				// Game.OnGatewayConnectionChanged: authenticate once the PONG has verified the connection
				mGatewayComms.Authenticate(SocialNetwork.GUEST, SocialNetwork.GUEST, "guest_token", string.Empty, string.Empty);
			};
			mGatewayComms.OnAuthenticated += delegate(AuthenticationResponse response) { auth = response; };

			// Game.ConnectGateway
			mGatewayComms.Connect(Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL, Config.Inst.GATEWAY_SERVER_IP_SSL, Config.Inst.GATEWAY_SERVER_PORTS_SSL);

			Assert.True(Pump(delegate { return auth != null; }, mGatewayComms.Update), "no authentication response");
			Assert.True(connected);
			Assert.True(mGatewayComms.IsConnected);
			Assert.True(auth.authenticated);
			// The server builds the code from its player id: with PlayerId 7 the expected code is
			// "LOGIN_SUCCESS_GUEST|guest-7".
			Assert.Equal("LOGIN_SUCCESS_GUEST|guest-" + mServer.Options.PlayerId, auth.code);
			Assert.True(mGatewayComms.IsAuthenticated);
			Assert.Equal(mServer.Options.PlayerId, mGatewayComms.UserId);
			Assert.Contains("gateway: AUTHENTICATE GUEST guest_token v" + Config.Inst.CLIENT_VERSION + " unity", mServer.ReceivedMessages);
		}

		[Fact]
		public void BaseCommandReachesServerAndAnswerReachesGameDispatch()
		{
			StartServer(null);
			NewGame();
			Config.Inst.SetPlayerIdentity(SocialNetwork.GUEST, "guest_token", string.Empty, string.Empty);
			ConnectGame();

			// authenticated, Game connects the player's base through BaseGatewayConnection ("c <id>"); the server's
			// "r" goes to Game.DispatchBase, which answers with the device type ("dif android <graphics tier>")
			Assert.True(Pump(delegate { return Received("base: dif android "); }, mGatewayComms.Update), "no answer to \"r\" reached the server: " + string.Join(" / ", mServer.ReceivedMessages));
			Assert.Contains("base: c " + Config.Inst.USER_ID, mServer.ReceivedMessages);
			// The base connect must come before the device answer; IndexOf gives the first
			// matching message, so any earlier "dif" answer would fail this.
			Assert.True(Array.IndexOf(mServer.ReceivedMessages, "base: c " + Config.Inst.USER_ID) < IndexOf("base: dif android "));
		}

		[Fact]
		public void ZlibCompressedActionIsInflated()
		{
			StartServer(null);
			NewGame();
			GatewayConnection gateway = new GatewayConnection();
			bool connected = false;
			List<Action> actions = new List<Action>();
			gateway.OnConnected += delegate { connected = true; };
			gateway.OnActionEvent += delegate(Action action) { actions.Add(action); };
			try
			{
				gateway.Connect(Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL, Config.Inst.GATEWAY_SERVER_IP_SSL, Config.Inst.GATEWAY_SERVER_PORTS_SSL);
				Assert.True(Pump(delegate { return connected; }, gateway.Update), "no PONG");

				GPBaseResponse message = new GPBaseResponse();
				// The 400 spaces pad the message so there is plenty to compress. The final true of
				// SendToClients goes with the assertions below: the action must arrive tagged
				// ZLIB_COMPRESSED, yet with the payload byte for byte as encoded, so the client
				// inflated it before raising OnActionEvent.
				message.msg = "t 100 Outpost 0" + new string(' ', 400) + "hs";
				byte[] payload = ProtoBufferUtils.Encode(gateway.ProtoBufModel, message);
				mServer.SendToClients(ActionHandler.GP, (int)GPActions.GP_BASE_RESPONSE, payload, true);

				Assert.True(Pump(delegate { return actions.Count > 0; }, gateway.Update), "no action");
				Assert.Equal(ActionHandler.ZLIB_COMPRESSED, actions[0].handler);
				Assert.Equal((int)GPActions.GP_BASE_RESPONSE, actions[0].actionId);
				Assert.Equal(payload, actions[0].payload);
				Assert.Equal(message.msg, ProtoBufferUtils.Decode<GPBaseResponse>(gateway.ProtoBufModel, actions[0].payload).msg);
			}
			finally
			{
				// In finally so the connection closes even when an assertion throws.
				gateway.Dispose();
			}
		}

		[Fact]
		public void RefusedLoginSignsInAgainAsNewGuest()
		{
			// The server answers logins with this code, which drives the game's recovery path
			// below.
			StartServer("INVALID_LOGIN");
			NewGame();
			// a guest who signed in before: the account type and the guest token are remembered
			UserAccountManager.Inst.CurrentAccountType = UserAccountManager.AccountType.GUEST;
			PlayerPrefs.SetString(UserAccountManager.PREF_ACCOUNT_TYPE, "GUEST");
			PlayerPrefs.SetString(UserAccountManager.PREF_GUEST_TOKEN, "old-guest");
			Config.Inst.SetPlayerIdentity(SocialNetwork.GUEST, "guest_token", "old-guest", string.Empty);
			ConnectGame();

			// INVALID_LOGIN: the remembered login and the refused guest token go, and the game signs in again from scratch
			Assert.True(Pump(delegate { return Count("gateway: AUTHENTICATE ") >= 2; }, mGatewayComms.Update), "no second sign-in");
			Assert.False(mGatewayComms.IsAuthenticated);
			Assert.False(PlayerPrefs.HasKey(UserAccountManager.PREF_ACCOUNT_TYPE));
			Assert.False(PlayerPrefs.HasKey(UserAccountManager.PREF_GUEST_TOKEN));
			Assert.Equal(string.Empty, Config.Inst.AUTH_DATA);
			Assert.Equal(SocialNetwork.GUEST, Config.Inst.SOCIAL_NETWORK);
			Assert.False(Received("base: "), "the refused player was connected to a base");
		}

		private void StartServer(string refuseLoginCode)
		{
			StandInServerOptions options = new StandInServerOptions();
			options.GatewayHostName = "127.0.0.1";
			options.RefuseLoginCode = refuseLoginCode;
			mServer = new StandInServer(options).Start();
			Config.Inst.SetServerHosts("127.0.0.1", null, null);
			// Only the gateway port is set; the null leaves the combat port alone, as no test here
			// uses combat.
			Config.Inst.SetServerPorts(mServer.GatewayPort.ToString(), null);
		}

		// The scene's Game object with its loading screen; Game.Start's first step (mInst = this) and no more of the boot.
		private void NewGame()
		{
			GameObject go = new GameObject("Game");
			mGame = go.AddComponent<global::Game.Game>();
			mGame.LoadingScreen = go.AddComponent<LoadingScreen>();
			// mInst is private and static; it is set by reflection because Game.Start is not run.
			typeof(global::Game.Game).GetField("mInst", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, mGame);
		}

		// Game.InitialiseGameCore's InitComms, then Game.OnGameStateLoaded's ConnectGateway.
		private void ConnectGame()
		{
			mGame.InitComms();
			mGameComms = true;
			// Read back by reflection so the test can pump the provider's Update and watch its
			// state.
			mGatewayComms = GetField<GameServiceProvider>(mGame, "mGatewayComms");
			typeof(global::Game.Game).GetMethod("ConnectGateway", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mGame, null);
		}

		private static string SourceDirectory([CallerFilePath] string path = "")
		{
			// CallerFilePath fills path at compile time with this source file's path, so the
			// result is this test folder wherever the build output goes.
			return Path.GetDirectoryName(path);
		}

		private static T GetField<T>(object obj, string name) where T : class
		{
			return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
		}

		/// <summary>
		/// Each round runs the main-thread queue, then update, then the check, and sleeps 5 ms, so
		/// 5000 ms allows about 1000 rounds. The last check after the loop still counts a condition
		/// that turned true during the final sleep.
		/// </summary>
		private static bool Pump(Func<bool> condition, System.Action update)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.ElapsedMilliseconds < WAIT_MS)
			{
				ThreadManager.Inst.UpdateMainThread();
				update();
				if (condition())
				{
					return true;
				}
				Thread.Sleep(5);
			}
			return condition();
		}

		private bool Received(string prefix)
		{
			return IndexOf(prefix) >= 0;
		}

		/// <summary>
		/// Index of the first message with the prefix, or -1 when none has one; Received is just a
		/// test of this against zero.
		/// </summary>
		private int IndexOf(string prefix)
		{
			string[] received = mServer.ReceivedMessages;
			for (int i = 0; i < received.Length; i++)
			{
				if (received[i].StartsWith(prefix, StringComparison.Ordinal))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Counts every match, unlike IndexOf, so repeated messages such as a second sign-in can be
		/// told apart.
		/// </summary>
		private int Count(string prefix)
		{
			int count = 0;
			foreach (string message in mServer.ReceivedMessages)
			{
				if (message.StartsWith(prefix, StringComparison.Ordinal))
				{
					count++;
				}
			}
			return count;
		}
	}
}
