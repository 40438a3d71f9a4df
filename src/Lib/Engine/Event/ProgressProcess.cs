/*
 * Extends Process to mirror its progress into a shared Context under the duration, cur, rem and
 * elapsed keys. Per-frame writes are throttled by InvInterval, while Reset, completion and OnDone
 * force a write. Pause freezes time. DisableCompleteAndReset holds off completion and ignores
 * resets until one arrives that marks the process fully complete.
 */
using System;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Event {
    public class SecondsProgressProcess : ProgressProcess {
    }

    public class ProgressProcess : Process {
        private bool mDisableCompleteAndReset;
        /// <summary>
        /// Floor only produces whole numbers, so this starting value guarantees that the first
        /// throttled update writes to the context.
        /// </summary>
        private float mLastRemaining = -0.666f;
        protected Context mContext;

        public static readonly String STR_DURATION = "duration";
        public static readonly String STR_CURRENT = "cur";
        public static readonly String STR_REMAINING = "rem";
        public static readonly String STR_ELAPSED = "elapsed";

        private bool mPaused;
        public bool IsPaused { get { return mPaused; } }

        public static void WriteDefaultData( Context context ) {
            context[STR_DURATION] = 0.0f;
            context[STR_CURRENT] = 0.0f;
            context[STR_REMAINING] = 0.0f;
            context[STR_ELAPSED] = 0.0f;
        }

        public void Init( Lib.Core.Process.Call onComplete, float duration, float completed, Context context ) {
            mContext = context;
            mContext[STR_DURATION] = duration;
            // The base Init calls the overridden Reset, which writes duration again and forces a
            // full progress write.
            Init( onComplete, duration, completed );
        }

        public override void Dispose() {
            base.Dispose();
            mContext = null;
        }

        public override void Reset( float duration, float completed, bool update ) {
            if( IsDisposed ) {
                return;
            }
            if( mDisableCompleteAndReset ) {
                // While suppressed, partial resets are dropped; a completed value of 1 or more
                // lifts the suppression and goes through.
                if( completed < 1.0f ) {
                    return;
                }
                mDisableCompleteAndReset = false;
            }
            base.Reset( duration, completed, update );
            if( mContext != null ) {
                mContext[STR_DURATION] = duration;
                UpdateProgress( true );
            }
        }

        public void UpdateProgress( bool forced ) {
            if( mContext == null ) {
                return;
            }
            if( InvInterval == 0.0f || forced) {
                UpdateProgress();
            } else {
                // With InvInterval 1, a remaining time of 7.3 maps to step 7, and the context is
                // rewritten only when that drops to 6.x; InvInterval 2 gives half-second steps.
                float remaining = Mathf.Floor( Remaining * InvInterval );
                if( mLastRemaining != remaining ) {
                    mLastRemaining = remaining;
                    UpdateProgress();
                }
            }
        }

        public virtual void UpdateProgress() {
            mContext[STR_CURRENT] = Progress;
            mContext[STR_REMAINING] = Remaining;
            mContext[STR_ELAPSED] = Elapsed;
        }

        public override bool OnUpdate( float deltaTime ) {
            if( IsDisposed ) {
                return true;
            }
            // A paused process advances by zero; otherwise, once fewer than 10 seconds remain,
            // each step is scaled so that 1 second of real time counts as 0.98.
            if( mPaused ) {
                deltaTime = 0.0f;
            } else if( Remaining < 10.0f )
                deltaTime *= 0.98f;

            if( !base.OnUpdate( deltaTime ) ) {
                UpdateProgress( false );
                return false;
            }

            // Completion is still reported, so the scheduler unregisters the process; because
            // OnDone then returns early, this forced write is the last to show the final figures.
            if( mDisableCompleteAndReset ) {
                UpdateProgress( true );
            }
            return true;
        }

        public override void OnDone() {
            if( mDisableCompleteAndReset || IsDisposed ) {
                return;
            }
            UpdateProgress( true );
            base.OnDone();
        }

        public void DisableCompleteAndReset( bool disabled = true ) {
            mDisableCompleteAndReset = disabled;
        }

        public void Pause( bool pause = true ) {
            mPaused = pause;
        }

        public void UpdateContext( Context context ) {
            mContext = context;
        }
    }
}
