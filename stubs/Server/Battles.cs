// Stand-in for the game's servers: the battles the combat listener knows and the replays made from them, read from
// data/battles.txt, and a battle's plain state (its sides and ships) with the players' orders applied.
using System;
using System.Collections.Generic;
using System.Globalization;
using game.combat.comms;
using game.combat.comms.client;

namespace Stubs.Server
{
	/// <summary>The battles and replays of the data file (see data/battles.txt for the format).</summary>
	internal sealed class Battles
	{
		internal sealed class Replay
		{
			public string BattleId;
			public uint LengthMs;
			public readonly List<KeyValuePair<uint, string>> Orders = new List<KeyValuePair<uint, string>>();
		}

		private readonly Dictionary<string, List<string[]>> mBattles = new Dictionary<string, List<string[]>>();
		private readonly Dictionary<string, Replay> mReplays = new Dictionary<string, Replay>();

		public Battles(string path)
		{
			foreach (string[] parts in ServiceAnswers.ReadTable(path))
			{
				string[] values = parts[2].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts[0] == "replay")
				{
					Replay replay = new Replay();
					replay.BattleId = values[0];
					replay.LengthMs = uint.Parse(values[1]) * 1000;
					mReplays[parts[1]] = replay;
				}
				else if (parts[0] == "order")
				{
					string[] order = parts[2].Split(new char[] { ' ' }, 2);
					mReplays[parts[1]].Orders.Add(new KeyValuePair<uint, string>(uint.Parse(order[0]), order[1]));
				}
				else
				{
					List<string[]> lines;
					if (!mBattles.TryGetValue(parts[1], out lines))
					{
						lines = new List<string[]>();
						mBattles[parts[1]] = lines;
					}
					lines.Add(new string[] { parts[0], parts[2] });
				}
			}
		}

		/// <summary>A new run of the battle for the user who joins it; null for a battle the file does not hold.</summary>
		internal Battle Make(string battleId, int userId, string playerName)
		{
			List<string[]> lines;
			if (battleId == null || !mBattles.TryGetValue(battleId, out lines))
			{
				return null;
			}
			return new Battle(lines, userId, string.IsNullOrEmpty(playerName) ? "Player" : playerName);
		}

