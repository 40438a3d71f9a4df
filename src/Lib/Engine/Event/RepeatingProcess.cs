/*
 * Calls a Call each time its timer reaches the given interval. It never asks the scheduler to drop
 * it, so it keeps running until it is unregistered or disposed.
 */
using Lib.Core.Process;
using UnityEngine;


namespace Lib.Engine.Event {
    public class RepeatingProcess : Lib.Core.Process.Disposable, ISchedule {
        private Lib.Core.Process.Call mOnInterval;

        public float Duration { get { return mDuration; } }

        private float mDuration;
        private float mTimer;

        public RepeatingProcess( Call onInterval, float duration ) {
            mOnInterval = onInterval;
            Reset( duration );
        }

        public override void Dispose() {
            base.Dispose();
            mOnInterval = null;
        }

        public void Reset( float duration ) {
            mTimer = 0.0f;
            mDuration = duration;
        }

        public bool OnUpdate( float dt ) {
            if( IsDisposed ) {
                return true;
            }
            mTimer += dt;
            if( mTimer >= mDuration ) {
                // The timer restarts at zero instead of keeping the overshoot: with interval 1 and
                // steps of 0.6, calls happen at 1.2 and 2.4 seconds.
                mTimer = 0.0f;
                mOnInterval.Process();
            }
            return false;
        }

        public void OnDone() {}
    }
}
