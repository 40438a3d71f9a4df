using UnityEngine;

namespace Lib.Core.Utils
{
    internal class TimeManager : TaldevexObject
    {       
        protected static float mLastRealTime;//When was this manager last updated

        protected static float mDt;  //Also the last update was for how long? - measured in real time.
        protected static float mTimeSeconds; // see Gettimeseconds
        protected static float mGameTimeSeconds; // see Gettimeseconds
        private static float mTimeOneSecond;
        public static bool TimeOneSecondPassed;
		private static float mTimeHalfSecond;
		public static bool TimeHalfSecondPassed;
        private static float mTimeFifthSecond;
        public static bool TimeFifthSecondPassed;
		private static float mTimeTenSecond;
		public static bool TimeTenSecondPassed;
        public static float TimeScale = 1.0f;

        protected static float mTimeSinceFpsUpdate;
        protected static int mFramesSinceFpsUpdate;
        protected static float mFps;
        /// <summary>
        /// Returned in seconds
        /// </summary>
        public static float GetTimeSeconds()
        {
            return mTimeSeconds;
        }
        /// <summary>
        /// Returned in seconds
        /// </summary>
        public static float GetGameTimeSeconds()
        {
            return mGameTimeSeconds;
        }

        /// <summary>
        /// Average frames per second in real time (not influenced by timescale)
        /// </summary>
        public static float Fps
        {
            get { return mFps; }
        }

        /// <summary>
        /// Average frame duration in milliseconds in real time (not influenced by timescale).
        /// </summary>
        public static float AverageFrameDurationMS
        {
            // mFps is 0 until the first fifth-second tick, so this is float infinity until then.
            get { return 1000.0f / mFps; }
        }

        public static float GetDt()
        {
            return mDt;
        }

        public static float GetDtScaled()
        {
            return mDt * TimeScale;
        }

        /// <summary>
        /// Sets the flag for exactly one update once the accumulated real time strictly exceeds the
        /// interval, then restarts from 0, dropping any overshoot. With 0.15 s frames and a 0.2 s
        /// interval: 0.15, then 0.30 fires and resets, so the 0.1 s overshoot is lost.
        /// </summary>
        private static void UpdateTimeInterval(ref float time, ref bool result, float dt, float interval)
        {
            time += dt;
            if (time > interval)
            {
                result = true;
                time = 0;
            }
            else
            {
                result = false;
            }
        }

        public static void Update()
        {
            var newTime = Time.realtimeSinceStartup;
            // On the first call mLastRealTime is 0, so dt is the whole time since startup.
            var dt = newTime - mLastRealTime;
            mLastRealTime = newTime;
            mDt = dt;
            mTimeSeconds += dt;
            // Only game time is scaled; the interval flags and FPS always use unscaled dt.
            mGameTimeSeconds += dt * TimeScale;
            
			UpdateTimeInterval(ref mTimeFifthSecond, ref TimeFifthSecondPassed, dt, 0.2f);
            UpdateTimeInterval(ref mTimeHalfSecond, ref TimeHalfSecondPassed, dt, 0.5f);
			UpdateTimeInterval(ref mTimeOneSecond, ref TimeOneSecondPassed, dt, 1.0f);
			UpdateTimeInterval(ref mTimeTenSecond, ref TimeTenSecondPassed, dt, 10.0f);

            mTimeSinceFpsUpdate += dt;
            ++mFramesSinceFpsUpdate;
            // Must run after the fifth-second flag is updated above. Both accumulators reset
            // together, so the divisor is over 0.2 here. For example, 12 frames in 0.21 s gives
            // about 57 fps.
            if (TimeFifthSecondPassed)
            {
                mFps = mFramesSinceFpsUpdate / mTimeSinceFpsUpdate;
                mFramesSinceFpsUpdate = 0;
                mTimeSinceFpsUpdate = 0;    
            }
        }
    }
}
