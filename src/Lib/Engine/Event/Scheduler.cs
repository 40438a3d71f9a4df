/*
 * Runs every registered ISchedule once per Update with the frame's time step. Both additions and
 * removals are deferred to CleanUp, so the active set never changes while it is being enumerated.
 * Register queues an object and Unregister marks it done. CleanUp merges the queue, then calls
 * OnDone on each marked object before dropping it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Lib.Engine.Event {
    public class Scheduler : Singleton<Scheduler> {
        private static Logger log = Log.GetLoggerForClass(typeof(Scheduler));
        private Dictionary<ISchedule, int> mActive = new Dictionary<ISchedule, int>();
        private Dictionary<ISchedule, int> mDone = new Dictionary<ISchedule, int>();
        private List<ISchedule> mAddToActive = new List<ISchedule>();

        public bool IsRegistered( ISchedule obj ) {
            if( mDone.ContainsKey( obj ) ) {
                return false;
            }
            // An object marked done is reported as not registered, even though it stays active
            // until the next CleanUp.
            return mActive.ContainsKey( obj ) || mAddToActive.Contains( obj );
        }

        private bool mFirstTimeRegistering = true;

        public void Register( ISchedule obj ) {
            if( obj != null ) {
                // Registering again cancels a pending removal; duplicates in the queue collapse
                // into one active entry.
                mDone.Remove( obj );
                mAddToActive.Add( obj );

                if (mFirstTimeRegistering)
                {
                    mFirstTimeRegistering = false;
                    log.Info("First Item Registered to Scheduler: ", obj);
                }
            }
        }

        public void Unregister( ISchedule obj ) {
            if( obj != null ) {
                mDone[obj] = 1 ;
            }
        }

        public void SafeUnregisterAndDispose<T>(ref T obj) where T:class, ISchedule, IDisposable
        {
            if (obj != null)
            {
                Unregister(obj);
                obj.Dispose();
                obj = null;
            }
        }

        public string DebugGetInstanceCounts() {
            Dictionary<Type, int> counter = new Dictionary<Type, int>();
            counter.Clear();

            foreach( ISchedule v in mActive.Keys ) {
                int count = 1;
                if( counter.TryGetValue( v.GetType(), out count ) ) {
                    ++count;
                }
                counter[ v.GetType() ] = count;
            }

            StringBuilder sb = new StringBuilder();
            foreach( KeyValuePair<Type,int> kvp in counter ) {
                sb.Append( kvp.Key.FullName.ToString() );
                sb.Append( " " );
                sb.Append( kvp.Value.ToString() );
            }
            return sb.ToString();
        }

        public void Update() {
            float dt = TimeManager.GetDt();
            // The first CleanUp makes objects registered since the last frame run in this frame;
            // the second runs OnDone for those that finished.
            CleanUp();
            foreach( ISchedule s in mActive.Keys )
            {
                if( s.OnUpdate( dt ) ) {
                    Unregister( s );
                }
            }
            CleanUp();
        }

        private void CleanUp() {
            if( mAddToActive.Count > 0 ) {
                for( int i = 0; i < mAddToActive.Count; ++i ) {
                    mActive[ mAddToActive[ i ] ] = 1;
                }
                mAddToActive.Clear();
            }
            
            while( mDone.Count > 0 ) {
                // Each pass handles one entry and then starts a fresh enumeration, so the foreach
                // never continues after its dictionary has changed; objects unregistered from
                // inside OnDone are handled in the same loop.
                foreach( ISchedule s in mDone.Keys ) {
                    s.OnDone();
                    mDone.Remove( s );
                    mActive.Remove( s );
                    break;
                }
            }
        }

        public Scheduler() {}
    }
}
