/*
 * Holds the client-side state of one object on a planet or sector map, kept current by text
 * messages that Dispatch routes by their first token to overridable ResponseOn handlers. Each
 * handler updates a property, and the property setters copy values into the object's Context and
 * raise change events, mostly only when the value really changes. Init must run before messages
 * arrive, since it binds the owning MetaController and the Context that the setters write to. One
 * timer process and an optional per-frame scheduler registration are owned here and released in
 * Dispose.
 */
using System;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Event;
using Lib.Engine.GameData;

using Game.Comms;
using Game.Comms.Sector;
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Game.Visual;
using UnityEngine;

namespace Game.Controllers.Meta
{
	public class MetaObjectController : ObjectController, ISchedule
	{
		public event Action<MetaObjectController> OnConstVarsLoaded;
		public event Action<Vector2> OnPosChanged;
		public event Action<string> OnRemove;
		public event Action<string, string> OnActivityStateChanged;
		public event Action<float> OnHealthChanged;
		public event Action<int> OnScoreChanged;
		public event Action<string> OnBattleStateChange;

		public const int OWNER_NONE = 1;
		public const string OWNER_NONE_STR = "1";

		private bool mConstVarsLoaded;
		private string mAllianceId = BaseAllianceController.INVALID_ALLIANCE_ID;
		private string mAllianceTag = BaseAllianceController.INVALID_ALLIANCE_TAG;

		public const string ACTIVITY_IDLE = "idle";
		public const string ACTIVITY_MOVE = "move";
		public const string ACTIVITY_WARP = "warp";
		public const string ACTIVITY_BATTLE = "battle";
		public const string ACTIVITY_REMOVING = "removing";
		public const string ACTIVITY_BATTLE_STATE = "battle.state";

		public const string BATTLE_NONE = "none";
		public const string BATTLE_PENDING = "pending";
		public const string BATTLE_STARTING = "starting";
		public const string BATTLE_STARTED = "started";

		public const string CONTEXT_LEADERBOARD_SCORE = "playerScore";
		public const string CONTEXT_LEADERBOARD_POTENTIAL_GAIN = "potentialScoreGain";

		public Process Timer { get { return mTimerProcess; } }

		public bool ConstVarsLoaded
		{
			get { return mConstVarsLoaded; }
			// Only true is accepted, and only the first assignment acts: later ones return early,
			// so OnConstVarsLoaded fires at most once per object.
			protected set
			{
				DebugUtils.Assert(value == true);

				// We only want to set this flag once
				if (mConstVarsLoaded)
					return;

				mConstVarsLoaded = value;

				if (OnConstVarsLoaded != null)
					OnConstVarsLoaded(this);
			}
		}

		public PlanetMesh Mesh
		{
			get {
				if (mMesh != null)
					return (PlanetMesh)mMesh.Target;
				else
					return null;
			}
			set
			{
				// Held weakly so this controller doesn't keep the mesh alive, and the getter
				// returns null once the mesh is collected. Assigning also pushes parameters
				// through the overridable UpdateMeshParameters.
				mMesh = new WeakReference(value);
				UpdateMeshParameters();
			}
		}
		private WeakReference mMesh;

		/// <summary>
		/// Primarily for quests
		/// </summary>
		public virtual int MapId 
		{
			get { return Controller.MapId; }
		}

		public int IsBaseBattle
		{
			get { return mIsBaseBattle; }
		}
		protected int mIsBaseBattle;

		public string BattleId { get { return mBattleId; } }
		protected string mBattleId;
		
		public string BattleServerID { get { return mBattleServerId; } }
		protected string mBattleServerId;

