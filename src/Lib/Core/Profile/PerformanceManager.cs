/*
 * Collects frame-rate statistics and a tree of named timing samples. Update is meant to be called
 * once per frame with that frame's delta time. It files the frame into one of twelve 5-FPS buckets
 * and passes a frame count to every registered sample. When TimeManager.TimeHalfSecondPassed is
 * set, Update also flags a recalculation and clears the cached report. ReportFpsBuckets logs the
 * buckets, can show them on screen, and sends them to analytics once they cover at least five
 * seconds; ResetFPSBuckets starts a new period. Samples are kept in a flat list and a root list,
 * and GetReport walks the roots into cached text.
 */
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Engine.Analytics;
using Lib.Core.Logging;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using System.Text;

//-----------------------------------------------------
namespace Lib.Core.Profile
{
    /// <summary>
    /// A manager for doing performance metrics and analysis
    /// </summary>
    class PerformanceManager : Singleton<PerformanceManager>
    {
        //-----------------------------------------------------
        static Logger log = Log.GetLoggerForClass(typeof(PerformanceManager));

        private const int MaxTrackedFPS = 60;
        /// <summary>
        /// Twelve buckets of 5 FPS cover 0 to 59; the last bucket is open-ended, so every rate of
        /// 55 FPS or more lands in it.
        /// </summary>
        private const int FpsBucketStep = 5;
        private const int NumBuckets = 12;

        /// <summary>
        /// Toggle the printing of performance stats printed as a debug line in app.
        /// </summary>
        public static bool PrintPerformance = false;

        /// <summary>
        /// Counts the frames since the last half-second mark; samples receive it as the frame count
        /// of their averaging window.
        /// </summary>
        private float mNumFramesSinceLastUpdate = 0;
        private StringBuilder mStringBuilder = new StringBuilder();
        /// <summary>
        /// Caches the report text; null means GetReport rebuilds it on its next call.
        /// </summary>
        private string mReport = null;

        /// <summary>
        /// Every sample goes in mSamplesAll, which Update iterates; only parentless samples also go
        /// in mSamplesRoot, where the report tree starts.
        /// </summary>
        private List<PerformanceSample> mSamplesAll = new List<PerformanceSample>();
        private List<PerformanceSample> mSamplesRoot = new List<PerformanceSample>();

        /// <summary>
        /// Debug struct for tracking fps buckets
        /// </summary>
        struct FpsBucket
        {
            public string Range;
            public int Count;
        }
        /// <summary>
        /// Created lazily on the first accepted frame, so reporting and resetting do nothing before
        /// then.
        /// </summary>
        private FpsBucket[] mFpsBuckets;
        private int TotalNumberOfBucketSamples;
        private float TotalDurationOfBucketSamples;


        public PerformanceManager()
        {
        }

        void UpdatePerformanceBuckets(float dt)
        {
            // Frames longer than one second (below 1 FPS) are skipped entirely and add nothing to
            // the totals either.
            if (dt> 1)
                return;
            if (mFpsBuckets == null)
            {
                mFpsBuckets = new FpsBucket[NumBuckets];

                int i = 0;
                for (int x = 0; x < NumBuckets; x++)
                {
                    mFpsBuckets[x] = new FpsBucket()
                    {
                        Range = (x == NumBuckets - 1) ? i.ToString("00") + "_XX" : i.ToString("00") + "_" + (i + FpsBucketStep - 1).ToString("00"),
                    };

                    i += FpsBucketStep;
                }
            }

            float fps = 1 / dt;
            // Example: dt = 0.025 gives 40 FPS and index 8 ("40_44"). dt = 0.0125 gives 80 FPS and
            // index 16, which iClamp holds to 11.
            var index = MathUtils.iClamp((int)((float)fps/ FpsBucketStep), 0, NumBuckets - 1);

            mFpsBuckets[index].Count++;
            // These totals feed the average FPS; summing durations rather than rates keeps long
            // frames weighted by their length.
            TotalNumberOfBucketSamples++;
            TotalDurationOfBucketSamples += dt;
        }

        
        public void ReportFpsBuckets(string name)
        {
            if (mFpsBuckets != null)
            {
                // The StringBuilder is shared with GetReport, and each of them clears it before
                // use.
                mStringBuilder.Length = 0;

                foreach (FpsBucket bucket in mFpsBuckets)
                {
                    mStringBuilder.Append(bucket.Range).Append(": ").Append(bucket.Count).Append(" | ");
                }

                // The average is total frames divided by total seconds, e.g. 300 frames over 10 s
                // gives 30 FPS. Right after a reset with no new frames it is 0/0, which gives NaN.
                float averageFps = TotalNumberOfBucketSamples / TotalDurationOfBucketSamples;

                string message = "Perfomance in mode: " + name + ",  Total Num Frames: " + TotalNumberOfBucketSamples + ", Total Duration: " + TotalDurationOfBucketSamples + ", Average FPS: " + averageFps;
                string message2 = "    FPS performance buckets: " + mStringBuilder.ToString();
                log.Info(message);
                log.Info(message2);

                if (PrintPerformance)
                {
                    // 30f is passed to DebugText.Add as the message's display duration in seconds.
                    Singleton<Services>.Inst.DebugText.Add(message + "\n" + message2, 30f);
                }

                if (TotalDurationOfBucketSamples >= 5f && mFpsBuckets != null)
                {
                    Dictionary<string, int> ranges = new Dictionary<string, int>();
                    foreach (FpsBucket b in mFpsBuckets)
                    {
                        // Bucket labels are distinct, so Add never meets a duplicate key here.
                        ranges.Add(b.Range, b.Count);
                    }

                    //only report if this has taken at least 5 seconds
                    Singleton<AnalyticsService>.Inst.LogEvent("perf", new AnalyticEventData[] {
                        new AnalyticEventData("view", name),
                        new AnalyticEventData("frames", TotalNumberOfBucketSamples),
                        new AnalyticEventData("duration", TotalDurationOfBucketSamples),
                        new AnalyticEventData("fps", ranges)
                    },
                    sendToNewSystem: true);
                }

            }
        }

