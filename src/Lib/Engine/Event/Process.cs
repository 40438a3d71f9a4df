/*
 * Tracks a countdown that may start part-way through, given as a fraction already completed, and
 * fires a one-shot completion call when it runs out. The scheduler calls OnUpdate each frame until
 * it returns true, then calls OnDone. OnDone invokes the stored Call only if the whole remaining
 * time has elapsed, and then clears it.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Process;
using UnityEngine;


namespace Lib.Engine.Event {
    public class Process : Lib.Core.Process.Disposable, ISchedule {
        private Lib.Core.Process.Call mOnComplete;

        public float InvInterval = 1f;

        private float mCompleted;
        private float mDuration;
        private float mRemaining;
        private float mElapsed;
        private float mMaxElapsed;

        public Call OnCompleteCall { set { mOnComplete = value; } }

        public float MaxElapsed {  set { mMaxElapsed = value; } }

        /// <summary>
        /// With duration 10 and completed 0.5, remaining starts at 5; after 2 seconds Progress is
        /// 0.7, Remaining is 3 and Elapsed is 7.
        /// </summary>
        public float Progress { get { return mCompleted + mElapsed / mDuration; } }
        public float Remaining { get { return mDuration - mElapsed - (mCompleted * mDuration); } }
        public float Elapsed { get { return mElapsed + mCompleted * Duration; } }
        public float Duration { get { return mDuration; } }

        public void Init( Call onComplete, float duration, float completed ) {
            mMaxElapsed = float.MaxValue;
            mOnComplete = onComplete;
            Reset( duration, completed, false );
        }

        public override void Dispose() {
            base.Dispose();
            mOnComplete = null;
        }

        public virtual void Reset( float duration, float completed, bool update ) {
            mCompleted = completed;
            mDuration = duration;
            mRemaining = duration * (1.0f - completed);
            mElapsed = 0.0f;
            // When update is set and completed is 1 or more, remaining is zero, so OnDone fires
            // the callback at once.
            if( update && completed >= 1.0f ) {
                OnDone();
            }
        }

        public virtual bool OnUpdate( float deltaTime ) {
            if( IsDisposed ) {
                return true;
            }
            
            // MaxElapsed caps how far elapsed can advance, so a cap below remaining keeps the
            // process from ever finishing.
            mElapsed = Mathf.Min( mElapsed + deltaTime, mMaxElapsed );
            if( mElapsed >= mRemaining ) {
                mElapsed = mRemaining;
                return true;
            }
            return false;
        }

        public virtual void OnDone() {
            if( !IsDisposed && mOnComplete != null && mElapsed >= mRemaining ) {
                mOnComplete.Process();
                mOnComplete = null;
            }
        }
    }
}