		public string ActivityState
		{
			get { return mActivityState; }
			protected set
			{
				// Don't spam context changes
				if (mActivityState == value)
					return;
				// The new state and the battle state go into the Context before
				// OnActivityStateChanged listeners run, so they read consistent values.
				string old = mActivityState;
				mActivityState = value;

				// Don't spam changing context value
				Context context = CurrentContext;
				if (context != null)
				{
					context["activity.type"] = mActivityState;

					// Leaving battle resets battle.state to none. Entering battle leaves it for
					// the caller to set.
					if (mActivityState != ACTIVITY_BATTLE)
						context[ACTIVITY_BATTLE_STATE] = BATTLE_NONE;

					// BATTLE_NONE fires on every change while a Context exists, even on a switch
					// into battle. ResponseOnBattle then follows with BATTLE_PENDING.
					FireBattleStateChangeEvent(BATTLE_NONE);
				}

				// Fire event if its needed
				if(OnActivityStateChanged != null) 
					OnActivityStateChanged(old, mActivityState);
			}
		}
		protected string mActivityState = "";

		public string PlayerId
		{
			get { return mPlayerId; }
			protected set
			{
				mPlayerId = value;
				Context context = CurrentContext;
				if (context != null)
					context["playerId"] = mPlayerId;
			}
		}
		private string mPlayerId;

		public string AllianceId
		{
			get { return mAllianceId; }
			protected set { mAllianceId = value; }
		}

		public string AllianceTag
		{
			get { return mAllianceTag; }
			protected set { mAllianceTag = value; }
		}

		public int Level
		{
			get { return mLevel; }
			protected set
			{
				if (mLevel == value)
					return;

				mLevel = value;
				CurrentContext["level"] = mLevel;
			}
		}

		public virtual int PlayerLevel
		{
			get { return Level; }
		}

		public virtual string PlayerName
		{
			get { return string.Empty; }
		}

		public virtual bool IsOwnedByLocalPlayer
		{
			// Compares the string id with the configured user id. SectorPlanetController overrides
			// this with an integer owner id.
			get { return PlayerId == Singleton<Config>.Inst.USER_ID; }
		}

		public bool IsAlliedWithLocalPlayer
		{
			get
			{
				AllianceController localPlayerAlliance = Singleton<RootView>.Inst.AllianceControl;
				// The local player must be in an alliance, so two unallied sides that share the
				// invalid id don't count as allied.
				return localPlayerAlliance.IsInAlliance && AllianceId == localPlayerAlliance.AllianceId;
			}
		}

		public Vector2 Pos
		{
			get { return mPos; }
			protected set
			{
				mPos = value;
				if (OnPosChanged != null)
					OnPosChanged(mPos);
			}
		}
		private Vector2 mPos = Vector2.zero;

		public float DisplayRotation
		{
			get { return mDisplayRotation; }
			protected set { mDisplayRotation = value; }
		}
		private float mDisplayRotation;

		public MetaController Controller
		{
			get { return mController; }
		}
		private MetaController mController;

		/// <summary>
		/// DO NOT USE THIS IF YOU'RE NOT IN SECTORCONTROLLER SPACE
		/// I"M SERIOUS... DO NOT USE THIS
		/// </summary>
		public SectorGatewayConnection Comms
		{
			get { return mController.SectorComms; }
		}

		public float Health
		{
			get { return mHealth; }
			protected set
			{
				if (mHealth == value)
					return;

				mHealth = value;

				if (OnHealthChanged != null)
					OnHealthChanged(mHealth);
			}
		}
		private float mHealth = 1.0f;

		public int Score
		{
			get { return mScore; }
			protected set
			{
				if (mScore == value)
					return;

				mScore = value;

				if (OnScoreChanged != null)
					OnScoreChanged(mScore);
			}
		}
		private int mScore;

		private int mLevel;

		protected Call OnCompleteTimerCallback
		{
			get
			{
				// Built lazily and cached, so every timer process made by SetTimer shares one
				// Call, which clears mTimerProcess on completion.
				if (mOnCompleteTimerCall == null)
					mOnCompleteTimerCall = Call.Make(OnCompleteTimer);
				return mOnCompleteTimerCall;
			}
		}
		private Call mOnCompleteTimerCall;

