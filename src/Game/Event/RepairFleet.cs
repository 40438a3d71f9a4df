/*
 * Animates the repair of a fleet's slots one after another within a single timed process. Reset
 * builds a timeline from the repairing slots in the building context supplied to Init and from its
 * colon-separated repairs durations. UpdateProgress then walks that timeline by elapsed time,
 * setting finished slots to full health and interpolating the slot in progress. Until Reset has
 * built the timeline, updates return early.
 */
namespace Game.Event
{
    using Lib.Core.Logging;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;
    using System;
    using System.Linq;

    public class RepairFleet : ProgressWithCostProcess
    {
        /// <summary>
        /// Index 0 marks the start of the run at time 0; index k+1 holds slot k with its cumulative
        /// finish time and its starting health.
        /// </summary>
        protected Info[] mInfo;
        /// <summary>
        /// Points at the slot being repaired and equals mInfo.Length once all slots are done.
        /// </summary>
        protected int mIndex;
        protected Context mBuildingContext;
        private static Logger log = Log.GetLoggerForClass(typeof(RepairFleet));

        public RepairFleet()
            : base()
        {
        }

        public void Init(Lib.Core.Process.Call onComplete, float duration, float completed, Context context, Context buildingContext)
        {
            this.mBuildingContext = buildingContext;
            Init(onComplete, duration, completed, context);
        }

        public override void Reset(float duration, float completed, bool update)
        {
            IContext rep = this.mBuildingContext.Exists("repairing");
            if (rep != null)
            {
                IContext slots = rep.Exists("slots");
                int slotCnt = slots.Keys.Count();
                //from overall start time to slot 1, 2, 3 ... etc
                mInfo = new Info[slotCnt + 1];
                mInfo[0].Time = 0f;
                mInfo[0].Health = 0f;
                mInfo[0].Slot = rep;
                mIndex = 1;
                // Slot keys are parsed as integers and key k lands at index k+1, so the keys must
                // run from 0 to count-1 to fit the array.
                foreach (string key in slots.Keys)
                {
                    int num;
                    if (int.TryParse(key, out num))
                    {
                        num++; //inc cuz 0 is reserved for time/rep at parent level
                        Context slot = slots.Exists(key) as Context;
                        float health;
                        slot.TryGetValue("health", out health);
                        mInfo[num].Slot = slot;
                        mInfo[num].Health = health;
                    }
                    else
                    {
                        log.Error("slotKey not a valid int: ", key);
                    }
                }
                mIndex = 1;
                float startTime = 0;
                // Durations accumulate into finish times: "2:3" gives slot 0 finishing at 2 and
                // slot 1 at 5.
                string str = mBuildingContext["repairs"] as string;
                if (str != string.Empty)
                {
                    foreach (string s in str.Split(':'))
                    {
                        float time = float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                        mInfo[mIndex].Time = time + startTime;
                        startTime += time;
                        ++mIndex;
                    }
                }
                mIndex = 1;
            }
            base.Reset(duration, completed, update);
        }

        public override void UpdateProgress()
        {
            base.UpdateProgress();
            // Returns when there is no timeline or every slot is already finished.
            if (mInfo == null || mIndex == mInfo.Length)
            {
                //completed all
                return;
            }
            float elapsed = Elapsed;
            //slots timers completed
            while (elapsed >= mInfo[mIndex].Time)
            {
                mInfo[mIndex].Slot["health"] = 1f;
                ++mIndex;
                if (mIndex == mInfo.Length)
                {
                    //completed all
                    return;
                }
            }
            // linear interp
            float start = mInfo[mIndex - 1].Time;
            float diff = mInfo[mIndex].Time - start;
            // Health rises linearly from the slot's starting health to 1 between the previous
            // finish time and its own: starting health 0.4 over times 2 to 5 at elapsed 3.5 gives
            // 0.4 + 0.5 × 0.6 = 0.7.
            float health = mInfo[mIndex].Health + ((elapsed - start) / diff) * (1f - mInfo[mIndex].Health);
            mInfo[mIndex].Slot["health"] = health;
        }


        /// <summary>
        /// One timeline entry holding a finish time, a starting health and the context whose health
        /// is written.
        /// </summary>
        public struct Info
        {
            public float Time;
            public float Health;
            public IContext Slot;
        }
    }
}
