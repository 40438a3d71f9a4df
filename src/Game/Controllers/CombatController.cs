/*
 * Turns a stream of server battle states into live combat objects and paces a client clock behind
 * the server. Each frame, Update pulls queued states from the listener until their durations cover
 * the frame. ProcessBattleState adds each state's duration to mServerTime. ProcessState reads
 * battle setup from the first full state, then passes each player's fleet, base, projectile,
 * striker and beam data to the matching Process methods. Those methods create controllers through
 * CreateCombatEntity, which links contexts and files each controller in a per-kind list. Update
 * then ticks ships, strikers and modules with mClientTime, advanced by GetDeltaTime so it stays
 * inside a lag window behind mServerTime. Participants live in a two-slot array looked up by user
 * id, and all state changes go through CurrentState, which raises OnChangeState.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Text;
using game.combat.comms;
using Game.Comms.Combat;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;
using Game.Data;
using Game.Entity;
using Game.UIControllers.CombatHUD;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using UnityEngine;

#endregion

namespace Game.Controllers
{
	public class CombatController : GameController
	{
		static private Logger log = Log.GetLoggerForClass( typeof( CombatController ) );

		/// <summary>
		/// Kinds of timed effect a StatusModifier can carry.
		/// </summary>
		public enum STATUS_MODIFIERS { DEBUFF_STASIS, DEBUFF_WEAPONS_OFF, DEBUG_SHIELDS_OFF };

		public event Action<CombatObjectController> OnNewObject;
		public event Action<CombatState> OnChangeState;
		public event Action OnBattleStarted;
		public event Action<string, string> OnBattleEnded;
		public event Action OnReceivedFullState;

		/// <summary>
		/// Lag window in milliseconds that the client clock is kept behind server time.
		/// ProcessBattleState adds it to each state's end time, and GetDeltaTime scales playback
		/// speed by how far into this window the client is.
		/// </summary>
		protected readonly uint sClientLagDT = 200;
		/// <summary>
		/// In live play, Update jumps ahead when the queued states add up to more than this many
		/// milliseconds plus the frame time, leaving about this much still queued.
		/// </summary>
		protected static uint sMaxQueuedTime = 1000u;
		/// <summary>
		/// A live frame longer than this many milliseconds switches on projectile filtering, so
		/// that projectiles landing inside the skipped span are not replayed.
		/// </summary>
		protected static uint sFilterProjectilesTime = 3000u;
		public static float STATUS_MODIFIER_NO_TIME = -1;
		/// <summary>
		/// Value type pairing a status kind with its total time and remaining time.
		/// </summary>
		public struct StatusModifier
		{
			public StatusModifier( STATUS_MODIFIERS t, float total, float remain )
			{
				type = t;
				totalTime = total;
				remainingTime = remain;
			}
			
			public STATUS_MODIFIERS type;
			public float totalTime;
			public float remainingTime;
		}
		/// <summary>
		/// Base context paths. AddParticipantToIndex appends ".0" or ".1" to the participant path,
		/// and CreateCombatEntity appends the object's instance id to the instance path.
		/// </summary>
		public const string BATTLE_INSTANCE_CONTEXT_STR = "instances.combat";
		public const string BATTLE_PARTICIPANT_CONTEXT_STR = "instances.combat.participants";
		public const string BATTLE_SETUP_DATA_CONTEXT_STR = "instances.combat.setup";

		/// <summary>
		/// Controller kind strings. RegisterTypes registers them and they are passed as
		/// kindOverride to CreateCombatEntity, so each pair must use the same string.
		/// </summary>
		protected const string KIND_COMBAT_SHIP = "CombatShip";
		protected const string KIND_SHIP_COMPONENT = "CombatShipComponent";
		protected const string KIND_BEAM_WEAPON_COMPONENT = "CombatBeamWeapon";
		protected const string KIND_STRIKERS_WEAPON_COMPONENT = "CombatStrikersWeapon";

		protected Context mBattleInstancesContext = null;
		protected Context mBattleSetupContext = null;

		protected IBattleComms mBattleComms = null;
		protected IBattleStateListener mBattleStateListener = null;
		/// <summary>
		/// Counts non-ping states processed; ping responses return before it is incremented.
		/// </summary>
		protected uint mNumBattleStatesReceived = 0;

		// Timings. 
		protected float mTimeModifier = 1.0f;
		/// <summary>
		/// mServerTime is the sum of state.time over every non-ping state processed. mClientTime
		/// advances each frame by the paced delta and is the time passed to object updates.
		/// </summary>
		protected uint mServerTime = 0;
		protected uint mClientTime = 0;

		/// <summary>
		/// mRealTime sums unscaled frame milliseconds. mRemFrameTime is set to the last state's
		/// duration and reduced by each frame's milliseconds inside GetDeltaTime.
		/// </summary>
		protected uint mRealTime = 0;
		protected uint mRemFrameTime = 0;

		/// <summary>
		/// Landing-time threshold for skipping projectile effects. Update sets it each frame and
		/// sets it to 0 when not filtering. The two counters are reset every frame and count
		/// processed and skipped projectiles.
		/// </summary>
		protected uint mSkipProjectilesTime = 0;
		protected uint mSkippedProjectiles = 0;
		protected uint mProcessedProjectiles = 0;

		/// <summary>
		/// When true, Update skips queue catch-up and projectile filtering and always paces through
		/// GetDeltaTime. Init also writes this flag into the setup context.
		/// </summary>
		public virtual bool IsReplay { get { return false; } }

		/// <summary>
		/// -1 means the server has not sent the value yet. ProcessState treats both timers still
		/// negative as the cue to enter Begun.
		/// </summary>
		protected float mBattleStartCountdownTimer = -1;
		protected float mBattleRemainingTimer = -1;

		protected CombatState mCurrentState = CombatState.None;
		protected CombatType mCombatType = CombatType.None;

		// Bounds information
		protected bool mHasReceivedFullState = false;
		/// <summary>
		/// Set from the first full state only.
		/// </summary>
		protected float mShipLayerHeight;
		protected float mBattleRadius;
		/// <summary>
		/// Server's weighted ship position. It is copied from the first full state only when both
		/// the X and Y values are present.
		/// </summary>
		protected Vector2 mServerWeightedAverage = Vector2.zero;
		public override Context CurrentContext { get { return mBattleInstancesContext; } }
		public int TotalShipsToLoad { get { return mTotalShipsToLoad; } }
		public override string ControllerTypeName { get { return "CombatController"; } }
		public IBattleComms Comms { get{ return mBattleComms; } }
		public CombatType BattleType { get { return mCombatType; } }
		public bool HasReceivedFullState { get { return mHasReceivedFullState; } }
		public float ShipLayerHeight { get { return mShipLayerHeight; } }
		public float BattleStartCountdownTimer { get { return mBattleStartCountdownTimer; } }
		public float BattleRemainingTimer { get { return mBattleRemainingTimer; } }
		public float BattleRadius { get { return mBattleRadius; } }
		/// <summary>
		/// User id of the player whose module state most recently created a new base object.
		/// </summary>
		public int BaseOwner { get { return mModuleUserId; } }
		public int BattleOutcome { get { return mBattleOutcome; } }
		public List<CombatShipController> Ships { get { return mShips; } }
		public List<CombatModuleController> Modules { get { return mModules; } }

// Combat state handling.
		public CombatState CurrentState
		{
			// The setter is private, so only this controller changes state. Setting the same value
			// returns early, so OnChangeState fires only on a real change.
			get
			{
				return mCurrentState;
			}
		
			private set
			{
				// Check for no state change
				if (mCurrentState == value)
				{
					return;
				}
			
				log.Info( "Entered Combat State: ", Enum.GetName( typeof( CombatState ), value ) );

				mCurrentState = value;

				if( OnChangeState != null )
				{
					OnChangeState( mCurrentState );
				}
			}
		}

		public Vector2 ServerWeightedAverage { get { return mServerWeightedAverage; } }
		
		/// <summary>
		/// True only if no non-null participant has a UserId below 1000; with both slots empty it
		/// returns true.
		/// </summary>
		public bool IsVsPlayer
		{
			get
			{
				foreach( CombatBattleParticipantInfo participant in mParticipants )
				{
					if( participant != null && participant.UserId < 1000 )
					{
						return false;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Stores the Y radius as a ratio of the X radius. For example, radiusX 200 and radiusY 100
		/// give 0.5. A radiusX of 0 makes the float division infinite or NaN.
		/// </summary>
		public void SetEllipseBounds( Vector2 pos, float radiusX, float radiusY )
		{
			mEllipseBoundsCenter = pos;
			mEllipseBoundsRadiusX = radiusX;
			mEllipseBoundsRatioYX = radiusY / radiusX;
		}

		public Vector2 BoundsEllipseCenter { get { return mEllipseBoundsCenter; } }
		public float BoundsEllipseRadiusX { get { return mEllipseBoundsRadiusX; } }
		public float BoundsEllipseRatioYX { get { return mEllipseBoundsRatioYX; } }

		// Battle object US reference lists.
		protected CombatBattleParticipantInfo[] mParticipants = new CombatBattleParticipantInfo[2];
		
		/// <summary>
		/// CreateCombatEntity fills the ship, module and beam lists, and ProcessStrikerStates fills
		/// the striker list. Clear replaces them with new lists, so a list obtained earlier through
		/// Ships or Modules keeps the old items.
		/// </summary>
		protected List<CombatShipController> mShips = new List<CombatShipController>();
		protected List<CombatModuleController> mModules = new List<CombatModuleController>();
		protected List<CombatBeamWeaponController> mBeamWeapons = new List<CombatBeamWeaponController>();
		protected List<DebugStrikers> mStrikers = new List<DebugStrikers>();
		
		/// <summary>
		/// Cycles from 1 to 6 as the local player's ships are created.
		/// </summary>
		protected int mVoiceActorCounter = 1;

		private Vector2 mEllipseBoundsCenter;
		private float mEllipseBoundsRadiusX;
		private float mEllipseBoundsRatioYX;
		protected int mModuleUserId;
		protected bool mBattleOutcomeRecieved = false;
		
		// Number of ships and modules on the battle at creation
		protected int mTotalShipsToLoad;
		protected int mTotalModulesToLoad;

		protected int mBattleOutcome;

		/// <summary>
		/// Types are registered in the constructor so that Create can resolve kind strings before
		/// any state arrives.
		/// </summary>
		public CombatController( IBattleComms battleComms, IBattleStateListener stateListener )
		{
			mBattleComms = battleComms;
			mBattleStateListener = stateListener;
			RegisterTypes();
		}

		/// <summary>
		/// Writes default setup flags (FvF on, base defence off). ProcessState may change these
		/// flags when the first full state shows a base. The spectator flag is copied from the root
		/// view's combat params.
		/// </summary>
		public override void Init()
		{
			base.Init();
		
			mBattleInstancesContext = Context.Root.Get( BATTLE_INSTANCE_CONTEXT_STR );
			mBattleSetupContext = Context.Root.Get( BATTLE_SETUP_DATA_CONTEXT_STR );

			mBattleSetupContext["isReplay"] = IsReplay ? 1 : 0;
			mBattleSetupContext["isPlaying"] = 1;
			mBattleSetupContext["isComplete"] = 0;
			mBattleSetupContext["isFvF"] = 1;
			mBattleSetupContext["isBaseDef"] = 0;
			mBattleSetupContext["isSpectator"] = RootView.Inst.CombatParams.IsSpectator ? 1 : 0;
			mBattleOutcomeRecieved = false;
			mIsSpectator = RootView.Inst.CombatParams.IsSpectator;

			Context.Root[CombatStarsGroup.NumStarsContextString] = 0;
		}

		/// <summary>
		/// Clears the participant and instance context data. The setup context data is left in
		/// place and only its reference is dropped.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			//Cleanup of the contexts
			Context.Root.ClearData( BATTLE_PARTICIPANT_CONTEXT_STR );
			Context.Root.ClearData( BATTLE_INSTANCE_CONTEXT_STR );
			mBattleInstancesContext = null;
			mBattleSetupContext = null;
		}

		/// <summary>
		/// Calls DisposeDebug on each striker in mStrikers. Dispose here does not call it.
		/// </summary>
		public void DisposeDebug()
		{
			foreach (DebugStrikers striker in mStrikers)
			{
				striker.DisposeDebug();
			}
		}

		/// <summary>
		/// Empties both participant slots, replaces the object lists and clears the full-state
		/// flag, so the next full state runs setup again. Timing fields, load counts and
		/// mCurrentState keep their values.
		/// </summary>
		protected override void Clear()
		{
			base.Clear();
		
			mParticipants[0] = null;
			mParticipants[1] = null;
			mShips = new List<CombatShipController>();
			mModules = new List<CombatModuleController>();
			mBeamWeapons = new List<CombatBeamWeaponController>();
			mStrikers = new List<DebugStrikers>();
			mHasReceivedFullState = false;
		}

		/// <summary>
		/// Maps kind strings to controller types for Create. A kind with no registration falls back
		/// to CombatObjectController through SetDefaultType.
		/// </summary>
		private void RegisterTypes()
		{
			SetDefaultType<CombatObjectController>();
			
			// Module, no component or weapon
			RegisterMultiple<CombatModuleController>( BaseController.MODULE_TAGS_ALL );
			Register<CombatBonusNodeController>( "BonusNode", false );

			// Weapon for turret component, read in beamWeapons.csv
			Register<CombatComponentController>( "Component", false );
			Register<CombatTurretComponentController>( "Weapon", false );

			Register<CombatShipController>( KIND_COMBAT_SHIP, false );
			Register<CombatShipComponentController>( KIND_SHIP_COMPONENT, false );
			
			// Beam component on the ship side, weapon defined in effects.csv
			Register<CombatBeamWeaponController>( KIND_BEAM_WEAPON_COMPONENT, false );
			Register<DebugStrikers>( KIND_STRIKERS_WEAPON_COMPONENT, false );
		}
		
		/// <summary>
		/// Returns this frame's paced milliseconds. timeDiff is measured using the previous
		/// modifier, and the new modifier then scales the result. Example: server 1000, client 850,
		/// dt 0.016 and modifier 1 give moddedDt 16 and timeDiff 134. That is below 200, so the
		/// modifier becomes 0.67 and the method returns 10. If timeDiff were 600 with remFrameTime
		/// 100, the modifier would be 600/300 = 2, capped at 10.
		/// </summary>
		protected virtual uint GetDeltaTime( float dt )
		{
			uint dtMilliSeconds = (uint)(dt*1000.0f);
			uint moddedDt = (uint)(dt*mTimeModifier*1000.0f);

			// Get remaining frame time but do not allow more time than is in the frame. 
			mRemFrameTime -= dtMilliSeconds;
			uint remFrameTime = mRemFrameTime;

			// The unsigned difference is cast to int, so a client that is ahead of the server
			// gives a negative value instead of a huge one.
			int timeDiff = (int)(mServerTime - (mClientTime+moddedDt));
			float minClamp = 0.5f; //so client doesnt stutter
			float maxClamp = 10.0f;
			if (timeDiff <= 0)
			{
				mTimeModifier = 0.0f; // client 'hit wall', dont let it get ahead of the server, slow down if we were running too fast (negative)
			}
			else if( timeDiff < sClientLagDT ) 
			{
				// Inside the lag window, speed is scaled down in proportion to the remaining gap,
				// but never below 0.5.
				mTimeModifier = timeDiff / (float)sClientLagDT;
				// clamp to something we can see
				if (mTimeModifier < minClamp)
					mTimeModifier = minClamp;
			}
			else if ((remFrameTime + sClientLagDT) > 1 && 
				(timeDiff / (float)(remFrameTime + sClientLagDT)) <= maxClamp)
			{
				// Beyond the window, speed rises so the gap closes over the last state's remaining
				// time plus the window.
				mTimeModifier = timeDiff / (float)(remFrameTime + sClientLagDT);
			}
			else
			{
				//clamp it
				mTimeModifier = maxClamp;
			}				
				
			return (uint)(dt*mTimeModifier*1000.0f);
		}

		/// <summary>
		/// Processes queued states until their summed durations reach dtMilliSeconds, the queue
		/// empties or the battle ends. If the queue is not empty and dtMilliSeconds is above 0, at
		/// least one state is processed. Example: with dt 16 and 50 ms states, one state is
		/// processed per frame. With dtMilliSeconds 0, none are.
		/// </summary>
		protected virtual void ProcessNextBattleState( float dt, uint dtMilliSeconds)
		{
			if (mBattleStateListener != null && mBattleStateListener.NumQueuedStates > 0)
			{
				// Process next battle state
				uint timeThroughDelta = 0;
				while (mBattleStateListener.NumQueuedStates > 0 &&
						timeThroughDelta < dtMilliSeconds &&
						CurrentState != CombatState.End)
				{
					BattleState state = mBattleStateListener.NextBattleState;
					ProcessBattleState( state );

					timeThroughDelta += state.time;
				}
			}
		}
		
		// Update all objects on the battle
		public virtual void Update( float deltaTime )
		{
			float dt = deltaTime;
			uint dtMilliSeconds = (uint)(dt * 1000f);
			uint timeToProgress = dtMilliSeconds;


			// Live catch-up. Example: 1500 ms queued and a 16 ms frame give dtMilliSeconds = 500,
			// so about 500 ms of states are drained and about 1000 ms stay queued. The check needs
			// more than two queued states.
			if(!IsReplay && mBattleStateListener != null && mBattleStateListener.NumQueuedStates > 2)
			{
				uint queueTimeMilliSeconds = mBattleStateListener.CalculateQueuedTime();
				if ((queueTimeMilliSeconds) > (sMaxQueuedTime + dtMilliSeconds))
				{
					dtMilliSeconds = queueTimeMilliSeconds - sMaxQueuedTime;
					timeToProgress = dtMilliSeconds;
				}
			}

			// Set the time multiplier, taking into account the client lag
			if (IsReplay || dtMilliSeconds < sMaxQueuedTime) 
			{
				// Pacing is used only for replays or frames under sMaxQueuedTime. A catch-up frame
				// of 1000 ms or more moves the client clock by the raw amount.
				timeToProgress = GetDeltaTime(dt);
			}
			// Example: a 4000 ms live frame sets the threshold to mServerTime + 4000. Any other
			// frame sets it to 0.
			mSkipProjectilesTime = !IsReplay && dtMilliSeconds > sFilterProjectilesTime ? mServerTime + dtMilliSeconds : 0;
			mSkippedProjectiles = 0;
			mProcessedProjectiles = 0;

			// States are processed before the clock moves. If a state ends the battle, the method
			// returns before advancing time or ticking objects.
			ProcessNextBattleState( dt, dtMilliSeconds );
			if (CurrentState == CombatState.End)
			{
				return;
			}

			//  update the time.
			mClientTime += timeToProgress;
			// Unscaled milliseconds, including any catch-up jump.
			mRealTime += dtMilliSeconds;

			if (mShips != null)
			{
				// Objects are ticked in a fixed order: ships, strikers, modules, then participant
				// health. All of them use the already advanced client time.
				for( int len = mShips.Count, i = 0; i < len; ++i )
				{
					if( mShips[i] != null )
					{
						mShips[i].Update( mClientTime, timeToProgress );
					}
				}
			}
			foreach (DebugStrikers striker in mStrikers)
			{
				striker.Update( mClientTime, timeToProgress );
			}
			if (mModules != null)
			{
				for( int i = 0; i < mModules.Count; i++ )
				{
					if( mModules[i] != null )
					{
						mModules[i].Update( mClientTime, timeToProgress );
					}
				}
			}
			if (mParticipants != null)
			{
				for( int len = mParticipants.Length, i = 0; i < len; ++i )
				{
					if( mParticipants[i] != null )
					{
						mParticipants[i].UpdateHealth();
					}
				}
			}

			// The countdown is reduced by unscaled frame milliseconds and floored at 0. Only
			// positive values are reduced, so it stays at 0. This also keeps the both-negative
			// check in ProcessState from firing afterwards.
			if (mBattleStartCountdownTimer > 0.0f)
			{
				mBattleStartCountdownTimer -= dtMilliSeconds;
				if (mBattleStartCountdownTimer < 0.0f)
				{
					mBattleStartCountdownTimer = 0.0f;
				}
			}
		}

		/// <summary>
		/// Raised after a new object exists. Ships, strikers and beams raise it after their first
		/// ProcessState, so listeners see their initial state.
		/// </summary>
		private void TriggerNewObjectCallback( CombatObjectController controller )
		{
			if (OnNewObject != null)
				OnNewObject( controller );
		}

		private void ProcessPingResponse()
		{
		}

		/// <summary>
		/// Ping responses do not advance any time. Otherwise the state's duration is added to
		/// server time and becomes mRemFrameTime for GetDeltaTime. Example: server 1000 and a 50 ms
		/// state give 1050, and an end time of 1250 is passed on.
		/// </summary>
		protected void ProcessBattleState( BattleState state )
		{
			if( state.pingResponse != null )
			{
				ProcessPingResponse();
				return;
			}

			// Update the Timings.
			mNumBattleStatesReceived++;
			uint dt = state.time;
			mServerTime += dt;
			mRemFrameTime = dt;
			
			//stop the model running ahead by the latency factor (was producing +-1000 ms).
			if(sClientLagDT == 0)
				mServerTime = mClientTime+dt;

			ProcessState( state, mServerTime + sClientLagDT );
		}

		public bool IsPlayerSpectator()
		{
			return mIsSpectator;
		}

		/// <summary>
		/// The battle log is passed only when the server sent one and the player is not a
		/// spectator; otherwise listeners receive null. The second argument comes from the root
		/// view's current battle id.
		/// </summary>
		private void DoBattleEnd( BattleState finalState )
		{
			string battleLogStr = null;

			if( finalState.battleLogSpecified && !IsPlayerSpectator() )
			{
				battleLogStr = finalState.battleLog;

				log.Info( "Battle Log: ", battleLogStr );
			}

			if( OnBattleEnded != null )
			{
				OnBattleEnded( battleLogStr, RootView.Inst.CurrBattleIDShort ); 
			}
		}

		private bool mIsSpectator = true;

		/// <summary>
		/// A state carrying both a map id and a battle log is treated as the final state. It runs
		/// end handling once and returns without processing any player data.
		/// </summary>
		protected void ProcessState( BattleState battleState, uint endStateTime )
		{
			// The only message we ever send to everyone, always seems to end in a final state in the battle thread
			// See battle/run/BattleArena.ProcessBattle and battle/run/BattleArena.SendFinalBattleState
			if( battleState.mapIdSpecified && battleState.battleLogSpecified )
			{
				if (CurrentState != CombatState.End)
				{
					DoBattleEnd( battleState );
					//Call set state after DoBattleEnd so the state changes to end after the context for the battle has been set
					CurrentState = CombatState.End;
				}
				return;
			}
			bool receivedFullState = false;

			// Setup runs only for the first full state. Later full states skip setup but still
			// pass through the spectator, timer and player processing below.
			if( !mHasReceivedFullState && battleState.isfullstate )
			{
				if( battleState.mapIdSpecified )
				{
					mMapId = battleState.mapId;
				}

				if( battleState.metaVisualSpecified )
				{
					log.Info( "MetaVisual: ", battleState.metaVisual );
				}

				mShipLayerHeight = battleState.shipLayerHeight;

				if( battleState.countdownTimeSpecified )
				{
					mBattleStartCountdownTimer = battleState.countdownTime;
					CurrentState = CombatState.CountDown;
				}

				if( battleState.shipsWeightedAverageXSpecified && battleState.shipsWeightedAverageYSpecified )
				{
					mServerWeightedAverage.x = battleState.shipsWeightedAverageX;
					mServerWeightedAverage.y = battleState.shipsWeightedAverageY;
				}

				// battleRadius takes priority; escapeRadius is used only when battleRadius is
				// absent.
				if( battleState.battleRadiusSpecified || battleState.escapeRadiusSpecified )
				{
					mBattleRadius = battleState.battleRadiusSpecified
						? battleState.battleRadius
						: battleState.escapeRadius;
				}

				// OnBattleStarted fires only while handling the first full state, and only if
				// battleTime is present and positive.
				if( battleState.battleTimeSpecified && battleState.battleTime > 0 )
				{
					if (OnBattleStarted != null)
						OnBattleStarted();
				}

				// The local user is added in a first pass so they claim their preferred slot
				// before anyone else. The second loop skips the local user to avoid a duplicate
				// add.
				int playerCount = battleState.playerstates.Count;
				//Check if the player is a spectator
				for( int i = 0; i < playerCount; ++i )
				{
					PlayerState playerState = battleState.playerstates[i];
					if (playerState.userid == Config.Inst.USER_ID_INT)
					{
						AddPlayerIdToCombat(playerState.userid);
					}
				}
				//Load the player states
				for( int i = 0; i < playerCount; ++i )
				{
					PlayerState playerState = battleState.playerstates[i];

					if (playerState.fleetstate != null)
					{
						mTotalShipsToLoad += playerState.fleetstate.shipstates.Count;
					}
					if( playerState.basestate != null )
					{
						// Runs only while no modules have been counted yet. The first base seen
						// switches FvF off, and marks base defence when that base belongs to the
						// local user.
						if( mTotalModulesToLoad == 0 )
						{
							Context.Root[BATTLE_SETUP_DATA_CONTEXT_STR + ".isFvF"] = 0;
							if(playerState.userid == Config.Inst.USER_ID_INT)
							{
								Context.Root[BATTLE_SETUP_DATA_CONTEXT_STR + ".isBaseDef"] = 1;
							}
						}

						mTotalModulesToLoad += playerState.basestate.modulestates.Count;
					}

					if (playerState.userid != Config.Inst.USER_ID_INT)
					{
						AddPlayerIdToCombat(playerState.userid);
					}

					// The index is -1 when both slots are held by other users; participant details
					// are then skipped for this player.
					int index = GetParticipantIndex( playerState.userid );

					if( index >= 0 )
					{
						CombatBattleParticipantInfo participant = mParticipants[index];
						
						if( playerState.playerNameSpecified )
						{
							participant.Name = playerState.playerName;
						}
						
						// The base level wins when the player has a base or sent no fleet level.
						// Example: a fleet-only player who sent both levels gets the fleet level.
						if( playerState.baseLevelSpecified && (playerState.basestate != null || !playerState.fleetLevelSpecified) )
						{
							participant.Level = playerState.baseLevel;
						}
						else if( playerState.fleetLevelSpecified )
						{
							participant.Level = playerState.fleetLevel;
						}
						
						if( playerState.maxHealthSpecified )
						{
							participant.MaxHealth = playerState.maxHealth;
						}

						if( playerState.allianceIdSpecified )
						{
							participant.AllianceId = playerState.allianceId;
						}
						
						if( playerState.allianceTagSpecified )
						{
							participant.AllianceTag = playerState.allianceTag;
						}
						
						if( playerState.basestate != null )
						{
							participant.IsBaseDef = 1;
						}
						else
						{
							participant.IsBaseDef = 0;
						}
					}
				}
				
				log.Info( "Initialising combat with ", mTotalShipsToLoad, " ships and ", mTotalModulesToLoad, " modules" );

				if (mTotalModulesToLoad > 0)
				{
					mCombatType = CombatType.Fleet2Base;
				}
				else
				{
					mCombatType = CombatType.Fleet2Fleet;
				}

				mHasReceivedFullState = true;
				
				receivedFullState = true;
			}

			// Spectator joins and leaves are read from every state, not only the full state. A
			// missing name is shown as "?????".
			var spectatorStates = battleState.spectatorstates;
			for( int i = 0; i < spectatorStates.Count; i++ )
			{
				var spectatorState = spectatorStates[i];
				if( spectatorState.useridSpecified && spectatorState.connectedSpecified )
				{
					if( spectatorState.connected )
					{
						log.Info( "Spectator " + spectatorState.userid + " has joined combat" );

						var rootCombat = RootView.Inst.CurrentView as CombatView;
						if( rootCombat != null )
						{
							rootCombat.AddSpectator( spectatorState.userid, spectatorState.playernameSpecified ? spectatorState.playername : "?????" );
						}
					}
					else
					{
						log.Info( "Spectator " + spectatorState.userid + " has left combat" );

						var rootCombat = RootView.Inst.CurrentView as CombatView;
						if( rootCombat != null )
						{
							rootCombat.RemoveSpectator( spectatorState.userid );
						}
					}
				}
			}

			// Any state carrying a battle time moves the battle into Begun.
			if( battleState.battleTimeSpecified && CurrentState != CombatState.Begun )
			{	
				CurrentState = CombatState.Begun;
			}

			// Sometimes this happens before CurrentState has been set to Begun in battle peer
			// Setting countdown to 0 if we don't have a battle time specified 
			// used to throw off the combat state for time left on the battle timer
			if (mBattleRemainingTimer < 0.0f && mBattleStartCountdownTimer < 0.0f && CurrentState != CombatState.Begun )
			{
				// This branch fires when neither timer has been set, so a battle with no countdown
				// and no battle time still reaches Begun.
				CurrentState = CombatState.Begun;
			}

			if( battleState.battleTimeSpecified )
			{
				// The remaining time is overwritten from the server whenever present; Update does
				// not count it down.
				mBattleRemainingTimer = battleState.battleTime;
			}

			ProcessPlayerStates( battleState, endStateTime );
			
			// Raised after player states are processed, so listeners already see the objects
			// created from the full state.
			if( receivedFullState && OnReceivedFullState != null )
			{
				OnReceivedFullState();
			}
		}

		/// <summary>
		/// For each player, in order: fleet, base, projectiles, strikers, beams, then star events
		/// and the local user's outcome sound.
		/// </summary>
		private void ProcessPlayerStates( BattleState battleState, uint endStateTime )
		{
			for( int i = battleState.playerstates.Count, j = 0; j < i; ++j )
			{
				PlayerState playerState = battleState.playerstates[j];

				if( playerState.fleetstate != null )
				{
					ProcessFleetStates( playerState, endStateTime );
				}
				if( playerState.basestate != null )
				{
					ProcessBaseStates( playerState, endStateTime );
				}
				
				ProcessProjectileStates( playerState, endStateTime );
				ProcessStrikerStates( playerState, endStateTime );
				ProcessBeamStates( playerState, endStateTime );

				if( playerState.starstates != null && playerState.starstates.Count > 0 )
				{
					var rootCombat = RootView.Inst.CurrentView as CombatView;
					if( rootCombat != null )
					{
						for( int k = 0; k < playerState.starstates.Count; k++ )
						{
							if ( playerState.starstates[k].idSpecified )
							{
								rootCombat.HandleStarState( playerState.starstates[k].id, false );
							}
						}
					}
				}


				// The outcome stinger plays at most once per battle. The flag is reset in Init and
				// set the first time the local user's outcome arrives.
				if( !mBattleOutcomeRecieved && playerState.userid == Config.Inst.USER_ID_INT && 
				    playerState.battleOutcomeSpecified && Singleton<AudioStateMixer>.Inst != null )
				{
					mBattleOutcomeRecieved = true;
					Singleton<AudioStateMixer>.Inst.PlayBattleOutcomeStinger( playerState.battleOutcome );
				}
			}
		}

		/// <summary>
		/// Builds "instances.combat.&lt;id&gt;" and "objects.&lt;typeId&gt;". The controller kind
		/// is kindOverride, else the type context's "tag", else typeId. A missing type context only
		/// raises an assertion. Ships, modules and beams are filed in their lists, and the
		/// controller is returned cast to T.
		/// </summary>
		private T CreateCombatEntity<T>( string idStr, string typeId, string rotation = null, string kindOverride = null
		) where T:CombatObjectController
		{
			StringBuilder sb = StringUtil.EmptyStringBuilder;

			sb.Length = 0;
			string instanceContext = sb.Append( BATTLE_INSTANCE_CONTEXT_STR ).Append( '.' ).Append( idStr ).ToString();

			sb.Length = 0;
			string typeContextStr = sb.Append( "objects." ).Append( typeId ).ToString();
			Context typeContext = Context.Root.Get( typeContextStr );

			//If we are loading with an out of date dev data file these asserts will spam pander to the point ios will crap itself.
			if( typeContext == null )
			{
				DebugUtils.Assert( false, "Unable to find type context: ", typeContextStr );
			}

			string controllerType = kindOverride != null ? kindOverride : typeContext["tag"] as string;
			if( controllerType == null )
			{
				controllerType = typeId;
			}

			ObjectController objectController = Create( idStr, controllerType );

			if( objectController == null )
			{
				DebugUtils.Assert( objectController != null, "Create '", typeId, "' returned a null object" );
			}
			if( !(objectController is T) )
			{
				DebugUtils.Assert( objectController is T, "Create '", typeId, "', returned unexpected type: ", objectController.ControllerTypeName );
			}

			// The instance context links to its type context before Init, so Init can read type
			// data through the instance context.
			Context.Root.Get( instanceContext )["type"] = ">/" + typeContextStr;
			(objectController as T).Init( this, instanceContext );

			// Init gridsize and rot before setting position.
			if (objectController is IGridPositionableController)
			{
				// rot stays 0 when rotation is absent or does not parse.
				IGridPositionableController grc = (IGridPositionableController)objectController;
				int rot = 0;
				if (!String.IsNullOrEmpty(rotation) && int.TryParse(rotation, out rot))
				{
					grc.GridRot = rot;
				}

				// gridSize holds one "WxH" entry per rotation, separated by commas. Example:
				// "2x3,3x2" with rot 1 gives a size of 3 by 2.
				string gridSize = grc.CurrentContext["type.gridSize"] as string;
				if( !String.IsNullOrEmpty( gridSize ) )
				{
					string[] sizes = gridSize.Split( ',');
					DebugUtils.Assert( sizes.Length > rot );
					string[] gridSizeXY = sizes[rot].Split( 'x' );
					DebugUtils.Assert( gridSizeXY.Length == 2 );
					grc.GridSize = new Vector2( float.Parse( gridSizeXY[0] ), float.Parse( gridSizeXY[1] ) );
				}
			}

			// Only these three kinds are filed here; strikers are added to their list by their
			// caller.
			if( objectController is CombatShipController )
			{
				mShips.Add( (CombatShipController)objectController );
			}
			else if( objectController is CombatModuleController )
			{
				mModules.Add( (CombatModuleController)objectController );
			}
			else if( objectController is CombatBeamWeaponController )
			{
				mBeamWeapons.Add( (CombatBeamWeaponController)objectController );
			}

			return objectController as T;
		}

		/// <summary>
		/// Example: ship 3 and component 2 give the instance id "30002". The component's
		/// ServerIndex is set to compIndex, and the new-object callback is raised at once.
		/// </summary>
		public CombatShipComponentController CreateShipComponent( uint shipIndex, uint compIndex, string typeId )
		{
			CombatShipComponentController ctrl = CreateCombatEntity<CombatShipComponentController>(
				GetComponentShipInstanceId( shipIndex, compIndex ).ToString(), typeId
				, kindOverride: KIND_SHIP_COMPONENT );

			ctrl.ServerIndex = compIndex;

			TriggerNewObjectCallback( ctrl );

			return ctrl;
		}

		#region Ships

		/// <summary>
		/// Ships are keyed by the string form of their server index. Unknown indices create and
		/// position a new ship; known ones only get ProcessState.
		/// </summary>
		private void ProcessFleetStates( PlayerState playerState, uint endStateTime )
		{
			List<ShipState> shipStates = playerState.fleetstate.shipstates;
			for( int i = shipStates.Count, j = 0; j < i; ++j )
			{
				ShipState shipState = shipStates[j];

				uint ind = shipState.entity.serverInd;
				string sIndex = ind.ToString();

				CombatShipController shipController = FindObj<CombatShipController>( sIndex );

				bool isNew = (shipController == null);
				if( isNew )
				{
					shipController = CreateCombatEntity<CombatShipController>( sIndex, shipState.entity.typeId
						, kindOverride: KIND_COMBAT_SHIP );
					shipController.ServerIndex = ind;

					shipController.InitWorldPositionable(
						shipState.x,
						shipState.y,
						shipState.rotation,
						shipState.z
						, (int)shipState.entity.health
						, (int)shipState.entity.shieldHealth
					);
					// Ownership is checked by comparing the user id as a string with the
					// configured user id string.
					shipController.IsPlayerOwnShip = (playerState.userid.ToString() == Config.Inst.USER_ID);

					shipController.ParticipantIndex = GetParticipantIndex( playerState.userid );
					
					if( shipController.IsPlayerOwnShip )
					{
						shipController.VoiceActorInt = mVoiceActorCounter;
						// Cycles 1, 2 through 6, then back to 1 (6 % 6 + 1 = 1).
						mVoiceActorCounter = mVoiceActorCounter%6 + 1;
					}
				}

				// Process state should be called after CreateCombatEntity so state work can be done in states upon creation
				shipController.ProcessState( shipState, endStateTime);

				if( isNew )
				{
					TriggerNewObjectCallback( shipController );
				}
			}
		}

		#endregion

		#region Projectiles

		/// <summary>
		/// A projectile is skipped when its type and time to target are both present and it lands
		/// at or before the skip threshold. Example: server 10000, threshold 14000 and 2.5 s to
		/// target give 12500, so it is skipped. Impacts raise the combat view's battle intensity.
		/// </summary>
		private void ProcessProjectileStates( PlayerState playerState, uint endStateTime )
		{
			FxManager fxManager  = Gfx.Inst.FxManager;
			// Tells the effects manager whether this player holds participant slot 0.
			bool isPlayer0 = (GetParticipantIndex(playerState.userid) == 0);

			List<ProjectileState> projectileStates = playerState.projectilestates;
			int len = projectileStates.Count;

			var rootCombat = RootView.Inst.CurrentView as CombatView;

			for( int i = 0; i < len; i++ )
			{
				ProjectileState projectileState = projectileStates[i];

				bool fxProcessed = projectileState.projectiletypeSpecified &&
				                   projectileState.timeToTargetSpecified &&
				                   (mServerTime + (int)(projectileState.timeToTarget * 1000f)) <= mSkipProjectilesTime;

				if( !fxProcessed )
				{
					if( projectileState.projectiletypeSpecified )
					{
						mProcessedProjectiles++;
					}

					fxManager.processProjectileState( projectileState, playerState, endStateTime, isPlayer0 );

					if (rootCombat != null)
					{
						if( projectileStates[i].state == ProjectileState.ExplosionState.IMPACT )
						{
							rootCombat.AdjustBattleIntensity( 1 );
						}
					}
				}
				else
				{
					mSkippedProjectiles++;
				}
			}
		}
        #endregion


        #region Strikers
        /// <summary>
        /// A striker is created only the first time its id appears with a type. States for unknown
        /// ids without a type are ignored. New strikers are tied to the weapon component found on
        /// the owner module or ship at slotInd.
        /// </summary>
        private void ProcessStrikerStates( PlayerState playerState, uint endStateTime )
        {
            List<StrikersState> strikersStates= playerState.strikersstates;
            for( int i = strikersStates.Count, j = 0; j < i; ++j )
            {
                StrikersState strikersState = strikersStates[j];

                uint ind = strikersState.id;
                string sIndex = ind.ToString();

                var strikersController = FindObj<DebugStrikers>( sIndex );

                bool isNew = (strikersController == null);

                if( isNew )
                {
                    if (strikersState.strikerstypeSpecified )
                    { 
                        strikersController = CreateCombatEntity<DebugStrikers>( sIndex, strikersState.strikerstype, kindOverride: KIND_STRIKERS_WEAPON_COMPONENT );
                        strikersController.ServerIndex = ind;
                        mStrikers.Add(strikersController);
						CombatComponentController component = null;
						string ownerId = strikersState.ownerInd.ToString();
						var targetController = FindObj<CombatObjectController>(ownerId);
						if (targetController is CombatModuleController)
						{
							component = (targetController as CombatModuleController).GetComponentByServerIndex(strikersState.slotInd);
						} 
						else if (targetController is CombatShipController)
						{
							component = (targetController as CombatShipController).GetShipComponentByServerIndex(strikersState.slotInd);
						}
						float size;
						Context typeContext = Context.Root.Get( "objects." + strikersState.strikerstype );
						// aoeSize defaults to 100 when missing, and half of it is passed to Init.
						// Example: an aoeSize of 300 passes 150.
						if (!typeContext.TryGetValue( "aoeSize", out size ))
						{
							size = 100f;
						}
						strikersController.Init(component as IWeaponComponentController, size * 0.5f, GetParticipantIndex(playerState.userid) );
                    }
                }

				if (strikersController != null)
				{
                	// Process state should be called after CreateCombatEntity so state work can be done in states upon creation
                	strikersController.ProcessState( strikersState, endStateTime);
                	if( isNew )
                	{
                	    TriggerNewObjectCallback( strikersController );
                	}
				}
			}
		}
        #endregion

        #region Beams
		/// <summary>
		/// Beams are found by a linear search on BattleStateID. A new beam gets the instance id
		/// from GetBeamComponentModuleInstanceId, is tied to its owner found by ownerId, and runs
		/// InitBattleState before its first ProcessState.
		/// </summary>
		private void ProcessBeamStates( PlayerState playerState, uint endTime )
		{
			List<BeamState> beamStates = playerState.beamstates;
			for( int i = beamStates.Count, j = 0; j < i; ++j )
			{
				BeamState beamState = beamStates[j];

				if( beamState.idSpecified )
				{
					CombatBeamWeaponController beamWeapon = GetBeamWeaponFromBattleStateID( beamState.id );
					if( beamWeapon == null )
					{
						uint instId = GetBeamComponentModuleInstanceId( beamState.id );
						string instIdStr = instId.ToString();
						beamWeapon = CreateCombatEntity<CombatBeamWeaponController>(instIdStr, beamState.beamtype, kindOverride: KIND_BEAM_WEAPON_COMPONENT );

						CombatObjectController owner = FindObj<CombatObjectController>( beamState.ownerId.ToString() );
						
						beamWeapon.InitBattleState( beamState, beamState.id, owner);

						// Process state should be called after CreateCombatEntity so state work can be done in states upon creation
						beamWeapon.ProcessState( beamState );
						TriggerNewObjectCallback( beamWeapon );
					}
					else 
					{
						beamWeapon.ProcessState( beamState );
					}
				}
			}
		}
#endregion
		
		#region Modules

		/// <summary>
		/// A new server index creates whatever controller the type tag names. Modules get their
		/// components and participant slot, and bonus nodes process state only on creation.
		/// Existing grid-positioned controllers take a grid position when both coordinates are
		/// sent.
		/// </summary>
		private void ProcessBaseStates( PlayerState playerState, uint endTime )
		{
			List<ModuleState> moduleStates = playerState.basestate.modulestates;
			for( int i = moduleStates.Count, j = 0; j < i; ++j )
			{
				ModuleState moduleState = moduleStates[j];

				uint ind = moduleState.entity.serverInd;
				string sIndex = ind.ToString();

				CombatObjectController baseController = FindObj<CombatObjectController>( sIndex );

				bool isNew = (baseController == null);

				if( isNew )
				{
					mModuleUserId = playerState.userid;
					string rotation = null;
					if (moduleState.rotationSpecified)
					{
						// A rotation flag becomes "1" or "0", which CreateCombatEntity uses to
						// pick the matching gridSize entry.
						rotation = moduleState.rotation ? "1" : "0";
					}
					baseController = CreateCombatEntity<CombatObjectController>( sIndex, moduleState.entity.typeId, rotation );

					if (baseController is CombatModuleController)
					{
						CreateAndEquipModuleComponentInstances(moduleState, (CombatModuleController)baseController);
						(baseController as CombatModuleController).ParticipantIndex = GetParticipantIndex( playerState.userid );
					}

					if( baseController is CombatBonusNodeController )
					{
						(baseController as CombatBonusNodeController).ProcessState( moduleState );
					}
				}

				// Process state should be called after CreateCombatEntity so state work can be done in states upon creation
				if( baseController is CombatModuleController )
				{
					(baseController as CombatModuleController).ProcessState( moduleState );
				}
				else if( baseController is CombatGridPositionalController && moduleState.gridXSpecified && moduleState.gridYSpecified )
				{
					(baseController as CombatGridPositionalController).GridPos = new Vector2( moduleState.gridX, moduleState.gridY );
				}

				if( isNew )
				{
					TriggerNewObjectCallback( baseController );
				}
			}
		}

		/// <summary>
		/// Example: owner 12 and component 3 give 120003.
		/// </summary>
		public uint GetComponentModuleInstanceId( uint ownerId, uint componentIndex )
		{
			return ownerId * 10000 + componentIndex;
		}

		/// <summary>
		/// Example: id 7 gives 5007.
		/// </summary>
		public uint GetBeamComponentModuleInstanceId( uint id )
		{
			return 5000 + id;
		}

		/// <summary>
		/// Uses the same formula as module components.
		/// </summary>
		public uint GetComponentShipInstanceId( uint ownerId, uint componentIndex )
		{
			return GetComponentModuleInstanceId( ownerId, componentIndex );
		}

		/// <summary>
		/// Each component's id combines the module's server index with the component index. The
		/// component is equipped into its slot, and its callback fires before the module's own
		/// ProcessState and callback.
		/// </summary>
		private void CreateAndEquipModuleComponentInstances( ModuleState moduleState, CombatModuleController moduleController ) 
		{
			List<game.combat.comms.ComponentState> components = moduleState.entity.components;
			for( int i = components.Count, j = 0; j < i; ++j )
			{
				game.combat.comms.ComponentState componentState = components[j];
				
				string instanceId = GetComponentModuleInstanceId( moduleState.entity.serverInd, componentState.index ).ToString();

				CombatComponentController controller = CreateCombatEntity<CombatComponentController>(instanceId, componentState.componentid );

				moduleController.EquipComponent( componentState.slotid, controller );

				TriggerNewObjectCallback( controller );
			}
		}

	#endregion Modules

		/// <summary>
		/// A duplicate id only logs a warning. The local user prefers slot 0, ids below 1000 prefer
		/// slot 1, and all other ids prefer slot 0, each falling back to the other slot. Example:
		/// local user 5000 goes to slot 0, then user 12 goes to slot 1. With both slots full, the
		/// id is not added.
		/// </summary>
		private void AddPlayerIdToCombat(int id)
		{
			//Should never really be hit, best to make sure
			if ((mParticipants[0] != null && mParticipants[0].UserId == id) || 
            		(mParticipants[1] != null && mParticipants[1].UserId == id))
			{
			    log.Warn( "participant ", id, " already added to participant list" );
			    return;
			}

			int currUserId = Config.Inst.USER_ID_INT;
			//should do both of these anyway (but userid zero is taken by ai on tut and simp ai 
			//so we need a hack to decide which to check first)
			if (id == currUserId)
			{
			    if( !AddParticipantToIndex( 0, id ) )
                {
                    AddParticipantToIndex( 1, id );
                }
			}
			else if (id < 1000)
			{
			    if( !AddParticipantToIndex( 1, id ) )
                {
                    AddParticipantToIndex( 0, id );
                }
			}
			else
			{
			    if( !AddParticipantToIndex( 0, id ) )
                {
                    AddParticipantToIndex( 1, id );
                }
			}
		}
			
        /// <summary>
        /// Returns false without change if the slot is taken. Otherwise it creates the participant
        /// at "instances.combat.participants.&lt;index&gt;".
        /// </summary>
        public bool AddParticipantToIndex( int index, int id )
        {
            if( mParticipants[ index ] != null )
            {
                log.Warn( "Cannot add ", id, " to mParticipants at ", index, " as user ", mParticipants[ index ].UserId, " already occupies space" );
                return false;
            }
          
		    mParticipants[index] = new CombatBattleParticipantInfo( this, BATTLE_PARTICIPANT_CONTEXT_STR + "." + index, id, index );
            return true;
        }
        
        /// <summary>
        /// Callers must check for -1 before indexing mParticipants.
        /// </summary>
        public int GetParticipantIndex( int id )
        {
            if( mParticipants[0] != null && mParticipants[0].UserId == id )
            {
                return 0;
            }
            if( mParticipants[1] != null && mParticipants[1].UserId == id )
            {
                return 1;
            }
			
			return -1;
		}

		/// <summary>
		/// Gives the local user's slot the player name and every other slot the enemy name.
		/// </summary>
		public void SetParticipantNamesForTutorial( string enemy, string player )
		{
			foreach( CombatBattleParticipantInfo pInfo in mParticipants )
			{
				if( pInfo.UserId.ToString() == Config.Inst.USER_ID )
				{
					pInfo.Name = player;
				}
				else
				{
					pInfo.Name = enemy;
				}
			}
		}

		/// <summary>
		/// Gives the local user's slot the player level and every other slot the enemy level.
		/// </summary>
		public void SetParticipantLevelsForTutorial( int enemy, int player )
		{
			foreach( CombatBattleParticipantInfo pInfo in mParticipants )
			{
				if( pInfo.UserId.ToString() == Config.Inst.USER_ID )
				{
					pInfo.Level = player;
				}
				else
				{
					pInfo.Level = enemy;
				}
			}
		}

		/// <summary>
		/// Looks the object up by the string form of its server index, the key used when it was
		/// created.
		/// </summary>
		public CombatShipController GetShipFromBattleStateId( uint id )
		{
			return FindObj<CombatShipController>( id.ToString() );
		}

		public CombatModuleController GetModuleFromBattleStateId( uint id )
		{
			return FindObj<CombatModuleController>( id.ToString() );
		}


		/// <summary>
		/// Linear search over the beam list.
		/// </summary>
		public CombatBeamWeaponController GetBeamWeaponFromBattleStateID( uint id )
		{
			for( int i=0; i<mBeamWeapons.Count; ++i)
			{
				if( mBeamWeapons[i].BattleStateID == id )
				{
					return mBeamWeapons[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// Returns the first match in AllObjects order. Ship components carry their component index
		/// as ServerIndex, so one id can match more than one object.
		/// </summary>
		public CombatObjectController FindObjectByServerIndex( uint id )
		{
		    foreach( var obj in AllObjects )
		    {
		        var combatObj = obj as CombatObjectController;
		        if( combatObj != null && combatObj.ServerIndex == id )
		        {
		            return combatObj;
		        }
		    }
		    return null;
		}

		/// <summary>
		/// Assigns the given rectangle to the Bounds property.
		/// </summary>
		public void SetBounds( Rect bounds )
		{
			Bounds = bounds;
		}
	}
}
