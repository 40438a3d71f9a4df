// Stand-in for the game's servers: the combat server's socket, on 127.0.0.1, that the client's BattleSocketConnection joins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using game.combat.comms;
using game.combat.comms.client;
using ProtoBuf;

namespace Stubs.Server
{
	/// <summary>
	/// Listens for combat connections (plain TCP, as the client's ConnectionAsync makes them). Each connection reads
	/// the client's length-prefixed ClientRequests: a join to a battle of data/battles.txt gets its full state, then a
	/// BattleState every step (100 ms) until the battle's time is up (its clock sped up as the table's delayed answers are)
	/// and the final state; the orders it sends are
	/// applied to the next state; a restart begins the battle anew. A join to a battle the file does not hold is
	/// closed at once.
	/// </summary>
	internal sealed class CombatListener
	{
		private readonly StandInServer mServer;
		private readonly List<TcpClient> mClients = new List<TcpClient>();
		private readonly LoopbackListener mListener;

		public CombatListener(StandInServer server)
		{
			mServer = server;
			mListener = new LoopbackListener("StandInServer.Combat", Accept);
		}

		public int Port { get { return mListener.Port; } }

		public void Start(int port)
		{
			mListener.Start(port);
		}

		public void Stop()
		{
			mListener.Stop();
			lock (mClients)
			{
				foreach (TcpClient client in mClients)
				{
					client.Close();
				}
				mClients.Clear();
			}
			mListener.Join();
		}

		private void Accept(TcpClient client)
		{
			lock (mClients)
			{
				mClients.Add(client);
			}
			Thread session = new Thread(delegate() { Run(client); });
			session.IsBackground = true;
			session.Name = "StandInServer.CombatSession";
			session.Start();
		}

		// Reads the client's requests; a joined battle's states go out from a second thread.
		private void Run(TcpClient client)
		{
			NetworkStream stream = client.GetStream();
			Battle[] current = new Battle[1];
			JoinBattle joined = null;
			try
			{
				while (mListener.Running)
				{
					ClientRequest request = (ClientRequest)mServer.Model.DeserializeWithLengthPrefix(stream, null, typeof(ClientRequest), PrefixStyle.Base128, 0);
					if (request == null)
					{
						break;
					}
					if (request.join != null || (request.restart && joined != null))
					{
						if (request.join != null)
						{
							joined = request.join;
						}
						mServer.OnMessageReceived("combat", (request.join != null ? "join " : "restart ") + joined.battleId + " " + joined.userId + (joined.spectator ? " spectator" : string.Empty));
						Battle battle = mServer.Battles.Make(joined.battleId, joined.userId, joined.playerName);
						if (battle == null)
						{
							break;
						}
						lock (current)
						{
							current[0] = battle;
						}
						Thread states = new Thread(delegate() { SendStates(stream, battle, current); });
						states.IsBackground = true;
						states.Name = "StandInServer.CombatStates";
						states.Start();
					}
					else if (request.command != null)
					{
						mServer.OnMessageReceived("combat", "command " + Describe(request.command));
						lock (current)
						{
							if (current[0] != null)
							{
								current[0].Apply(request.command);
							}
						}
					}
					else
					{
						mServer.OnMessageReceived("combat", "request " + (request.maxDamageSpecified ? "maxDamage " + request.maxDamage : request.aiModeSpecified ? "aiMode " + request.aiMode : "tutorial step"));
					}
				}
			}
			catch (Exception ex)
			{
				if (mListener.Running)
				{
					Console.Error.WriteLine("StandInServer: combat session ended: " + ex.Message);
				}
			}
			finally
			{
				lock (current)
				{
					current[0] = null;
				}
				lock (mClients)
				{
					mClients.Remove(client);
				}
				client.Close();
			}
		}

		// The battle's full state, then a state each step until its time is up and the final state; stops when the
		// connection closes or another run of the battle (a restart) takes its place.
		private void SendStates(NetworkStream stream, Battle battle, Battle[] current)
		{
			try
			{
				lock (current)
				{
					Send(stream, battle.FullState());
				}
				while (mListener.Running)
				{
					Thread.Sleep(battle.StateMilliseconds);
					lock (current)
					{
						if (current[0] != battle)
						{
							return;
						}
						if (battle.IsOver)
						{
							Send(stream, battle.FinalState());
							return;
						}
						Send(stream, battle.NextState(mServer.Options.AnswerDelayScale));
					}
				}
			}
			catch (Exception)
			{
				// the client went away
			}
		}

		private void Send(Stream stream, BattleState state)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				mServer.Model.SerializeWithLengthPrefix(ms, state, typeof(BattleState), PrefixStyle.Base128, 0);
				ms.WriteTo(stream);
				stream.Flush();
			}
		}

		private static string Describe(Command command)
		{
			List<string> orders = new List<string>();
			foreach (UnitCommand order in command.unitCommands)
			{
				string what = order.move != null ? (order.move.pos != null ? "move " + order.move.pos.x + " " + order.move.pos.y : "turn " + order.move.direction)
					: order.attack != null ? "attack " + order.attack.target
					: order.primaryTarget != null ? "target " + order.primaryTarget.target
					: order.cancelAction != null ? "cancel" : "group";
				orders.Add(order.unit + " " + what);
			}
			return string.Join(", ", orders);
		}
	}
}