        public void ResetFPSBuckets()
        {
            // The reset keeps the bucket array and its labels and only zeroes the counts and
            // totals.
            TotalNumberOfBucketSamples = 0;
            TotalDurationOfBucketSamples = 0f;
            if (mFpsBuckets != null)
            {
                for (int x = 0; x < NumBuckets; x++)
                {
                    // Indexing the array changes the struct in place; a foreach would only change
                    // a copy.
                    mFpsBuckets[x].Count = 0;
                }
            }
        }

        /// <summary>
        /// Create a performance sample for tracking
        /// </summary>
        /// <param name="name">Name of sample</param>
        /// <param name="parent">Sample's parent (if needed)</param>
        /// <returns></returns>
        public PerformanceSample CreatePerformanceSample(string name, PerformanceSample parent = null)
        {
            // The PerformanceSample constructor also adds the new sample to parent.Children.
            PerformanceSample p = new PerformanceSample(name, parent);

            this.mSamplesAll.Add(p);

            // Child samples are reached in the report only through their parent's Children list.
            if (parent == null)
                this.mSamplesRoot.Add(p);

            return p;
        }

        /// <summary>
        /// Remove a sample
        /// </summary>
        /// <param name="sample"></param>
        public void RemoveSample(PerformanceSample sample)
        {
            // The sample is unlinked from whichever list holds it: the roots if it has no parent,
            // otherwise its parent's Children.
            this.mSamplesAll.Remove(sample);

            if (sample.Parent == null)
                this.mSamplesRoot.Remove(sample);

            if (sample.Parent != null)
                sample.Parent.Children.Remove(sample);
        }

        /// <summary>
        /// Update for calculating 
        /// </summary>
        /// <param name="dt"></param>
        public void Update(float dt)
        {
            UpdatePerformanceBuckets(dt);

            //update samples
            bool updateCalc = false;

            // The frame count is read before the reset below, so the samples see the whole window,
            // including this frame.
            this.mNumFramesSinceLastUpdate++;
            float frameCount = this.mNumFramesSinceLastUpdate;

            if (TimeManager.TimeHalfSecondPassed)
            {
                this.mNumFramesSinceLastUpdate = 0;

                //clear report
                mReport = null;

                //time to update our stats
                updateCalc = true;
            }

            // The count is read once, so samples created during this loop are first updated on the
            // next frame.
            for (int i = 0, length = this.mSamplesAll.Count; i < length; i++)
            {
                this.mSamplesAll[i].Update(updateCalc, frameCount);
            }
        }

        /// <summary>
        /// builds report into stringbuilder
        /// </summary>
        /// <param name="samples"></param>
        /// <param name="levels"></param>
        /// <param name="tab"></param>
        void ListReport(List<PerformanceSample> samples, int levels, string tab)
        {
            for (int i = 0, length = samples.Count; i < length; i++)
            {
                PerformanceSample sample = samples[i];
                // Each line reads "Name:avg / max" with one decimal. Example: avg 4.2 and max 7.9
                // print "Render:4.2 / 7.9 ***", because 5.2 < 7.9 and (int)3.7 = 3 stars.
                this.mStringBuilder.Append(tab).Append(sample.Name).Append(":");
                this.mStringBuilder.Append(sample.AverageMS.ToString("F1")).Append(" / ")
                    .Append(sample.MaxMS.ToString("F1"));

                if (sample.AverageMS + 1f < sample.MaxMS)
                {
                    this.mStringBuilder.Append(" ")
                        .Append(new string('*', (int)(sample.MaxMS - sample.AverageMS)));
                }

                this.mStringBuilder.Append("\n");

                // levels limits the depth: 0 prints only the given list, and each nested level is
                // indented four more spaces.
                if (levels > 0 && sample.Children != null && sample.Children.Count > 0)
                {
                    this.ListReport(sample.Children, levels - 1, tab + "    ");
                }
            }

        }

        /// <summary>
        /// Get report for current performance
        /// </summary>
        /// <param name="levels"></param>
        /// <returns></returns>
        public string GetReport(int levels)
        {
            // While a cached report exists, a different levels value has no effect until Update
            // clears the cache at the next half-second mark.
            if (string.IsNullOrEmpty(this.mReport))
            {
                this.mStringBuilder.Length = 0;
                this.ListReport(this.mSamplesRoot, levels, string.Empty);
                this.mReport = this.mStringBuilder.ToString();
            }

            return this.mReport;
        }


    }

    /// <summary>
    /// Performance sample
    /// </summary>
    public class PerformanceSample
    {
        public string Name;
        public float AverageMS;
        public float MaxMS;
        private float LastMS;
        private float CurrentMaxMS;
        private float AccumMS;
        private bool mRunning;

        public List<PerformanceSample> Children;
        public PerformanceSample Parent;

        Stopwatch mStopWatch = new Stopwatch();

        /// <summary>
        /// Children stays null for leaf samples, which is why ListReport checks it before
        /// recursing.
        /// </summary>
        public PerformanceSample(string name, PerformanceSample parent)
        {
            this.Name = name;
            this.mRunning = false;

            if (parent != null)
            {
                if (parent.Children == null)
                    parent.Children = new List<PerformanceSample>();

                parent.Children.Add(this);
                this.Parent = parent;
            }
        }

        public void Update(bool fullUpdate, float numFramesSinceLastUpdate)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

    }
}