		/// <summary>
		/// Get the coordinate string of this object that the player can use in-game to communicate everywhere.
		/// </summary>
		public string ChatCoordinateString
		{
			get
			{
				Rect bounds = Controller.Bounds;

				// Are we a MetaObject on a Planetary layer
				if (Controller is PlanetController)
				{
					// Convert meta position to information that players can read and use
					Vector2 coord = MetaUtils.PlanetToUserCoord(Pos, bounds.width, bounds.height);
					// Example: MapId 7 with a user coordinate of (12.8, 3.4) gives "7,12,3",
					// because each coordinate is cast to int.
					return StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append((int)coord.x).Append(',').Append((int)coord.y).ToString();
				}
				else
				{
					// Any controller that isn't a PlanetController is expected to be a sector and
					// is converted with the sector formula.
					DebugUtils.Assert(Controller is SectorController);

					// Convert meta position to information that players can read and use
					Vector2 coord = MetaUtils.SectorToUserCoord(Pos, bounds.width, bounds.height);
					return StringUtil.EmptyStringBuilder.Append(MapId).Append(',').Append((int)coord.x).Append(',').Append((int)coord.y).ToString();
				}
			}
		}
		
		// Process for timed events (repair, build, training..etc)
		protected Process mTimerProcess;

		// Variables
		private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(MetaObjectController));	
		/// <summary>
		/// Guards scheduler registration so that repeated RegisterForUpdate or UnRegisterForUpdate
		/// calls have no extra effect.
		/// </summary>
		private bool mRegisteredForUpdate;

		public MetaObjectController()
		{

		}

		/// <summary>
		/// Must run before any Dispatch: it sets the controller used for battle and map calls and
		/// the Context the setters write to. mActivityState starts as an empty string, so assigning
		/// idle runs the full setter, which writes battle.state none and fires both events.
		/// </summary>
		public virtual void Init(MetaController controller, string contextStr)
		{
			mController = controller;
			SetContext(contextStr);
			CurrentContext["hasfocus"] = 0;
			CurrentContext["activity.type"] = ACTIVITY_IDLE;
			ActivityState = ACTIVITY_IDLE;
		}

		public override void Dispose()
		{
			// Stops the timer process and the per-frame updates so the scheduler no longer calls
			// into this object once it is disposed.
			this.SafeUnRegisterProcess(ref mTimerProcess);

			// Un register for all events
			UnRegisterForUpdate();
			base.Dispose();
		}

		public void UpdateLeaderBoardScoreContext()
		{
			// Nothing is computed for the local player's own objects, or before a Context exists.
			if (IsOwnedByLocalPlayer || CurrentContext == null)
				return;

			Context localPlayerInfo = Context.Root.Get("/instances.base.PlayerInfo");
			Context globalVars = Context.Root.Get("/global.vars");
			if (globalVars == null || localPlayerInfo == null)
			{
				log.Error("Unable to find ", (globalVars == null ? "global data" : "player info"), " when updating leader board score");
				return;
			}

			// If the player has leaderboardDisabled = true, do not show any potential position gain on screen
			int lbDisabled;
			// Any lbDisabled entry in the player info sets the shown gain to zero, whatever its
			// value.
			if (localPlayerInfo.TryGetValue("lbDisabled", out lbDisabled))
			{
				CurrentContext[CONTEXT_LEADERBOARD_POTENTIAL_GAIN] = 0;
				return;
			}

			// else figure out how much the player's leader board position could change if they attack/kill the base-holder
			float currentPlayerLbScore;
			localPlayerInfo.TryGetValue("lbScore", out currentPlayerLbScore);

			float leaderBoardA;
			globalVars.TryGetValue("leaderBoardA", out leaderBoardA);

			float leaderBoardK;
			globalVars.TryGetValue("leaderBoardK", out leaderBoardK);

			float leaderBoardExponent;
			globalVars.TryGetValue("leaderBoardExponent", out leaderBoardExponent);

			float scoreDifference = this.mScore - currentPlayerLbScore;
			// Logistic curve over the score gap. With this score 1200, player score 1000,
			// leaderBoardA 400, leaderBoardExponent 10 and leaderBoardK 32, the gap of 200 gives
			// 10^0.5 ≈ 3.162, so raiseScaler = 1 / 4.162 ≈ 0.240 and the gain is (int)(32 × 0.760)
			// = 24.
			float raiseScaler = 1 / (Mathf.Pow(leaderBoardExponent, scoreDifference / leaderBoardA) + 1);

			// The cast truncates toward zero, so fractional gains are dropped.
			int potentialPositionChange = (int)(leaderBoardK * (1 - raiseScaler));
			CurrentContext[CONTEXT_LEADERBOARD_POTENTIAL_GAIN] = potentialPositionChange;
		}

