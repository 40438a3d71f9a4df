/*
 * Extends the progress timer so its context also carries a power value that falls as progress
 * rises.
 */
using System;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Lib.Engine.Utils;

namespace Game.Event
{
    public class AsteroidProcess : Lib.Engine.Event.ProgressProcess
    {
        float mPower;

        public AsteroidProcess() { }

        public void Init(Call onComplete, float duration, float completed, Context context, float power)
        {
            mPower = power;
            
            Init(onComplete, duration, completed, context);
        }

        public override void UpdateProgress()
        {
            base.UpdateProgress();
            // With power 100 at progress 0.25, curPow is (int)(0.75 × 100) = 75, and the cast
            // truncates any fraction.
            mContext["curPow"] = (int)((1f - Progress) * mPower);
        }
    }
}
