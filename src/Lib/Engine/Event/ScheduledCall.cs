/*
 * Counts down from a delay, and once the scheduler sees it expire and calls OnDone, invokes its
 * Call exactly once.
 */
using Lib.Core.Process;
using UnityEngine;

namespace Lib.Engine.Event {
    public class ScheduledCall : Lib.Core.Process.Disposable, ISchedule {
        private Lib.Core.Process.Call mOnComplete;

        private float mTimer;

        public ScheduledCall( Call onComplete, float duration ) {
            mOnComplete = onComplete;
            mTimer = duration;
        }

        public override void Dispose() {
            base.Dispose();
            mOnComplete = null;
        }

        public bool OnUpdate( float dt ) {
            if( IsDisposed ) {
                return true;
            }
            mTimer -= dt;
            return mTimer <= 0.0f;
        }

        public void OnDone() {
            // If it is unregistered before the delay runs out, the timer is still positive and the
            // call is dropped.
            if( mTimer <= 0.0f && mOnComplete != null ) {
                mOnComplete.Process();
                mOnComplete = null;
            }
        }
    }
}