		public override bool Dispatch(string[] tokens)
		{
			// tokens[0] picks the message, and its arguments start at tokens[2] because tokens[1]
			// isn't read here. Unmatched codes return false; subclasses match their own codes
			// first and pass the rest here.
			switch (tokens[0])
			{
				case "p": // move
					ResponseOnInstanceMoved(int.Parse(tokens[2]), int.Parse(tokens[3]));
					break;
                case "r": // remove
                    ResponseOnRemove(tokens.Length > 2 ? tokens[2] : "Unknown");
                    break;
                case "i": // idle
                    ResponseOnInstanceIdle(int.Parse(tokens[2]), int.Parse(tokens[3]));
                    break;
				case "ac": // const
					ResponseOnConstAttr(tokens);
					// Set after the subclass has parsed the constant attributes, so
					// OnConstVarsLoaded listeners see the parsed values.
					ConstVarsLoaded = true;
					break;
				case "av": // var
					ResponseOnVarAttr(tokens);
					break;
				case "ba": // battle
					ResponseOnBattle(tokens[2], false);
					break;
				case "bj": // battle created
					// The float is parsed with the invariant culture, so '.' is the decimal
					// separator whatever the device locale.
					ResponseOnBattleCreated(tokens[2], tokens[3], float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture), int.Parse(tokens[5]));
					break;
				case "bc": // battle cancelled
					ResponseOnBattleCancelled(tokens[2]);
					break;
				case "br": // battle resolved
					ResponseOnBattleResolved(tokens[2], tokens[3]);
					break;
				case "sc": // score changed
					ResponseOnScoreChanged(tokens[2]);
					break;
				default:
					return false;
			}
			return true;
		}

        protected virtual void ResponseOnRemove(string reason)
        {
			if (OnRemove != null)
				OnRemove(reason);
			// Listeners are told before Dispose, while the object's state is still intact.
			Dispose();
        }

		protected virtual void ResponseOnConstAttr(string[] tokens)
		{
		}

		protected virtual void ResponseOnVarAttr(string[] tokens)
		{
		}
	
		protected virtual void ResponseOnInstanceMoved(int x, int y)
		{
			Pos = new Vector2(x, y);
		}

        protected virtual void ResponseOnInstanceIdle(int x, int y)
        {
            Pos = new Vector2(x, y);
        }

		protected virtual void ResponseOnBattle(string battleId, bool joinable)
		{
			// Registers with the owning controller first, then switches activity, so the setter's
			// BATTLE_NONE event comes before the BATTLE_PENDING one below.
			Controller.RegisterBattle(battleId, this);
			mBattleId = battleId;
			ActivityState = ACTIVITY_BATTLE;
			CurrentContext[ACTIVITY_BATTLE_STATE] = BATTLE_PENDING;

			FireBattleStateChangeEvent(BATTLE_PENDING);
		}
		
		protected virtual void ResponseOnBattleCreated(string battleId, string battleServerId, float rem, int isBasebattle)
		{
			// ResponseOnBattle registers again and marks the battle pending. The state is then
			// raised to starting when rem is above zero, or to started otherwise (rem 0 gives
			// started), which fires a second state event.
			Controller.RegisterBattle(battleId, this);
			ResponseOnBattle(battleId, true);
			mBattleServerId = battleServerId;
			mIsBaseBattle = isBasebattle;

			string state = (rem > 0.0f) ? BATTLE_STARTING : BATTLE_STARTED;
			CurrentContext[ACTIVITY_BATTLE_STATE] = state;

			FireBattleStateChangeEvent(state);
		}


		protected virtual void FireBattleStateChangeEvent(string battleState)
		{
			if(OnBattleStateChange != null)
				OnBattleStateChange(battleState);
		}
		protected virtual void ResponseOnBattleCancelled(string battleId)
		{
			// Unregisters the battle stored on this object, not the battleId argument. The null
			// check skips the controller when no battle is known.
			if (mBattleId != null)
				Controller.RegisterBattleRemoved(mBattleId, this);
			mBattleId = null;
			mBattleServerId = null;
			ActivityState = ACTIVITY_IDLE;
		}
		
		protected virtual void ResponseOnBattleResolved(string battleId, string result)
		{
			// Same clean-up as a cancel: the stored battle is unregistered, both ids are cleared
			// and activity returns to idle.
			if (mBattleId != null)
				Controller.RegisterBattleRemoved(mBattleId, this);
			mBattleId = null;
			mBattleServerId = null;
			ActivityState = ACTIVITY_IDLE;
		}

		protected virtual void ResponseOnScoreChanged(string score)
		{
			int points;
			// A score that doesn't parse as an integer leaves Score unchanged.
			if (int.TryParse(score, out points))
				Score = points;
		}

		/// <summary>
		/// Keeps at most one timer process. A time at or below zero ends and drops the current
		/// process. A running process is reset but keeps its original sub-context and kind, so
		/// contextString and steps matter only when a new process is built. For example, "health"
		/// with 20 steps builds a DiscreteProgressProcess over the health sub-context.
		/// </summary>
		public void SetTimer(float time, float completed = 0.0f, string contextString = "timer", int steps = 0)
		{
			// It's been completed
			if (time <= 0.0f)
			{
				if (mTimerProcess != null)
				{
					mTimerProcess.Reset(0.0f, completed, false);
					this.SafeUnRegisterProcess(ref mTimerProcess);
				}
			}
			// We have a process so reset it
			else if (mTimerProcess != null)
			{
				mTimerProcess.Reset(time, completed, true);
			}
			else
			{
				// The sub-context under this object's Context that receives the process's
				// progress.
				Context context = CurrentContext.Get(contextString);
				
				// Progress Bar Process
				if( steps > 0 )
				{
					DiscreteProgressProcess dp = new DiscreteProgressProcess();
					dp.Init(OnCompleteTimerCallback, time, completed, context, steps);
					mTimerProcess = dp;
				}
				// Seconds Counter
				else
				{					
					SecondsProgressProcess sp = new SecondsProgressProcess();
					sp.Init(OnCompleteTimerCallback, time, completed, context);
					mTimerProcess = sp;
				}
				Singleton<Scheduler>.Inst.Register(mTimerProcess);
			}
		}
		
		protected void OnCompleteTimer()
		{
			// Runs through OnCompleteTimerCallback when the process completes. Clearing the field
			// makes the next SetTimer build a fresh process.
			mTimerProcess = null;
		}		

		protected void RegisterForUpdate()
		{
			if (mRegisteredForUpdate == false)
			{
				mRegisteredForUpdate = true;
				Singleton<Scheduler>.Inst.Register(this);
			}
		}
		
		protected void UnRegisterForUpdate()
		{
			if (mRegisteredForUpdate)
			{
				mRegisteredForUpdate = false;
				Singleton<Scheduler>.Inst.Unregister(this);
			}
		}

		public virtual bool OnUpdate(float dt)
		{
			return true;
		}
		
		public void OnDone()
		{
			// Clearing the flag here lets a later RegisterForUpdate register again.
			mRegisteredForUpdate = false;
		}
		
		/// <summary>
		/// Empty hook run on every Mesh assignment. SectorPlanetController overrides it to refresh
		/// the planet mesh.
		/// </summary>
		protected virtual void UpdateMeshParameters()
		{
		}

		public void UpdatePlanetMeshParameters()
		{
			CommonView rootView = Singleton<RootView>.Inst.CurrentView;
			PlanetMesh mesh = Mesh;
			// Does nothing once the weak mesh reference has been collected, or when the current
			// view isn't a MetaView.
			if (mesh != null && rootView is MetaView)
			{
				MetaView view = rootView as MetaView;
				view.UpdatePlanetMesh(mesh, this);
			}
		}

	}
}
