/*
 * Plays back a recorded battle by feeding stored battle states from a BattleReplayStream into the
 * shared combat processing, with mFramePos as the read cursor into the stream's queued states.
 * Update passes through to the base controller only while unpaused. ProcessNextBattleState
 * consumes the states that are due, at most ten per call, and once the last one is applied it
 * marks the setup context complete and pauses. Restart rewinds the clocks and cursor, clears the
 * scene, applies the first due states at once and snaps movables into place.
 */
using System;

using Game.Comms.Combat;
using Game.Controllers.Combat;

namespace Game.Controllers
{
    public sealed class CombatReplayController : CombatController
    {
        /// <summary>
        /// Caps the states consumed in one call, so a large backlog is worked off over several
        /// calls instead of all at once.
        /// </summary>
        private const int MAX_FRAMES_PROCESSED = 10;

        // ------------------------------------------------------------------------------
        public CombatReplayController(IBattleComms battleComms, IBattleStateListener stateListener) : base(battleComms, stateListener)
        {
            // The cast yields null for any other listener type, and the assert then reports that
            // type's name or "null". IsFinished reads mReplayStream without a null check.
            mReplayStream = stateListener as BattleReplayStream;
            Lib.Core.Utils.DebugUtils.Assert(mReplayStream != null, "Invalid replay stream: ", stateListener == null ? "null" : stateListener.GetType().Name);
        }

        public event Action<bool> OnPauseStateChanged;
        public event Action OnRestart;

        public bool IsPaused { get { return mIsPaused; } }

        /// <summary>
        /// True once the cursor has passed the last queued state. With an empty stream this is true
        /// from the start, so SetPauseState can never unpause it.
        /// </summary>
        public bool IsFinished { get { return mFramePos >= mReplayStream.NumQueuedStates; } }

        public override bool IsReplay { get { return true; } }

        public override string ControllerTypeName { get { return "CombatReplayController"; } }

        // ------------------------------------------------------------------------------
        public override void Dispose()
        {
            base.Dispose();
        }

        // ------------------------------------------------------------------------------
        protected override void ProcessNextBattleState(float dt, uint dtMilliSeconds)
        {
            if (mReplayStream != null && mReplayStream.NumQueuedStates > 0)
            {
                int framesProcessed = 0;
                // A state is consumed only while real time plus dt plus client lag has reached
                // server time, fewer than MAX_FRAMES_PROCESSED have been taken this call, and
                // states remain. Example: with 25 states due, three calls consume 10, 10 and 5.
                while (mRealTime + dt + sClientLagDT >= mServerTime &&
                       framesProcessed < MAX_FRAMES_PROCESSED &&
                       mFramePos < mReplayStream.NumQueuedStates)
                {
                    // Post-increment reads the current state and then advances, so mFramePos
                    // always equals the number of states already applied.
                    game.combat.comms.BattleState battleState = mReplayStream.GetBattleState(mFramePos++);
                    ProcessBattleState(battleState);
                    ++framesProcessed;

                    // After the last state the cursor equals NumQueuedStates, so the loop also
                    // ends here.
                    if (IsFinished)
                    {
                        mBattleSetupContext["isComplete"] = 1;
                        SetPauseState(true);
                    }
                }
            }
        }

        // ------------------------------------------------------------------------------
        private void SetPauseState(bool paused)
        {
            // Cannot unpause during end-game
            if (IsFinished)
            {
                paused = true;
            }

            // Returns on no change, so listeners hear only real transitions.
            if (mIsPaused == paused)
            {
                return;
            }

            mIsPaused = paused;
            // isPlaying is the inverse of the pause flag, written as 0 or 1.
            mBattleSetupContext["isPlaying"] = mIsPaused ? 0 : 1;
            if (OnPauseStateChanged != null)
            {
                OnPauseStateChanged(mIsPaused);
            }
        }

        // ------------------------------------------------------------------------------
        public void TogglePause()
        {
            SetPauseState(!mIsPaused);
        }

        // ------------------------------------------------------------------------------
        public void Restart()
        {
            mRealTime       = 0;
            mClientTime     = 0;
            mServerTime     = 0;
            mFramePos       = 0;
            mBattleSetupContext["isComplete"] = 0;
            // Must come after mFramePos is zeroed. Otherwise IsFinished would still be true for a
            // finished replay and would force the pause back on.
            SetPauseState(false);
            Clear();
            Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.FxManager.DestroyShortLiveObjects();
            if(OnRestart != null)
            {
                OnRestart();
            }
            // One pass with zero dt applies the states due at the reset clocks before the next
            // Update.
            ProcessNextBattleState(0f, 0);

            // Snapping makes objects jump to their restarted positions instead of interpolating
            // from where the old playback left them.
            var allMovables = FindAllObjectsOf<CombatWorldPositionable>();
            foreach (CombatWorldPositionable m in allMovables)
            {
                m.SnapToInterpolationTarget();
            }
        }

        // ------------------------------------------------------------------------------
        public override void Update(float dt)
        {
            // While paused the base Update is skipped entirely, so the clocks and state processing
            // freeze.
            if (mIsPaused)
            {
                return;
            }

            base.Update(dt);
        }

        // ------------------------------------------------------------------------------
        private bool mIsPaused;
        private int mFramePos;
        private BattleReplayStream mReplayStream;
    }
}