		internal Replay FindReplay(string name)
		{
			Replay replay;
			return mReplays.TryGetValue(name, out replay) ? replay : null;
		}
	}

	/// <summary>
	/// One run of a battle: its sides and ships as the data file places them. An order changes the ship's state:
	/// a move puts it at the position facing the way it went (or the direction given), an attack turns it and its
	/// weapons to the target and fires them, a cancel stops them. Nothing else happens: no damage, no movement of its own.
	/// </summary>
	internal sealed class Battle
	{
		private const int STATE_MS = 100;

		private readonly List<PlayerState> mSides = new List<PlayerState>();
		private readonly Dictionary<int, ShipState> mShips = new Dictionary<int, ShipState>();
		private readonly uint mLengthMs;
		private readonly float mRadius;
		private readonly string mLog = string.Empty;
		private uint mTimeMs;

		public Battle(List<string[]> lines, int userId, string playerName)
		{
			foreach (string[] line in lines)
			{
				string[] v = line[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (line[0] == "battle")
				{
					mLengthMs = uint.Parse(v[0]) * 1000;
					mRadius = Float(v[1]);
				}
				else if (line[0] == "side")
				{
					PlayerState side = new PlayerState();
					side.userid = v[0] == "{player}" ? userId : int.Parse(v[0]);
					side.maxHealth = Float(v[1]);
					side.playerName = v[2] == "{name}" ? playerName : v[2];
					side.fleetLevel = 1;
					side.fleetstate = new FleetState();
					mSides.Add(side);
				}
				else if (line[0] == "log")
				{
					mLog = line[1].Replace("{player}", userId.ToString()).Replace("{name}", playerName);
				}
				else if (line[0] == "ship")
				{
					ShipState ship = new ShipState();
					ship.entity = new EntityState();
					ship.entity.serverInd = uint.Parse(v[1]);
					ship.entity.typeId = v[2];
					ship.x = Float(v[3]);
					ship.y = Float(v[4]);
					ship.rotation = Float(v[5]);
					ship.entity.health = Float(v[6]);
					ship.entity.shieldHealth = Float(v[7]);
					for (int i = 8; i < v.Length; i++)
					{
						string[] c = v[i].Split(',');
						ComponentState component = new ComponentState();
						component.index = uint.Parse(c[0]);
						component.componentid = c[1];
						component.slotid = c[2];
						component.fire = ComponentState.FireStatus.IDLE;
						ship.entity.components.Add(component);
					}
					mSides[int.Parse(v[0])].fleetstate.shipstates.Add(ship);
					mShips[(int)ship.entity.serverInd] = ship;
				}
			}
		}

		public int StateMilliseconds
		{
			get { return STATE_MS; }
		}

		public bool IsOver
		{
			get { return mTimeMs >= mLengthMs; }
		}

		/// <summary>The first state a joined client gets: the whole battle, its bounds and its time left.</summary>
		public BattleState FullState()
		{
			BattleState state = State(0);
			state.isfullstate = true;
			state.battleRadius = mRadius;
			float x = 0f;
			float y = 0f;
			foreach (ShipState ship in mShips.Values)
			{
				x += ship.x / mShips.Count;
				y += ship.y / mShips.Count;
			}
			state.shipsWeightedAverageX = x;
			state.shipsWeightedAverageY = y;
			return state;
		}

		/// <summary>The state after the next step: every ship as the orders left it. The battle's clock runs 1 / timeScale
		/// times as fast (the server's AnswerDelayScale, as the table's delayed answers do).</summary>
		public BattleState NextState(double timeScale = 1)
		{
			mTimeMs += (uint)Math.Round(STATE_MS / timeScale);
			return State(STATE_MS);
		}

		/// <summary>The state that ends the battle (a map id with the battle log the data file gives it).</summary>
		public BattleState FinalState()
		{
			BattleState state = new BattleState();
			state.time = 0;
			state.mapId = 0;
			state.battleLog = mLog;
			return state;
		}

		public void Apply(Command command)
		{
			foreach (UnitCommand order in command.unitCommands)
			{
				ShipState ship;
				if (!mShips.TryGetValue(order.unit, out ship))
				{
					continue;
				}
				if (order.move != null)
				{
					if (order.move.pos != null)
					{
						float dx = order.move.pos.x - ship.x;
						float dy = order.move.pos.y - ship.y;
						if (dx != 0f || dy != 0f)
						{
							ship.rotation = (float)Math.Atan2(dy, dx);
						}
						ship.x = order.move.pos.x;
						ship.y = order.move.pos.y;
					}
					if (order.move.directionSpecified)
					{
						ship.rotation = order.move.direction;
					}
				}
				ShipState target;
				if (order.attack != null && mShips.TryGetValue(order.attack.target, out target))
				{
					ship.rotation = (float)Math.Atan2(target.y - ship.y, target.x - ship.x);
					foreach (ComponentState component in ship.entity.components)
					{
						component.direction = ship.rotation;
						component.fire = ComponentState.FireStatus.PERFORM;
					}
				}
				if (order.cancelAction != null)
				{
					foreach (ComponentState component in ship.entity.components)
					{
						component.fire = ComponentState.FireStatus.IDLE;
					}
				}
			}
		}

		/// <summary>Applies a replay order written as in the data file: "move ship x y" or "attack ship target".</summary>
		public void Apply(string order)
		{
			string[] v = order.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			Command command = new Command();
			UnitCommand unit = new UnitCommand();
			unit.unit = int.Parse(v[1]);
			if (v[0] == "move")
			{
				unit.move = new Move();
				unit.move.pos = new Coord();
				unit.move.pos.x = int.Parse(v[2]);
				unit.move.pos.y = int.Parse(v[3]);
			}
			else
			{
				unit.attack = new Attack();
				unit.attack.target = int.Parse(v[2]);
			}
			command.unitCommands.Add(unit);
			Apply(command);
		}

		private BattleState State(uint dt)
		{
			BattleState state = new BattleState();
			state.time = dt;
			// the time left, in milliseconds
			state.battleTime = mLengthMs - Math.Min(mTimeMs, mLengthMs);
			state.playerstates.AddRange(mSides);
			return state;
		}

		private static float Float(string s)
		{
			return float.Parse(s, CultureInfo.InvariantCulture);
		}
	}
}
